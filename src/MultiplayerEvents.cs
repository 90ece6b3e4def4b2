/*
 * Provides static events for multiplayer requests, responses, login, logout and game-list refresh.
 * Each raise method checks for subscribers first, so raising an event with no subscribers does
 * nothing.
 */
using UnityEngine;

public static class MultiplayerEvents
{
    #region RequestSentEvent

    public delegate void RequestSentHandler(string request);

    public static event RequestSentHandler RequestSentEvent;

    #endregion RequestSentEvent

    #region RequestCallbackEvent

    /// <summary>
    /// The response is text. The int overload of RequestCallback turns an error code into text
    /// before invoking.
    /// </summary>
    public delegate void RequestCallbackHandler(string response);

    public static event RequestCallbackHandler RequestCallbackEvent;

    #endregion RequestCallbackEvent

    #region LoggedInEvent

    public delegate void LoggedInHandler();

    public static event LoggedInHandler LoggedInEvent;

    #endregion LoggedInEvent

    #region LoggedOutEvent

    public delegate void LoggedOutHandler();

    public static event LoggedOutHandler LoggedOutEvent;

    #endregion LoggedOutEvent

    #region RefreshGamesEvent

    public delegate void RefreshGamesHandler();

    public static event RefreshGamesHandler RefreshGamesEvent;

    #endregion RefreshGamesEvent

    /// <summary>
    /// Raised before a request is sent. Login passes the name of the request.
    /// </summary>
    public static void RequestSent(string request)
    {
        if (RequestSentEvent != null)
        {
            RequestSentEvent.Invoke(request);
        }
    }

    public static void RequestCallback(string response)
    {
        if (RequestCallbackEvent != null)
        {
            RequestCallbackEvent.Invoke(response);
        }
    }

    /// <summary>
    /// Looks up the text for errorCode through the MultiplayerHelper singleton, which may be an
    /// empty string. The lookup only runs when there are subscribers.
    /// </summary>
    public static void RequestCallback(int errorCode)
    {
        if (RequestCallbackEvent != null)
        {
            RequestCallbackEvent.Invoke(SingletonComponent<MultiplayerHelper>.Instance.GetResponse(errorCode));
        }
    }

    public static void LoggedIn()
    {
        if (LoggedInEvent != null)
        {
            LoggedInEvent.Invoke();
        }
    }

    public static void LoggedOut()
    {
        if (LoggedOutEvent != null)
        {
            LoggedOutEvent.Invoke();
        }
    }

    public static void RefreshGames()
    {
        if (RefreshGamesEvent != null)
        {
            RefreshGamesEvent.Invoke();
        }
    }
}
