// Stand-in for NGUI 3.x: UITweener, TweenAlpha, TweenPosition and UIPlayTween, run in Update on Time.deltaTime; namespace AnimationOrTween.
using System.Collections.Generic;
using UnityEngine;

namespace AnimationOrTween
{
	public enum Direction { Reverse = -1, Toggle = 0, Forward = 1 }
}

/// <summary>
/// Moves its factor between 0 and 1 over duration while enabled (an enabled tween plays, as when
/// added), samples it, and on reaching the end disables itself and runs onFinished.
/// </summary>
public abstract class UITweener : MonoBehaviour
{
	public float duration = 1f;
	public List<EventDelegate> onFinished = new List<EventDelegate>();

	float mAmountPerDelta = 1f;
	float mFactor;

	public float amountPerDelta
	{
		get
		{
			float amount = duration > 0f ? 1f / duration : 1000f;
			return mAmountPerDelta < 0f ? -amount : amount;
		}
	}

	public float tweenFactor { get { return mFactor; } }

	void Update()
	{
		mFactor = Mathf.Clamp01(mFactor + amountPerDelta * Time.deltaTime);
		OnUpdate(mFactor);
		if (amountPerDelta > 0f ? mFactor < 1f : mFactor > 0f) return;
		enabled = false;
		EventDelegate.Execute(onFinished);
	}

	protected abstract void OnUpdate(float factor);

	public void Play(bool forward)
	{
		mAmountPerDelta = forward ? Mathf.Abs(amountPerDelta) : -Mathf.Abs(amountPerDelta);
		enabled = true;
	}

	public void PlayForward() { Play(true); }

	public void PlayReverse() { Play(false); }

	public void ResetToBeginning()
	{
		mFactor = amountPerDelta < 0f ? 1f : 0f;
		OnUpdate(mFactor);
	}

	public void Toggle()
	{
		mAmountPerDelta = mFactor > 0f ? -amountPerDelta : Mathf.Abs(amountPerDelta);
		enabled = true;
	}

	public void SetOnFinished(EventDelegate del)
	{
		onFinished.Clear();
		onFinished.Add(del);
	}

	public void AddOnFinished(EventDelegate del) { EventDelegate.Add(onFinished, del); }

	/// <summary>The object's tween of type T (added if missing), started forward from 0.</summary>
	protected static T Begin<T>(GameObject go, float duration) where T : UITweener
	{
		T comp = go.GetComponent<T>();
		if (comp == null) comp = go.AddComponent<T>();
		comp.duration = duration;
		comp.mFactor = 0f;
		comp.mAmountPerDelta = 1f;
		comp.enabled = true;
		return comp;
	}
}

/// <summary>Fades the UIRect on its object from 'from' to 'to'.</summary>
public class TweenAlpha : UITweener
{
	public float from = 1f;
	public float to = 1f;

	protected override void OnUpdate(float factor)
	{
		UIRect rect = GetComponent<UIRect>();
		if (rect != null) rect.alpha = Mathf.Lerp(from, to, factor);
	}
}

/// <summary>Moves the local position from 'from' to 'to'.</summary>
public class TweenPosition : UITweener
{
	public Vector3 from;
	public Vector3 to;

	protected override void OnUpdate(float factor) { transform.localPosition = Vector3.Lerp(from, to, factor); }

	public static TweenPosition Begin(GameObject go, float duration, Vector3 pos)
	{
		TweenPosition comp = Begin<TweenPosition>(go, duration);
		comp.from = go.transform.localPosition;
		comp.to = pos;
		return comp;
	}
}

/// <summary>Plays the tweens of tweenTarget (its own object if none) and runs onFinished once all have stopped.</summary>
public class UIPlayTween : MonoBehaviour
{
	public GameObject tweenTarget;
	public bool includeChildren;
	public List<EventDelegate> onFinished = new List<EventDelegate>();

	UITweener[] mPlaying;

	public void Play(bool forward)
	{
		GameObject go = tweenTarget != null ? tweenTarget : gameObject;
		mPlaying = includeChildren ? go.GetComponentsInChildren<UITweener>() : go.GetComponents<UITweener>();
		foreach (UITweener tween in mPlaying) tween.Play(forward);
	}

	void Update()
	{
		if (mPlaying == null) return;
		foreach (UITweener tween in mPlaying) if (tween != null && tween.enabled) return;
		mPlaying = null;
		EventDelegate.Execute(onFinished);
	}
}
