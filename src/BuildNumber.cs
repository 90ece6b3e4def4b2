/*
 * Puts a build string into this object's UILabel. The string is the inspector Override if set,
 * otherwise the first line of a bundled "version" text resource. A second line in that resource
 * sets OverrideRetreatDamage, and a third also sets OverrideCavalryRetreat.
 */
using UnityEngine;
using System;

public class BuildNumber : MonoBehaviour {

    public static string Version = "1.00";

    public static bool OverrideCavalryRetreat = false;
	public static bool OverrideRetreatDamage = false;

    // Use this for initialization
    public void Start() {
        UILabel l = GetComponent<UILabel>();
        l.text = GetBuildNumber();
    }

    public string Override;

    public string GetBuildNumber() {
        string build = Override;
        // if we are bundling a version number file, use it
        if (string.IsNullOrEmpty(Override)) {
            TextAsset ta = Resources.Load("version") as TextAsset;
            // With no resource, the result stays the null or empty Override.
            if (null != ta) {
                // Splits only on CRLF, so a file with bare LF line endings reads as one line and
                // sets neither flag.
                string[] a = ta.text.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                build = a[0];
                if (a.Length > 1) {
                    OverrideRetreatDamage = true;
                }
                if (a.Length > 2) {
                    OverrideCavalryRetreat = true;
                }
                if (OverrideRetreatDamage) {
                    Debug.Log("Override retreat damage: " + OverrideRetreatDamage);
                }
                if (OverrideCavalryRetreat) {
                    Debug.Log("Override cavalry retreat: " + OverrideCavalryRetreat);
                }
            }
        }

        return build;
    }
}
