using UnityEngine;
using veltatia;

/// <summary>
/// Opens the Title scene on the main menu, or straight on the online games list when returning
/// from an online turn. It also owns the local setup's (LB.0) side and opponent buttons.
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

	/// <summary>
	/// LB.0 side buttons: the player takes that side and its outline is shown.
	/// </summary>
	public void SelectFaction(Formation.FactionType faction) {
		GameSetup.Instance().SelectFaction(faction);
		ChooseLocalSaves.Instance().OutlineFaction(faction);
	}

	/// <summary>
	/// LB Choose Type: a negative level is face-to-face play (two humans), otherwise the AI
	/// general at that difficulty against the player's side.
	/// </summary>
	public void SelectOpponent(int aiLevel) {
		GameSetup gameSetup = GameSetup.Instance();
		if (aiLevel < 0) {
			gameSetup.GameType = "pvp";
		} else {
			gameSetup.AiDifficulty = aiLevel;
			gameSetup.SelectAIGameType();
		}
		ChooseLocalSaves.Instance().OutlineAIGeneral(aiLevel);
	}
}
