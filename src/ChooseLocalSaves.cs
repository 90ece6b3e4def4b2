/*
 * Lists resumable local saves the same way ChooseLocalGame does, without its save-writing actions,
 * and also logs the save count and each save's time while loading. OnEnable clears the static
 * loading flag and marks the list dirty. Start or Update then rebuilds the grid through
 * InitWithDirectory and LoadSavedGames. Saves with a match ID are skipped and finished games are
 * deleted. An empty result sends the player to the faction screen with a default battle.
 */
using UnityEngine;
using System.Collections;

using System.IO;
using System.Collections.Generic;

using veltatia;
using zaldatro;

public class ChooseLocalSaves : MonoBehaviour
{
	public GameObject	GamePrefab;
	public string		dirName;
	
	bool					dirty = false;
	UIGrid					grid;
	UIScrollView			scrollView;
	DirectoryInfo			dirInfo;
	
	/// <summary>
	/// Static, so it is shared across instances and keeps InitWithDirectory from starting a second
	/// load while one runs.
	/// </summary>
	static bool loading = false;
	
	/// <summary>
	/// Returns an existing instance in the scene or creates one on a new GameObject.
	/// </summary>
	public static ChooseLocalSaves Instance() {
		ChooseLocalSaves o = Object.FindObjectOfType<ChooseLocalSaves>();
		if (o == null) {
			GameObject go = new GameObject("ChooseLocalSaves");
			o = go.AddComponent("ChooseLocalSaves") as ChooseLocalSaves;
		}
		return o;
	}

	// Use this for initialization
	void Start()
	{
		grid = GetComponentInChildren<UIGrid>();
		scrollView = GetComponentInChildren<UIScrollView>();
		zaldatro.Utilities.JustifyInPanel(grid.gameObject, grid.gameObject.GetComponentInParent<UIPanel>(), AxisType.X_Only);
		
		// Covers the first enable, when OnEnable ran before grid and scrollView were assigned.
		if (dirty)
		{
			InitWithDirectory();
		}
	}
	
	// Update is called once per frame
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
		Debug.Log("Enabling ChooseLocalSaves");
		GameSetup gameSetup = GameSetup.Instance();
		
		// As in ChooseLocalGame, loading is reset here, since disabling stops any running load.
		loading = false;
		dirty = true;
	}
	
	public void InitWithDirectory()
	{
		dirty = false;
		scrollView.ResetPosition();
		
		dirName = zaldatro.Utilities.dataPath;
		dirInfo = new DirectoryInfo(dirName);
		
		// Clears rows from an earlier load before the new load adds its own.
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
		
		// Only a set scenario name switches to the Board level.
		if (!string.IsNullOrEmpty(gameSetup.ScenarioName)) {
			UserPrefs.SetString("Game Type","Single Player");
			
			RootGUIController guiController = RootGUIController.Instance;
			guiController.ChangeLevel("Board",null);
		}
	}	
	
	// don't really need to do this as a coroutine, but it'll be nice to have in the
	// future when there's a progress bar
	public IEnumerator LoadSavedGames()
	{		
		FileIO fo = FileIO.Instance;
		fo.ReadFileMethod = zaldatro.Utilities.ReadFileText;
		fo.WriteFileMethod = zaldatro.Utilities.WriteFileText;
		
		UIPanel container = grid.gameObject.GetComponentInParent<UIPanel>();
		
		int validGames = 0;

		// Lists the directory once for the log; the loop below lists it again.
		Debug.Log("Loading saved games from: "+dirName+" no of saves: "+dirInfo.GetFiles("*."+Game.FileExtension).Length);
		foreach (FileInfo saveFile in dirInfo.GetFiles("*."+Game.FileExtension))
		{
			try {
				Game tempGame = new Game();
				GameController loadedGameController = new GameController();
				tempGame.AttachGameController(loadedGameController);
				tempGame.AttachGameView(loadedGameController);
				tempGame.ResumeGame(saveFile.Name);

				Debug.Log("SAVED AT: "+saveFile.LastAccessTime.ToString("MM/dd/yyyy HH:mm"));

				// Rows are made only for saves without a match ID.
				if(!string.IsNullOrEmpty(tempGame.State.Meta.MatchID))
					continue;

				if(tempGame.State.WinnerFaction != Formation.FactionType.Neutral)
				{
					// the game is over, blow up the save
					DeleteSavedGame(saveFile.Name);
					// Skipped and deleted files go straight to the next file without the 0.1 s
					// wait.
					continue;
				}

			    GameObject template = Instantiate(GamePrefab) as GameObject;

				SavedGameChoice sgc = template.GetComponent<SavedGameChoice>();
				// The shown time is the file's last access time, formatted month/day/year
				// hours:minutes.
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
			// yield return cannot be placed in a try block that has a catch, so the wait follows
			// the try.
			yield return new WaitForSeconds(0.1f);
		}
		
		
		// Cleared before the empty check so a later rebuild can start a fresh load.
		loading = false;
		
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
	
	
	
	/// <summary>
	/// Needs dirInfo from an earlier InitWithDirectory; after deleting every save file it rebuilds
	/// the list.
	/// </summary>
	public static void DeleteSavedGames()
	{
		ChooseLocalSaves cig = Instance();
		
		foreach (FileInfo saveFile in cig.dirInfo.GetFiles("*."+Game.FileExtension))
		{
			saveFile.Delete();
		}
		
		cig.InitWithDirectory();
		
	}
	
	public void DeleteSavedGame(string fileName)
	{		
		ChooseLocalSaves cig = Instance ();
		
		// fileName acts as a search pattern for GetFiles, so every matching file is deleted.
		foreach (FileInfo saveFile in cig.dirInfo.GetFiles (fileName))
		{
			saveFile.Delete ();
		}
	}

	public void OutlineFaction(Formation.FactionType faction) {
		GameObject uiHook = UIHook.GetUIHook ("LB.0 Choose Faction").gameObject;
		GameObject usaOutline = uiHook.transform.Find ("USAChoice/USA Outline").gameObject;
		GameObject csaOutline = uiHook.transform.Find ("CSAChoice/CSA Outline").gameObject;
		usaOutline.SetActive(faction == Formation.FactionType.USA);
		// Any other faction hides both outlines.
		csaOutline.SetActive(faction == Formation.FactionType.CSA);
	}

	public void OutlineAIGeneral(int aiLevel) {
		//change general face image, make general active or not
		GameObject uiHook = UIHook.GetUIHook ("LB Choose Type").gameObject;
		
		foreach (UISprite img in uiHook.GetComponentsInChildren<UISprite>()) {
			if (img.gameObject.name == "AI Level") {
				// aiLevel is shifted by one for the sprite name, e.g. 2 gives "AI_general_lvl_3_".
				img.spriteName = "AI_general_lvl_" + (aiLevel+1)+"_";
			}
		}
		
		GameObject faceToFaceOutline = uiHook.transform.Find ("Face to Face Button/Face to Face Outline").gameObject;
		GameObject aiOutline = uiHook.transform.Find ("AI General Button/AI General Outline").gameObject;
		GameObject diffPicker = uiHook.transform.Find("AI Difficulty").gameObject;
		
		// Negative levels select face-to-face play, hiding the AI outline and difficulty picker.
		faceToFaceOutline.SetActive(aiLevel < 0);
		aiOutline.SetActive(aiLevel >= 0);
		diffPicker.SetActive(aiLevel >= 0);
	}

}
