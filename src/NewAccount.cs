/*
 * Drives a registration form. Change handlers on the email and confirm fields show or clear error
 * labels and enable Submit when their own field is valid. Update then runs every frame and
 * disables Submit again while any error label is non-empty, any field is empty, or the passwords
 * differ, so the button stays enabled only when all checks pass. OnSubmit sends the registration
 * request, and PostRegister reports the result code.
 */
using UnityEngine;
using System.Text.RegularExpressions;

public class NewAccount : MonoBehaviour {
	
	public UIInput userInput;
	public UIInput emailInput;
	public UIInput passInput;
	public UIInput confirmInput;
	public UIButton Submit;
	public Dialog errorDialog;
	public UILabel passCheck;
	public UILabel userCheck;
	public UILabel emailCheck;
	public UIToggle checkbox;
	
	
	public void Update ()
	{
		// Update only ever disables Submit. Re-enabling is left to the change handlers, and this
		// check overrides them on the next frame if another field is still invalid.
		if(!( emailCheck.GetComponent<UILabel>().text.Equals(string.Empty)) || !(userCheck.GetComponent<UILabel>().text.Equals(string.Empty)) || !(passCheck.GetComponent<UILabel>().text.Equals(string.Empty)) )
		{
			Submit.isEnabled=false;
		}
		else if(emailInput.GetComponent<UIInput>().value.Equals(string.Empty)|| userInput.GetComponent<UIInput>().value.Equals(string.Empty)|| passInput.GetComponent<UIInput>().value.Equals(string.Empty)|| string.IsNullOrEmpty(confirmInput.GetComponent<UIInput>().value) || passInput.GetComponent<UIInput>().value != confirmInput.GetComponent<UIInput>().value )
		{
			Submit.isEnabled=false;
		}
	}
	public void OnEnable()
	{
		Submit.isEnabled=false;
		EventDelegate.Add(userInput.GetComponent<UIInput>().onChange, OnUsernameChange);
		EventDelegate.Add(emailInput.GetComponent<UIInput>().onChange, OnEmailChange);
		EventDelegate.Add(passInput.GetComponent<UIInput>().onChange, OnPassChange);
		EventDelegate.Add(confirmInput.GetComponent<UIInput>().onChange, OnPasswordChange);
		EventDelegate.Add(Submit.GetComponent<UIButton>().onClick, OnSubmit);
		
	}

	public void OnEmailChange()
	{
		// No RegexOptions are passed, so matching is case-sensitive. Classes such as the top-level
		// domain part accept only lowercase letters.
		string strRegex = @"^(?!\.)(""([^""\r\\]|\\[""\r\\])*""|" + @"([-a-z0-9!#$%&'*+/=?^_`{|}~]|(?<!\.)\.)*)(?<!\.)" + @"@[a-z0-9][\w\.-]*[a-z0-9]\.[a-z][a-z\.]*[a-z]$";
		Regex re = new Regex(strRegex);
		
		string email = emailInput.GetComponent<UIInput>().value;
		Match m = re.Match(email);
		if (m.Success)
		{
			Debug.Log ("Email is valid");
			emailCheck.GetComponent<UILabel>().text= string.Empty;
			Submit.isEnabled=true;
		}
		else
		{
			emailCheck.GetComponent<UILabel>().text= "Please enter a valid email address";
			Submit.isEnabled=false;
		}
	}
	
	public void OnUsernameChange()
	{
	}
	
	public void OnPassChange()
	{
		// Editing the password clears the confirmation field, which forces it to be typed again.
		// Update keeps Submit disabled until it is.
		confirmInput.GetComponent<UIInput>().value = null;

	}
	public void OnPasswordChange()
	{
		if (passInput.GetComponent<UIInput>().value == confirmInput.GetComponent<UIInput>().value)
		{
			passCheck.GetComponent<UILabel>().text= string.Empty;
			Submit.isEnabled=true;
			
		}
		else 
		{
			passCheck.GetComponent<UILabel>().text= "Passwords do not match";
			Submit.isEnabled=false;
		}	
	}
	public void OnSubmit()
	{
		PBEM pbem = new PBEM( ApiUrl.GAME_ID );
		MultiplayerEvents.RequestSent( "Register" );
		
		pbem.Register( userInput.GetComponent<UIInput>().value, passInput.GetComponent<UIInput>().value,  GameUtils.GetCDKey( userInput.GetComponent<UIInput>().value ), emailInput.GetComponent<UIInput>().value, PostRegister );
		
	}
	private void PostRegister( int errorCode )
	{
		// Code 8 gets a specific message, and every other code is passed through as a number. Only
		// 0 is treated as success, which moves on to screen "LG.1.2".
		if( errorCode == 8 )
			MultiplayerEvents.RequestCallback( "There is an error registering that user and password." );
		else
			MultiplayerEvents.RequestCallback( errorCode );
		
		Debug.LogError( "errorCode: " + errorCode );
		if( errorCode == 0 )
		{
			Debug.Log( "created account" );
			ScreenIndex.PushScreen( "LG.1.2" );
		}
		
	}

}
