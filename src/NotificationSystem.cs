/*
 * While a user is logged in, periodically asks the server for the games list. It counts the games
 * whose turn player is the current user and shows that count on the scene's NotificationUI. One
 * instance persists across scene loads.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class NotificationSystem : MonoBehaviour {

    private static NotificationSystem _instance;

    private PBEM _pbem;

    private float _time;
    private bool  _firstTime;

    private NotificationUI _notificationUI;

    private int _availableGames;

    void Awake() {
        if (_instance == null) {
            _instance = this;
        } else {
            Destroy(gameObject);
            return;
        }

        _pbem = new PBEM(ApiUrl.GAME_ID);

        _time           = 0.0f;
        _firstTime      = false;
        _availableGames = 0;


        DontDestroyOnLoad(gameObject);
    }

    private float Period {
        get { return _availableGames > 0 ? 60.0f : 30.0f; }
    }

	void Update () {
        if (_pbem == null || _pbem.CurrentUser == string.Empty) {
            return;
        }

        _time += Time.deltaTime;
        // The first request goes out on the first frame with a logged-in user, and later ones
        // every Period seconds.
        if (!_firstTime || _time >= Period) {
            _firstTime = true;

            // Period is 30 s while no game awaits this user and 60 s once one does; e.g. time 61
            // with Period 60 leaves 1.
            _time %= Period;
            _pbem.ListGames(PostListGames);
        }
	}

    NotificationUI notificationUI {
        get {
            if (_notificationUI == null) {
                // Searched again on each access while none is found, since a scene may have no
                // NotificationUI.
                _notificationUI = FindObjectOfType<NotificationUI>();
            }
            return _notificationUI;
        }
    }

    void PostListGames(int errorCode, List<PBEMGame> games) {
        var gamesMyTurn = games.Where(obj => obj.TurnPlayer == _pbem.CurrentUser).ToList();
        _availableGames = gamesMyTurn.Count;

        if (notificationUI != null) {
            notificationUI.Show(_availableGames);
        }
    }
}
