/*
 * Fixes a game name once, so each new ApiUrl becomes the root, game name, slash, then endpoint.
 */
using UnityEngine.Events;
using UnityEngine;

public class ApiUrlBuilder
{

    private string gameName;

    public ApiUrlBuilder(string gameName)
    {
        this.gameName = gameName;
    }

    public ApiUrl NewApiUrl(string endpoint)
    {
        return new ApiUrl(gameName, endpoint);
    }

}
