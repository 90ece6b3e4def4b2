using System.Linq;
using UnityEngine;

public class MultiplayerHelper : SingletonComponent<MultiplayerHelper>
{
    private MultiplayerErrors _mpErrors;

    /// <summary>
    /// Persists across scene loads; the error table is loaded once here and unloaded in OnDestroy.
    /// </summary>
    private void Awake()
    {
        base.Awake();
        DontDestroyOnLoad(base.gameObject);

        // Loading up the errors collection
        _mpErrors = Resources.Load("ScriptableObjects/MultiplayerErrors") as MultiplayerErrors;
    }

    private void OnDestroy()
    {
        Resources.UnloadAsset(_mpErrors);
    }

    #region Sorting

    public string GetResponse(int errorCode)
    {
        return _mpErrors.GetError(errorCode);
    }

    /// <summary>
    /// Returns null unless some player has exactly 0 time left. Otherwise it returns the first
    /// player with positive time, or null if none has any.
    /// </summary>
    public GamePlayer GetWinnerByTimeout(GamePlayer[] players)
    {
        GamePlayer timedOutPlayer = players.FirstOrDefault(obj => obj.TournamentTimeLeft == 0);
        // If we didn't find a player with timeout, then neither player time out so we need to declare regular winner
        if (timedOutPlayer == null)
        {
            return null;
        }

        GamePlayer winner = players.FirstOrDefault(obj => obj.TournamentTimeLeft > 0);
        return winner;
    }
    #endregion Sorting
}
