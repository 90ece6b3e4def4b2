using UnityEngine;

/// <summary>
/// Empty marker component with no behaviour of its own.
/// </summary>
public class TailTarget : MonoBehaviour {

    public TailTarget() { }

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
