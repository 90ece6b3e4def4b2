/*
 * Drives the in-game board UI. Start wires named UI hooks from UIHook.FindUIHooksAll to click
 * handlers, loads the Map scene additively and shows the first screen. After that, most buttons
 * toggle overlay screens through ScreenIndex: a screen already on the stack is popped, otherwise
 * it is placed above a parent screen. Game flow calls public entry points such as SetGameState,
 * ShowGameStartScreen, ShowTurnOverDialog, SetupUnitList and ShowVictoryCheckScreen, and player
 * choices go back through UnityMain.SetInputSelection typed as Continue, Commit, Undo, Hex or
 * Unit. The unit lists and game state saved by SetupUnitList are shared with the Next, Undo and
 * hex-selection paths under lock(this), while GameController.WaitingTurnForNewDay links the chit
 * cup to the turn-over coroutine.
 */
using System.Linq;
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using veltatia;
using MyTweens;


/// <summary>
/// Owns the board screen's buttons, readouts and victory bar. The static instance lets other code
/// toggle the main-menu and save buttons without holding a reference.
/// </summary>
public class BoardSceneController : VeltatiaGUIController
{
    public GameObject canonFire;

    /// <summary>
    /// UI components resolved from hooks in Start. Every handler that touches them assumes Start
    /// has already run.
    /// </summary>
    TurnRecord turnRecord;
    GameStart gameStart;
    EndGame endGame;
    TurnOver turnOver;
    Calendar calendar;
    /// <summary>
    /// Two VictoryStatus components are kept apart: victoryStatus sits on the "VS.0" hook and feeds
    /// the status screen and ShowEndGameScreen, while victoryCheck sits on "VC.0" and is filled
    /// only when a mid-game check is shown.
    /// </summary>
    VictoryStatus victoryStatus;
    VictoryStatus victoryCheck;
	
	MapSceneController mapController;

    /// <summary>
    /// MapSceneController lives in the Map scene, which Start only begins loading. It is therefore
    /// looked up on first use and cached; the lookup repeats while the cached reference is still
    /// null.
    /// </summary>
    private MapSceneController MapController
    {
        get
        {
            if (mapController == null)
            {
                mapController = LinkGameObject.LinkGameObjectInScene<MapSceneController>(false);
            }

            return mapController;
        }
    }

    GameObject victoryBar;
    GameObject victoryPointsCSA;
    GameObject victoryPointsUSA;
    GameObject victoryBarTN;

    GameObject actionButton;
    GameObject commitButton;
    GameObject nextButton;
    GameObject undoButton;

    TMPro.TextMeshPro readoutTitleLabel;
    TMPro.TextMeshPro readoutDetailLabel;
    UILabel          phaseTextLabel;

    TMPro.TextMeshPro gameMenuTimeLabel;
    TMPro.TextMeshPro gameMenuDateLabel;
    TMPro.TextMeshPro gameMenuInitiativeLabel;
    TMPro.TextMeshPro gameMenuOpponent;
    TMPro.TextMeshPro gameMenuScenario;
    TMPro.TextMeshPro gameMenuBattle;
    GameObject gameStartHistory;

	HtmlViewer history;
    public GameObject background;
    GameObject historySection;

    /// <summary>
    /// Units the player may act with this step, rebuilt by SetupUnitList. Units with a map hex are
    /// also recorded in unitLocations, and units whose hex is negative go into offscreenUnits
    /// instead.
    /// </summary>
    List<veltatia.Unit> availableUnits;
    Dictionary<veltatia.Unit, int> unitLocations;
    List<veltatia.Unit> offscreenUnits;
    /// <summary>
    /// Cursor into availableUnits for the Next button. Starting at -1 makes the first
    /// SelectNextUnit land on index 0.
    /// </summary>
    int nextUnitSelectedIndex;
    OffscreenUnitsDialog offscreenUnitsDialog;
    TMPro.TextMeshPro turnLabel;
    public bool predictionsPannelActivated;

    GameObject yesNoDialog;
    GameObject confirmDialog;

    UIButton mainMenuButton;
    UIButton saveButton;
    /// <summary>
    /// Cleared while a turn-over dialog runs and set again by ContinueButtonClicked.
    /// UndoButtonClicked ignores clicks while it is false.
    /// </summary>
    bool canUndo = true;
    public ChooseLocalGame localGames;
    [SerializeField]
    private GameObject hotkeysSelected;
    /// <summary>
    /// Set in Start. The static Enable* helpers do nothing until then.
    /// </summary>
    static BoardSceneController instance;
    InputManager cameraRig;
    /// <summary>
    /// Set by outside code. ShowTurnOverDialog consumes it once, clearing it and waiting an extra 5
    /// seconds before showing the turn-over screen.
    /// </summary>
    public bool isAICombatTurn;
    /// <summary>
    /// Last game state passed to SetupUnitList. HexSelected reads it to decide whether to warn
    /// about an occupied but unselectable hex.
    /// </summary>
    veltatia.GameState state;
    [SerializeField]
    private Tooltip messageShower;

    public BoardSceneController() {}

    public override void Initialize() {}

    public void Start ()
    {
		// Publish the instance first so the static helpers work even if later hook lookups throw.
		instance = this;
        ZALVINIAAudio.instance.SwitchToGameMode();

        // Fresh collections per scene load. SetupUnitList only clears them, so they must exist
        // before any game callback arrives.
        availableUnits = new List<veltatia.Unit>();
        unitLocations = new Dictionary<veltatia.Unit, int>();
        offscreenUnits = new List<veltatia.Unit>();
        offscreenUnitsDialog   = LinkGameObject.LinkGameObjectInScene<OffscreenUnitsDialog>(true);

        // Reset so the first Next press selects the first available unit.
        nextUnitSelectedIndex = -1;

        // Every hook below is read with the dictionary indexer, so a missing hook name throws
        // KeyNotFoundException and stops the rest of Start.
        Dictionary<string, GameObject> uiHooks = UIHook.FindUIHooksAll();

        gameStart   = uiHooks["GS.0"].GetComponent<GameStart>();
        historySection = uiHooks["RU.0"].gameObject;
		history        = uiHooks["HistoryHtml"].GetComponent<HtmlViewer>();
        endGame        = uiHooks["EG.0"].GetComponent<EndGame>();
        turnRecord     = uiHooks["TR.0"].GetComponent<TurnRecord>();
        turnOver       = uiHooks["TN.0"].GetComponent<TurnOver>();
        calendar       = uiHooks["CL.0"].GetComponent<Calendar>();
		victoryStatus  = uiHooks["VS.0"].GetComponent<VictoryStatus>();
		victoryCheck   = uiHooks["VC.0"].GetComponent<VictoryStatus>();
        victoryBar     = uiHooks["GM.0 VP Indicator"].gameObject;
        victoryPointsCSA = uiHooks["GM.0 VP CSA"].gameObject;
        victoryPointsUSA = uiHooks["GM.0 VP USA"].gameObject;
        victoryBarTN   = uiHooks["TN.0 VP Indicator"].gameObject;
        background     = uiHooks["GM.0 VP Background"].gameObject;
        turnLabel      = uiHooks["MP.0 Turn"].GetComponent<TMPro.TextMeshPro>();

        // Click wiring. Several hooks share one handler: MainMenuButtonClicked serves three
        // buttons, and ContinueButtonClicked serves the "GS Continue", "VC Continue" and "TO
        // Continue" hooks. Handlers that need to know the origin check the sender's GameObject
        // name.
        UIEventListener.Get(uiHooks["Reinforcements Button"]).onClick += ReinforcementsButtonClicked;
        UIEventListener.Get(uiHooks["TR.1 Close"]).onClick           += CloseChitsButtonClicked;
        UIEventListener.Get(uiHooks["Flyout Menu Button"]).onClick += FlyoutMenuButtonClicked;
		UIEventListener.Get(uiHooks["Show SubMenu"]).onClick += ShowSubMenuButtonClicked;
        UIEventListener.Get(uiHooks["Calendar Button"]).onClick += CalendarButtonClicked;
        UIEventListener.Get(uiHooks["Turn Button"]).onClick += TurnButtonClicked;
        UIEventListener.Get(uiHooks["Turn Progress Button"]).onClick += TurnProgressButtonClicked;
        UIEventListener.Get(uiHooks["Victory Button"]).onClick += VictoryButtonClicked;
        UIEventListener.Get(uiHooks["Formation Button"]).onClick += FormationButtonClicked;
        // The save and main-menu UIButtons are kept so EnableSaveButton and EnableMainMenu can
        // toggle them later.
        saveButton = uiHooks["Save game"].GetComponent<UIButton>();
        UIEventListener.Get(uiHooks["Save game"]).onClick += SaveGameButtonClicked;
        UIEventListener.Get(uiHooks["GM Share Button"]).onClick += ShareButtonClicked;
        UIEventListener.Get(uiHooks["GM.2 Mail"]).onClick += ShareMailButtonClicked;
        UIEventListener.Get(uiHooks["GM.2 Facebook"]).onClick += ShareFacebookButtonClicked;
        UIEventListener.Get(uiHooks["GM.2 Twitter"]).onClick += ShareTwitterButtonClicked;
        UIEventListener.Get(uiHooks["AlphaForms"]).onClick += AlphaFormsButtonClicked;
        UIEventListener.Get(uiHooks["BravoForms"]).onClick += BravoFormsButtonClicked;
        UIEventListener.Get(uiHooks["GS Continue"]).onClick += ContinueButtonClicked;
        UIEventListener.Get(uiHooks["VC Continue"]).onClick += ContinueButtonClicked;
        UIEventListener.Get(uiHooks["GS.0 History"]).onClick += GameStartHistoryButtonClicked;
        UIEventListener.Get(uiHooks["RU.0 Back2"]).onClick += HistoryBackButtonClicked;

        mainMenuButton = uiHooks["GM.1 Main Menu2"].GetComponent<UIButton>();
		UIEventListener.Get(uiHooks["GM.1 Main Menu2" ]).onClick    += MainMenuButtonClicked;
        UIEventListener.Get(uiHooks["GM.1 Main Menu"]).onClick += MainMenuButtonClicked;
        UIEventListener.Get(uiHooks["GM.1 Resign"]).onClick += ResignButtonClicked;
		UIEventListener.Get(uiHooks["GM.1 Settings"]).onClick += SettingsButtonClicked;

        UIEventListener.Get(uiHooks["EG.0 Main Menu"]).onClick += MainMenuButtonClicked;
        UIEventListener.Get(uiHooks["EG.0 Cont"]).onClick += ContinueCampaignButtonClicked;

        UIEventListener.Get(uiHooks["FormHistory"]).onClick += FormationHistoryButtonClicked;
        UIEventListener.Get(uiHooks["CalHistory"]).onClick += CalendarHistoryButtonClicked;

        actionButton   = uiHooks["Action Button"];
        commitButton   = uiHooks["Commit Button"];
        UIEventListener.Get(commitButton).onClick += CommitButtonClicked;
        nextButton     = uiHooks["Next Button"];
        UIEventListener.Get(nextButton).onClick   += NextButtonClicked;
        undoButton     = uiHooks["Undo Button"];
        UIEventListener.Get(undoButton).onClick   += UndoButtonClicked;

		readoutTitleLabel  = uiHooks["Readout Title Label"]  .GetComponent<TMPro.TextMeshPro>();
		readoutDetailLabel = uiHooks["Readout Detail Label"] .GetComponent<TMPro.TextMeshPro>();
		phaseTextLabel     = uiHooks["Phase Text Label"]     .GetComponent<UILabel>();

        UIEventListener.Get(uiHooks["TO Continue"]).onClick += ContinueButtonClicked;

        gameMenuTimeLabel      = uiHooks["GM.0 Time"]      .GetComponent<TMPro.TextMeshPro>();
        gameMenuDateLabel      = uiHooks["GM.0 Date"]      .GetComponent<TMPro.TextMeshPro>();
        gameMenuInitiativeLabel = uiHooks["GM.0 Initiative"].GetComponent<TMPro.TextMeshPro>();
        gameMenuOpponent       = uiHooks["GM.0 Opponent"]  .GetComponent<TMPro.TextMeshPro>();
        gameMenuBattle         =  uiHooks["GM.0 Battle"]   .GetComponent<TMPro.TextMeshPro>();
        gameMenuScenario       = uiHooks["GM.0 Scenario"]  .GetComponent<TMPro.TextMeshPro>();

        // Load the map on top of this scene and switch its objects on. Only then does the UI move
        // to its first screen.
        Application.LoadLevelAdditive("Map");
        SceneIndex.ActivateObjectsForScene("Map");

        gameObject.SetActive(true);

        ScreenIndex.ReplaceScreen("VN.0");
    }

    /// <summary>
    /// Static toggle for the main-menu button. It returns quietly if no board scene has started
    /// yet.
    /// </summary>
    public static void EnableMainMenu(bool enable)
    {
        if (instance == null)
            return;
        instance.mainMenuButton.isEnabled = enable;
    }

    /// <summary>
    /// Static toggle for the save button, with the same no-instance guard as EnableMainMenu.
    /// </summary>
    public static void EnableSaveButton(bool enable)
    {
        if (instance == null)
            return;

        instance.saveButton.isEnabled = enable;
    }

    /// <summary>
    /// Toggles the history page for the calendar. If the history screen is already on the stack,
    /// the URL is set and the screen is popped; otherwise the URL is set and the screen is shown
    /// above the game menu.
    /// </summary>
    private void CalendarHistoryButtonClicked(GameObject sender)
    {
        if (ScreenIndex.ContainsScreen("RU.0"))
        {
            if (history != null)
            {
				history.SetURL = "history/Calendar_Day.htm";
            }

            ScreenIndex.PopScreenAndAbove("RU.0");
        }
        else
        {
            if (history != null)
            {
				history.SetURL = "history/Calendar_Day.htm";
            }
            else
            {
                Debug.Log("History is null.");
            }

            ScreenIndex.ReplaceScreenAbove("RU.0", "GM.0");
        }
    }

    /// <summary>
    /// Points the history viewer at its index page and shows the history screen above the game
    /// menu. The stack is checked first, but both branches end the same way.
    /// </summary>
    private void GameStartHistoryButtonClicked(GameObject sender)
    {
        ZALVINIAAudio.instance.PlayUI_Forward();

        if (ScreenIndex.ContainsScreen("RU.0"))
        {
            if (history != null)
            {
				history.SetURL = "history/index.htm";
            }

            ScreenIndex.ReplaceScreenAbove("RU.0", "GM.0");
        }
        else
        {
            if (history != null)
            {
				history.SetURL = "history/index.htm";
            }

            ScreenIndex.ReplaceScreenAbove("RU.0", "GM.0");
        }
    }

    /// <summary>
    /// Toggles the history page for the current scenario. When opening, the page name is built from
    /// the scenario name in the live game state. For example, a scenario named "X" loads
    /// "history/Scenario_X.htm".
    /// </summary>
    private void FormationHistoryButtonClicked(GameObject sender)
    {
        if (ScreenIndex.ContainsScreen("RU.0"))
        {
            if (history != null)
            {
				history.SetURL = "history/Scenario_ScenarioName.htm";
            }

            ScreenIndex.PopScreenAndAbove("RU.0");
        }
        else
        {
            if (history != null)
            {
				history.SetURL = "history/Scenario_" + UnityMain.mapper.game.State.Meta.ScenarioName + ".htm";
            }

            ScreenIndex.ReplaceScreenAbove("RU.0", "GM.0");
        }
    }

    /// <summary>
    /// Closes the history screen. If the game menu is not on the stack, the history was reached
    /// from the game-start screen, so that screen's objects are switched back on.
    /// </summary>
    private void HistoryBackButtonClicked(GameObject sender)
    {
        if (ScreenIndex.ContainsScreen("RU.0"))
        {
            ScreenIndex.PopScreenAndAbove("RU.0");
        }
        else
        {
            ScreenIndex.PopScreen();
        }

        if (!ScreenIndex.ContainsScreen("GM.0"))
        {
            ScreenIndex.ActivateObjectsForScreen("GS.0");
        }

        ZALVINIAAudio.instance.PlayUI_Back();
    }

    /// <summary>
    /// Toggles the share sub-screen above the game menu and plays the forward sound first.
    /// </summary>
    private void ShareButtonClicked(GameObject sender)
    {
        ZALVINIAAudio.instance.PlayUI_Forward();
        if (ScreenIndex.ContainsScreen("GM.2"))
        {
            ScreenIndex.PopScreenAndAbove("GM.2");
        }
        else
        {
            ScreenIndex.ReplaceScreenAbove("GM.2", "GM.0");
        }
    }

    private void ShareMailButtonClicked(GameObject sender)
    {
        Debug.LogError("TODO Mail");
    }

    private void ShareFacebookButtonClicked(GameObject sender)
    {
        Debug.LogError("TODO Facebook");
    }

    private void ShareTwitterButtonClicked(GameObject sender)
    {
        Debug.LogError("TODO Twitter");
    }

    /// <summary>
    /// Toggles the first formation sub-screen above the formation screen. BravoFormsButtonClicked
    /// does the same for the second one.
    /// </summary>
    private void AlphaFormsButtonClicked(GameObject sender)
    {
        if (ScreenIndex.ContainsScreen("FS.1"))
        {
            ScreenIndex.PopScreenAndAbove("FS.1");
        }
        else
        {
            ScreenIndex.ReplaceScreenAbove("FS.1", "FS.0");
        }
    }

    private void BravoFormsButtonClicked(GameObject sender)
    {
        if (ScreenIndex.ContainsScreen("FS.2"))
        {
            ScreenIndex.PopScreenAndAbove("FS.2");
        }
        else
        {
            ScreenIndex.ReplaceScreenAbove("FS.2", "FS.0");
        }
    }

    /// <summary>
    /// UnityMain.SavedGame reports whether saving is allowed right now. On failure the player is
    /// told saves only work in their own movement turns; on success the save screen is pushed.
    /// </summary>
    void SaveGameButtonClicked(GameObject sender)
    {
        bool success = UnityMain.SavedGame();
        if (!success)
            RootGUIController.ShowConfirmDialog("Save game", "Can only save during your movement turns.", "OK", null);
        else
            ScreenIndex.PushScreen("LP.99");
    }

    /// <summary>
    /// Called when leaving the save screen. It pops that screen and sets the user-settings persist
    /// flag.
    /// </summary>
    public void BackFromSaveGame()
    {
        ScreenIndex.PopScreen();
        UserSettings.Instance().SetPersist = true;
    }
    
    /// <summary>
    /// Toggles the formation screen above the game menu. TurnButtonClicked, CalendarButtonClicked
    /// and VictoryButtonClicked follow the same pop-or-place pattern for their screens.
    /// </summary>
    private void FormationButtonClicked(GameObject sender)
    {
        if (ScreenIndex.ContainsScreen("FS.0"))
        {
            ScreenIndex.PopScreenAndAbove("FS.0");
        }
        else
        {
            ScreenIndex.ReplaceScreenAbove("FS.0", "GM.0");
        }
    }

    private void CalendarButtonClicked(GameObject sender)
    {
        ZALVINIAAudio.instance.PlayUI_OpenMenu();
        if (ScreenIndex.ContainsScreen("CL.0"))
        {
            ScreenIndex.PopScreenAndAbove("CL.0");
        }
        else
        {
            ScreenIndex.ReplaceScreenAbove("CL.0", "GM.0");
        }
    }

    private void TurnButtonClicked(GameObject sender)
    {
        if (ScreenIndex.ContainsScreen("TR.0"))
        {
            ScreenIndex.PopScreenAndAbove("TR.0");
        }
        else
        {
            ScreenIndex.ReplaceScreenAbove("TR.0", "GM.0");
        }
    }

    /// <summary>
    /// Only closes the turn-progress screen when it is open; nothing is opened here.
    /// </summary>
    private void TurnProgressButtonClicked(GameObject sender)
    {
        Debug.Log("Show Turn progress");
        ZALVINIAAudio.instance.PlayUI_OpenMenu();

        if (ScreenIndex.ContainsScreen("TR.1"))
        {
            ScreenIndex.PopScreenAndAbove("TR.1");
        }
        else
        {
        }
    }

	void VictoryButtonClicked(GameObject sender) {
        ZALVINIAAudio.instance.PlayUI_Forward();
		if (ScreenIndex.ContainsScreen("VS.0")) {
			ScreenIndex.PopScreenAndAbove("VS.0");
		} else {
			ScreenIndex.ReplaceScreenAbove("VS.0", "GM.0");
		}
	}

    /// <summary>
    /// Shared handler for the continue buttons on the game-start, victory-check and turn-over
    /// screens. It re-enables undo, which the turn-over dialog disables, and clears the phase text.
    /// It pops whichever of those three screens is open, then reports Continue to the game loop.
    /// </summary>
    public void ContinueButtonClicked(GameObject sender)
    {
        canUndo = true;
        SetPhaseTextLabel(String.Empty);
        undoButton.GetComponent<BoxCollider>().enabled = true;



        List<String> screensToPop = new List<string>();
        screensToPop.Add("GS.0");
        screensToPop.Add("VC.0");
        screensToPop.Add("TN.0");

        // Each screen is checked before popping, so continuing from any one of them works whatever
        // else is on the stack.
        foreach (string sn in screensToPop)
        {
            if (ScreenIndex.ContainsScreen(sn))
            {
                ScreenIndex.PopScreenAndAbove(sn);
            }
        }

        // Mark continue button seleced
        UnityMain.SetInputSelection(null, UnityMain.InputSelectionType.Continue);
		
		// Tips run only when continuing from the turn-over button. A general "Turns" tip always
		// shows, and further tips depend on the scenario name. The Gettysburg campaign tip is the
		// only one placed at a non-zero position.
		if (sender.name == "TOContinue Button")
		{
			UnityMain.tutorialController.ShowTip ("Turns", new Vector3 (0, 0, 0), true);
			if (UnityMain.mapper.game.State.Scenario.Name == "BestThreeHoursUSA")
			{
				UnityMain.tutorialController.ShowTip ("Best 3 Hours", new Vector3 (0, 0, 0), true);
			}
			if (UnityMain.mapper.game.State.Scenario.Name == "gettysburg")
			{
				UnityMain.tutorialController.ShowTip ("Gettysburg Campaign", new Vector3 (101f, 110, 0), true);
			}
			if (UnityMain.mapper.game.State.Scenario.Name == "gettysburgSecondDay")
			{
				UnityMain.tutorialController.ShowTip ("Second Day", new Vector3 (0, 0, 0), true);
			}

            // Focus on units from the turn
            if(UnityMain.mapper.game.State.IsPlayerTurn() && !UnityMain.IsMPGame)
            {
                // Delayed half a second so the turn-over screen is gone before the camera moves.
                // This applies only on the local player's turn outside multiplayer.
                Invoke("FocusOfAvailableUnit", 0.5f);
            }
		}
    }

    public void ReinforcementsButtonClicked(GameObject sender)
    {
    }

    /// <summary>
    /// Panel shown by ShowChitCup. It must carry TweenAlpha and TurnRecord components.
    /// </summary>
    public GameObject chitPanel;
    
    /// <summary>
    /// Closes the chit cup. Clearing WaitingTurnForNewDay releases ShowTurnOverDialog from its wait
    /// loop. Rewinding the alpha tween lets the next ShowChitCup fade in from the start.
    /// </summary>
    public void CloseChitsButtonClicked(GameObject sender)
    {
        GameController.WaitingTurnForNewDay = false;

        chitPanel.SetActive(false);
        chitPanel.GetComponent<TweenAlpha>().ResetToBeginning();
    }

    /// <summary>
    /// Toggles the game menu. Unlike the sub-screens, it is pushed onto the stack rather than
    /// placed above a parent.
    /// </summary>
    public void FlyoutMenuButtonClicked(GameObject sender)
    {
        ZALVINIAAudio.instance.PlayUI_OpenMenu();

        if (ScreenIndex.ContainsScreen("GM.0"))
        {
            ScreenIndex.PopScreenAndAbove("GM.0");
        }
        else
        {
            ScreenIndex.PushScreen("GM.0");
        }
    }

    void ShowSubMenuButtonClicked (GameObject sender)
	{
		ZALVINIAAudio.instance.PlayUI_Forward();
		if (ScreenIndex.ContainsScreen("GM.1"))
		{
			ScreenIndex.PopScreenAndAbove("GM.1");
		}
		else
		{
			ScreenIndex.ReplaceScreenAbove("GM.1", "GM.0");
		}
	}

    /// <summary>
    /// Commit clears transient selection UI first: it hides the artillery hotkeys, clears the phase
    /// text, removes any engagement preview and clears map highlights. It then reports Commit and
    /// plays the action-button tween in reverse to hide it.
    /// </summary>
    void CommitButtonClicked(GameObject sender)
    {
        hotkeysSelected.SetActive(false);
        SetPhaseTextLabel(String.Empty);

        if (FindObjectOfType<EngagementPreview>() != null)
            Destroy(FindObjectOfType<EngagementPreview>().gameObject);

        // Mark commit button selected
        UnityMain.mapper.RemoveHighlights();
        UnityMain.SetInputSelection(null, UnityMain.InputSelectionType.Commit);
        UIPlayTween tweenHide = actionButton.GetComponentInChildren<UIPlayTween>();
        tweenHide.Play(false);

    }

    /// <summary>
    /// Yes/no answers are sent as Boolean input. The OK variant below sends Continue and pops the
    /// top screen.
    /// </summary>
    void GMYesButtonClicked(GameObject sender)
    {
        UnityMain.SetInputSelection(true, UnityMain.InputSelectionType.Boolean);
    }

    void GMNoButtonClicked(GameObject sender)
    {
        UnityMain.SetInputSelection(false, UnityMain.InputSelectionType.Boolean);
    }

    void GMOkButtonClicked(GameObject sender)
    {
        UnityMain.SetInputSelection(false, UnityMain.InputSelectionType.Continue);

        Debug.Log("P01");

        ScreenIndex.PopScreen();
    }

    /// <summary>
    /// Stops the game thread, then waits 0.1 seconds before tearing the board down in
    /// WaitForMPToClear.
    /// </summary>
    void MainMenuButtonClicked(GameObject sender)
    {
        UnityMain.KillGameThread();

        ZALVINIAAudio.instance.PlayUI_Back();
        Invoke("WaitForMPToClear", 0.1f);
    }

    void ContinueCampaignButtonClicked(GameObject sender)
    {
    }

    /// <summary>
    /// Destroys this controller, which ends its pending Invokes, and returns to the title level
    /// with the main-menu screen.
    /// </summary>
    void WaitForMPToClear()
    {
        Destroy(gameObject);
        RootGUIController guiController = RootGUIController.Instance;
        guiController.ChangeLevel("Title", "MM.0", false);
    }	

    /// <summary>
    /// Builds a check for the current turn with zeroed counts and copies in the conditions that
    /// victoryStatus computes from the state. It then routes through ShowVictoryCheckScreen, which
    /// picks the end-game screen when a winner is set or the last turn is reached.
    /// </summary>
    public void ShowEndGameScreen(veltatia.GameState gameState)
    {
        veltatia.VictoryCheck check = new veltatia.VictoryCheck(gameState.Turn, 0, 0);
        victoryStatus.SetGameState(gameState);
        check.Conditions = victoryStatus.victoryCheck.Conditions;
        ShowVictoryCheckScreen(gameState, check);
    }

    void SettingsButtonClicked(GameObject sender)
    {
        ZALVINIAAudio.instance.PlayUI_Back();
        Debug.LogWarning("Settings clicked");
        ScreenIndex.PushScreen("SE.0");
    }

    /// <summary>
    /// Resigning hands the win to the faction that is not active: an active CSA means USA wins, and
    /// any other active faction means CSA wins. The end-game screen is shown before any save
    /// cleanup.
    /// </summary>
    void ResignButtonClicked(GameObject sender)
    {
        ZALVINIAAudio.instance.PlayUI_Back();
        veltatia.GameState state = UnityMain.mapper.game.State;
        
        if (state.ActiveFaction == veltatia.Formation.FactionType.CSA)
            state.WinnerFaction = veltatia.Formation.FactionType.USA;
        else
            state.WinnerFaction = veltatia.Formation.FactionType.CSA;

        ShowEndGameScreen(state);

        // In single-player games, every file in the data folder that matches the save name is
        // deleted. GetFiles treats the name as a search pattern. Other game types instead record
        // the resignation for score upload.
        if(UserPrefs.GetString("Game Type", string.Empty) == "Single Player")
        {
            string path = zaldatro.Utilities.dataPath;
            System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(path);
            System.IO.FileInfo[] info = dir.GetFiles(state.Meta.SaveName);
            foreach (System.IO.FileInfo f in info)
            {
                f.Delete();
            }
        }
        else
        {
            UnityMain.mapper.game.State.WinnerFaction = state.WinnerFaction;
            TournamentScore.Resigned = true;
            UnityMain.UploadCheck = true;
        }
    }

    /// <summary>
    /// Opens the chit cup for a new day. The wait flag is set first so ShowTurnOverDialog holds
    /// until CloseChitsButtonClicked clears it.
    /// </summary>
    public void ShowChitCup (veltatia.GameState state)
    {
		GameController.WaitingTurnForNewDay = true;
        chitPanel.SetActive(true);
        TweenAlpha tweenCup = chitPanel.GetComponent<TweenAlpha>();
		tweenCup.PlayForward();
        chitPanel.GetComponent<TurnRecord>().InitChitsWithGameState(state);
        ZALVINIAAudio.instance.Play_TurnPasses();
    }

    /// <summary>
    /// Pushes one game state into the turn record, game-start, victory-status and calendar views,
    /// and fills the game-menu labels.
    /// </summary>
    public void SetGameState( veltatia.GameState state, GameController controller )
    {
        turnRecord.SetGameState( state, state.ActiveMarker() );
        gameStart.SetGameState( state );
		victoryStatus.SetGameState( state );
        calendar.SetGameState( state );

        turnLabel.text = "Turn " + state.Turn + " of " + state.Scenario.EndingTurn;
        DateTime dt = state.DateTimeFromTurn( state.Turn );
        DateTime dt2;
        // End time adds the minutes for this turn, looked up by turn number. Turn 0 or below uses
        // the scenario's starting turn instead. For example, with 60 minutes per turn, a turn
        // starting at 13:00 shows an end of 14:00.
        if (state.Turn > 0)
            dt2 = dt.AddMinutes(state.Scenario.MinutesPerTurn[state.Turn]);
        else
            dt2 = dt.AddMinutes(state.Scenario.MinutesPerTurn[state.Scenario.StartingTurn]);
        gameMenuTimeLabel.text = dt.ToString("HH:mm") + dt.ToString("tt").ToLower() + " - " + dt2.ToString ("HH:mm") + dt2.ToString("tt").ToLower();
        gameMenuDateLabel.text = dt.ToString("dd MMM, yyyy");
        gameMenuBattle.text = state.Meta.BattleName;
        gameMenuScenario.text = state.Meta.ScenarioName;

        // A null controller, as passed by ShowTurnOverDialog, keeps the current opponent label. A
        // match ID shows a fixed asynchronous-match label; otherwise the alpha player is listed as
        // USA and the beta player as CSA.
        if(controller != null)
        {
            if (state.Meta.MatchID != null && state.Meta.MatchID.Length > 0)
            {
                gameMenuOpponent.text = "Asynchronous Match\nvs Somebody";
            }
            else
            {
                string activePlayer   = controller.AlphaPlayer.ToString();
                string inactivePlayer = controller.BetaPlayer.ToString();

                 gameMenuOpponent.text = String.Format("{0}, USA\n{1}, CSA", 
                                                                      activePlayer, inactivePlayer);
            }
        }

    }

    /// <summary>
    /// Coroutine that opens the game-start screen after 0.2 seconds. If a new day is pending, it
    /// refreshes the UI and opens the chit cup first. Both are shown without waiting for the cup to
    /// close.
    /// </summary>
    public IEnumerator ShowGameStartScreen( veltatia.GameState state, GameController controller )
    {
        yield return new WaitForSeconds(0.2f);
        if (GameController.WaitingTurnForNewDay)
        {
            SetGameState( state, controller );
            ShowChitCup(state);
        }

        // Turns 12 and 23 replace the scenario description with fixed text before the screen
        // appears.
        if (state.Turn == 12)
        {
                state.Meta.ScenarioDescription = @"Most historians agree, the second day was the deciding day, the day the Confederate had to do well in order to win. The Union has tightly packed Cemetery Hill, Culp’s Hill, and Cemetery Ridge with four corps of troops. But their left, around Little Round Top, hangs open. The Confederates move to take advantage and begin a long day of marching to that end of the field. The climaxes with the attack on Little Round Top and Culp’s Hill, with the Confederates not quite making their goals.";
        }
        else if (state.Turn == 23)
        {
                state.Meta.ScenarioDescription = @"The Battle of Gettysburg was over, should have been over, but Robert E. Lee disagreed. The day begins with Lee bringing up Pickett’s fresh division, along with two other realigned other divisions in preparation for the last great assault of the battle, 12,500 men in all. Going straight into the heart of the Union line on Cemetery Ridge, it resulted in a disaster for Pickett’s men and all the other Confederate units involved. After the assault the fewer than half the Confederate troops came back alive and unwounded. The objective of this scenario is to try other approaches, or to try to the “Charge” better than Lee.";
        }
        ScreenIndex.PushScreen("GS.0");

        yield return new WaitForSeconds(0f);
    }

    /// <summary>
    /// Replaces the screen stack with the yes/no dialog, then fills its labels by matching child
    /// object names. Children with other names are left as they are.
    /// </summary>
    public void ShowYesNoDialog(string title, string message, string yesButton, string noButton)
    {
        ScreenIndex.ReplaceScreen("GM.3");

        UILabel[] labels = yesNoDialog.GetComponentsInChildren<UILabel>();
        foreach (UILabel label in labels)
        {
            if (label.gameObject.name == "Title")
            {
                label.text = title;
            }
            else if (label.gameObject.name == "Yes")
            {
                label.text = yesButton;
            }
            else if (label.gameObject.name == "No")
            {
                label.text = noButton;
            }
            else if (label.gameObject.name == "Message")
            {
                label.text = message;
            }
        }
    }

    /// <summary>
    /// Pushes the confirm dialog over the current screens and fills its title, OK-button and
    /// message labels by child object name.
    /// </summary>
    public void ShowConfirmDialog(string title, string message, string okButton)
    {
        ScreenIndex.PushScreen("GM.4");

        Debug.Log("Confirm: " + title);
        TMPro.TextMeshPro[] labels = confirmDialog.GetComponentsInChildren<TMPro.TextMeshPro>();
        foreach (TMPro.TextMeshPro label in labels)
        {
            if (label.gameObject.name == "Title")
            {
                label.text = title;
            }
            else if (label.gameObject.name == "Yes")
            {
                label.text = okButton;
            }
            else if (label.gameObject.name == "Message")
            {
                label.text = message;
            }
        }

    }

    /// <summary>
    /// Returns to the plain map screen, which drops any dialog on top of it.
    /// </summary>
    public void HideDialogs()
    {
        ScreenIndex.ReplaceScreen("MP.0");
    }
	private float lastTimeUndo;
	/// <summary>
	/// Chooses between the end-game and victory-check screens. A multiplayer winner, once known,
	/// overrides the state's winner. A non-neutral winner or the scenario's ending turn leads to
	/// the end game; otherwise the mid-game check is shown.
	/// </summary>
	public void ShowVictoryCheckScreen(veltatia.GameState aState, veltatia.VictoryCheck aVictoryCheck)
	{
        if (UnityMain.NoMoreUploadsWeHaveAWinner)
        {
            aState.WinnerFaction = UnityMain.MPWinner;
        }

		if (aState.WinnerFaction != Formation.FactionType.Neutral || aState.Turn == aState.Scenario.EndingTurn)
		{
            endGame.SetGameState(aState, aVictoryCheck);
			ScreenIndex.ReplaceScreen("EG.0");
		}
		else
		{
			victoryCheck.SetGameState(aState, aVictoryCheck);
			ScreenIndex.ReplaceScreen("VC.0");
		}

        float scorecheck = TournamentScore.GetScoreForSide(aState);
    }

    /// <summary>
    /// Coroutine for the turn-over screen after a marker is pulled. It blocks undo, autosaves on
    /// the player's turn, waits for any chit cup to close and adds an extra delay after an AI
    /// combat turn. It then shows the screen with the refreshed state and victory bar, and finally
    /// sets the initiative label, the readout and the active faction flag.
    /// </summary>
    public IEnumerator ShowTurnOverDialog( veltatia.GameState state, veltatia.Marker pulledMarker )
    {
        SetReadout( String.Empty, String.Empty );
        
        canUndo = false;

        if(UnityMain.mapper.game.State.IsPlayerTurn())
        {
            UnityMain.Autosave();
        }

        // Polls twice a second. The loop ends only when CloseChitsButtonClicked clears the flag.
        while (GameController.WaitingTurnForNewDay)
        {
            yield return new WaitForSeconds(0.5f);
        }
        
        if (isAICombatTurn)
        {
            isAICombatTurn = false;
            yield return new WaitForSeconds(5f);
        }

        // Once a multiplayer winner is known, the dialog is skipped, except while replays are
        // running.
        if(UnityMain.NoMoreUploadsWeHaveAWinner && !UnityMain.RunningReplays)
        {
            yield break;
        }

        ScreenIndex.ReplaceScreen("TN.0");
        SetGameState( state, null ); // don't blow away state.
        UpdateVictoryBar( state );

        turnOver.SetGameState( state, pulledMarker );

        veltatia.Formation.FactionType initiativeFaction = state.Scenario.CombatInitiativeOnTurn(state.Turn);

        yield return new WaitForSeconds(1.5f);

        if(initiativeFaction == veltatia.Formation.FactionType.CSA)
        {
            gameMenuInitiativeLabel.text = "Initiative: CSA";
        }
        else if(initiativeFaction == veltatia.Formation.FactionType.USA)
        {
            gameMenuInitiativeLabel.text = "Initiative: USA";
        }
        else
        {
            gameMenuInitiativeLabel.text = "Initiative: None";
        }

        // The pulled marker is added back to the remaining count. For example, zero remaining
        // gives "1 marker remains" and one remaining gives "2 markers remain".
        int    remaining    = state.Markers.RemainingMarkerCount + 1;
        string remainingStr = remaining + (remaining != 1 ? " markers remain" : " marker remains");
        string log = "Marker Pulled - ";
        string infoString = string.Empty;
        // A combat marker names the side that fights and shows the combat-chit tip. Otherwise the
        // readout names the formation's commander.
        if (pulledMarker.CombatFaction != Formation.FactionType.Neutral)
        {
            log += "COMBAT : " + (pulledMarker.CombatFaction == Formation.FactionType.USA ? "USA" : "CSA");
            log += pulledMarker.InvokedInitiative ? " (Initiative)" : string.Empty;
            infoString = "Combat for " + (pulledMarker.CombatFaction == Formation.FactionType.USA ? "USA" : "CSA");
            UnityMain.tutorialController.ShowTip("Combat Chits", new Vector3(0, 0, 0), true);
        }
        else
        {
            log += "FORMATION : (" + pulledMarker.Formation.Faction + ") " + pulledMarker.Formation.Commander;
            // Prefix for a formation marker. It starts as "Move " on the player's turn and "AI is
            // moving " otherwise. Multiplayer replaces the AI wording with the opponent wording. A
            // marker belonging to the player's own faction always gets "Move ".
            string initialString = UnityMain.mapper.game.State.IsPlayerTurn() ? "Move " : "AI is moving ";
            if (UnityMain.IsMPGame)
                initialString = UnityMain.mapper.game.State.IsPlayerTurn() ? "Move " : "Opponent is moving ";
            if (pulledMarker.Faction == UnityMain.mapper.game.State.PlayerFaction())
                initialString = "Move ";
            infoString = initialString + pulledMarker.Formation.Commander.ToString() + "'s Units";
        }

        yield return new WaitForSeconds(0.25f);
        // Undo stays disabled until ContinueButtonClicked re-enables the collider.
        undoButton.GetComponent<BoxCollider>().enabled = false;
        SetReadoutTitle(infoString);

        SetActiveFaction( state.ActiveFaction );
    }

    /// <summary>
    /// Rebuilds the selectable-unit collections from the given units. Each unit must appear only
    /// once, because Dictionary.Add throws on a repeated key. If any unit has no hex, the
    /// reinforcement screen opens with those units; otherwise the map screen is shown. isUndo
    /// always takes the map-screen path.
    /// </summary>
    public void SetupUnitList( veltatia.GameState state, List<veltatia.Unit> units, bool isUndo = false )
    {
        lock( this )
        {
            this.state = state;
            
            offscreenUnits.Clear();
            availableUnits.Clear();
            unitLocations.Clear();

            foreach( veltatia.Unit unit in units )
            {
                availableUnits.Add( unit );
                // A negative hex from UnitLocation means the unit is not on the map yet.
                int hex = state.Map.UnitLocation(unit);

                if ( hex < 0 )
                {
                    offscreenUnits.Add( unit );
                }
                else
                {
                    unitLocations.Add( unit, hex );
                }
            }

            if (offscreenUnits.Count > 0 && !isUndo)
            {
                ScreenIndex.ReplaceScreen("RE.0");
                offscreenUnitsDialog.SetUnitList(offscreenUnits);
            }
            else
            {
                ScreenIndex.ReplaceScreen("MP.0");
            }
        }
    }

    /// <summary>
    /// Centers the camera on the first available unit without selecting it. Units not yet on the
    /// map are shown by focusing on their starting hexes. The method does nothing if the list is
    /// empty or the unit has no UnitInfo in the scene.
    /// </summary>
    private void FocusOfAvailableUnit()
    {
        if( GameUtils.IsNullOrEmpty( availableUnits ) )
        {
            return;
        }

        nextUnitSelectedIndex = 0;
        UnitInfo unit = UnitInfo.GetUnitWithID( availableUnits[nextUnitSelectedIndex].ID );

        if( unit == null )
        {
            return;
        }

        if (UnityMain.mapper.game.State.Map.UnitLocation(availableUnits[nextUnitSelectedIndex]) >= 0)
        {
            MapController.FocusOnUnit(availableUnits[nextUnitSelectedIndex]);
        }
        else
        {
            veltatia.Unit u = availableUnits[nextUnitSelectedIndex];
            List<int> locations = new List<int>(u.StartingLocations);
            MapController.FocusOnHexes(locations);
        }
    }

    /// <summary>
    /// Advances the Next cursor cyclically and selects that unit. For example, with three units and
    /// the cursor at 2, it moves to 3 and wraps to 0. It returns false when there are no units or
    /// the chosen unit has no UnitInfo.
    /// </summary>
    private bool SelectNextUnit()
    {
        lock( this )
        {
            if(availableUnits.Count > 0)
            {
                nextUnitSelectedIndex++;
                
                if(nextUnitSelectedIndex >= availableUnits.Count)
                {
                    nextUnitSelectedIndex = 0;
                }

                UnitInfo unit = UnitInfo.GetUnitWithID( availableUnits[nextUnitSelectedIndex].ID );
                
                if( unit == null )
                {
                    Debug.Log("MEGA PHAAAAAIL !!!!!");
                    return false;
                }

                if (UnityMain.mapper.game.State.Map.UnitLocation(availableUnits[nextUnitSelectedIndex]) >= 0)
                {
                    MapController.FocusOnUnit(availableUnits[nextUnitSelectedIndex]);
                }
                else
                {
                    veltatia.Unit u = availableUnits[nextUnitSelectedIndex];
                    List<int> locations = new List<int>(u.StartingLocations);
                    MapController.FocusOnHexes(locations);
                }

                // Clears other unit highlights before selecting, so only the unit chosen by Next
                // stays highlighted.
                MapController.UnHighlightAllUnits();
                UnitSelected(unit.gameObject, true);
                return true;
            }

            return false;
        }
    }

    public void NextButtonClicked(GameObject sender)
    {
        bool hasSelected = SelectNextUnit();

        if (!hasSelected) // we are stuck, auto commit
        {
            actionButton.GetComponent<UIPlayTween>().Play(true);
        }
    }

    /// <summary>
    /// Undo runs only on the player's turn while canUndo is set. It clears highlights, retreat
    /// marking and bombard selection, then rebuilds the unit list and reports Undo to the game
    /// loop.
    /// </summary>
    public void UndoButtonClicked(GameObject sender)
    {
		if (Time.realtimeSinceStartup < lastTimeUndo + 1f) {
			return;
		}
        if(!canUndo)
        {
            return;
        }

        if(UnityMain.mapper.game.State.IsPlayerTurn())
        {
            hotkeysSelected.SetActive(false);
            UnityMain.mapper.RemoveHighlights();
            UnityMain.mapper.UndoAttackerRetreatingHighlight();
            UnityMain.mapper.UndoUnitSelectedToBombardWith();
            List<veltatia.Unit> allUnits = new List<veltatia.Unit>(UnityMain.mapper.game.State.Units);

            // Keeps only units of the formation on the most recently pulled marker. With no pulled
            // markers, lastFormation stays null and every unit is kept.
            veltatia.Formation lastFormation = null;
            if(UnityMain.mapper.game.State.Markers.PulledMarkers.Count > 0)
            {
                lastFormation = UnityMain.mapper.game.State.Markers.PulledMarkers[UnityMain.mapper.game.State.Markers.PulledMarkers.Count - 1].Formation;
            }

            List<veltatia.Unit> unitsToRemove = new List<veltatia.Unit>();
            foreach(veltatia.Unit unit in allUnits)
            {
                if(lastFormation != null && unit.Formation != lastFormation)
                {
                    unitsToRemove.Add(unit);
                }
            }
            
            foreach(veltatia.Unit removeUnit in unitsToRemove)
            {
                allUnits.Remove(removeUnit);
            }

            // isUndo suppresses the reinforcement screen, so undoing never reopens it.
            SetupUnitList(UnityMain.mapper.game.State, allUnits, true);

            UnityMain.SetInputSelection(null, UnityMain.InputSelectionType.Undo);
        }
    }

    /// <summary>
    /// A right click schedules ClickUndo 0.2 seconds later instead of undoing at once.
    /// </summary>
    void Update()
    {
        if (Input.GetMouseButtonDown(1))
        {
            Invoke("ClickUndo", 0.2f);
        }
    }

    /// <summary>
    /// Undoes only while a unit is selected and the game waits for input. The sender is null
    /// because UndoButtonClicked does not read it.
    /// </summary>
    void ClickUndo()
    {
        if(veltatia.Game.SelectedUnitAndWaitingForInput)
        {
            UndoButtonClicked(null);
        }
    }

    void UndoSelectUnit()
    {
        if(UnityMain.mapper.game.State.IsPlayerTurn())
        {
            hotkeysSelected.SetActive(false);
            UnityMain.mapper.RemoveHighlights();
            UnityMain.mapper.UndoAttackerRetreatingHighlight();
            UnityMain.mapper.UndoUnitSelectedToBombardWith();
        }
    }

	public void SetUndoActive(bool active)
	{
        zaldatro.Utilities.EnableDisableButton(undoButton, active);
	}

    /// <summary>
    /// A click on a hex first looks for an available unit there. If that unit has a UnitInfo, it is
    /// selected and the method returns without sending Hex input. Otherwise a warning appears when
    /// some other unit occupies the hex, except in multiplayer or the bombardment phase. The hex is
    /// then sent as input.
    /// </summary>
    public void HexSelected(int hex)
    {
        lock( this )
        {
			foreach ( KeyValuePair<veltatia.Unit, int> kv in unitLocations )
            {
				if( kv.Value == hex )
                {						
                    UnitInfo unit = UnitInfo.GetUnitWithID( kv.Key.ID );
                    if( null != unit )
                    {
                        UnitSelected( unit.gameObject );
                        return;
                    }
                }
            }
			if (state != null && state.Map != null && state.Map.UnitAtHex(hex) != null && !UnityMain.IsMPGame && state.Phase.Phase != PhaseType.Bombardment)
			{
				messageShower.Show ("Unit can't be selected.", true);
			}
        }

        hotkeysSelected.SetActive(false);
        UnityMain.SetInputSelection(hex, UnityMain.InputSelectionType.Hex);
    }

    /// <summary>
    /// Pans to the unit, highlights it in magenta, reports it as Unit input and tells the game
    /// whether the choice came from the Next button. Artillery and cavalry artillery units also
    /// show the hotkeys panel.
    /// </summary>
    public void UnitSelected(GameObject sender, bool fromNext = false)
    {
        UnitInfo unit = sender.GetComponent<UnitInfo>();

        if( null != unit )
        {
            InputHandler.PanToLocationS(unit.transform.position);
            MapController.HighlightUnit(unit, true, new Color(1f,0,1f));
            UnityMain.SetInputSelection(unit.UnitID, UnityMain.InputSelectionType.Unit, fromNext);
            ZALVINIAAudio.instance.Play_SelectUnit();

            if (unit.data is veltatia.ArtilleryUnit || unit.data is veltatia.CavalryArtilleryUnit)
            {
                hotkeysSelected.SetActive(true);
            } else {
                hotkeysSelected.SetActive(false);
            }
        }
        else
        {
            Debug.LogError("Unit clicked that has no UnitInfo attached - " + sender.name);
        }
    }

    /// <summary>
    /// Positions the victory-point indicators from the current state. They are only updated when an
    /// upcoming victory check with a usable condition is found.
    /// </summary>
    [ContextMenu("UpdateVP") ]
    public void UpdateVictoryBar(veltatia.GameState aState)
    {
        bool hasUSASpecificObjective = false;
        int USASpecificObjectiveHexValue = 0;

        // Placeholders start as neutral, invalid conditions, so an empty search leaves usaCond
        // invalid and skips every bar update.
        veltatia.VictoryCheck vicCheck = new veltatia.VictoryCheck(0, 0, 0);
        veltatia.VictoryCheck.VictoryCondition usaCond = new veltatia.VictoryCheck.VictoryCondition(veltatia.Formation.FactionType.Neutral, veltatia.VictoryType.Invalyd, 0, 0, string.Empty, 0); ;
        veltatia.VictoryCheck.VictoryCondition cond = new veltatia.VictoryCheck.VictoryCondition(veltatia.Formation.FactionType.Neutral, veltatia.VictoryType.Invalyd, 0, 0, string.Empty, 0);
        
        // Scans from the current turn to the ending turn and uses only the first turn whose check
        // has conditions.
        for (int i = aState.Turn; i <= aState.Scenario.EndingTurn; i++)
        {
			// Get the victory check for this turn, if a new one, and breakout of the for loop
			vicCheck = aState.Scenario.VictoryCheckOnTurn(i);
			
            if (vicCheck != null && vicCheck.Conditions != null)
            {
                // this is a new victory condition store what we need.
                if (vicCheck.USAObjectiveHexValue > 0)
                {
                    hasUSASpecificObjective = true;
                    USASpecificObjectiveHexValue = vicCheck.USAObjectiveHexValue;
                }

                foreach (veltatia.VictoryCheck.VictoryCondition condition in vicCheck.Conditions)
				{
                    // A Complex condition always goes to usaCond, and so does the first
                    // VictoryPoints condition while usaCond is still neutral. Every other
                    // condition overwrites cond, so the last one of those is kept.
                    if (condition.Victory == veltatia.VictoryType.Complex || (condition.Victory == veltatia.VictoryType.VictoryPoints && usaCond.Faction == veltatia.Formation.FactionType.Neutral))
                    {
                        usaCond = condition;
                    }
                    else
                    {
                        cond = condition;
                    }
				}
				
				break;
			}
		}

        if (usaCond.Victory != veltatia.VictoryType.Invalyd)
        {

            // Midpoint between the two required ratios. The bar sits at center when the measured
            // ratio equals it.
            float midRatio = (usaCond.VPRatioRequired + cond.VPRatioRequired) / 2;

            float percent = 0;
            float VPUSA = aState.EvaluateVictoryPoints(veltatia.Formation.FactionType.USA);
            float VPCSA = aState.EvaluateVictoryPoints(veltatia.Formation.FactionType.CSA);
            // With a USA-specific objective value, each objective the USA holds adds that value to
            // the CSA total. For example, two held objectives at 5 each add 10.
            if ( hasUSASpecificObjective )
            {
                VPCSA += (aState.Map.GetHeldObjectives(veltatia.Formation.FactionType.USA).Count * USASpecificObjectiveHexValue);
            }
            float xPos     =  0;
            float xPosTN   =  0;
            float tweenPos =  0;
            int conditionSplit = 160;

            //determine winner
            veltatia.Formation.FactionType winner = veltatia.Formation.FactionType.Neutral;
			veltatia.VictoryCheck gameCheck = null;
            // The first scenario check that evaluates to a condition decides the current winner.
            // Neutral means no check has been met yet.
            foreach ( VictoryCheck check in UnityMain.mapper.game.State.Scenario.VictoryChecks )
			{
                veltatia.VictoryCheck.VictoryCondition victorCondition = null;
				gameCheck = check;
                victorCondition = check.Evaluate(UnityMain.mapper.game.State, false);
                if (victorCondition != null)
                {
                    winner = victorCondition.Faction;
                    break;
                }
            }

            // Clamp bounds for the main bar, as lower and upper. With no winner they are -25 to
            // 25. A USA winner widens the lower bound to -85, and a CSA winner widens the upper
            // bound to 85.
            int maxValue = -85;
            if (winner != veltatia.Formation.FactionType.USA)
            {
                maxValue = -25;
            }
            int minValue = 85;
            if (winner != veltatia.Formation.FactionType.CSA)
            {
                minValue = 25;
            }

            if (usaCond.Faction == veltatia.Formation.FactionType.USA)
            {
                // Zero points are special-cased to avoid dividing by zero. Both sides at zero give
                // a ratio of 1, and one side at zero gives 2. For example, USA 10 and CSA 15 give
                // 15/10 = 1.5.
                if (VPUSA == 0)
                {
                    if (VPCSA == 0)
                    {
                        percent = 1;
                    } else {
                        percent = 2;
                    }
                }
                else if (VPCSA == 0)
                {
                    if (VPUSA == 0)
                    {
                        percent = 1;
                    } else {
                        percent = 2;
                    }
                } else {
                    percent = VPCSA / VPUSA;
                }

                victoryPointsCSA.GetComponent<TMPro.TextMeshPro>().text = "" + VPUSA;
                victoryPointsUSA.GetComponent<TMPro.TextMeshPro>().text = "" + VPCSA;
                victoryPointsCSA.GetComponent<ScaleTween>().PlayForward();
                victoryPointsUSA.GetComponent<ScaleTween>().PlayForward();
                victoryBar.GetComponent<ScaleTween>().PlayForward();

                // Bar position

                float post = 0;
                float prev = 0;
           
                post = usaCond.VPRatioRequired;
                prev = cond.VPRatioRequired;

                // Offset from the midpoint, scaled by the gap between required ratios but never
                // divided by less than 1. For example, a ratio of 2 with midpoint 1.5 and a gap of
                // 1 gives 0.5. On a 200-wide background, xPos is then 50, which clamps to 25 when
                // there is no winner.
                tweenPos = ( percent - midRatio) / Mathf.Max(1f, prev - post);

                xPos     = tweenPos * background.GetComponent<UISprite>().width / 2;
                xPosTN   = tweenPos * conditionSplit / 2;

                victoryBar.transform.localPosition = new Vector3(Mathf.Clamp(xPos, maxValue, minValue), victoryBar.transform.position.y, victoryBar.transform.position.z);

                // Narrower bounds for the turn-over bar, which is 160 units wide. For example, a
                // tween position of 0.5 gives 40, which clamps to 21 when there is no winner.
                maxValue = -75;
                if (winner != veltatia.Formation.FactionType.USA)
                {
                    maxValue = -21;
                }
                minValue = 75;
                if (winner != veltatia.Formation.FactionType.CSA)
                {
                    minValue = 21;
                }

                victoryBarTN.transform.localPosition = new Vector3(Mathf.Clamp(xPosTN, maxValue, minValue), victoryBarTN.transform.localPosition.y, victoryBarTN.transform.localPosition.z);
            }
            else if (usaCond.Faction == veltatia.Formation.FactionType.CSA)
            {
                // Mirror of the USA branch. The ratio is inverted to USA over CSA, and the gap is
                // taken as usaCond minus cond.
                if (VPCSA == 0)
                {
                    if (VPUSA == 0)
                    {
                        percent = 1;
                    }
                    else
                    {
                        percent = 2;
                    }
                }
                else if (VPUSA == 0)
                {
                    if (VPCSA == 0)
                    {
                        percent = 1;
                    }
                    else
                    {
                        percent = 2;
                    }
                }
                else
                {
                    percent = VPUSA / VPCSA;
                }

                victoryPointsCSA.GetComponent<TMPro.TextMeshPro>().text = "" + VPUSA;
                victoryPointsUSA.GetComponent<TMPro.TextMeshPro>().text = "" + VPCSA;
                victoryPointsCSA.GetComponent<ScaleTween>().PlayForward();
                victoryPointsUSA.GetComponent<ScaleTween>().PlayForward();
                victoryBar.GetComponent<ScaleTween>().PlayForward();

                // Bar position
                
                float post = 0;
                float pre = 0;
                
                post = usaCond.VPRatioRequired;
                pre = cond.VPRatioRequired;

                tweenPos = ( percent - midRatio) / Mathf.Max(1f, post - pre);
                xPos = tweenPos * background.GetComponent<UISprite>().width / 2;
                xPosTN = tweenPos * conditionSplit / 2;

                victoryBar.transform.localPosition = new Vector3(Mathf.Clamp(xPos, maxValue, minValue), victoryBar.transform.position.y, victoryBar.transform.position.z);

                maxValue = -75;
                if (winner != veltatia.Formation.FactionType.USA)
                {
                    maxValue = -21;
                }
                minValue = 75;
                if (winner != veltatia.Formation.FactionType.CSA)
                {
                    minValue = 21;
                }

                victoryBarTN.transform.localPosition = new Vector3(Mathf.Clamp(xPosTN, maxValue, minValue), victoryBarTN.transform.localPosition.y, victoryBarTN.transform.localPosition.z);
            }
        }
    }

    public void SetReadout(string title, string detail)
    {
        readoutTitleLabel .text = title;
        readoutDetailLabel.text = detail;
    }

    /// <summary>
    /// Setting a new title also clears the detail line.
    /// </summary>
    public void SetReadoutTitle(string title)
    {
        readoutTitleLabel .text = title;
        readoutDetailLabel.text = string.Empty;
    }

    public void SetReadoutDetail(string detail)
    {
        readoutDetailLabel.text = detail;
    }

    public void SetPhaseTextLabel(string phase)
    {
		phaseTextLabel.text = phase;
    }

    /// <summary>
    /// Turns the flag waving on or off. A true value also plays the action-button tween forward to
    /// show the button; false leaves the button as it is.
    /// </summary>
    public void HighlightCommit( bool highlight )
    {
        ActionFlyout flyout = actionButton.GetComponent<ActionFlyout>();
        flyout.SetFlagWaving(highlight);
        if (highlight) {
			actionButton.GetComponent<UIPlayTween>().Play(true);
        }
    }

    public void SetActiveFaction( veltatia.Formation.FactionType aFaction )
    {
        ActionFlyout flyout = actionButton.GetComponent<ActionFlyout>();
        flyout.SetFlagFaction(aFaction);
    }

    /// <summary>
    /// Forwards to the game's AutoWin.
    /// </summary>
    public void AutoWin()
    {
        UnityMain.Instance.game.AutoWin();
    }
}
