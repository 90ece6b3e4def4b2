/*
 * Drives the remote-match setup screen. It fills a grid with one button per scenario from the
 * chosen battle's metadata, highlights the selected scenario and faction, and sends a challenge
 * when the next button is pressed. Start and OnEnable set the dirty flag, so the next Update
 * rebuilds the scenario list once. ScenarioSelected writes the chosen scenario into the shared
 * GameSetup, which OnPlay then reads. The Hydra paths join or create a match, copy its id and name
 * into GameSetup, pick the game type from the faction and load the Board level; StartMatch also
 * builds, saves and posts the initial game state.
 */
using System.Collections.Generic;
using System.Linq;
using AgoraGames.Hydra;
using AgoraGames.Hydra.Models;
using UnityEngine;
using veltatia;

public class HydraMatchmaking : MonoBehaviour 
{
	private const string asyncMatchSlug = "async-match";

	private BattleMeta battleMeta;

	/// <summary>
	/// Passed to the automatch join and read by StartMatch under the keys "battle", "scenario" and
	/// "faction"; the dictionary indexer throws KeyNotFoundException if any of those keys is
	/// absent.
	/// </summary>
	private Dictionary<object,object> matchmakingData;

	public GameObject FriendPrefab;
	public GameObject ScenarioPrefab;
	/// <summary>
	/// Set by Start and OnEnable and cleared at the top of the Init methods, so the list is rebuilt
	/// once per enable rather than every frame.
	/// </summary>
	private bool dirty;
	private UIGrid friendsGrid;
	private UIGrid scenarioGrid;
	public UIButton newGame;
	private TMPro.TextMeshPro battleName;

	public Dialog errorDialog;

	//new-pbem-configuration
	public UIInput password;
	public CheckBox pairedCheckBox;

	// This is the entry point when starting a match against an automatchmaking opponent
	private void AutomatchNewGame(GameSetup aGameSetup)
	{
		Client client = Client.Instance;
		client.MatchMaking.Join(asyncMatchSlug, matchmakingData, delegate(Match aMatch, Request aJoinRequest)
		{
			// On a failed join the error is only logged; no state changes and no level change
			// follow.
			if (aJoinRequest.HasError())
			{
				client.Logger.Error("Could not join/create match: " + aJoinRequest.ErrorMessage);
				return;
			}

			AsyncHydra asyncHydra = AsyncHydra.Instance;
			Debug.Log(asyncHydra.CurrentUsername() + " joined match "+ aMatch.Name);
			// The player count decides the role: a count of 1 means this client opened the match
			// and must set it up through StartMatch; a count of 2 means it joined an existing
			// match and goes straight to the board without posting a state.
			int playerNumber = aMatch.Players.Count;
			Debug.Log("playerNumber " + playerNumber);
			if (playerNumber == 1)
			{
				StartMatch(aMatch, aGameSetup);
			}
			else
			{
				Debug.Log("Joined " + aMatch.Name + " as 2nd player");

				aGameSetup.MatchID = aMatch.Id;
				aGameSetup.MatchName = aMatch.Name;

				// USA gives "pvr" and any other faction gives "rvp", the same rule StartMatch
				// applies.
				if (aGameSetup.Faction== veltatia.Formation.FactionType.USA)
				{ 
					aGameSetup.GameType = "pvr"; 
				}
				else
				{
					aGameSetup.GameType = "rvp";
				}

				RootGUIController startGUI = RootGUIController.Instance;

				startGUI.ChangeLevel("Board", null, false);
			}
		});
	}

	private void CSAButtonClicked(GameObject sender)
	{
		GameSetup gameSetup = GameObject.Find("GameSetup").GetComponent<GameSetup>();
		gameSetup.Faction = veltatia.Formation.FactionType.CSA;
	}

	// This is entry point when setting-up a new game where the opponent is invited by username.
	private void InviteToNewGame(GameSetup aGameSetup)
	{
		Client client = Client.Instance;

		// Creation and invitation are chained, so StartMatch runs only after both requests
		// succeed; either error is logged and ends the flow.
		client.Match.CreateNew("default", delegate(Match aMatch, Request aCreateRequest)
		{
			if (aCreateRequest.HasError())
			{
				client.Logger.Error("Could not create match: " + aCreateRequest.ErrorMessage);
				return;
			}

			aMatch.InviteByUsername(aGameSetup.OpponentID, delegate(Request anInviteRequest)
			{
				if (anInviteRequest.HasError())
				{
					client.Logger.Error("Could not invite to match: " + anInviteRequest.ErrorMessage);
					return;
				}
				StartMatch(aMatch, aGameSetup);
			});
		});
	}

	private void StartMatch(Match aMatch, GameSetup aGameSetup)
	{
		Debug.Log("HYDRA START MATCH");
		aGameSetup.MatchID = aMatch.Id;
		aGameSetup.MatchName = aMatch.Name;

		if (aGameSetup.Faction == veltatia.Formation.FactionType.USA) { aGameSetup.GameType = "pvr"; }
		else { aGameSetup.GameType = "rvp"; }

		RootGUIController startGUI = RootGUIController.Instance;

		startGUI.ChangeLevel("Board", null, false);

		AsyncHydra io = AsyncHydra.Instance;

		// string.Format with no arguments returns the text unchanged, so the faction key becomes
		// "data.p1.faction".
		string factionPath = string.Format("data.p1.");

		Commands commands = new Commands();
		commands.SetValue("data.battle", matchmakingData["battle"]);
		commands.SetValue("data.scenario", matchmakingData["scenario"]);
		commands.SetValue(factionPath + "faction", matchmakingData["faction"]);

		Game game = new Game();
		Debug.Log("StartMatch " + aGameSetup.ScenarioFile);
		game.InitializeGame(aGameSetup.ScenarioFile, aGameSetup.Faction);

		game.State.Meta.BattleName = aGameSetup.BattleName;
		game.State.Meta.ScenarioName = aGameSetup.ScenarioName;
		game.State.Meta.ScenarioFile = aGameSetup.ScenarioFile;
		// The alpha slot is type "p" and belongs to the USA side; the beta slot is type "r" and
		// belongs to the CSA side. Choosing USA puts the current username in alpha and OpponentID
		// in beta. Choosing CSA reverses them.
		game.State.Meta.AlphaPlayerType = "p";
		game.State.Meta.AlphaPlayerID = string.Empty;

		if (aGameSetup.Faction == veltatia.Formation.FactionType.USA) { game.State.Meta.AlphaPlayerID = io.CurrentUsername(); }
		else { game.State.Meta.AlphaPlayerID = aGameSetup.OpponentID; }

		game.State.Meta.BetaPlayerType = "r";
		game.State.Meta.BetaPlayerID = string.Empty;

		if (aGameSetup.Faction == veltatia.Formation.FactionType.CSA) { game.State.Meta.BetaPlayerID = io.CurrentUsername(); }
		else { game.State.Meta.BetaPlayerID = aGameSetup.OpponentID; }

		game.State.Meta.MatchID = aMatch.Id;
		game.State.Meta.MatchName = aMatch.Name;

		// The game is saved locally, and then its save name and state are posted under the match
		// id.
		game.SaveGame();

		AsyncHydra.Instance.PostStart(aMatch.Id, game.SaveName, game.State);
	}

	public void OnPlay()
	{
		GameSetup gameSetup = GameObject.Find("GameSetup").GetComponent<GameSetup>();

		// A remote match is always started as "pvr" here, whatever faction GameSetup holds.
		gameSetup.GameType = "pvr";
		gameSetup.MatchSetup = MatchSetupType.NewRemoteMatch;

		// With no battle chosen, the setup falls back to the Gettysburg battle and its Campaign
		// scenario.
		if (string.IsNullOrEmpty(gameSetup.BattleName))
		{
			gameSetup.BattleName = "Gettysburg";
			gameSetup.ScenarioName = "Campaign";
		}

		PBEM pbem = new PBEM(ApiUrl.GAME_ID);

		//new-pbem-configuration
		bool isPaired = this.pairedCheckBox.checkMark.enabled;
		// RequestSent is paired with RequestCallback in PostMatchCreation, which reports the
		// outcome of the challenge.
		MultiplayerEvents.RequestSent("Issue");
		pbem.IssueChallenge(gameSetup.ScenarioName, 2, 2, (int)gameSetup.Faction, password.value, isPaired, PostMatchCreation);
	}

	//new-pbem-configuration
	private void PostMatchCreation(int errorCode)
	{
		MultiplayerEvents.RequestCallback(errorCode);
		// Zero is success. Any other code stops after reporting, so the current screen stays, and
		// only success activates the objects for screen "OP.0".
		if (errorCode != 0)
		{
			return;
		}

		ScreenIndex.ActivateObjectsForScreen("OP.0");
	}

	void Start () {
		// The file read and write hooks are set before anything builds BattleMeta or saves a game.
		veltatia.FileIO.Instance.ReadFileMethod = zaldatro.Utilities.ReadFileText;
		veltatia.FileIO.Instance.WriteFileMethod = zaldatro.Utilities.WriteFileText;

		var hooks = UIHook.FindUIHooksAll();
		this.newGame = hooks["OB.0 Next"].GetComponent<UIButton>();
		EventDelegate.Add(this.newGame.GetComponent<UIButton>().onClick, new EventDelegate.Callback(OnPlay));

		var grids = this.GetComponentsInChildren<UIGrid>();
		// Grids are matched by game object name; a missing "ScenarioGrid" leaves scenarioGrid
		// null, and the JustifyInPanel call below then throws.
		foreach (UIGrid curr in grids) {
			if (curr.gameObject.name == "FriendsGrid") { 
				this.friendsGrid = curr; 
			} else if (curr.gameObject.name == "ScenarioGrid") { 
				this.scenarioGrid = curr; 
			}
		}

		zaldatro.Utilities.JustifyInPanel(this.scenarioGrid.gameObject, this.scenarioGrid.GetComponentInParent<UIPanel>(), zaldatro.AxisType.X_Only);

		dirty = true;
	}

	//address refresh issue
	void OnEnable()
	{
		dirty = true;
    }

	void Update ()
	{
		// InitWithBattle clears the flag first, so a rebuild happens only on the frame after the
		// flag is set.
		if(dirty)
		{
			this.InitWithBattle();
		}
	}

	void InitWithFriends() {
		dirty = false;
		UIPanel panel = this.friendsGrid.GetComponentInParent<UIPanel>();

		// The loop ends only if each destroy detaches the child from the grid at once; a deferred
		// removal would keep childCount above zero.
		while(this.friendsGrid.transform.childCount > 0) { NGUITools.Destroy(this.friendsGrid.transform.GetChild(0).gameObject); }
			
		// Cells take the panel's full width, and the single automatch row is then resized on X
		// only to match it.
		this.friendsGrid.cellWidth = panel.width;

		GameObject automatch = MonoBehaviour.Instantiate(FriendPrefab) as GameObject;
		UILabel[] labels = automatch.GetComponentsInChildren<UILabel>();
		foreach(UILabel charLabel in labels) {
			charLabel.text = "AUTOMATCH";
			charLabel.fontStyle = FontStyle.Bold;
		}
		automatch.transform.parent = this.friendsGrid.transform;
		automatch.transform.localScale = new Vector3(1, 1);
		automatch.transform.localPosition = Vector3.zero;
		automatch.gameObject.name = "Automatch ";

		zaldatro.Utilities.ResizeToPanel(automatch.gameObject, panel, zaldatro.AxisType.X_Only);
	    this.friendsGrid.repositionNow = true;
	}

	/// <summary>
	/// Rebuilds the scenario grid. It outlines the current faction, resets the scroll view, removes
	/// the old rows and adds one ScenarioChoice row per scenario, each wired to ScenarioSelected.
	/// The first row's button is then selected, so GameSetup holds a valid scenario right after the
	/// list appears.
	/// </summary>
	void InitWithBattle() {
		dirty = false;
		GameSetup gameSetup = GameSetup.Instance();
		OutlineFaction(gameSetup.Faction);
		UIPanel panel = this.scenarioGrid.GetComponentInParent<UIPanel>();

		UIScrollView scrollView = panel.GetComponentInChildren<UIScrollView>();
		scrollView.ResetPosition();

		while(this.scenarioGrid.transform.childCount > 0) { NGUITools.Destroy(this.scenarioGrid.transform.GetChild(0).gameObject); }

		// With no battle file the grid stays empty and the flag stays cleared, so nothing is
		// retried until the component is enabled again.
		if (string.IsNullOrEmpty(gameSetup.BattleFile))
		{
			Debug.LogWarning("Null battleFilename for HydraMatchmaking!");
			return;
		}
		battleMeta = new BattleMeta(gameSetup.BattleFile);

		bool isFirstButton = false;
		GameObject firstButton = new GameObject();

		foreach (var scenario in battleMeta.Scenarios) {
			GameObject scenarioObj = MonoBehaviour.Instantiate(ScenarioPrefab) as GameObject;
			scenarioObj.transform.parent = this.scenarioGrid.transform;
			scenarioObj.transform.localScale = new Vector3(1, 1);
			scenarioObj.transform.localPosition = Vector3.zero;

			ScenarioChoice choice = scenarioObj.GetComponent<ScenarioChoice>();
			choice.SetScenarioData(scenario.ScenarioName, scenario.ScenarioFile, scenario.ScenarioDescription);

			// Each row overwrites cellHeight, so the last row's height applies to every row; rows
			// from the same prefab share one height.
			this.scenarioGrid.cellHeight = scenarioObj.GetComponent<UIWidget>().height;
			zaldatro.Utilities.ResizeToPanel(scenarioObj.gameObject, panel, zaldatro.AxisType.X_Only);

			UIButton choiceButton = scenarioObj.GetComponentInChildren<UIButton>();
			UIEventListener.Get(choiceButton.gameObject).onClick += ScenarioSelected;

			if (isFirstButton == false) {
				firstButton = choiceButton.gameObject;
				isFirstButton = true;
			}

		}

		// Reposition runs once after all rows exist, and the scroll view is reset again so it
		// starts at the top of the final layout.
		this.scenarioGrid.Reposition();
		scrollView.ResetPosition();

		ScenarioSelected(firstButton);
	}

	public void ScenarioSelected(GameObject sender)
	{
		// The sender is the clicked button; its ScenarioChoice parent supplies the name and file
		// copied into GameSetup.
		ScenarioChoice choice = sender.GetComponentInParent<ScenarioChoice>();
		GameSetup gameSetup = GameSetup.Instance();
		gameSetup.ScenarioName = choice.scenarioName;
		gameSetup.ScenarioFile = choice.scenarioFilename;

		var scenarios = this.scenarioGrid.GetComponentsInChildren<ScenarioChoice>();
		
		// Rows without an outline are skipped. Every other row shows its outline and burst only
		// when it is the chosen one.
		foreach (ScenarioChoice curr in scenarios) {
			if (curr.outlineObj == null) { continue; }
			curr.outlineObj.SetActive(curr == choice);
			curr.newBurst.SetActive(curr == choice);
		}
	}

	public void OutlineFaction(veltatia.Formation.FactionType faction)
	{
		GameObject choiceScreen = UIHook.GetUIHook("OB.0 Choose Faction").gameObject;
		GameObject USAOutline = choiceScreen.transform.Find("USAChoice/USA Outline").gameObject;
		GameObject CSAOutline = choiceScreen.transform.Find("CSAChoice/CSA Outline").gameObject;
		// The two outlines are found by hook name and child path; a faction other than USA or CSA
		// hides both.
		USAOutline.SetActive((faction == veltatia.Formation.FactionType.USA));
		CSAOutline.SetActive((faction == veltatia.Formation.FactionType.CSA));
	}
}
