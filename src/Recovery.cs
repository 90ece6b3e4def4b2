/*
 * Handles the two steps of account recovery through AsyncHydra. OnRecovery asks for a recovery
 * code for the entered email, and OnContinue submits that email with the code. Success pushes the
 * next screen, and failure builds an alert dialog from errorDialog that shows the service error.
 */
using UnityEngine;

public class Recovery : MonoBehaviour {
	public UIInput email;
	public UIInput recoveryCode;
	public GameObject errorDialog;

	public void OnRecovery() {
		AsyncHydra hydra = AsyncHydra.Instance;
		// email is already a UIInput, so GetComponent returns the first UIInput on the same
		// GameObject.
		hydra.AccountRecoveryRequestCode (email.GetComponent<UIInput>().value, delegate(bool aSuccess, string anError){
			if (aSuccess) {
				Debug.Log("Recovery Successful");
				ScreenIndex.PushScreen("LG.2.2");
			} else {
				GameObject dialog = Instantiate(errorDialog) as GameObject;
				// Labels are matched by GameObject name: Title gets Alert and Message gets the
				// error text.
				foreach(UILabel label in dialog.GetComponentsInChildren<UILabel>()) {
					if (label.gameObject.name=="Title") {
						label.text = "Alert";
					}
					if (label.gameObject.name=="Message") {
						label.text = anError;
					}
				}
				if (this.gameObject != null) {
					// The dialog is parented to the panel on the UIRoot above this object, with
					// unit scale and a fixed local offset.
					UIRoot root = this.transform.parent.GetComponentInParent<UIRoot>();
					UIPanel panel = root.GetComponent<UIPanel>();
					dialog.transform.parent = panel.transform;
					dialog.transform.localScale = Vector3.one;
					dialog.transform.localPosition = new Vector3(126, 1, 0);
				}
				Debug.Log ("Error: " + anError);
			}
		});
	}

	public void OnContinue() {
		AsyncHydra hydra = AsyncHydra.Instance;
		hydra.AccountRecoveryWithCode (email.GetComponent<UIInput>().value, recoveryCode.GetComponent<UIInput>().value, delegate(bool aSuccess, string anError){
			if (aSuccess) {
				Debug.Log("Recovery Successful");
				ScreenIndex.PushScreen("LG.2.4");
			} else {
				GameObject dialog = Instantiate(errorDialog) as GameObject;
				foreach(UILabel label in dialog.GetComponentsInChildren<UILabel>()) {
					if (label.gameObject.name=="Title") {
						label.text = "Alert";
					}
					if (label.gameObject.name=="Message") {
						label.text = anError;
					}
				}
				if (this.gameObject != null) {
					UIRoot root = this.transform.parent.GetComponentInParent<UIRoot>();
					UIPanel panel = root.GetComponent<UIPanel>();
					dialog.transform.parent = panel.transform;
					dialog.transform.localScale = Vector3.one;
					dialog.transform.localPosition = new Vector3(126, 1, 0);
				}
				Debug.Log ("Error: " + anError);
			}
		});
	}
}
