using UnityEngine;
using veltatia;

/// <summary>
/// One row of the local saves list or of the online games and challenges list. Pressing a row
/// button selects it; ConfirmButtonPressed opens the selected online game on the board.
/// </summary>
public class SavedGameChoice : MonoBehaviour
{
	public PBEMGame pbemGame;
	private PBEMChallenge challenge;
	private GameState state;

	/// <summary>
	/// A local save.
	/// </summary>
	public void SetGame(GameState aState, string dateText)
	{
		state = aState;
		SetLabels(state.Meta.ScenarioName, state.Meta.BattleName, string.Empty, dateText, "Turn " + state.Turn, System.IO.Path.GetFileNameWithoutExtension(state.Meta.SaveName));
	}

	/// <summary>
	/// An online game the current user plays in (game.myself is set).
	/// </summary>
	public void SetGame(PBEMGame game, string dateText)
	{
		pbemGame = game;
		GamePlayer opponent = game.players[0] == game.myself ? game.players[1] : game.players[0];
		string turn = game.GameOver ? "Game over" : (game.TurnPlayer == game.myself.Name ? "Your turn" : "Waiting");
		SetLabels(game.mapName, opponent.Name, SideName(game.myself.Side), dateText ?? game.LastChangeDate, turn);
	}

	public void SetChallenge(PBEMChallenge aChallenge)
	{
		challenge = aChallenge;
		SetLabels(challenge.mapName, challenge.challengerPlayer, SideName(challenge.challengerSide), challenge.issueDate, challenge.privateGame ? "Private" : string.Empty);
	}

	private static string SideName(int side)
	{
		return side == 1 ? "USA" : "CSA";
	}

	private void SetLabels(string scenario, string opponent, string side, string date, string turn, string saveName = "")
	{
		foreach (UILabel label in GetComponentsInChildren<UILabel>(true))
		{
			switch (label.gameObject.name)
			{
				case "Scenario": label.text = scenario; break;
				case "Opponent": label.text = opponent; break;
				case "Side": label.text = side; break;
				case "Date": label.text = date; break;
				case "Turn": label.text = turn; break;
				case "Name": label.text = saveName; break;
			}
		}
	}

	void Start()
	{
		foreach (UIButton button in GetComponentsInChildren<UIButton>(true))
			UIEventListener.Get(button.gameObject).onClick += SelectButtonPressed;
	}

	/// <summary>
	/// A local save fills GameSetup for ChooseLocalGame.ResumeGameButtonPressed; an online row
	/// becomes ChooseOnlineGame's selection.
	/// </summary>
	void SelectButtonPressed(GameObject sender)
	{
		if (state != null)
		{
			GameSetup setup = GameSetup.Instance();
			setup.SaveFile = state.Meta.SaveName;
			setup.BattleFile = state.Meta.BattleFile;
			setup.BattleName = state.Meta.BattleName;
			setup.ScenarioFile = state.Meta.ScenarioFile;
			setup.ScenarioName = state.Meta.ScenarioName;
			setup.GameType = state.Meta.AlphaPlayerType + "v" + state.Meta.BetaPlayerType;
		}
		ChooseOnlineGame.selectedChallenge = challenge;
		ChooseOnlineGame.selectedGame = pbemGame != null ? this : null;
	}

	/// <summary>
	/// Downloads the game's current turn and opens it on the board.
	/// </summary>
	public void ConfirmButtonPressed(GameObject sender)
	{
		if (pbemGame == null)
			return;
		MultiplayerEvents.RequestSent("Download");
		new PBEM(ApiUrl.GAME_ID).DownloadGame(pbemGame, PostDownloadGame);
	}

	private void PostDownloadGame(PBEMGameFile file)
	{
		int errorCode = file == null ? -1 : file.ErrorCode;
		MultiplayerEvents.RequestCallback(errorCode);
		if (errorCode != (int)PBEMError.NoError)
			return;

		GameSetup setup = GameSetup.Instance();
		setup.pbemGameFile = file;
		setup.MatchID = file.InstanceID.ToString();
		// LoadRemoteMatch makes UnityMain wait for a Hydra match instead of starting this game.
		setup.MatchSetup = MatchSetupType.NewRemoteMatch;
		setup.Faction = file.myself.Side == 1 ? Formation.FactionType.USA : Formation.FactionType.CSA;
		setup.SelectRemoteGameType();
		if (string.IsNullOrEmpty(setup.BattleFile))
			setup.BattleFile = "gettysburg.btl";
		// A game nobody has moved in yet has no state; its scenario comes from the map name.
		foreach (GameMeta meta in new BattleMeta(setup.BattleFile).Scenarios)
		{
			if (meta.ScenarioName == file.MapName)
			{
				setup.ScenarioName = meta.ScenarioName;
				setup.ScenarioFile = meta.ScenarioFile;
			}
		}
		UserPrefs.SetString("Game Type", "Online");
		RootGUIController.Instance.ChangeLevel("Board", null, false);
	}
}
