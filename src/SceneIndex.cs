using UnityEngine;

/// <summary>
/// Marks a root object of an additively loaded scene. The scene's objects stay inactive until the
/// level transition activates them by scene name.
/// </summary>
public class SceneIndex : MonoBehaviour {

	public string[] SceneNames;

	public static void ActivateObjectsForScene(string sceneName) {
		foreach (SceneIndex index in Resources.FindObjectsOfTypeAll<SceneIndex>()) {
			if (index != null && index.SceneNames != null && System.Array.IndexOf(index.SceneNames, sceneName) >= 0)
				index.gameObject.SetActive(true);
		}
	}
}
