/*
 * Coordinates scene loading and the UI that follows it. Start and each level change set up
 * LinkedMonoBehavior links and initialize every active VeltatiaGUIController. ChangeLevel runs a
 * coroutine that loads a level, activates its objects, initializes them again and selects a
 * screen. The static dialog helpers attach a Dialog to the UIRoot as a Dialog screen that closes
 * once answered.
 */
using UnityEngine;
using System.Collections;

public class RootGUIController: VeltatiaGUIController {

	public bool ResetUI;
	
	public void Start() {
		InitializeLevel();
		// ResetUI forces the Title scene objects and the MM.0 screen on start.
		if (ResetUI) {
			SceneIndex.ActivateObjectsForScene("Title");
			ScreenIndex.ActivateObjectsForScreen("MM.0");
		}
	}

	public static RootGUIController Instance {
		get {
			// Returns the first controller found, or creates a GameObject carrying a new one when
			// none exists.
			RootGUIController controller = GameObject.FindObjectOfType<RootGUIController>();
			if (controller == null) {
				GameObject controllerObject = new GameObject("RootGUIController");
				controller = controllerObject.AddComponent("RootGUIController") as RootGUIController;
			}
			return controller;
		}
	}
	
	public void ChangeLevel(string levelName, string screenName, bool showLoading = false) {
		PerformTransition (levelName, screenName, showLoading);
	}
	
	private void PerformTransition(string levelName, string screenName, bool showLoading) {
		StartCoroutine(LevelTransition(levelName, screenName, showLoading));
	}
	
	private void InitializeLevel() {
		// FindObjectsOfTypeAll also returns inactive objects, so those get links as well, while
		// the controllers below are found only among active objects; links are set first.
		Object[] objects = Resources.FindObjectsOfTypeAll(typeof(LinkedMonoBehavior));
		foreach(LinkedMonoBehavior lmb in objects) {
			lmb.SetupLinks();
		}
		
		Object[] controllers = GameObject.FindObjectsOfType(typeof(VeltatiaGUIController));
		foreach(VeltatiaGUIController controller in controllers) {
			controller.Initialize();
		}
	}
	
	private IEnumerator LevelTransition(string levelName, string screenName, bool showLoading) {
		TransitionOut(showLoading);
		// Only Title with MM.0 replaces the whole scene, after destroying ZALVINIA_AudioManager. Every
		// other level loads additively on top.
		if (screenName == "MM.0" && levelName == "Title") {
			GameObject.Destroy(GameObject.Find ("ZALVINIA_AudioManager"));
			Application.LoadLevel(levelName);
		} else {
			Application.LoadLevelAdditive(levelName);
		}
		// Each zero-second wait ends the frame, so the level load finishes before its objects are
		// activated and then initialized.
		yield return new WaitForSeconds(0);
		SceneIndex.ActivateObjectsForScene(levelName);
		yield return new WaitForSeconds(0);
		InitializeLevel();
		if (screenName != null) {
			ScreenIndex.ReplaceScreen(screenName);
		}
		yield return new WaitForSeconds(0);
		TransitionIn(showLoading);
	}
	
	public void TransitionOut(bool showLoading) {
		if (showLoading) {
		}
	}
	
	public void TransitionIn(bool showLoading) {
		if (showLoading) {
		}
	}
	
	private void BackToTitleButtonClicked(GameObject sender) {
		ChangeLevel("Title", "MM.0", false);
	}
		
	private static void ShowDialog(Dialog dialog) {
		GameObject newObject = dialog.gameObject;
		
		// Whatever the choice, this callback pops the Dialog screen and any screens above it.
		dialog.AddCallback(delegate(bool aChoice){
			ScreenIndex.PopScreenAndAbove("Dialog");
		});
		
		ScreenIndex index = newObject.AddComponent<ScreenIndex>();
		// Registers the dialog object under the Dialog and VN.0 screen names.
		index.ScreenNames = new string[] {"Dialog", "VN.0"};
		
		UIRoot root = GameObject.FindObjectOfType<UIRoot>();
		
		newObject.transform.parent = root.transform;
		// The dialog takes the root's layer, unit scale and a centered position under it.
		newObject.layer = root.gameObject.layer;
		newObject.transform.localScale = Vector3.one;
		newObject.transform.localPosition = Vector3.zero;
		
		ScreenIndex.PushScreen("Dialog");
	}

	public static void ShowYesNoDialog(string title, string message, string yesButton, string noButton, Dialog.Callback callback) {
		Dialog dialog = Dialog.CreateYesNoDialog(title, message, yesButton, noButton);
		dialog.AddCallback(callback);
		ShowDialog (dialog);
	}
	
	public static void ShowConfirmDialog(string title, string message, string okButton, Dialog.Callback callback) {
		Dialog dialog = Dialog.CreateConfirmDialog(title, message, okButton);
		dialog.AddCallback(callback);
		ShowDialog (dialog);
	}
}
