/*
 * Backs a form for changing an account's email or password, or setting a new password, using NGUI
 * inputs and AsyncHydra account calls. OnEnable wires change handlers: any edit to the new value
 * clears the confirmation field, and the confirm button stays disabled until both fields match.
 * The button handlers send the request, and on failure each one shows an error dialog holding the
 * returned error text.
 */
using UnityEngine;
using UnityEngine.UI;
using UI = UnityEngine.UI;

using Awesomium.Core;
using Awesomium.Unity;
using TMPro;
using veltatia;

public class Confirm : MonoBehaviour {

	public UIInput newInput;
	public UIInput confirmInput;
	public UIInput oldInput;
	public UILabel confirmCheck;
	public UIButton confirmButton;
	public GameObject errorDialog;
	

	public void OnEnable () {
		// Handlers are added on each enable, and the confirm button starts disabled.
		EventDelegate.Add(newInput.GetComponent<UIInput>().onChange, OnNewChange);
		EventDelegate.Add(confirmInput.GetComponent<UIInput>().onChange, OnFieldChange);
		confirmButton.isEnabled = false;
	}

	public void OnFieldChange() {
		// Compares plain strings, so two empty fields also count as a match.
		if(newInput.GetComponent<UIInput>().value == confirmInput.GetComponent<UIInput>().value) {
			confirmCheck.GetComponent<UILabel>().text = "";
			confirmButton.isEnabled = true;
		} else {
			confirmCheck.GetComponent<UILabel>().text = "Fields do not match";
			confirmButton.isEnabled = false;
		}
	}

	public void OnNewChange() {
		confirmInput.GetComponent<UIInput>().value = null;
	}

	public void ChangeEmail() {
		AsyncHydra hydra = AsyncHydra.Instance;
		// The request is sent only when the two fields match; otherwise nothing happens.
		if(newInput.GetComponent<UIInput>().value == confirmInput.GetComponent<UIInput>().value) {
			hydra.AccountChangeEmail(newInput.GetComponent<UIInput>().value, delegate (bool aSuccess, string anError)
			{
				if (aSuccess) {
					Debug.Log("Successful");
				} else {
					// Fills the dialog's labels by child object name: Title gets Alert and Message
					// gets the error text.
					GameObject dialog = Instantiate(errorDialog) as GameObject;
					UILabel[] myLabels = dialog.GetComponentsInChildren<UILabel>();
					foreach (UILabel label in myLabels) {
						if(label.gameObject.name == "Title") {
							label.text = "Alert";
						}
						if(label.gameObject.name == "Message") {
							label.text = anError;
						}
					}
					// Unity's null test is false once this object is destroyed. The dialog is
					// therefore parented to the UI panel only if the form still exists when the
					// callback arrives; otherwise it stays where it was instantiated.
					if(gameObject != null) {
						UIRoot currentRoot = transform.parent.GetComponentInParent<UIRoot>();
						UIPanel currentUIpanel = currentRoot.GetComponent<UIPanel>();
						dialog.transform.parent = currentUIpanel.transform;
						dialog.transform.localScale = Vector3.one;
						dialog.transform.localPosition = new Vector3(126f, 1f, 0f);
					}
					Debug.Log("Error: " + anError);
				}
			});
		}
	}

	public void ChangePassword() {
		AsyncHydra hydra = AsyncHydra.Instance;
		
		hydra.AccountChangePassword(oldInput.GetComponent<UIInput>().value, newInput.GetComponent<UIInput>().value, delegate (bool aSuccess, string anError)
		{
			if (aSuccess) {
				Debug.Log("Successful");
				// On success, closes the screen registered as AC.3 and any screens above it.
				ScreenIndex.PopScreenAndAbove("AC.3");
			} else {
				GameObject dialog = Instantiate(errorDialog) as GameObject;
				UILabel[] myLabels = dialog.GetComponentsInChildren<UILabel>();
				foreach (UILabel label in myLabels) {
					if(label.gameObject.name == "Title") {
						label.text = "Alert";
					}
					if(label.gameObject.name == "Message") {
						label.text = anError;
					}
				}
				if(gameObject != null) {
					UIRoot currentRoot = transform.parent.GetComponentInParent<UIRoot>();
					UIPanel currentUIpanel = currentRoot.GetComponent<UIPanel>();
					dialog.transform.parent = currentUIpanel.transform;
					dialog.transform.localScale = Vector3.one;
					dialog.transform.localPosition = new Vector3(126f, 1f, 0f);
				}
				Debug.Log("Error: " + anError);
			}
		});
	}

	public void CreateNewPassword() {
		AsyncHydra hydra = AsyncHydra.Instance;

		// Unlike ChangeEmail, this sends the new value without comparing the two fields.
		hydra.AccountNewPassword(newInput.GetComponent<UIInput>().value, delegate (bool aSuccess, string anError)
		{
			if (aSuccess) {
				Debug.Log("Successful");
				RootGUIController rootController = RootGUIController.Instance;
				// On success, loads the Play level with the screen OP.0.
				rootController.ChangeLevel("Play", "OP.0", false);
			} else {
				GameObject dialog = Instantiate(errorDialog) as GameObject;
				UILabel[] myLabels = dialog.GetComponentsInChildren<UILabel>();
				foreach (UILabel label in myLabels) {
					if(label.gameObject.name == "Title") {
						label.text = "Alert";
					}
					if(label.gameObject.name == "Message") {
						label.text = anError;
					}
				}
				if(gameObject != null) {
					UIRoot currentRoot = transform.parent.GetComponentInParent<UIRoot>();
					UIPanel currentUIpanel = currentRoot.GetComponent<UIPanel>();
					dialog.transform.parent = currentUIpanel.transform;
					dialog.transform.localScale = Vector3.one;
					dialog.transform.localPosition = new Vector3(126f, 1f, 0f);
				}
				Debug.Log("Error: " + anError);
			}
		});
	}
}
