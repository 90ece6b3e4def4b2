/*
 * Shows and hides a screen by playing its UITweener components forward or in reverse instead of
 * switching it at once. SetScreenActive records the wanted state in transitionTarget and sets
 * transitioning, then a coroutine waits briefly and points each tween's finish event at one of two
 * callbacks. FinishCallback ends the transition and deactivates the object only when a hide
 * completes.
 */
using System.Collections;
using UnityEngine;

public class TransitionScreenIndex : ScreenIndex
{
    /// <summary>
    /// Built once in Awake and reused, so each transition hands the tweens the same delegate
    /// instances.
    /// </summary>
    private EventDelegate activateOnFinish;
    private EventDelegate deactivateOnFinish;

    private bool transitioning = false;
    private bool transitionTarget = false;

    public void Awake()
    {
        activateOnFinish = new EventDelegate(FinishActivateCallback);
        deactivateOnFinish = new EventDelegate(FinishDeactivateCallback);
    }

    public void Start()
    {
    }


    /// <summary>
    /// A finish event that does not match the current target is ignored. For example, if a show's
    /// tweens finish after a hide was requested, active is true while transitionTarget is false, so
    /// nothing changes.
    /// </summary>
    private void FinishCallback(bool active)
    {
        if (active == transitionTarget)
        {
            transitioning = false;
            if (!transitionTarget)
                gameObject.SetActive(false);
        }
    }

    private void FinishActivateCallback()
    {
        FinishCallback(true);
    }

    private void FinishDeactivateCallback()
    {
        FinishCallback(false);
    }

    private IEnumerator ActivateAfterDelay()
    {
        yield return new WaitForSeconds(0.05f);
        if (transitionTarget && transitioning)
        {
            foreach (var tween in GetComponents<UITweener>())
            {
                tween.SetOnFinished(activateOnFinish);
                // An idle tween starts forward. A tween already running backwards (negative
                // amountPerDelta) is turned around in place by Toggle. A tween already running
                // forward is left alone.
                if (!tween.enabled)
                {
                    tween.PlayForward();
                }
                else if (tween.amountPerDelta < 0f)
                {
                    tween.Toggle();
                }
            }
        }
    }

    private IEnumerator DeactivateAfterDelay()
    {
        yield return new WaitForSeconds(0.05f);
        var tweenFound = false;
        if (!transitionTarget && transitioning)
        {
            foreach (var tween in GetComponents<UITweener>())
            {
                tweenFound = true;
                tween.SetOnFinished(deactivateOnFinish);
                if (!tween.enabled)
                {
                    tween.PlayReverse();
                }
                else if (tween.amountPerDelta > 0f)
                {
                    tween.Toggle();
                }
            }
            // With no tweens to wait for, the hide completes at once.
            if (!tweenFound)
            {
                FinishDeactivateCallback();
            }
        }
    }

    public void ActivateScreen()
    {
        transitionTarget = true;
        transitioning = true;
        gameObject.SetActive(true);
        StartCoroutine(ActivateAfterDelay());
    }

    private void DeactivateScreen()
    {
        transitionTarget = false;
        transitioning = true;
        // A coroutine cannot run on an inactive object, so a screen that is already hidden
        // finishes its hide directly.
        if (gameObject.activeInHierarchy)
            StartCoroutine(DeactivateAfterDelay());
        else
            FinishDeactivateCallback();
    }

    public override void SetScreenActive(bool anActive)
    {
        // A request for the state the screen already rests in, or the state it is already moving
        // toward, is ignored.
        if (!transitioning && gameObject.activeSelf == anActive)
        {
            return;
        }

        if (transitioning && transitionTarget == anActive)
        {
            return;
        }

        if (anActive)
        {
            ActivateScreen();
        }
        else
        {
            DeactivateScreen();
        }
    }


}
