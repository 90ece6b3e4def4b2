using UnityEngine;

namespace MyTweens
{
	public enum TweenState
	{
		Idle,
		Playing
	}

	/// <summary>
	/// Drives lerpFactor from 0 to 1 over duration seconds after PlayForward; subclasses apply it in
	/// their Update.
	/// </summary>
	public class BaseTween : MonoBehaviour
	{
		public float duration = 0.5f;

		private float elapsed;

		public TweenState State { get; private set; }

		protected float lerpFactor;

		public void PlayForward()
		{
			elapsed = 0f;
			lerpFactor = 0f;
			State = TweenState.Playing;
		}

		protected void Update()
		{
			if (State == TweenState.Idle)
				return;
			elapsed += Time.deltaTime;
			lerpFactor = duration > 0f ? Mathf.Clamp01(elapsed / duration) : 1f;
			if (lerpFactor >= 1f)
				State = TweenState.Idle;
		}
	}
}
