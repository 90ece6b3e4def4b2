using UnityEngine;

/// <summary>
/// Modal yes/no or OK dialog made from a prefab. Pressing a button runs every callback with the
/// choice (true for yes/OK, false for a button whose name starts with "No"), then removes the dialog.
/// </summary>
public class Dialog : MonoBehaviour {

	public delegate void Callback(bool aChoice);

	private Callback callbacks;

	public static Dialog CreateYesNoDialog(string title, string message, string yes, string no) {
		return Create("Prefabs/YesNoDialog", title, message, yes, no);
	}

	public static Dialog CreateConfirmDialog(string title, string message, string ok) {
		return Create("Prefabs/ConfirmDialog", title, message, ok, null);
	}

	/// <summary>
	/// Callbacks run in the order they were added.
	/// </summary>
	public void AddCallback(Callback callback) {
		callbacks += callback;
	}

	private static Dialog Create(string prefab, string title, string message, string yes, string no) {
		GameObject go = (GameObject)Instantiate(Resources.Load(prefab));
		Dialog dialog = go.GetComponent<Dialog>();
		if (dialog == null)
			dialog = go.AddComponent<Dialog>();
		foreach (TMPro.TextMeshPro label in go.GetComponentsInChildren<TMPro.TextMeshPro>(true)) {
			switch (label.gameObject.name) {
			case "Title": label.text = title; break;
			case "Message": label.text = message; break;
			case "Yes": label.text = yes; break;
			case "No": label.text = no; break;
			}
		}
		return dialog;
	}

	void Start() {
		foreach (UIButton button in GetComponentsInChildren<UIButton>(true))
			UIEventListener.Get(button.gameObject).onClick += ButtonPressed;
	}

	private void ButtonPressed(GameObject sender) {
		Callback answer = callbacks;
		callbacks = null;
		Destroy(gameObject);
		if (answer != null)
			answer(!sender.name.StartsWith("No"));
	}
}
