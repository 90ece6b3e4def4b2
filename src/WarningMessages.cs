using UnityEngine;

/// <summary>
/// Shows the warning object for a few seconds when a combat phase has neither an engagement nor a
/// bombardment. Show may be called from the game thread; the object appears on the next frame.
/// </summary>
public class WarningMessages : MonoBehaviour
{
	public GameObject message;
	public float duration = 3f;

	private static bool requested;
	private float hideTime;

	public static void Show()
	{
		requested = true;
	}

	void Update()
	{
		if (requested)
		{
			requested = false;
			hideTime = Time.time + duration;
			message.SetActive(true);
		}
		else if (message.activeSelf && Time.time >= hideTime)
		{
			message.SetActive(false);
		}
	}
}
