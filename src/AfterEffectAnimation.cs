using UnityEngine;

/// <summary>
/// A battle effect (smoke, flash) that plays for a fixed time; MapFeedback removes the parent once
/// none of its effects is playing.
/// </summary>
public class AfterEffectAnimation : MonoBehaviour
{
	public float duration = 1f;
	public bool isPlaying = true;

	private float elapsed;

	void Update()
	{
		elapsed += Time.deltaTime;
		if (elapsed >= duration)
			isPlaying = false;
	}
}
