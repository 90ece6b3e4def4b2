/*
 * Shows the time left in online tournament games and changes to the Play level when it runs out.
 * Any other game removes the object in Awake. Counting is delegated to a Timer on the same object,
 * started from the game file's values.
 */
using UnityEngine;
using System;

public class TournamentTimer : MonoBehaviour {
    [SerializeField]
    TMPro.TextMeshPro _label;

    PBEMGameFile _gameFile;
    Timer _timer;

    public TournamentTimer() { }

    void Awake() {
        // Awake runs before Start, so destroying here keeps Start from reaching the game file or
        // timer.
        if (UserPrefs.GetString("Game Type", String.Empty) != "Online") {
            Destroy(gameObject);
            return;
        }

        _gameFile = GameSetup.Instance().pbemGameFile;

        if (_gameFile.CreatedBy != PBEMGameCreatedBy.Tournament) {
            Destroy(gameObject);
            return;
        }

        _timer = GetComponent<Timer>();
    }

    void Start() {
        _timer.StartTimer(_gameFile.myself.TournamentTimeLeft, _gameFile.RealTimeSinceStartup, TimerEnded);
    }

    void Update() {
        // The remaining time is cut to whole seconds before formatting.
        _label.text = GameUtils.ToShortTime((int)_timer.GetTimeLeft());
    }

    void TimerEnded() {
        RootGUIController.Instance.ChangeLevel("Play", "OP.0", false);
    }
}
