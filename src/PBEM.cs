/*
 * A client for a play-by-email game server. Each request method builds a URL for one server
 * endpoint, sends it, and passes the finished request to a matching private Post handler, which
 * parses the reply and calls the caller's callback. All requests share session state in the
 * PBEMSessionData singleton: every request sends the stored cookies, and every reply's Set-Cookie
 * headers update them, so the login session carries across calls. Most replies are plain text with
 * a numeric error code on the first line and JSON on the second. Login checks the client version
 * before it authenticates. The classes below the client hold parsed challenges, games and game
 * files.
 */
using System.Collections;
using UnityEngine;
using System;
using System.Collections.Generic;
using Debug = UnityEngine.Debug;
using System.Text;

public class PBEM
{
	/// <summary>
	/// Passed to the URL builder and sent as the GameName parameter by the challenge calls.
	/// </summary>
	private string gameName;
	private ApiUrlBuilder urlBuilder;
    /// <summary>
    /// Starts at 1 and is replaced by PlayerTorletroID when a login reply parses; only PingServer's
    /// URL path uses it.
    /// </summary>
    private int userID = 1;
	
	public PBEM(string gameName)
	{
		this.gameName = gameName;
		this.urlBuilder = new ApiUrlBuilder(this.gameName);
	}

	/// <summary>
	/// Read live from the session singleton each time; PostListGames compares player names against
	/// it to pick out the local player.
	/// </summary>
	public string CurrentUser
	{
		get { return SingletonComponent<PBEMSessionData>.Instance.CurrentUser; }
	}

	/// <summary>
	/// Copies every Set-Cookie header into the session cookie jar, which AddRequestHeaders sends
	/// back on later requests. For example, "Set-Cookie: sid=abc; path=/" is split at ':' to "
	/// sid=abc; path=/", cut at ';' to " sid=abc", trimmed, and stored as key sid, value abc.
	/// </summary>
	private void ProcessResponseHeaders(HTTP.Request request)
	{
		// With no response there are no headers, so the cookie jar is left unchanged.
		if (request.response == null) { 
			return; 
		}

		string[] headers = request.response.GetHeaders();
		foreach (string header in headers) {
			// The header name is lowercased first, so "Set-Cookie" matches in any letter case.
			if (header.ToLower().StartsWith("set-cookie")) {
				string cookie = header.Split(':')[1];
				if (cookie.Contains(";")) {
					cookie = cookie.Split(';')[0];
				}
				cookie = cookie.Trim();
				string key = cookie.Split('=')[0];
				string value = cookie.Split('=')[1];
				SingletonComponent<PBEMSessionData>.Instance.SetCookie(key, value);
			}
		}
	}

	/// <summary>
	/// Every request sends one Cookie header built from the whole jar, for example
	/// "sid=abc;lang=en;" with a trailing semicolon. The header is still added, as an empty string,
	/// when the jar is empty. Only PingServer passes auth as true.
	/// </summary>
	private void AddRequestHeaders(HTTP.Request request, bool auth = false)
	{
		string cookies = string.Empty;
		Dictionary<string,string> cookieJar = SingletonComponent<PBEMSessionData>.Instance.cookieJar;
		foreach (string key in cookieJar.Keys) {
			cookies += key + "=" + cookieJar[key] + ";";
		}
		request.AddHeader("Cookie", cookies);

		if (auth) {
			string value = "<client-id>:<client-secret>";
			// HTTP Basic authentication needs the id:secret pair as UTF-8 bytes in Base64, after
			// the word "Basic ".
			byte[] byteValue = System.Text.Encoding.UTF8.GetBytes(value);
			string encodedValue = System.Convert.ToBase64String(byteValue);
			request.AddHeader("Authorization", "Basic " + encodedValue);
		}
	}

	/// <summary>
	/// Turns a reply into the integer code that handlers compare with PBEMError.NoError. It returns
	/// -1 when there is no response, 1 when the body is empty, and -1 when the body starts with
	/// '&lt;'. Otherwise it parses the first line, so "0\n[...]" gives 0.
	/// </summary>
	private int GetResponseErrorCode(HTTP.Request request)
	{
		if (request.response == null) {
			return -1;
		}

		string text = request.response.Text;
		if (String.IsNullOrEmpty(text) == true) {
			return 1;
		}

		// A body starting with '<' is markup, not the code-and-payload format, so it is logged and
		// treated as a failure.
		if (text[0] == '<') {
			Debug.LogError("Error from server:" + text);
			return -1;
		}

		// int.Parse throws FormatException if the first line is not a whole number.
		int errorCode = int.Parse(text.Split('\n')[0].Trim());
		return errorCode;
	}

	/// <summary>
	/// Returns the second line of the body. A body with no newline makes the [1] index throw
	/// IndexOutOfRangeException.
	/// </summary>
	private string GetSerialErrorCode(HTTP.Request request)
	{
		if (request.response == null) {
			return string.Empty;
		}

		string text = request.response.Text;
		string serialErrorCode = text.Split('\n')[1];
		return serialErrorCode;
	}
	
	/// <summary>
	/// Asks info.php for the server's client version. The callback gets the error code, plus the
	/// version string, which stays empty unless the code is NoError.
	/// </summary>
	public void CheckClientVersion(Action<int, string> callback)
	{
		ApiUrl url = urlBuilder.NewApiUrl("info.php");
		HTTP.Request request = new HTTP.Request("get", url.ToString());
		AddRequestHeaders(request);
		request.Send((completedRequest) => {
			PostCheckClientVersion(request, callback);
		});
	}

	private void PostCheckClientVersion(HTTP.Request request, Action<int, string> callback)
	{
		ProcessResponseHeaders(request);
		int errorCode = GetResponseErrorCode(request);
		string clientVersion = string.Empty;
		if (errorCode == (int) PBEMError.NoError) {
			// On success the second line holds a JSON object, and its clientVersion entry is read
			// as a string.
			string json = request.response.Text.Split('\n')[1];
			Hashtable responseArray = JSON.JsonDecode(json) as Hashtable;
			clientVersion = (string) responseArray["clientVersion"];
		}
		
		if (callback != null) {
			callback(errorCode, clientVersion);
		}
	}

	/// <summary>
	/// Sends the serial number and the serial service password as query parameters. The callback
	/// gets true only when the reply code equals NoError.
	/// </summary>
	public void VerifySerial(string serialNumber, Action<bool> callback)
	{
		ApiUrl url = urlBuilder.NewApiUrl("serial_information.php")
			.AddParam("serialNum", serialNumber).AddParam("password", "<serial-service-password>");
		HTTP.Request request = new HTTP.Request("get", url.ToString());
		AddRequestHeaders(request);
		request.Send((completedRequest) => {
			PostVerifySerial(request, callback);
		});
	}

	private void PostVerifySerial(HTTP.Request request, Action<bool> callback)
	{
		ProcessResponseHeaders(request);
		int errorCode = GetResponseErrorCode(request);
		if (callback != null) {
			callback(errorCode == (int) PBEMError.NoError);
		}
	}

	/// <summary>
	/// Only clears the authenticated flag. The cookie jar and the stored serial are not changed
	/// here.
	/// </summary>
	public void Logout()
	{
		SingletonComponent<PBEMSessionData>.Instance.authenthicated = false;
	}

	/// <summary>
	/// Second stage of Login, run when the version check finishes. A non-zero code, or a server
	/// version that sorts after BuildNumber.Version, is reported through MultiplayerEvents and ends
	/// the login there. In that case Login's own callback is never called. Versions are compared as
	/// strings, so a server "1.3" against a client "1.2" gives a positive result and login stops.
	/// </summary>
	void PostCheckVersion(int no, string version, string username, string password, string serialNumber, Action<int> callback)
    {
        if (no != 0) {
			MultiplayerEvents.RequestCallback(no);
			return;
		}
		if (version.CompareTo(BuildNumber.Version) > 0) {
			MultiplayerEvents.RequestCallback("Client is outdated. Please update the client.");
			return;
		}

        ApiUrl url;
        // There are three ways to authenticate. Non-Steam builds use auth.php with the serial that
        // was passed in. Steam builds use auth_steam.php with the serial saved in UserPrefs by an
        // earlier PostLogin, ignoring the argument. If no serial is saved yet, they send "new".
        if (!Development.SteamBuild)
        {
            url = urlBuilder.NewApiUrl("auth.php").AddParam("login", username).AddParam("password", password).AddParam("serialNum", serialNumber);
        }
        else if (UserPrefs.GetString("Serial", string.Empty) != string.Empty)
        {
            url = urlBuilder.NewApiUrl("auth_steam.php").AddParam("login", username).AddParam("password", password).AddParam("serialNum", UserPrefs.GetString("Serial", string.Empty));
        }
        else
        {
            url = urlBuilder.NewApiUrl("auth_steam.php").AddParam("login", username).AddParam("password", password).AddParam("serialNum", "new");
        }

        // The username is recorded before the request is sent; PostLogin confirms it only when the
        // reply code is NoError.
        SingletonComponent<PBEMSessionData>.Instance.AuthenticatingUser(username);

        HTTP.Request request = new HTTP.Request("get", url.ToString());
        AddRequestHeaders(request);
        request.Send((completedRequest) =>
        {
            PostLogin(request, callback);
        });
    }

    /// <summary>
    /// Two requests run in sequence: the version check, then the authentication request. The
    /// callback is reached only through PostLogin.
    /// </summary>
    public void Login(string username, string password, string serialNumber, Action<int> callback)
    {
		// サーバーバージョンチェック
		CheckClientVersion((no, version) => PostCheckVersion(no, version, username, password, serialNumber, callback));
    }

	/// <summary>
	/// Confirms the session on NoError. It then tries to read the second line whatever the code
	/// was: a JSON array whose first object gives SerialNum, stored as the "Serial" pref, and
	/// PlayerTorletroID, stored in userID. Any parse failure, such as a missing line, a missing
	/// response or a bad number, is caught and logged, and the callback still gets the error code.
	/// </summary>
	private void PostLogin(HTTP.Request request, Action<int> callback)
	{
		ProcessResponseHeaders(request);
		int errorCode = GetResponseErrorCode(request);
		if (errorCode == (int) PBEMError.NoError) {
			SingletonComponent<PBEMSessionData>.Instance.AuthenticationConfirmed();
		}

        try
        {
            string json = request.response.Text.Split('\n')[1];
            ArrayList responseArray = JSON.JsonDecode(json) as ArrayList;
            Hashtable responseHash = responseArray[0] as Hashtable;

            UserPrefs.SetString("Serial", responseHash["SerialNum"] as string);

            //get PlayerTorletroID from Server
            int PlayerTorletroID = int.Parse(responseHash["PlayerTorletroID"] as string);
            userID = PlayerTorletroID;
        }
        catch
        {
            Debug.Log("Could not parse json");
        }

        if (callback != null)
        {
			callback(errorCode);
		}
	}
	
	/// <summary>
	/// Non-Steam builds send the serial to register.php. Steam builds call register_steam.php
	/// without any serial. The callback gets the raw reply code.
	/// </summary>
	public void Register(string username, string password, string serialNumber, string email, Action<int> callback)
	{
        ApiUrl url;
        if (!Development.SteamBuild)
            url = urlBuilder.NewApiUrl("register.php").AddParam("serialNum", serialNumber).AddParam("login", username).AddParam("password", password).AddParam("email", email);
        else
            url = urlBuilder.NewApiUrl("register_steam.php").AddParam("login", username).AddParam("password", password).AddParam("email", email);

        HTTP.Request request = new HTTP.Request("get", url.ToString());
		AddRequestHeaders(request);
		request.Send((completedRequest) => {
			PostRegister(request, callback);
		});
	}

	private void PostRegister(HTTP.Request request, Action<int> callback)
	{
		ProcessResponseHeaders(request);
		int errorCode = GetResponseErrorCode(request);
		if (callback != null) {
			callback(errorCode);
		}
	}

    /// <summary>
    /// Creates a challenge. The settings go in query parameters and a form body is POSTed alongside
    /// them. The password parameter is added only when it is non-empty, and a null invitedPlayers
    /// list is treated as empty.
    /// </summary>
    public void IssueChallenge(string mapName, int playerCount, int sidesCount, int challengerSide, string password,
													bool paired, Action<int> callback, int productID = 0, string[] invitedPlayers = null)
	{
		if (invitedPlayers == null) {
			invitedPlayers = new string[0];
		}

		ApiUrl url = urlBuilder.NewApiUrl("issue_challenge.php");
		url.AddParam("GameName", gameName);
		url.AddParam("Paired", paired ? 1 : 0);
		url.AddParam("PlayersNum", playerCount);
		url.AddParam("SidesNum", sidesCount);
		url.AddParam("ProductID", productID);
		url.AddParam("ChallengerSide", challengerSide);
		if (password.Length > 0) {
			url.AddParam("ChallengePassword", password);
		}

		// The names are joined with commas and no trailing comma, so ["ann", "bob"] becomes
		// "ann,bob".
		if (invitedPlayers.Length > 0) {
			string players = string.Empty;
			for (int i = 0; i < invitedPlayers.Length; i++) {
				players += invitedPlayers[i];
				if (i < invitedPlayers.Length - 1) {
					players += ",";
				}
			}
			url.AddParam("InvitedPlayers", players);
		}

		// The map name is wrapped in a one-entry JSON object. Its CRC32 is computed over that
		// exact text and sent with it.
		string mapMiscData = "{\"MapName\": \"" + mapName + "\"}";
		var uncompressedCrc = CRC32.CrcHash(mapMiscData);
		url.AddParam("MiscData", mapMiscData);
		url.AddParam("MiscDataCRC32", uncompressedCrc);

		// The game data starts as an empty JSON object. FileSize and CRC32 are taken from
		// playFields.data, the URL-encoded form body that is actually sent, not from the raw "{}".
		string dummyGameData = "{}";
		WWWForm playFields = new WWWForm();
		playFields.AddField("GameData", dummyGameData);
		uint crc32 = CRC32.CrcHash(playFields.data);
		var uploadSize = playFields.data.Length;
		url.AddParam("FileSize", uploadSize);
		url.AddParam("CRC32", crc32);

		HTTP.Request request = new HTTP.Request("post", url.ToString(), playFields);
		AddRequestHeaders(request);
		request.Send((completedRequest) => {
			PostIssueChallenge(request, callback);
		});
	}

	private void PostIssueChallenge(HTTP.Request request, Action<int> callback)
	{
		ProcessResponseHeaders(request);
		int errorCode = GetResponseErrorCode(request);
		if (callback != null) {
			callback(errorCode);
		}
	}
	
	/// <summary>
	/// Sends the challenge ID to cancel_challenge.php, and the callback gets the reply code.
	/// </summary>
	public void CancelChallenge(int challengeID, Action<int> callback)
	{
		ApiUrl url = urlBuilder.NewApiUrl("cancel_challenge.php").AddParam("ChallengeID", challengeID);
		HTTP.Request request = new HTTP.Request("get", url.ToString());
		AddRequestHeaders(request);
		request.Send((completedRequest) => {
			PostCancelChallenge(request, callback);
		});
	}

	private void PostCancelChallenge(HTTP.Request request, Action<int> callback)
	{
		ProcessResponseHeaders(request);
		int errorCode = GetResponseErrorCode(request);
		if (callback != null) {
			callback(errorCode);
		}
	}

	/// <summary>
	/// Asks when the server's data last changed. The request goes to the versioned REST path in
	/// url2, built from ApiUrl.Host, ApiUrl.GAME_ID and userID, and it carries Basic authentication
	/// as well as the cookies.
	/// </summary>
	public void PingServer(Action callback)
	{
		ApiUrl url = urlBuilder.NewApiUrl("list_challenges.php").AddParam("GameName", gameName);
        string url2 = ApiUrl.Host + "/v1/client/lastchangedate/gameurl/" + ApiUrl.GAME_ID + "/userid/" + userID;
        HTTP.Request request = new HTTP.Request("get", url2);
		AddRequestHeaders(request, auth:true);
		request.Send((completedRequest) => {
			PostPingServer(request, callback);
		});
	}

	/// <summary>
	/// This reply is JSON on the first line, holding ErrorCode and LastChangeDate. It is not the
	/// code-then-payload format, so GetResponseErrorCode is not used. The callback fires only when
	/// the code is NoError and the date differs from the saved "LastChangeDate" pref. The new date
	/// is saved first, so an identical later reply does not fire it again. Because the pref
	/// defaults to empty, the first successful ping with a non-empty date fires it.
	/// </summary>
	public void PostPingServer(HTTP.Request request, Action callback)
	{
		ProcessResponseHeaders(request);
		string json = request.response.Text.Split('\n')[0];

        Hashtable responseHash = JSON.JsonDecode(json) as Hashtable;

        int errorCode = (int)responseHash["ErrorCode"];
        if (errorCode == (int)PBEMError.NoError)
        {
            if (UserPrefs.GetString("LastChangeDate", string.Empty) != (string)responseHash["LastChangeDate"])
            {
                UserPrefs.SetString("LastChangeDate", (string)responseHash["LastChangeDate"]);
                //server changed
                //refresh challenge list and game list
                if (callback != null)
                {
                    callback();
                }
            }
        }        
	}
	
	/// <summary>
	/// The ChallengerName filter is sent only when challenger is non-empty; the default of "" lists
	/// all challenges for this game.
	/// </summary>
	public void ListChallenges(Action<int, List<PBEMChallenge>> callback, string challenger = "")
	{
		ApiUrl url = urlBuilder.NewApiUrl("list_challenges.php").AddParam("GameName", gameName);
		if (challenger.Length > 0) {
			url.AddParam("ChallengerName", challenger);
		}
		
		HTTP.Request request = new HTTP.Request("get", url.ToString());
		AddRequestHeaders(request);
		request.Send((completedRequest) => {
			PostListChallenges(request, callback);
		});
	}

	/// <summary>
	/// On any error code the callback gets an empty list. Otherwise each element of the second
	/// line's JSON array is parsed on its own. An element that throws is logged and left out, so
	/// one bad entry does not drop the rest.
	/// </summary>
	private void PostListChallenges(HTTP.Request request, Action<int, List<PBEMChallenge>> callback)
	{
		ProcessResponseHeaders(request);
		int errorCode = GetResponseErrorCode(request);
		if (errorCode != (int) PBEMError.NoError) {
			if (callback != null) {
				callback(errorCode, new List<PBEMChallenge>());
			}
			return;
		}

		List<PBEMChallenge> challenges = new List<PBEMChallenge>();

		string json = request.response.Text.Split('\n')[1];
		ArrayList challengeArray = JSON.JsonDecode(json) as ArrayList;
		//check null
        if (challengeArray == null)
        {
            if (callback != null)
            {
                callback(errorCode, new List<PBEMChallenge>());
            }
            return;
        }
		foreach(object item in challengeArray) {
			bool correctGame = false;
			PBEMChallenge addChallenge = new PBEMChallenge();
            try 
            {
                Hashtable challengeHash = item as Hashtable;

                // An item that is not an object is logged here. The indexer on the next line then
                // throws, and the catch drops the item.
                if (challengeHash == null)
                {
                    Debug.Log("Could not parse challenge");
                }
                // Numeric fields arrive as strings and are parsed; Private and Paired must already
                // be booleans or the casts throw.
                addChallenge.id = int.Parse((string)challengeHash["ChallengeID"]);
                addChallenge.challengerPlayer = (string)challengeHash["ChallengerName"];
                addChallenge.productID = int.Parse((string)challengeHash["ProductID"]);
                addChallenge.playerCount = int.Parse((string)challengeHash["PlayersNum"]);
                addChallenge.sidesCount = int.Parse((string)challengeHash["SidesNum"]);
                addChallenge.nextPlayer = (string)challengeHash["PlayerNext"];
                addChallenge.gameName = (string)challengeHash["GameName"];
                addChallenge.privateGame = (bool)challengeHash["Private"];
                addChallenge.paired = (bool)challengeHash["Paired"];
                addChallenge.issueDate = (string)challengeHash["IssueDate"];

                // MiscData is a JSON string inside the JSON, so it is decoded a second time to get
                // MapName.
                Hashtable miscData = JSON.JsonDecode((string)challengeHash["MiscData"]) as Hashtable;
                string mapName = (string)miscData["MapName"];
                addChallenge.mapName = mapName;

                ArrayList players = challengeHash["Players"] as ArrayList;
                List<ChallengePlayer> newPlayers = new List<ChallengePlayer>();
                foreach (object aPlayer in players)
                {
                    Hashtable playerHash = aPlayer as Hashtable;
                    ChallengePlayer akPlayer = new ChallengePlayer();
                    akPlayer.Name = (string)playerHash["Name"];
                    akPlayer.Side = int.Parse((string)playerHash["Side"]);
                    // Awards goes through ToString, so it parses whether it was decoded as a
                    // number or as a string.
                    akPlayer.Awards = int.Parse(playerHash["Awards"].ToString());
                    newPlayers.Add(akPlayer);
                    // challengerSide comes from the player whose name matches the challenger. If
                    // none matches, it keeps the default 0.
                    if (akPlayer.Name == addChallenge.challengerPlayer)
                    {
                        addChallenge.challengerSide = akPlayer.Side;
                    }
                }
                addChallenge.players = newPlayers.ToArray();

                correctGame = true;
            }
            catch 
            { 
                Debug.Log("Could not parse challenge"); 
                correctGame = false;
            }

			if (correctGame) {
				challenges.Add(addChallenge);
			}
		}

		if (callback != null) {
			callback(errorCode, challenges);
		}
	}

	/// <summary>
	/// The callback gets true only when check_challenge_password.php answers NoError.
	/// </summary>
	public void CheckChallengePassword(int challengeID, string password, Action<bool> callback)
	{
		ApiUrl url = urlBuilder.NewApiUrl("check_challenge_password.php");
		url.AddParam("ChallengeID", challengeID);
		url.AddParam("ChallengePassword", password);
		HTTP.Request request = new HTTP.Request("get", url.ToString());
		AddRequestHeaders(request);
		request.Send((completedRequest) => {
			PostCheckPassword(request, callback);
		});
	}

	private void PostCheckPassword(HTTP.Request request, Action<bool> callback)
	{
		ProcessResponseHeaders(request);
		int errorCode = GetResponseErrorCode(request);
		if (callback != null) {
			callback(errorCode == (int) PBEMError.NoError);
		}
	}

	/// <summary>
	/// Joins a challenge on the chosen side. The password is sent only when non-empty. MiscData is
	/// rebuilt from the challenge's map name, and its CRC32 goes in both MiscDataCRC32 and
	/// PreviousMiscDataCRC32.
	/// </summary>
	public void AcceptChallenge(PBEMChallenge challenge, string challengePassword, int side, string nextPlayer, Action<int> callback)
	{
		ApiUrl url = urlBuilder.NewApiUrl("accept_challenge.php");
		url.AddParam("ChallengeID", challenge.id);
		if (challengePassword.Length > 0) {
			url.AddParam("ChallengePassword", challengePassword);
		}
		url.AddParam("PlayerSide", side);
		url.AddParam("PlayerNext", nextPlayer);
		string mapMiscData = "{\"MapName\": \"" + challenge.mapName + "\"}";
		uint uncompressedCrc = CRC32.CrcHash(mapMiscData);
		url.AddParam("MiscData", mapMiscData);
		url.AddParam("MiscDataCRC32", uncompressedCrc);
		url.AddParam("PreviousMiscDataCRC32", uncompressedCrc);
		
		HTTP.Request request = new HTTP.Request("get", url.ToString());
		AddRequestHeaders(request);
		request.Send((completedRequest) => {
			PostAcceptChallenge(request, callback);
		});
	}

	/// <summary>
	/// On success a confirmation message goes through MultiplayerEvents before the callback gets
	/// the code.
	/// </summary>
	private void PostAcceptChallenge(HTTP.Request request, Action<int> callback)
	{
		ProcessResponseHeaders(request);
		int errorCode = GetResponseErrorCode(request);

        //hack for accept message
        if (errorCode == (int)PBEMError.NoError)
        {
            MultiplayerEvents.RequestCallback("The game has been added to your current games list");
        }

        if (callback != null) {
			callback(errorCode);
		}
	}
	
	/// <summary>
	/// The callback gets true only when start_challenge.php answers NoError.
	/// </summary>
	public void StartChallenge(int challengeID, Action<bool> callback)
	{
		ApiUrl url = urlBuilder.NewApiUrl("start_challenge.php");
		url.AddParam("ChallengeID", challengeID);

		HTTP.Request request = new HTTP.Request("get", url.ToString());
		AddRequestHeaders(request);
		request.Send((completedRequest) => {
			PostStartChallenge(request, callback);
		});
	}

	private void PostStartChallenge(HTTP.Request request, Action<bool> callback)
	{
		ProcessResponseHeaders(request);
		int errorCode = GetResponseErrorCode(request);
		if (callback != null) {
			callback(errorCode == (int) PBEMError.NoError);
		}
	}

	public void ListGames(Action<int, List<PBEMGame>> callback)
	{
		ApiUrl url = urlBuilder.NewApiUrl("games_list.php");
		HTTP.Request request = new HTTP.Request("get", url.ToString());
		AddRequestHeaders(request);
		request.Send((completedRequest) => {
			PostListGames(request, callback);
		});
	}

	/// <summary>
	/// On any error code the callback gets an empty list. Otherwise each game object is parsed
	/// inside its own try, and any game that throws is logged and skipped. A null or non-array
	/// payload gives an empty list with the NoError code.
	/// </summary>
	private void PostListGames(HTTP.Request request, Action<int, List<PBEMGame>> callback)
	{
		ProcessResponseHeaders(request);
		int errorCode = GetResponseErrorCode(request);
		if (errorCode != (int) PBEMError.NoError) {
			if (callback != null) {
				callback(errorCode, new List<PBEMGame>());
			}
			return;
		}

		string json = request.response.Text.Split('\n')[1];
		
		ArrayList gamesArray = JSON.JsonDecode(json) as ArrayList;
		List<PBEMGame> games = new List<PBEMGame>();

		if (gamesArray != null) {
			foreach (object item in gamesArray) {
				Hashtable gameHash = item as Hashtable;
				PBEMGame addGame = new PBEMGame();
				// Each game is stamped with Time.realtimeSinceStartup when it is parsed.
				// DownloadGame copies the stamp into the PBEMGameFile.
				addGame.RealTimeSinceStartup = Time.realtimeSinceStartup;

				bool correctGame = false;
                try
                {
                    addGame.ChallengeID = gameHash.GetInt("ChallengeID");
                    addGame.InstanceID = gameHash.GetInt("InstanceID");
                    addGame.Status = gameHash.GetString("Status");
                    addGame.GameName = gameHash.GetString("GameName");
                    addGame.TurnNum = gameHash.GetInt("TurnNum");
                    addGame.TurnSide = gameHash.GetInt("TurnSide");
                    addGame.TurnPlayer = gameHash.GetString("TurnPlayer");
                    addGame.LastTurnSide = gameHash.GetInt("LastTurnSide");
                    addGame.LastMovePlayer = gameHash.GetString("LastMovePlayer");
                    addGame.LastChangeDate = gameHash.GetString("LastChangeDate");
                    addGame.GameOver = gameHash.GetBool("GameOver");
                    // GetEnum parses the string as a PBEMGameCreatedBy name, and an unknown name
                    // throws, which skips the game.
                    addGame.CreatedBy = (PBEMGameCreatedBy)gameHash.GetEnum("CreatedBy");
                    addGame.GameOverDate = gameHash.GetString("GameOverDate");

                    // WinningSide is read only for finished games and otherwise stays 0.
                    if (addGame.GameOver)
                    {
                        addGame.WinningSide = gameHash.GetInt("WinningSide");
                    }

                    //MiscData includes the MapName;
                    string gzLocalGamePath = gameHash.GetString("MiscData");
                    // The nested MiscData text is decoded into a Hashtable, and its MapName entry
                    // gives the map.
                    var mapName = JSON.JsonDecode(gzLocalGamePath) as Hashtable;
                    addGame.mapName = mapName.GetString("MapName");

                    Hashtable[] players = gameHash.GetArray<Hashtable>("Players");
                    List<GamePlayer> aGamePlayers = new List<GamePlayer>();
                    foreach (Hashtable aPlayer in players)
                    {
                        GamePlayer addPlayer = new GamePlayer();
                        addPlayer.Name = aPlayer.GetString("Name");
                        addPlayer.Side = aPlayer.GetInt("Side");
                        addPlayer.Active = aPlayer.GetBool("Active");
                        addPlayer.Viewed = aPlayer.GetBool("Viewed");
                        addPlayer.Awards = aPlayer.GetInt("Awards");

                        // TournamentTimeLeft is read only for tournament games and otherwise stays
                        // 0.
                        if (addGame.CreatedBy == PBEMGameCreatedBy.Tournament)
                        {
                            addPlayer.TournamentTimeLeft = aPlayer.GetInt("TournamentTimeLeft");
                        }
                        // myself stays null when the current user is not among the players.
                        if (addPlayer.Name == CurrentUser)
                        {
                            addGame.myself = addPlayer;
                        }
                        aGamePlayers.Add(addPlayer);
                    }
                    addGame.players = aGamePlayers.ToArray();
                    correctGame = true;
                }
                catch
                {
                    Debug.Log("Could not parse game");
                    correctGame = false;
                }
				if (correctGame) {
					games.Add(addGame);
				}
			}
		}

		if (callback != null) {
			callback(errorCode, games);
		}
	}

	/// <summary>
	/// The viewed value defaults to 1 and is sent as given; the callback gets the reply code.
	/// </summary>
	public void MarkGameViewed(int instanceID, Action<int> callback, int viewed = 1)
	{
		ApiUrl url = urlBuilder.NewApiUrl("mark_game_viewed.php").AddParam("InstanceID", instanceID).AddParam("Viewed", viewed);
		HTTP.Request request = new HTTP.Request("get", url.ToString());
		AddRequestHeaders(request);
		request.Send((completedRequest) => {
			PostMarkViewed(request, callback);
		});
	}

	private void PostMarkViewed(HTTP.Request request, Action<int> callback)
	{
		ProcessResponseHeaders(request);
		int errorCode = GetResponseErrorCode(request);
		if (callback != null) {
			callback(errorCode);
		}
	}

	/// <summary>
	/// InstanceID is sent only when the caller passes something other than the default -1.
	/// </summary>
	public void LeaveChallenge(int challengeID, Action<bool> callback, int instanceID = -1)
	{
		ApiUrl url = urlBuilder.NewApiUrl("leave_challenge.php").AddParam("ChallengeID", challengeID);
		if (instanceID != -1) {
			url.AddParam("InstanceID", instanceID);
		}
		HTTP.Request request = new HTTP.Request("get", url.ToString());
		AddRequestHeaders(request);
		request.Send((completedRequest) => {
			PostLeaveChallenge(request, callback);
		});
	}

	private void PostLeaveChallenge(HTTP.Request request, Action<bool> callback)
	{
		ProcessResponseHeaders(request);
		int errorCode = GetResponseErrorCode(request);
		if (callback != null) {
			callback(errorCode == (int) PBEMError.NoError);
		}
	}

	/// <summary>
	/// The listed game is passed through to the handler, so the downloaded file can take its turn
	/// and player details from it.
	/// </summary>
	public void DownloadGame(PBEMGame game, Action<PBEMGameFile> callback)
	{
		ApiUrl url = urlBuilder.NewApiUrl("download_instance.php").AddParam("InstanceID", game.InstanceID);
		HTTP.Request request = new HTTP.Request("get", url.ToString());
		AddRequestHeaders(request);
		request.Send((completedRequest) => {
			PostDownloadGame(request, game, callback);
		});
	}

	/// <summary>
	/// Success is a body starting with "GameData=". That body is URL-unescaped and the 9-character
	/// prefix is removed, so "GameData=a%20b" gives "a b". Turn, side, players and map are copied
	/// from the listed PBEMGame, not from the download. Any other body sets only ErrorCode, from
	/// the usual first-line code. With no response at all the callback gets null.
	/// </summary>
	private void PostDownloadGame(HTTP.Request request, PBEMGame game, Action<PBEMGameFile> callback)
	{
		ProcessResponseHeaders(request);
		if (request.response == null) {
			if (callback != null) {
				callback(null);
			}
			return;
		}

		string responseText = request.response.Text;

		PBEMGameFile file = new PBEMGameFile();
		file.RealTimeSinceStartup = game.RealTimeSinceStartup;
		if(responseText.StartsWith("GameData="))
		{
			file.ErrorCode = (int) PBEMError.NoError;
			string text = WWW.UnEscapeURL(request.response.Text);
			string data = text.Substring(9);
			file.Data = data;
			file.PlayerNext = game.TurnPlayer;
			file.InstanceID = game.InstanceID;
			file.SideNext = game.TurnSide;
			file.TurnNum = game.TurnNum;
			file.GameOver = game.GameOver;
			file.WinningSide = game.WinningSide;
            file.MapName = game.mapName;
            file.players = game.players;
            file.CreatedBy = game.CreatedBy;
            file.myself = game.myself;
        } 
		else 
		{
			file.ErrorCode = GetResponseErrorCode(request);
		}

		if (callback != null) {
			callback(file);
		}
	}

	
	/// <summary>
	/// Posts the game data as a form field, with FileSize and CRC32 taken from the encoded form
	/// body. TurnNum is sent one higher than the file's turn. WinningSide is added only for
	/// finished games. For tournament games, each score goes in a one-based parameter: a two-entry
	/// ScoreSide array sends ScoreSide1 and ScoreSide2.
	/// </summary>
	public void UploadGame(PBEMGameFile gameFile, bool resigned, string playerNext, int SideNext, Action<int> callback)
	{
		ApiUrl url = urlBuilder.NewApiUrl("upload_instance.php");
		url.AddParam("PlayerNext", playerNext);
		url.AddParam("SideNext", SideNext);
		
		string mapMiscData = "{\"MapName\": \"" + gameFile.MapName + "\"}";
		uint uncompressedCrc = CRC32.CrcHash(mapMiscData);

		WWWForm playFields = new WWWForm();
		playFields.AddField("GameData", gameFile.Data);
		
		var uploadSize = playFields.data.Length;

		//calculate CRC32
		uint crc32 = CRC32.CrcHash(playFields.data);

		url.AddParam("InstanceID", gameFile.InstanceID).
				AddParam("MiscData", mapMiscData).
				AddParam("MiscDataCRC32", uncompressedCrc).
				AddParam("TurnNum", gameFile.TurnNum + 1).
				AddParam("GameOver", gameFile.GameOver).
				AddParam("Resigned", resigned);

		if (gameFile.GameOver) {
			url.AddParam("WinningSide", gameFile.WinningSide);
		}

		if (gameFile.CreatedBy == PBEMGameCreatedBy.Tournament) {
			for (int i = 0; i < gameFile.ScoreSide.Length; i++) {
				url.AddParam("ScoreSide" + (i + 1).ToString(), gameFile.ScoreSide[i]);
			}
		}

		url.AddParam("FileSize", uploadSize).
				AddParam("CRC32", crc32);


		HTTP.Request request = new HTTP.Request("post", url.ToString(), playFields);
		AddRequestHeaders(request);
		request.Send((completedRequest) => {
			PostUploadGame(request, callback);
		});

	}

	/// <summary>
	/// The callback gets the upload's reply code.
	/// </summary>
	private void PostUploadGame(HTTP.Request request, Action<int> callback)
	{
		ProcessResponseHeaders(request);
		int errorCode = GetResponseErrorCode(request);
		if (callback != null) {
			callback(errorCode);
		}
	}
}

/// <summary>
/// One open challenge as PostListChallenges fills it, with the map name taken from the decoded
/// MiscData.
/// </summary>
public class PBEMChallenge
{
	public int id;
	public int productID;
	public string gameName;
	public string mapName;
	public bool paired;
	public bool privateGame;
	public int playerCount;
	public int sidesCount;
	public string challengerPlayer;
	public int challengerSide;
	public string[] invitedPlayers;
	public ChallengePlayer[] players;
	public string nextPlayer;
	public string issueDate;
}

/// <summary>
/// One game from the games list. RealTimeSinceStartup is the local clock when the list was parsed,
/// and myself is the current user's entry, or null.
/// </summary>
public class PBEMGame
{
	public int ChallengeID; 
	public int InstanceID;
	public string GameName;
	public string Status;
	public int TurnNum;
	public int LastTurnSide;
	public int TurnSide;
	public string TurnPlayer;
	public string LastMovePlayer;
	public string mapName;
	public GamePlayer[] players;
	public bool GameOver;
	public int WinningSide;
	public string GameOverDate;
	public string LastChangeDate;
	public PBEMGameCreatedBy CreatedBy;
	public float RealTimeSinceStartup;
	public GamePlayer myself;
}

/// <summary>
/// A downloaded game ready to play or upload. When ErrorCode is not NoError, only ErrorCode and
/// RealTimeSinceStartup are set. ScoreSide is read only when uploading a tournament game.
/// </summary>
[Serializable]
public class PBEMGameFile
{
	public string Data;
	public int ErrorCode;
	public int InstanceID;
	public string MapName;
	public string PlayerNext;
	public int SideNext;
	public int TurnNum;
	public bool GameOver;
	public int WinningSide;
	public GamePlayer[] players;
	public PBEMGameCreatedBy CreatedBy;
	public float[] ScoreSide;
	public float RealTimeSinceStartup;
	public GamePlayer myself;
}
/// <summary>
/// Typed readers for decoded JSON objects. A missing key gives null from the Hashtable indexer:
/// GetString returns it, while GetInt, GetBool and GetArray throw. GetInt and GetBool go through
/// ToString, so they accept numbers, strings or booleans. GetBool is true only for "true" in any
/// letter case, so "1" gives false.
/// </summary>
public static class HashtableExtensions
{
    public static System.Enum GetEnum(this Hashtable hash, string key)
    {
        // Whatever the caller wants, the value is always parsed as a PBEMGameCreatedBy name.
        return (System.Enum)System.Enum.Parse(typeof(PBEMGameCreatedBy), (string)hash[key]);
    }

    public static int GetInt(this Hashtable hash, string key)
    {
        return int.Parse(hash[key].ToString());
    }

    public static string GetString(this Hashtable hash, string key)
    {
        return (string)hash[key];
    }

    public static bool GetBool(this Hashtable hash, string key)
    {
        string data = hash[key].ToString();
        return data.ToLower() == "true";
    }

    /// <summary>
    /// Each element is cast to T, so an element of another type throws InvalidCastException.
    /// </summary>
    public static T[] GetArray<T>(this Hashtable hash, string key)
    {
        ArrayList list = hash[key] as ArrayList;
        T[] data = new T[list.Count];
        for (int i = 0; i < list.Count; ++i)
        {
            data[i] = (T)list[i];
        }
        return data;
    }
}
