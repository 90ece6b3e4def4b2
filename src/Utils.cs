using UnityEngine;

public static class Utils
{
	/// <summary>
	/// Returns signed angle between 2 vectors
	/// </summary>
	public static float AngleSigned(Vector3 v1, Vector3 v2, Vector3 n)
	{
	 float retval = Mathf.Atan2(Vector3.Dot(n, Vector3.Cross(v1, v2)), Vector3.Dot(v1, v2)) * Mathf.Rad2Deg;

	  // Negative results wrap into 0 to 360: -90 becomes 270.
	  if (retval < 0) retval += 360;
	  return retval;
	}
}
