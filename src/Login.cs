/*
 * Runs the login form. OnSubmit sends the username, password and a CD key from GameUtils to
 * PBEM.Login, and PostLogin handles the result. The static LoginStarted flag ignores new submits
 * while a login is pending. It also ignores callbacks that arrive when no login is pending.
 */
using UnityEngine;

public class Login : MonoBehaviour
{
    public UIInput username;
    public UIInput textpass;
    public Dialog errorDialog;
	public UIButton login;
	/// <summary>
	/// Static, so every Login instance shares it. It stays true from OnSubmit until PostLogin runs.
	/// </summary>
	public static bool LoginStarted = false;

    public void OnEnable()
    {
		// Adds OnSubmit to the button's onClick list each time the component is enabled.
		EventDelegate.Add(login.GetComponent<UIButton>().onClick, OnSubmit);
        // Only load to last saved login information if password remember
        if (UserPrefs.GetInt("Save Password") == 1)
        {
            username.value = UserPrefs.GetString("Username", string.Empty);
            textpass.value = UserPrefs.GetString("Password", string.Empty);
        }
    }

    public void OnSubmit()
    {
		
		if (LoginStarted) {
			return;
		}

		LoginStarted = true;
        // Create a new PBEM class
        PBEM pbem = new PBEM(ApiUrl.GAME_ID);

		/* Gettting CDKEY */
		string CDKEY = GameUtils.GetCDKey(username.GetComponent<UIInput>().value);

        /* Saving Password */
        if (UserPrefs.GetInt("Save Password") == 1)
        {
            UserPrefs.SetString("Username", username.value);
            UserPrefs.SetString("Password", textpass.value);
        }

		// Raises the sent event before the request, so listeners hear of it before any callback.
		MultiplayerEvents.RequestSent("Login");

		pbem.Login(username.GetComponent<UIInput>().value, textpass.GetComponent<UIInput>().value, CDKEY, PostLogin);
    }

    private void PostLogin(int errorCode)
    {
		if (!LoginStarted) {
			return;
		}
		// The flag is cleared before the outcome is known, so a failed login can be submitted
		// again.
		LoginStarted = false;

        MultiplayerEvents.RequestCallback(errorCode);

        if (errorCode == 0)
        {
            RootGUIController rootUI = RootGUIController.Instance;
            if (this.textpass != null)
            {
                this.textpass.GetComponent<UIInput>().value = null;
            }

            // On error code 0 the password field is cleared and the Play level is loaded. Any
            // other code ends here, after the callback event has carried its message.
            rootUI.ChangeLevel("Play", "OP.0");
        }
        else
        {
            return;
        }
    }
}
