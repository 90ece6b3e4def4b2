/*
 * Wires every child battle button to one handler that records the chosen battle in GameSetup and
 * picks the next screen from the battle's status.
 */
using UnityEngine;

using veltatia;

public class ChooseBattle : MonoBehaviour {

	// Use this for initialization
	void Start () {
		foreach (BattleChoice bc in GetComponentsInChildren<BattleChoice>()) {
			UIButton button = bc.GetComponentInChildren<UIButton>();
			UIEventListener.Get(button.gameObject).onClick += BattleSelected;
		}
	}
	
	void Update () {
	}

	void BattleSelected(GameObject sender) {
		BattleChoice choice = sender.GetComponentInParent<BattleChoice>();
		GameSetup gameSetup = GameSetup.Instance();
		gameSetup.BattleFile = choice.BattleFile;
		gameSetup.BattleName = choice.Meta.Name;
		// The config file name is the battle file name with ".btl" replaced, e.g. "a.btl" becomes
		// "a.cfg".
		gameSetup.ConfigFile = choice.BattleFile.Replace(".btl",".cfg");
		if (choice.Meta.BattleStatus == BattleMeta.BattleStatusType.Playable) {
			if(gameSetup.IsLocalGame()) {
				ScreenIndex.ActivateObjectsForScreen("LB.0"); // player choose faction
			} else {
				ScreenIndex.ActivateObjectsForScreen("OB.0"); // online games don't support faction selection.
			}
		} else if(choice.Meta.BattleStatus == BattleMeta.BattleStatusType.Locked || choice.Meta.BattleStatus == BattleMeta.BattleStatusType.NewLocked) {
			// Locked battles leave for the Title level at screen SH.0; any other status only
			// updates GameSetup.
			RootGUIController guiController = RootGUIController.Instance;
			guiController.ChangeLevel("Title", "SH.0"); // go to store
		}
	}

}
