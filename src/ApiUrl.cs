using System;
using UnityEngine.Events;
using UnityEngine;

public class ApiUrl
{
    /// <summary>
    /// Shared, mutable root, set by the environment variable PBEM_API_ROOT_URL when present. Changing it
    /// affects only URLs built after the change. The ping and ServerMessages URLs take their host from it.
    /// </summary>
    public static string API_ROOT_URL = Environment.GetEnvironmentVariable("PBEM_API_ROOT_URL") ?? "https://www.game-server.example/PBEM2/";
    public const string GAME_ID = "gttt_pc";
    public static string Host { get { return new Uri(API_ROOT_URL).GetLeftPart(UriPartial.Authority); } }

    private String url;
    private bool hasParams;

    public ApiUrl(string endpoint)
    {
        // This overload places endpoint directly under the root, with no game name.
        url = API_ROOT_URL + endpoint;
        hasParams = false;
    }

    public ApiUrl(string gameName, string endpoint)
    {
        url = API_ROOT_URL + gameName + "/" + endpoint;
        hasParams = false;
    }

    public ApiUrl AddParam(string key, string value)
    {
        // The first parameter is prefixed with "?", every later one with "&".
        if (!hasParams)
        {
            hasParams = true;
            url = url + "?";
        }
        else
        {
            url = url + "&";
        }

        // Key and value are both URL-escaped. The root, game name and endpoint are not.
        url = url + WWW.EscapeURL(key) + "=" + WWW.EscapeURL(value);
        return this;
    }

    public ApiUrl AddParam(string key, int value)
    {
        return AddParam(key, value.ToString());
    }

    public ApiUrl AddParam(string key, uint value)
    {
        return AddParam(key, value.ToString());
    }

    public ApiUrl AddParam(string key, bool value)
    {
        // Booleans are sent as 1 or 0, not as true or false.
        return AddParam(key, value ? 1 : 0);
    }

    public ApiUrl AddParam(string key, float value)
    {
        // Formatted with the current culture, so the decimal separator may be a comma.
        return AddParam(key, value.ToString());
    }

    public override String ToString()
    {
        return url;
    }

}
