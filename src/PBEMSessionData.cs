/*
 * Holds login session state: cookies keyed by name, the username and an authenticated flag.
 * CurrentUser stays empty until AuthenticatingUser is followed by AuthenticationConfirmed.
 */
using UnityEngine;
using System.Collections.Generic;

public class PBEMSessionData : SingletonComponent<PBEMSessionData>
{
	public Dictionary<string,string> cookieJar;
	public bool authenthicated;
	string currentUser;
	
	public PBEMSessionData()
	{
		currentUser = string.Empty;
		cookieJar = new Dictionary<string, string>();
		authenthicated = false;
	}
	
	public string CurrentUser
	{
		get
		{
			if( authenthicated )
				return currentUser;
			else
				return string.Empty;
		}
	}
	
	public void SetCookie( string cookieName, string cookieValue )
	{
		cookieJar[cookieName] = cookieValue;	
	}
	
	public void AuthenticatingUser( string username )
	{
		// The session object survives scene loads from the first login attempt onward, and each
		// new attempt resets authentication.
		DontDestroyOnLoad( gameObject );
		
		currentUser = username;
		authenthicated = false;
	}
	
	public void AuthenticationConfirmed()
	{
		authenthicated = true;
	}
}
