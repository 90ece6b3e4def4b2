using UnityEngine;

// Builds the objects a scene would hold, for the tests that run screens on the stand-in engine.
static class Scene
{
	public static GameObject Obj(string name, GameObject parent = null, bool active = true)
	{
		var go = new GameObject(name);
		go.SetActive(active);
		if (parent != null) go.transform.parent = parent.transform;
		return go;
	}
	public static T Add<T>(string name, GameObject parent = null) where T : Component { return Obj(name, parent).AddComponent<T>(); }
	public static GameObject Hook(string key, GameObject parent = null) { var go = Obj(key, parent); go.AddComponent<UIHook>(); return go; }
	public static void Click(GameObject go) { go.SendMessage("OnClick", null, SendMessageOptions.DontRequireReceiver); }
}
