using UnityEngine;

/// <summary>
/// Opens the Title scene on the main menu, or straight on the online games list when returning
/// from an online turn.
/// </summary>
public class TitleSceneController : MonoBehaviour {

	public static bool LoadOnlineDirectly = false;

	void Start() {
		if (LoadOnlineDirectly) {
			LoadOnlineDirectly = false;
			RootGUIController.Instance.ChangeLevel("Play", "OP.0");
		} else {
			ScreenIndex.ActivateObjectsForScreen("MM.0");
		}
	}
}
