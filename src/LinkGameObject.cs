using UnityEngine;

/// <summary>
/// Finds the one component of a type across the loaded scenes.
/// </summary>
public static class LinkGameObject {

	/// <summary>
	/// An active instance is preferred; with includeInactive an inactive one is returned when no
	/// active one exists. Null when there is none.
	/// </summary>
	public static T LinkGameObjectInScene<T>(bool includeInactive) where T : Component {
		T found = Object.FindObjectOfType<T>();
		if (found == null && includeInactive) {
			foreach (T candidate in Resources.FindObjectsOfTypeAll<T>()) {
				if (candidate != null)
					return candidate;
			}
		}
		return found;
	}
}
