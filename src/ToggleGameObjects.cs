/*
 * Draws three IMGUI buttons down the left edge. Each click flips the active state of every
 * GameObject in that button's list.
 */
using UnityEngine;

public class ToggleGameObjects : MonoBehaviour {


    public string button1Label = "Button 1";
    public string button2Label = "Button 2";
    public string button3Label = "Button 3";

    public System.Collections.Generic.List<GameObject> Button1List;
    public System.Collections.Generic.List<GameObject> Button2List;
    public System.Collections.Generic.List<GameObject> Button3List;

    public ToggleGameObjects() { }

    // Use this for initialization
	void Start () {
	
	}

	/// <summary>
	/// OnGUI can run several times per frame, but GUI.Button returns true only for the event that
	/// completes the click, so each press toggles once.
	/// </summary>
	void OnGUI () {
        if (GUI.Button(new Rect(20, 40, 100, 40), button1Label))
        {
            // Each object is flipped from its own activeSelf, so a list mixing active and inactive
            // objects swaps them all rather than aligning them.
            foreach (GameObject target in Button1List)
                target.SetActive(!target.activeSelf);
        }
        if (GUI.Button(new Rect(20, 90, 100, 40), button2Label))
        {
            foreach (GameObject target in Button2List)
                target.SetActive(!target.activeSelf);
        }
        if (GUI.Button(new Rect(20, 140, 100, 40), button3Label))
        {
            foreach (GameObject target in Button3List)
                target.SetActive(!target.activeSelf);
        }
    }
	
	// Update is called once per frame
	void Update () {
	
	}
}
