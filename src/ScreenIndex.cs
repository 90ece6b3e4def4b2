using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Screen stack of the NGUI menus. Each component lists the screen codes (e.g. "GM.0") it belongs
/// to; it is shown while any of them is on the stack. Components are looked up on every change, so
/// inactive ones and ones added at runtime take part, and ScreenNames may be set after AddComponent.
/// </summary>
public class ScreenIndex : MonoBehaviour {

	public string[] ScreenNames;

	private static List<string> screens = new List<string>();

	public virtual void SetScreenActive(bool anActive) {
		gameObject.SetActive(anActive);
	}

	/// <summary>
	/// Clears the stack down to this one screen.
	/// </summary>
	public static void ActivateObjectsForScreen(string screenName) {
		screens.Clear();
		PushScreen(screenName);
	}

	public static void PushScreen(string screenName) {
		screens.Add(screenName);
		Refresh();
	}

	public static void PopScreen() {
		if (screens.Count > 0)
			screens.RemoveAt(screens.Count - 1);
		Refresh();
	}

	/// <summary>
	/// Removes the screen and everything pushed after it; nothing happens if it is not on the stack.
	/// </summary>
	public static void PopScreenAndAbove(string screenName) {
		int index = screens.LastIndexOf(screenName);
		if (index >= 0)
			screens.RemoveRange(index, screens.Count - index);
		Refresh();
	}

	/// <summary>
	/// Replaces the top screen, or pushes onto an empty stack.
	/// </summary>
	public static void ReplaceScreen(string screenName) {
		if (screens.Count > 0)
			screens.RemoveAt(screens.Count - 1);
		PushScreen(screenName);
	}

	/// <summary>
	/// Drops every screen above anchor and pushes the screen on it; without the anchor on the stack
	/// the screen is simply pushed.
	/// </summary>
	public static void ReplaceScreenAbove(string screenName, string anchor) {
		int index = screens.LastIndexOf(anchor);
		if (index >= 0)
			screens.RemoveRange(index + 1, screens.Count - index - 1);
		PushScreen(screenName);
	}

	public static bool ContainsScreen(string screenName) {
		return screens.Contains(screenName);
	}

	private static void Refresh() {
		foreach (ScreenIndex index in Resources.FindObjectsOfTypeAll<ScreenIndex>()) {
			if (index == null || index.ScreenNames == null)
				continue;
			bool active = false;
			foreach (string name in index.ScreenNames)
				active |= screens.Contains(name);
			index.SetScreenActive(active);
		}
	}
}
