/*
 * Keeps one persistent login helper alive across scene loads. If the user chose to save their
 * password, it logs in at startup with the stored username, password and a key derived from the
 * username. It then retries on a fixed interval until a login callback reports error code 0.
 */
using UnityEngine;

public class MPLogin : MonoBehaviour {

    private static MPLogin _instance;

    [SerializeField]
    private float _loginAttemptsIntervals;

    private PBEM _pbem;

    private float _time;

    private bool _remember;
    private bool _success;

    void Awake() {
        if (_instance == null) {
            _instance = this;
        } else {
            // A later duplicate removes itself and returns, so only the first instance ever
            // creates a client and runs Start and Update.
            Destroy(gameObject);
            return;
        }

        _time = 0.0f;

        _remember = _success = false;

        _pbem = new PBEM(ApiUrl.GAME_ID);

        DontDestroyOnLoad(gameObject);
    }

    void Start() {
        _remember = UserPrefs.GetInt("Save Password", 0) == 1;
        if (_remember) {
            _pbem.Login(UserPrefs.GetString("Username", string.Empty), 
                        UserPrefs.GetString("Password", string.Empty),
                        GameUtils.GetCDKey(UserPrefs.GetString("Username", string.Empty)),
                        PostLogin
            );
        }
    }

    void PostLogin(int errorCode) {
        if (errorCode == 0) {
            _success = true;
        }
    }

    void Update() {
        if (!_remember || _success) {
            return;
        }
        _time += Time.deltaTime;
        if (_time >= _loginAttemptsIntervals) {
            // Keeps the overshoot, e.g. an interval of 5 and a time of 5.2 leaves 0.2 toward the
            // next retry.
            _time %= _loginAttemptsIntervals;
            _pbem.Login(UserPrefs.GetString("Username", string.Empty), 
                        UserPrefs.GetString("Password", string.Empty),
                        GameUtils.GetCDKey(UserPrefs.GetString("Username", string.Empty)),
                        PostLogin
            );
        }
    }
}
