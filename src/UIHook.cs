using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Names a UI object so scripts can find it, active or not. The key is UniqueIdentifier, or the
/// GameObject's name when that is empty.
/// </summary>
public class UIHook : MonoBehaviour {

	public string UniqueIdentifier;

	private static Dictionary<string, GameObject> hooks = new Dictionary<string, GameObject>();

	private string Key {
		get { return string.IsNullOrEmpty(UniqueIdentifier) ? gameObject.name : UniqueIdentifier; }
	}

	protected virtual void Awake() {
		CheckSingleton();
	}

	/// <summary>
	/// Registers this object under its key; a second live object with the same key is destroyed.
	/// </summary>
	protected void CheckSingleton() {
		GameObject existing;
		if (hooks.TryGetValue(Key, out existing) && existing != null && existing != gameObject) {
			Destroy(gameObject);
			return;
		}
		hooks[Key] = gameObject;
	}

	/// <summary>
	/// Rebuilds the registry from every hook in the loaded scenes, inactive ones included.
	/// </summary>
	public static Dictionary<string, GameObject> FindUIHooksAll() {
		hooks.Clear();
		foreach (UIHook hook in Resources.FindObjectsOfTypeAll<UIHook>()) {
			if (hook != null)
				hooks[hook.Key] = hook.gameObject;
		}
		return hooks;
	}

	/// <summary>
	/// The registry, rebuilt on each access because callers index it by keys that may belong to a
	/// scene loaded since the last build.
	/// </summary>
	public static Dictionary<string, GameObject> UIHooks {
		get { return FindUIHooksAll(); }
	}

	public static GameObject GetUIHook(string key) {
		GameObject result;
		TryGetUIHook(key, out result);
		return result;
	}

	public static bool TryGetUIHook(string key, out GameObject gameObject) {
		if (hooks.TryGetValue(key, out gameObject) && gameObject != null)
			return true;
		return FindUIHooksAll().TryGetValue(key, out gameObject);
	}
}
