/// <summary>
/// Start-up licence check: passes only when a serial is installed (GameUtils.GetCDKey reads it
/// from the registry, or from the preferences in a Steam build).
/// </summary>
public static class SerialChecker
{
	public static bool VerifyUnityStandaloneWindows()
	{
		return !string.IsNullOrEmpty(GameUtils.GetCDKey());
	}
}
