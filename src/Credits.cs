/*
 * Cycles credit photos with an alpha tween. Each time the tween finishes, it either fades the
 * current photo out or, once faded, shows the next child and fades it in.
 */
using UI = UnityEngine.UI;
using UnityEngine;
using veltatia;

public class Credits : MonoBehaviour {

	GameObject photos;
	// Use this for initialization
	void Start () {
		photos = UIHook.GetUIHook("CE Photo");
		photos.GetComponent<UITweener>().AddOnFinished(new EventDelegate(NextPhoto));
	}
	
	// Update is called once per frame
	void Update () {
		
	}
	void NextPhoto () {
		var t = photos.GetComponent<TweenAlpha>();
		if(t.tweenFactor > 0) {
			t.PlayReverse();
		} else {
			int next = 0;
			for(int i = 0; i < photos.transform.childCount; i++) {
				var go = photos.transform.GetChild(i).gameObject;
				if (go.activeSelf) {
					// Wraps around: with three children and the last one active, next is 0; with
					// no child active, child 0 is shown.
					next = (i+1)%photos.transform.childCount;
					go.SetActive(false);
				}
			}
			Debug.Log("switching to child " + next);
			photos.transform.GetChild(next).gameObject.SetActive(true);
			t.PlayForward();
		}
	}
}
