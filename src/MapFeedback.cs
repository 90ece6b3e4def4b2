/*
 * Removes its own object once it has no children, or once no AfterEffectAnimation on it or its
 * children is still playing, depending on which flag is set.
 */
using UnityEngine;

public class MapFeedback : MonoBehaviour {

    public bool DestroyIfEmpty = false;
    public bool DestroyIfDonePlaying = false;

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
        if (DestroyIfEmpty && transform.childCount == 0) {
            Destroy(gameObject);
        }

        if (DestroyIfDonePlaying) {
            bool a = true;
            AfterEffectAnimation[] afters = gameObject.GetComponentsInChildren<AfterEffectAnimation>();
            foreach (AfterEffectAnimation after in afters) {
                if (after.isPlaying) {
                    a = false;
                    break;
                }
            }

            // With no AfterEffectAnimation found at all this stays true, so the object goes on its
            // first frame.
            if (a) {
                Destroy(gameObject);
            }
        }
	}
}
