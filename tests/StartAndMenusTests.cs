/*
 * Tests build small object trees with the Scene helpers, advance the player loop, and then check
 * which screens are active, which level loaded, what GameSetup holds and which objects are
 * switched on. They cover game start, the title and menu screens, the battle, scenario and save
 * choosers, local setup, credits, learn pages, the intro movie, user settings with music, and
 * tutorial tips. Each test starts from a reset loop and a cleared online flag. Tests that read
 * saves or preference keys first delete the files or keys they depend on.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using veltatia;
using Xunit;
using static Scene;

// The game's start on the stand-in engine, and the menus behind the serial check, built as a scene holds them.
public class StartAndMenusTests
{
	/// <summary>
	/// xUnit creates a new instance for every fact, so this reset runs before each test.
	/// </summary>
	public StartAndMenusTests()
	{
		PlayerLoop.Reset();
		TitleSceneController.LoadOnlineDirectly = false; // left set by an online turn's return to the online menu
	}

	/// <summary>
	/// Creates a screen panel whose ScreenNames lists only its own code, so the ScreenIndex calls
	/// for that code concern this panel.
	/// </summary>
	static ScreenIndex Panel(string code, GameObject parent = null) { var s = Add<ScreenIndex>(code, parent); s.ScreenNames = new[] { code }; return s; }
	/// <summary>
	/// Each call advances the loop n frames of dt seconds each; for example, Ticks(30, 0.05f)
	/// simulates 1.5 seconds.
	/// </summary>
	static void Ticks(int n, float dt = 1 / 60f) { for (int i = 0; i < n; i++) PlayerLoop.Tick(dt); }
	// a prefab: a child of an inactive holder, so only its copies wake
	static GameObject Prefab(string name) { return Obj(name, Obj("Prefabs", null, false)); }
	/// <summary>
	/// A list row prefab with a widget and a child "Button" carrying a UIButton; tests select a row
	/// by clicking that child.
	/// </summary>
	static GameObject Row(string name)
	{
		var row = Prefab(name);
		row.AddComponent<UIWidget>();
		Add<UIButton>("Button", row);
		return row;
	}
	// a saved game's row: its choice, scenario and name labels
	static GameObject SavedGameRow()
	{
		var row = Row("Saved Game");
		row.AddComponent<SavedGameChoice>();
		Add<UILabel>("Scenario", row);
		Add<UILabel>("Name", row);
		return row;
	}
	/// <summary>
	/// The list root gets a panel plus Grid and Scroll children, and the requested list component
	/// is added last, after all of them exist.
	/// </summary>
	static T List<T>(string name) where T : Component
	{
		var go = Obj(name);
		go.AddComponent<UIPanel>();
		Add<UIGrid>("Grid", go);
		Add<UIScrollView>("Scroll", go);
		return go.AddComponent<T>();
	}

	[Fact]
	public void StartQuitsWithoutSerialAndEscapeCannotLoadTitle()
	{
		// Records the name of any level that loads; the handler is removed in finally so loads in
		// later tests cannot write to this closure.
		string level = null;
		System.Action<string> loaded = name => level = name;
		Application.LevelLoaded += loaded;
		try
		{
			new GameObject("GameInit").AddComponent<GameInit>();
			Assert.Equal(1, PlayerLoop.Run(100));
			Assert.True(Application.isQuitting);
			// Escape is pressed after quitting, and two ticks with no level loaded show that it
			// does not reach the title.
			Input.SimulateKey(KeyCode.Escape);
			Ticks(2);
			Assert.Null(level);
		}
		finally { Application.LevelLoaded -= loaded; }
	}

	[Fact]
	public void TitleOpensMainMenu()
	{
		// The title holder starts inactive, so an active main menu after one tick shows the
		// controllers switched it on, while the setup panel stays off.
		var title = Obj("Title UI", null, false);
		title.AddComponent<SceneIndex>().SceneNames = new[] { "Title" };
		var mainMenu = Panel("MM.0", title);
		var setup = Panel("LB.0", title);
		var controllers = Obj("Controllers");
		controllers.AddComponent<RootGUIController>().ResetUI = true;
		controllers.AddComponent<TitleSceneController>();
		Ticks(1);
		Assert.True(mainMenu.gameObject.activeInHierarchy);
		Assert.False(setup.gameObject.activeSelf);
		Assert.True(ScreenIndex.ContainsScreen("MM.0"));
	}

	[Fact]
	public void ChangeLevelLoadsLevelAndShowsItsScreen()
	{
		// The main menu is made current first, so the test can check that the level change turns
		// it off.
		var mainMenu = Panel("MM.0");
		ScreenIndex.ActivateObjectsForScreen("MM.0");
		var play = Obj("Play UI", null, false);
		play.AddComponent<SceneIndex>().SceneNames = new[] { "Play" };
		var online = Panel("OP.0", play);
		TitleSceneController.LoadOnlineDirectly = true;
		Obj("Controllers").AddComponent<TitleSceneController>();
		Ticks(4);
		Assert.Equal("Play", Application.loadedLevelName);
		Assert.True(online.gameObject.activeInHierarchy);
		Assert.False(mainMenu.gameObject.activeSelf);
		Assert.False(TitleSceneController.LoadOnlineDirectly);
	}

	/// <summary>
	/// Copies the bundled battle to a temp file named after name, swapping its release date element
	/// (matched together with the following Scenarios tag) for change; if the pattern is absent,
	/// Replace leaves the text as it was.
	/// </summary>
	static string Battle(string name, string change)
	{
		string text = Resources.Load<TextAsset>("Data/gettysburg.btl").text;
		string file = Path.Combine(Path.GetTempPath(), "menus-" + name + ".btl");
		File.WriteAllText(file, text.Replace("<ReleaseDate>2014-07-01</ReleaseDate>\n\t<Scenarios>", change + "\n\t<Scenarios>"));
		return file;
	}

	[Fact]
	public void ChooseBattleLetsPlayableOnSendsLockedToStoreLeavesComing()
	{
		var list = Obj("Battles");
		// The three rows are a copy marked purchased, the bundled file unchanged, and a copy with
		// a later release date; the assertion expects them in the order Playable, Locked,
		// ComingSoon.
		string[] files = { Battle("bought", "<Purchased>true</Purchased>"), "gettysburg.btl", Battle("coming", "<ReleaseDate>2999-01-01</ReleaseDate>") };
		// Each row is a BattleChoice holding a child UIButton, and the button objects are kept so
		// the test can click them.
		var buttons = files.Select(f => { var row = Add<BattleChoice>("Battle", list); row.BattleFile = f; return Add<UIButton>("Button", row.gameObject).gameObject; }).ToArray();
		list.AddComponent<ChooseBattle>();
		GameSetup.Instance().GameType = "pva";
		Ticks(1);
		Assert.Equal(new[] { BattleMeta.BattleStatusType.Playable, BattleMeta.BattleStatusType.Locked, BattleMeta.BattleStatusType.ComingSoon },
			list.GetComponentsInChildren<BattleChoice>().Select(c => c.Meta.BattleStatus));
		// MM.0 is made current so the coming-soon click can be shown to keep it and to load no
		// level.
		ScreenIndex.ActivateObjectsForScreen("MM.0");
		Click(buttons[2]);
		Ticks(4);
		Assert.True(ScreenIndex.ContainsScreen("MM.0"));
		Assert.Null(Application.loadedLevelName);
		Click(buttons[1]);
		Ticks(4);
		Assert.True(ScreenIndex.ContainsScreen("SH.0"));
		// No ticks follow this click, so both the switch to LB.0 and the setting of BattleName
		// happen inside the click itself.
		Click(buttons[0]);
		Assert.True(ScreenIndex.ContainsScreen("LB.0"));
		Assert.False(ScreenIndex.ContainsScreen("SH.0"));
		Assert.Equal("Gettysburg", GameSetup.Instance().BattleName);
	}

	[Fact]
	public void ChooseScenarioListsTheBattlesScenarios()
	{
		// These are the three hooked text labels that the scenario screen fills; the keys must
		// match exactly.
		foreach (var key in new[] { "LB.0.1 BattleName", "LB.0.1 ScenarioName", "LB.0.1 ScenarioDescription" })
			Hook(key).AddComponent<TMPro.TextMeshPro>();
		var prefab = Row("Scenario");
		var choice = prefab.AddComponent<ScenarioChoice>();
		choice.outlineObj = Obj("Outline", prefab);
		choice.newBurst = Obj("Burst", prefab);
		var list = List<ChooseScenario>("Scenarios");
		list.ScenarioPrefab = prefab;
		GameSetup.Instance().BattleFile = "gettysburg.btl";
		FileIO.Instance.ReadFileMethod = zaldatro.Utilities.ReadFileText; // as the battle list before it does
		Ticks(2);
		var rows = list.GetComponentsInChildren<ScenarioChoice>();
		Assert.Equal(new[] { "Day 1" }, rows.Select(r => r.scenarioName));
		// Clicking the only row sets the scenario file, fills the name label and turns the row's
		// outline on, all without a tick.
		Click(rows[0].GetComponentInChildren<UIButton>().gameObject);
		Assert.Equal("gettysburg.scn", GameSetup.Instance().ScenarioFile);
		Assert.Equal("Day 1", UIHook.GetUIHook("LB.0.1 ScenarioName").GetComponent<TMPro.TextMeshPro>().text);
		Assert.True(rows[0].outlineObj.activeSelf);
	}

	/// <summary>
	/// One GameController serves as both the controller and the view; the game starts the bundled
	/// battle's first scenario, and setting a winner is what marks the save as finished.
	/// </summary>
	static void Save(string file, bool finished)
	{
		Game game = new Game();
		GameController controller = ScriptableObject.CreateInstance<GameController>();
		game.AttachGameController(controller);
		game.AttachGameView(controller);
		game.InitializeGame(new BattleMeta("gettysburg.btl").Scenarios[0], Formation.FactionType.USA);
		game.State.Meta.AlphaPlayerType = "p";
		game.State.Meta.BetaPlayerType = "a";
		if (finished) game.State.WinnerFaction = Formation.FactionType.CSA;
		game.SaveGame(file);
	}

	[Fact]
	public void ChooseLocalGameListsResumesAndDeletesFinishedSaves()
	{
		// Removes every save with the game's extension from the data path, so only the saves
		// written here appear in the list.
		foreach (var f in Directory.GetFiles(zaldatro.Utilities.dataPath, "*." + Game.FileExtension)) File.Delete(f);
		Save("menus-open.veltatia", false);
		Save("menus-done.veltatia", true);
		GameSetup.Instance().Clear();
		UserPrefs.SetString("Game Type", "Single Player");
		var prefab = SavedGameRow();
		var list = List<ChooseLocalGame>("Saves");
		list.GamePrefab = prefab;
		Ticks(30, 0.05f);
		var rows = list.GetComponentsInChildren<SavedGameChoice>();
		// Only the unfinished save is listed; its labels read in child order, scenario then file
		// name without extension, and the finished save's file is deleted.
		Assert.Single(rows);
		Assert.Equal(new[] { "Day 1", "menus-open" }, rows[0].GetComponentsInChildren<UILabel>().Select(l => l.text));
		Assert.False(File.Exists(Path.Combine(zaldatro.Utilities.dataPath, "menus-done.veltatia")));
		// The click selects the row, and the resume call then starts the load; four ticks later
		// the board level is loaded and GameSetup holds the save's details.
		Click(rows[0].GetComponentInChildren<UIButton>().gameObject);
		list.ResumeGameButtonPressed(null);
		Ticks(4);
		Assert.Equal("Board", Application.loadedLevelName);
		GameSetup setup = GameSetup.Instance();
		Assert.Equal(("menus-open.veltatia", "Day 1", "gettysburg.scn", "pva"), (setup.SaveFile, setup.ScenarioName, setup.ScenarioFile, setup.GameType));
	}

	[Fact]
	public void LocalSavesListAgainAfterBeingHiddenWhileLoading()
	{
		foreach (var f in Directory.GetFiles(zaldatro.Utilities.dataPath, "*." + Game.FileExtension)) File.Delete(f);
		Save("saves-a.veltatia", false);
		Save("saves-b.veltatia", false);
		UserPrefs.SetString("Game Type", "Single Player");
		var prefab = SavedGameRow();
		var list = List<ChooseLocalSaves>("Saves");
		list.GamePrefab = prefab;
		// One tick starts the listing, the list is then hidden for two ticks, and after it is
		// shown again for 1.5 seconds both saves must still appear.
		Ticks(1);
		list.gameObject.SetActive(false);
		Ticks(2);
		list.gameObject.SetActive(true);
		Ticks(30, 0.05f);
		Assert.Equal(2, list.GetComponentsInChildren<SavedGameChoice>().Length);
	}

	[Fact]
	public void LocalSetupSetsFactionOpponentAndAILevel()
	{
		foreach (var f in Directory.GetFiles(zaldatro.Utilities.dataPath, "*." + Game.FileExtension)) File.Delete(f);
		// The faction hook gets USA and CSA outline children, and the type hook gets the AI level
		// sprite, outlines for face to face and AI general, and an AI difficulty object.
		var faction = Hook("LB.0 Choose Faction");
		var usa = Obj("USA Outline", Obj("USAChoice", faction));
		var csa = Obj("CSA Outline", Obj("CSAChoice", faction));
		var type = Hook("LB Choose Type");
		var level = Add<UISprite>("AI Level", type);
		var faceToFace = Obj("Face to Face Outline", Obj("Face to Face Button", type));
		Obj("AI General Outline", Obj("AI General Button", type));
		Obj("AI Difficulty", type);
		var title = Obj("Controllers").AddComponent<TitleSceneController>();
		Ticks(1);
		// The saves list is created only after the title controller's first tick.
		List<ChooseLocalSaves>("Saves");
		Ticks(2);
		GameSetup setup = GameSetup.Instance();
		Assert.True(ScreenIndex.ContainsScreen("LB.0"));
		Assert.Equal("pva", setup.GameType);
		Assert.True(usa.activeSelf);
		title.SelectFaction(Formation.FactionType.CSA);
		Assert.Equal(("avp", Formation.FactionType.CSA), (setup.GameType, setup.Faction));
		Assert.True(csa.activeSelf && !usa.activeSelf);
		// Opponent -1 gives "pvp" with the face-to-face outline; opponent 2 gives difficulty 2,
		// shown as the "_3_" sprite, one above the index.
		title.SelectOpponent(-1);
		Assert.Equal("pvp", setup.GameType);
		Assert.True(faceToFace.activeSelf);
		title.SelectOpponent(2);
		Assert.Equal(("avp", 2), (setup.GameType, setup.AiDifficulty));
		Assert.Equal("AI_general_lvl_3_", level.spriteName);
		Assert.False(faceToFace.activeSelf);
	}

	[Fact]
	public void CreditsFadeToTheNextPhoto()
	{
		// The fade lasts 0.1 s, and 20 ticks of 0.05 s (1 s in total) leave time for it to finish.
		var photos = Hook("CE Photo");
		photos.AddComponent<TweenAlpha>().duration = 0.1f;
		var first = Obj("Photo 1", photos);
		var second = Obj("Photo 2", photos, false);
		Obj("Credits").AddComponent<Credits>();
		Ticks(20, 0.05f);
		Assert.True(second.activeSelf);
		Assert.False(first.activeSelf);
	}

	[Fact]
	public void LearnDisclaimerShowsOnceAndLearnPagesLeadBackToTitle()
	{
		// Deleting the key makes the disclaimer count as not yet seen.
		UserPrefs.DeleteKey("ShowLearnDisclaimer");
		var disclaimer = Obj("Disclaimer", null, false);
		var first = Obj("Learn").AddComponent<LearnSceneDisclaimer>();
		// disclaimerObj is private, so reflection sets it.
		typeof(LearnSceneDisclaimer).GetField("disclaimerObj", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(first, disclaimer);
		Ticks(1);
		Assert.True(disclaimer.activeSelf);
		first.Close();
		// A copy that wakes after Close leaves the disclaimer hidden, which shows it appears only
		// once.
		var again = (LearnSceneDisclaimer)Object.Instantiate(first);
		Ticks(1);
		Assert.False(disclaimer.activeSelf);
		// No tick follows, so GoToLearn loads the level at once.
		first.GoToLearn();
		Assert.Equal("Learn", Application.loadedLevelName);

		var pages = new[] { Obj("Page 1"), Obj("Page 2", null, false) };
		var learn = Obj("Pages").AddComponent<Learn>();
		typeof(Learn).GetField("_pages", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(learn, pages);
		Ticks(1);
		// NextPage swaps which page is active; ResetPages then leads back to the title level
		// within four ticks.
		learn.NextPage();
		Assert.True(pages[1].activeSelf && !pages[0].activeSelf);
		learn.PreviousPage();
		learn.ResetPages();
		Ticks(4);
		Assert.Equal("Title", Application.loadedLevelName);
	}

	[Fact]
	public void IntroMoviePlaysAndJumpPausesIt()
	{
		// The movie is the renderer material's main texture; it plays after one tick and stops
		// after the Jump button.
		var movie = new MovieTexture();
		var screen = Obj("Movie");
		screen.AddComponent<MeshRenderer>().material.mainTexture = movie;
		screen.AddComponent<MoviePlayer>();
		Ticks(1);
		Assert.True(movie.isPlaying);
		Input.SimulateButton("Jump");
		Ticks(1);
		Assert.False(movie.isPlaying);
	}

	[Fact]
	public void UserSettingsPersistAndMusicFollowsThem()
	{
		// Stored as 0, the setting reads false; after setting it true with SetPersist, one tick
		// stores 1, and a fresh instance after the reset reads true again.
		UserPrefs.SetInt("MusicEnabled", 0);
		var settings = UserSettings.Instance();
		Assert.False(settings.MusicEnabled);
		settings.MusicEnabled = true;
		settings.SetPersist = true;
		Ticks(1);
		Assert.Equal(1, UserPrefs.GetInt("MusicEnabled"));
		PlayerLoop.Reset();
		Assert.True(UserSettings.Instance().MusicEnabled);

		// Both music fields point at the first emitter, and a second audio component on another
		// object must not replace this one as the instance.
		var audio = Obj("ZALVINIA_AudioManager");
		var bgm = audio.AddComponent<FMOD_StudioEventEmitter>();
		audio.AddComponent<FMOD_StudioEventEmitter>();
		var music = audio.AddComponent<ZALVINIAAudio>();
		music.bgm = bgm;
		music.weather = bgm;
		Obj("Copy").AddComponent<ZALVINIAAudio>();
		Ticks(1);
		Assert.Same(music, ZALVINIAAudio.instance);
		music.CheckMusic();
		Assert.Contains("BackgroundMusic", bgm.path);
		// The path is cleared so the next check can show that disabled music leaves it empty.
		bgm.path = "";
		UserSettings.Instance().MusicEnabled = false;
		music.CheckMusic();
		Assert.Equal("", bgm.path);
	}

	[Fact]
	public void TutorialTipDialogShowsOnceAndAnswersItsCallback()
	{
		// Deleting the key makes the hours tip count as unseen.
		UserPrefs.DeleteKey("Hours");
		Obj("UI Camera").AddComponent<Camera>().tag = "UICamera";
		var tail = Obj("Tail");
		tail.AddComponent<MeshFilter>();
		tail.AddComponent<MeshRenderer>();
		tail.AddComponent<TutorialTail>();
		var tipPrefab = Prefab("Tip");
		foreach (var label in new[] { "Title", "Message" }) Add<TMPro.TextMeshPro>(label, tipPrefab);
		Add<UIButton>("Yes", tipPrefab);
		var tutorial = Obj("Tutorial").AddComponent<TutorialController>();
		var root = Obj("UI Root", tutorial.gameObject);
		root.AddComponent<UIRoot>();
		root.AddComponent<UIPanel>();
		// The dialog sits on the prefab, whose holder is inactive, so only its copy wakes; the
		// single event answers the "Hours" trigger.
		tutorial.tipDialog = tipPrefab.AddComponent<Dialog>();
		tutorial.tutorialEvents = new System.Collections.Generic.List<TutorialController.TutorialEvent> { new TutorialController.TutorialEvent { trigger = "Hours", text = "Each turn is an hour." } };
		UnityMain.tutorialController = tutorial;
		Ticks(1);
		tutorial.ShowHoursTip();
		Ticks(3);
		// The shown tip is read from the tail; it must be parented under the UI root and carry the
		// event's text.
		Dialog tip = tail.GetComponent<TutorialTail>().tailDialog;
		Assert.Same(root.transform, tip.transform.parent);
		Assert.Equal("Each turn is an hour.", tip.GetComponentsInChildren<TMPro.TextMeshPro>().Single(l => l.name == "Message").text);
		bool? answer = null;
		tip.AddCallback(choice => answer = choice);
		Click(tip.GetComponentInChildren<UIButton>().gameObject);
		Ticks(1);
		Assert.True(answer);
		// The overloaded == on Unity objects returns true once the dialog has been destroyed after
		// the answer.
		Assert.True(tip == null);
		// Once the tip has been shown, asking again queues nothing.
		tutorial.ShowHoursTip();
		Assert.Empty(tutorial.queue);
	}
}
