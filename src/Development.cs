/// <summary>
/// Global build flags; GameInit.Awake sets the first three.
/// </summary>
public static class Development
{
    public static bool SteamBuild = false;
    public static bool LiveBuild = false;

    public static bool CheatsEnabled = false;
    public static bool Debug = false;

    public static uint SteamAppID = 0;

    // For development, set this to true
    // will use a hardcoded serial number instead
    public static bool HardcodedSerials = false;

    public static bool EnableSecondCombat = false;

}
