/*
 * Lists resumable local saves in a scrolling grid and offers actions that request a save of the
 * current game. OnEnable marks the list dirty, and Start or the next Update then calls
 * InitWithDirectory, which clears the grid and starts LoadSavedGames unless a load is already
 * running. LoadSavedGames resumes each save into a throwaway Game to read its state, drops saves
 * with a match ID, deletes finished ones and adds a row for each remaining one. With no valid
 * saves it fills GameSetup with a default single-player battle and opens the faction screen.
 */
using UnityEngine;
using System.Collections;

using System.IO;
using System.Collections.Generic;

using veltatia;
using zaldatro;

public class ChooseLocalGame : MonoBehaviour
{
	public GameObject	GamePrefab;
	public string		dirName;
	
	bool					dirty = false;
	UIGrid					grid;
	UIScrollView			scrollView;
	DirectoryInfo			dirInfo;
	public GameObject InputSaveObject;
	public UIInput SaveNameInput;
	/// <summary>
	/// Set by OverrideSave and read later by the OverwriteCurrentSave dialog callback.
	/// </summary>
	GameSetup				gameSetup;
	
	/// <summary>
	/// Static, so it is shared by every instance and keeps a second load coroutine from starting
	/// while one runs.
	/// </summary>
	static bool loading = false;
	
	public static ChooseLocalGame Instance() {
		ChooseLocalGame o = Object.FindObjectOfType<ChooseLocalGame>();
		if (o == null) {
			GameObject go = new GameObject("ChooseLocalGame");
			o = go.AddComponent("ChooseLocalGame") as ChooseLocalGame;
		}
		return o;
	}

	void Start()
	{
		grid = GetComponentInChildren<UIGrid>();
		scrollView = GetComponentInChildren<UIScrollView>();
		zaldatro.Utilities.JustifyInPanel(grid.gameObject, grid.gameObject.GetComponentInParent<UIPanel>(), AxisType.X_Only);
		
		// OnEnable runs before Start, while grid is still unset, so the first build waits until
		// here.
		if (dirty)
		{
			InitWithDirectory();
		}
	}

	void Update()
	{
		if (dirty)
		{
			InitWithDirectory();
		}
	}
	
	void OnEnable()
	{
		UIHook.FindUIHooksAll();
	
		GameSetup gameSetup = GameSetup.Instance();
		
		dirty = true;
		loading = false;
	}
	
	public void InitWithDirectory()
	{
		dirty = false;
		scrollView.ResetPosition();
		
		dirName = zaldatro.Utilities.dataPath;
		dirInfo = new DirectoryInfo(dirName);

		// Removes every row from an earlier load before reloading.
		while(grid.transform.childCount > 0)
			NGUITools.Destroy(grid.transform.GetChild(0).gameObject);

		if(!loading)
		{
			loading = true;
			StartCoroutine(LoadSavedGames());
		}
	}
	
	public void ResumeGameButtonPressed(GameObject sender)
	{
		// resume this game
		GameSetup gameSetup = GameSetup.Instance();
		
		if (!string.IsNullOrEmpty(gameSetup.ScenarioName)) {
			UserPrefs.SetString("Game Type","Single Player");
			
			RootGUIController guiController = RootGUIController.Instance;
			guiController.ChangeLevel("Board",null);
		}
	}	
	
	public void OverrideSave()
	{
		gameSetup = GameSetup.Instance();
		
		if (!string.IsNullOrEmpty(gameSetup.SaveFile)) {
			RootGUIController.ShowYesNoDialog("Overwrite?", "Are you sure you want to overwrite this save?", "Yes", "Cancel", OverwriteCurrentSave);
		}
	}
	
	void OverwriteCurrentSave(bool isYes)
	{
		if (isYes) {
			UnityMain.SetRequestSave = true;
			UnityMain.SetSaveName = gameSetup.SaveFile;
		}
	}
	
	public void SetNewSave()
	{
		InputSaveObject.SetActive(true);
	}
	
	public void SetNewSaveName()
	{
		UnityMain.SetRequestSave = true;
		
		// An empty name falls back to "newSave", so the saved file name becomes
		// "newSave.veltatia".
		if (SaveNameInput.value.Length == 0)
			SaveNameInput.value = "newSave";
		
		UnityMain.SetSaveName = SaveNameInput.value + ".veltatia";
		InputSaveObject.SetActive(false);
		// The list is rebuilt through SetDirty 0.1 s later rather than at once.
		Invoke("SetDirty", 0.1f);
	}
	
	void SetDirty()
	{
		dirty = true;
	}
	
	// don't really need to do this as a coroutine, but it'll be nice to have in the
	// future when there's a progress bar
	public IEnumerator LoadSavedGames()
	{		
		FileIO fo = FileIO.Instance;
		// FileIO gets its read and write methods before any save is resumed below.
		fo.ReadFileMethod = zaldatro.Utilities.ReadFileText;
		fo.WriteFileMethod = zaldatro.Utilities.WriteFileText;
		
		UIPanel container = grid.gameObject.GetComponentInParent<UIPanel>();
		
		int validGames = 0;

		foreach (FileInfo saveFile in dirInfo.GetFiles("*."+Game.FileExtension))
		{
			try {
				Game tempGame = new Game();
				GameController loadedGameController = new GameController();
				tempGame.AttachGameController(loadedGameController);
				tempGame.AttachGameView(loadedGameController);
				tempGame.ResumeGame(saveFile.Name);
				
				if(!string.IsNullOrEmpty(tempGame.State.Meta.MatchID))
					continue;

				if(tempGame.State.WinnerFaction != Formation.FactionType.Neutral)
				{
					// the game is over, blow up the save
					DeleteSavedGame(saveFile.Name);
					// continue skips the wait at the end of the loop, so only files that reach the
					// end of the try body or throw cost 0.1 s.
					continue;
				}

			    GameObject template = Instantiate(GamePrefab) as GameObject;

				SavedGameChoice sgc = template.GetComponent<SavedGameChoice>();
				// The row shows the file's last access time as month/day/year hours:minutes.
				sgc.SetGame(tempGame.State, saveFile.LastAccessTime.ToString("MM/dd/yyyy HH:mm"));

				template.transform.parent = grid.transform;
				template.transform.localScale = Vector3.one;
				template.transform.localPosition = Vector3.zero;
				
				// justify the markers after we've loaded this game so far
				zaldatro.Utilities.ResizeToPanel(template, container, AxisType.X_Only);
				
				grid.repositionNow = true;
				scrollView.ResetPosition();
				
				validGames++;

			} catch (System.Exception e) {
				Debug.Log("Unable to load "+saveFile.Name+", "+e);
			}
			// The wait sits outside the try because C# forbids yield return inside a try block
			// that has a catch.
			yield return new WaitForSeconds(0.1f);
		}

		loading = false;
		
		// Reached only after every file has been tried; loading was cleared first so a later
		// InitWithDirectory can start a new load.
		if(validGames == 0)
		{
			UserPrefs.SetString("Game Type","Single Player");

			FileIO.Instance.ReadFileMethod = zaldatro.Utilities.ReadFileText;

			GameSetup gameSetup = GameSetup.Instance ();
			gameSetup.BattleFile = "gettysburg.btl";
			gameSetup.BattleName = "Gettysburg";
			gameSetup.ConfigFile = "gettysburg.cfg";
			gameSetup.SaveFile = null;
			gameSetup.GameType = "pva";
			
			ScreenIndex.ActivateObjectsForScreen ("LB.0"); // player choose faction
			OutlineAIGeneral(0);
			OutlineFaction(Formation.FactionType.USA);			
		}
	}
	
	public static void DeleteSavedGames()
	{
		ChooseLocalGame cig = Instance();
		
		// Uses dirInfo from the last InitWithDirectory, so that call must have run first.
		foreach (FileInfo saveFile in cig.dirInfo.GetFiles("*."+Game.FileExtension))
		{
			saveFile.Delete();
		}
		
		cig.InitWithDirectory();
	}
	
	public void DeleteSavedGame(string fileName)
	{		
		ChooseLocalGame cig = Instance ();
		
		// The name is used as a search pattern, so every file it matches in the directory is
		// deleted.
		foreach (FileInfo saveFile in cig.dirInfo.GetFiles(fileName))
		{
			saveFile.Delete ();
		}
	}

	public void OutlineFaction(Formation.FactionType faction) {
		GameObject uiHook = UIHook.GetUIHook ("LB.0 Choose Faction").gameObject;
		GameObject usaOutline = uiHook.transform.Find ("USAChoice/USA Outline").gameObject;
		GameObject csaOutline = uiHook.transform.Find ("CSAChoice/CSA Outline").gameObject;
		// Any faction other than these two hides both outlines.
		usaOutline.SetActive(faction == Formation.FactionType.USA);
		csaOutline.SetActive(faction == Formation.FactionType.CSA);
	}

	public void OutlineAIGeneral(int aiLevel) {
		//change general face image, make general active or not
		GameObject uiHook = UIHook.GetUIHook ("LB Choose Type").gameObject;
		
		foreach (UISprite img in uiHook.GetComponentsInChildren<UISprite>()) {
			if (img.gameObject.name == "AI Level") {
				// The sprite name is one-based, e.g. aiLevel 0 gives "AI_general_lvl_1_".
				img.spriteName = "AI_general_lvl_" + (aiLevel+1)+"_";
			}
		}
		
		GameObject faceToFaceOutline = uiHook.transform.Find ("Face to Face Button/Face to Face Outline").gameObject;
		GameObject aiOutline = uiHook.transform.Find ("AI General Button/AI General Outline").gameObject;
		GameObject diffPicker = uiHook.transform.Find("AI Difficulty").gameObject;
		
		// A negative level means face-to-face play: its outline shows, and the AI outline and
		// difficulty picker are hidden.
		faceToFaceOutline.SetActive(aiLevel < 0);
		aiOutline.SetActive(aiLevel >= 0);
		diffPicker.SetActive(aiLevel >= 0);
	}
}
