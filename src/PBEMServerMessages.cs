/*
 * Wraps a message server's HTTP API. Each public method builds a URL from an ApiUrlBuilder rooted
 * at the live root, adds the session cookies and sends the request asynchronously. On completion a
 * matching Post method runs: it stores any Set-Cookie values in the PBEMSessionData singleton's
 * cookie jar, then reads the integer status from the first line of the response. That status goes
 * to the caller's callback, and the list endpoints also parse later JSON lines into PBEMMessage
 * objects. The shared cookie jar links the calls, so cookies set by one response are sent with
 * every later request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PBEMServerMessages
{
    /// <summary>
    /// Built once in the constructor; each endpoint asks it for a fresh ApiUrl by script name.
    /// </summary>
    private ApiUrlBuilder urlBuilder;
	private string gameFolder = "drive_on_moscow_war_in_the_snow_ios";

	private string apiRootUrlLive = "https://www.pbem-server.example/ServerMessages/";
	private string apiRootUrlTest = "https://www.pbem-server.example/ServerMessages_test/";

	public PBEMServerMessages()
	{
        // apiRootUrl is read only here, so every URL from urlBuilder uses the root returned at
        // construction.
        urlBuilder = new ApiUrlBuilder(this.apiRootUrl);
	}

    /// <summary>
    /// Always returns the live root; the test root field is not read by this getter.
    /// </summary>
    private string apiRootUrl
    {
        get
        {
            return this.apiRootUrlLive;
        }
    }

    private void AddRequestHeaders(HTTP.Request request)
    {
        // Each pair becomes "key=value;" with no spaces, e.g. sid=abc and lang=en give
        // "sid=abc;lang=en;" in the dictionary's enumeration order. An empty jar still adds a
        // Cookie header with an empty value.
        string cookieStr = string.Empty;

        Dictionary<string, string> cookieJar = SingletonComponent<PBEMSessionData>.Instance.cookieJar;

        //cookies are merged into one
        foreach (string key in cookieJar.Keys)
        {
            cookieStr += key + "=" + cookieJar[key] + ";";
        }

        request.AddHeader("Cookie", cookieStr);
    }

    private void ProcessResponseHeaders(HTTP.Request request)
	{
		// Without a response there are no headers to read, so the cookie jar is left unchanged.
		if(request.response == null) 
		{
			Debug.LogError("request.response is null");
			return;
		}

		foreach (string header in request.response.GetHeaders()) 
		{
			// ToLower makes the match case-insensitive, so "Set-Cookie" and "set-cookie" both
			// match.
			if(header.ToLower().StartsWith("set-cookie"))
			{
				// Takes the text after the first colon and drops attributes after the first
				// semicolon: "Set-Cookie: sid=abc; path=/" becomes " sid=abc", is trimmed to
				// "sid=abc", and splits into key "sid" and value "abc".
				string cookieStr = header.Split(':')[1];
				if(cookieStr.Contains(";"))
				{
					cookieStr = cookieStr.Split(';')[0];
				}
				cookieStr = cookieStr.Trim();
				string cookieKey = cookieStr.Split('=')[0];
				string cookieValue = cookieStr.Split('=')[1];

				// A stored cookie is sent by AddRequestHeaders on the next request.
				SingletonComponent<PBEMSessionData>.Instance.SetCookie(cookieKey, cookieValue);
			}
		}
	}

    //*single(all responses return 1 line of the response..)

    private int GetResponseErrorCode(HTTP.Request request)
    {
        // -1 marks a request with no response, which keeps it apart from codes the server sends.
        if(request.response == null)
        {
            return -1;
        }

        string text = request.response.Text;

		// The raw body is logged only when Development.Debug is set.
		if(Development.Debug)
		{
			UnityEngine.Debug.Log(text);
		}
        

        // Only the first line is the status, e.g. "0\n{...}" gives 0. Text that does not parse as
        // an integer, including an empty body, becomes 15.
        string statusLine = text.Split('\n')[0].Trim();
        int errorCode;

        if (!int.TryParse(statusLine, out errorCode))
            errorCode = 15;
        
        return errorCode;
    }

    private List<PBEMMessage> GetMessages(HTTP.Request request)
    {
        List<PBEMMessage> messages = new List<PBEMMessage>();

        // Callers reach this only after status 0, and GetResponseErrorCode returns 0 only when a
        // response exists.
        string[] responseLines = request.response.Text.Split('\n');

		TextAsset asset = Resources.Load("MessageTest") as TextAsset;

        //line 0 is the status, no need to process
		for (int i = 1; i < responseLines.Length; i++)
		{
			// Each message is one JSON object per line; blank or other lines are skipped.
			if(!responseLines[i].StartsWith("{"))
				continue;
			
			Hashtable messagesData = JSON.JsonDecode(responseLines[i]) as Hashtable;

            PBEMMessage message = new PBEMMessage();
            // int.Parse throws if MessageID is missing or not numeric, which ends the parse and
            // the callback with it.
            message.messageID = int.Parse(messagesData["MessageID"] as string);
            // Because these use "as string", a missing or non-string field leaves the property
            // null.
            message.playerFrom = messagesData["PlayerFrom"] as string;
            message.playerTo = messagesData["PlayerTo"] as string;
            message.issueDate = messagesData["IssueDate"] as string;
            message.subject = messagesData["Subject"] as string;
            message.text = messagesData["Text"] as string;
            
            messages.Add(message);
		}

        return messages;
    }

    public void SerialInformation(string serial, Action<int> callback)
    {
        Debug.Log("hac");
        ApiUrl url = urlBuilder.NewApiUrl("serial_information.php");
        url.AddParam("serial_num", serial).AddParam("password", "YOUR_EXCHANGE_PASSWORD");

        HTTP.Request request = null;

        request = new HTTP.Request("get", url.ToString());

        AddRequestHeaders(request);
        // The completion handler passes the captured request to the Post step, so the callback
        // runs only after the response arrives.
        request.Send((HTTP.Request completedRequest) =>
        {
            this.PostSerialInformation(request, callback);
        });
    }

    private void PostSerialInformation(HTTP.Request request, Action<int> callback)
    {
        // Cookies are stored before the status is checked, so they are kept even when the server
        // reports an error.
        ProcessResponseHeaders(request);

        int errorCode = this.GetResponseErrorCode(request);

        if (callback != null)
            callback(errorCode);
    }

    public void Register(string serial, string login, string password, string email, Action<int> callback)
    {
        ApiUrl url = urlBuilder.NewApiUrl("register.php");
        // Credentials travel as query parameters of a GET request.
        url.AddParam("serial_num", serial).AddParam("login", login).AddParam("password", password).AddParam("email", email);
        
        HTTP.Request request = new HTTP.Request("get", url.ToString());
        AddRequestHeaders(request);
        request.Send((HTTP.Request completedRequest) =>
        {
            this.PostRegister(request, callback);
        });
    }

    private void PostRegister(HTTP.Request request, Action<int> callback)
    {
        ProcessResponseHeaders(request);

        int errorCode = this.GetResponseErrorCode(request);

        if (callback != null)
            callback(errorCode);
    }

    public void Authenticate(string serial, string login, string password, Action<int> callback)
    {
        ApiUrl url = urlBuilder.NewApiUrl("auth.php");
        // Cookies this response sets go into the jar and are sent with later calls.
        url.AddParam("serial_num", serial).AddParam("login", login).AddParam("password", password);

        HTTP.Request request = new HTTP.Request("get", url.ToString());

        AddRequestHeaders(request);
        request.Send((HTTP.Request completedRequest) =>
        {
            this.PostAuthenticate(request, callback);
        });
    }

    private void PostAuthenticate(HTTP.Request request, Action<int> callback)
    {
        ProcessResponseHeaders(request);

        int errorCode = this.GetResponseErrorCode(request);

        if (callback != null)
            callback(errorCode);
    }

    public void MessagesListMain(string login, Action<int, List<PBEMMessage>> callback)
    {
        ApiUrl url = urlBuilder.NewApiUrl("messages_list_main.php");

        if(login != string.Empty)
            url.AddParam("login", login);

        HTTP.Request request = new HTTP.Request("get", ApiUrl.Host + "/ServerMessages_test/battle_of_the_bulge_ios/messages_list_main.php");

        AddRequestHeaders(request);
        request.Send((HTTP.Request completedRequest) =>
        {
            this.PostMessagesListMain(request, callback);
        });
    }

    private void PostMessagesListMain(HTTP.Request request, Action<int, List<PBEMMessage>> callback )
    {
        ProcessResponseHeaders(request);

        int errorCode = this.GetResponseErrorCode(request);
        List<PBEMMessage> emptyMessages = new List<PBEMMessage>();

        // A non-zero status passes an empty list, never null, so callers can iterate without a
        // null check.
        if (errorCode != 0)
        {
            if (callback != null)
                callback(errorCode, emptyMessages);
            return;
        }

        List<PBEMMessage> messages = this.GetMessages(request);
        
        if (callback != null)
            callback(errorCode, messages);
    }

    public void MessagesListPrivate(Action<int, List<PBEMMessage>> callback)
    {
        ApiUrl url = urlBuilder.NewApiUrl("messages_list_private.php");

        // No parameters are added, so the server identifies the player only through the cookies
        // attached next.
        HTTP.Request request = new HTTP.Request("get", url.ToString());
		AddRequestHeaders(request);

        request.Send((HTTP.Request completedRequest) =>
        {
            this.PostMessagesListPrivate(request, callback);
        });
    }

    private void PostMessagesListPrivate(HTTP.Request request, Action<int, List<PBEMMessage>> callback)
    {
        ProcessResponseHeaders(request);

        int errorCode = this.GetResponseErrorCode(request);
        List<PBEMMessage> emptyMessages = new List<PBEMMessage>();

        if (errorCode != 0)
        {
            if (callback != null)
                callback(errorCode, emptyMessages);
            return;
        }

        List<PBEMMessage> messages = this.GetMessages(request);

        if (callback != null)
            callback(errorCode, messages);
    }

    public void MessagesSend(string playerTo, string subject, string text, Action<int> callback)
    {
        ApiUrl url = urlBuilder.NewApiUrl("messages_send.php");

        // The three fields are JSON-encoded into a single GameData form field, e.g.
        // {"PlayerTo":"bob","Subject":"hi","Text":"..."}, and sent as a POST body.
        Hashtable msgData = new Hashtable();

        msgData["PlayerTo"] = playerTo;
        msgData["Subject"] = subject;
        msgData["Text"] = text;

        WWWForm form = new WWWForm();
        form.AddField("GameData", JSON.JsonEncode(msgData));
        
        HTTP.Request request = new HTTP.Request("post", url.ToString(), form);
        AddRequestHeaders(request);
        request.Send((HTTP.Request completedRequest) =>
        {
            this.PostMessagesSend(request, callback);
        });
    }

    private void PostMessagesSend(HTTP.Request request, Action<int> callback)
    {
        ProcessResponseHeaders(request);

        int errorCode = this.GetResponseErrorCode(request);

        if (callback != null)
            callback(errorCode);
    }

    public void RequestUsersNames(string login, Action<int, List<string>> callback)
    {
        ApiUrl url = urlBuilder.NewApiUrl("messages_users_search.php");

        // An empty login adds no login parameter, so the search request carries no login filter.
        if (login != string.Empty)
            url.AddParam("login", login);

        HTTP.Request request = new HTTP.Request("get", url.ToString());
        AddRequestHeaders(request);
        request.Send((HTTP.Request completedRequest) =>
        {
            this.PostRequestUsersNames(request, callback);
        });
    }

    private void PostRequestUsersNames(HTTP.Request request, Action<int, List<string>> callback)
    {
        // As in the other Post steps, cookies are stored first and then the status is read from
        // the first line.
        ProcessResponseHeaders(request);

        int errorCode = this.GetResponseErrorCode(request);

        if (callback != null)
        {
        }
    }
}
