/*
 * Runs online play-by-e-mail flows through the game's own client classes against a PbemServer that
 * each test instance starts for itself. The flows are login, sign-up, challenges, the online game
 * lists, download, upload, waiting for the opponent, turn notifications, tournament clocks and
 * server messages. The constructor points ApiUrl at that server's port and collects every text
 * raised through MultiplayerEvents.RequestCallbackEvent in `said`, which most tests wait on and
 * compare. Network answers arrive over later frames, so helpers pump PlayerLoop.Tick until a
 * condition holds. SignIn writes the session on both client and server directly. Dispose unhooks
 * the event, stops the server and clears static state so the next test starts fresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine;
using veltatia;
using wbtscli;
using Xunit;

/// <summary>
/// Online play-by-e-mail jobs through the game's own classes against the stand-in server on a free
/// loopback port. Logins are refused (serial check); behind the login the test seeds the session itself.
/// </summary>
public class OnlineTests : IDisposable
{
	/// <summary>
	/// Texts that tests compare with `said`; Map is used both as a challenge's map and as the
	/// scenario name in GameSetup.
	/// </summary>
	const string Refused = "The serial number was refused.", Done = "Done.", Map = "Day 1";
	/// <summary>
	/// The constructor reads the chosen port back through server.Port.
	/// </summary>
	readonly PbemServer server = PbemServer.Start(0);
	/// <summary>
	/// Every callback message in arrival order; several helpers and tests wait for an exact count,
	/// so it is cleared before steps whose messages are counted.
	/// </summary>
	readonly List<string> said = new List<string>();

	public OnlineTests()
	{
		// Drops any queued frame work left over from a previous test before this test's objects
		// are made.
		PlayerLoop.Reset();
		// Built from the server's actual port so every PBEM request of this instance reaches its
		// own server.
		ApiUrl.API_ROOT_URL = "http://" + PbemServer.Host + ":" + server.Port + "/PBEM2/";
		FileIO.Instance.ReadFileMethod = zaldatro.Utilities.ReadFileText;
		// Cleared so that the "Online" value asserted after opening a game can only come from that
		// test.
		UserPrefs.SetString("Game Type", string.Empty);
		// The method-group delegate compares equal to the one removed in Dispose, so the
		// unsubscription there matches this one.
		MultiplayerEvents.RequestCallbackEvent += said.Add;
	}

	public void Dispose()
	{
		MultiplayerEvents.RequestCallbackEvent -= said.Add;
		server.Stop();
		PlayerLoop.Reset();
		UnityMain.IsMPGame = false; // left set by an online board, where a local game's board would clear it
	}

	static void Until(Func<bool> done)
	{
		// Polls up to 3000 frames, sleeping 1 ms each so the server thread can answer; the final
		// assert turns a timeout into a test failure instead of a hang.
		for (int i = 0; i < 3000 && !done(); i++) { PlayerLoop.Tick(); Thread.Sleep(1); }
		Assert.True(done());
	}

	/// <summary>
	/// Ticks without waiting or checking, for work the components finish a few frames after a
	/// result arrives.
	/// </summary>
	static void Frames(int n) { for (int i = 0; i < n; i++) PlayerLoop.Tick(); }

	static T Add<T>(string name, GameObject parent = null) where T : Component
	{
		GameObject go = new GameObject(name);
		// Parenting lets the GetComponent(s)InChildren lookups in Rows and Opponent find the
		// object.
		if (parent != null) go.transform.parent = parent.transform;
		return go.AddComponent<T>();
	}

	static void Set(object target, string field, object value)
	{
		// Writes a non-public instance field; GetField returns null for a misspelt name, so
		// SetValue then throws.
		target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
	}

	// The session the server would have given at login: cookie, confirmed user, user id (ping URL).
	void SignIn(string user, int id)
	{
		// The cookie value user + "-session" must equal the key given to server.AddSession below,
		// or the server will not know the user behind the requests.
		PBEMSessionData session = SingletonComponent<PBEMSessionData>.Instance;
		session.SetCookie("PHPSESSID", user + "-session");
		session.AuthenticatingUser(user);
		session.AuthenticationConfirmed();
		server.AddSession(user + "-session", user, id);
	}

	/// <summary>
	/// Changes only which user the server sees; the client's confirmed CurrentUser stays as SignIn
	/// left it.
	/// </summary>
	static void UseCookieOf(string user) { SingletonComponent<PBEMSessionData>.Instance.SetCookie("PHPSESSID", user + "-session"); }

	static PBEMGame ListedGame(int instanceID)
	{
		List<PBEMGame> games = null;
		// The callback fills `games`; Single then fails unless the list holds exactly one game
		// with that id.
		new PBEM(ApiUrl.GAME_ID).ListGames((code, list) => games = list);
		Until(() => games != null);
		return games.Single(g => g.InstanceID == instanceID);
	}

	static PBEMGameFile Download(int instanceID)
	{
		PBEMGameFile file = null;
		// Needs the listed PBEMGame, so each download first fetches the whole game list.
		new PBEM(ApiUrl.GAME_ID).DownloadGame(ListedGame(instanceID), f => file = f);
		Until(() => file != null);
		return file;
	}

	// The player opens game instanceID from its row of the online list: it is downloaded and the board loads.
	static void OpenFromItsRow(int instanceID)
	{
		SavedGameChoice row = Add<SavedGameChoice>("Row");
		row.SetGame(ListedGame(instanceID), null);
		row.ConfirmButtonPressed(null);
		// Opening ends when the scene named "Board" is loaded; the assertions after this call read
		// what the row put into GameSetup.
		Until(() => Application.loadedLevelName == "Board");
	}

	// A game of the shipped scenario, set up as the board's UnityMain sets up an online game.
	static veltatia.Game NewGame()
	{
		veltatia.Game game = new veltatia.Game { saveOnQuit = false };
		CliController controller = new CliController();
		// The same CliController serves as both controller and view of the game.
		game.AttachGameController(controller);
		game.AttachGameView(controller);
		game.InitializeGame(new BattleMeta("gettysburg.btl").Scenarios.First(), Formation.FactionType.USA);
		return game;
	}

	// The opponent ends a turn: its state goes up as the next turn of the game.
	void OpponentUploads(string opponent, int instanceID, string next, int sideNext, Formation.FactionType winner)
	{
		// The opponent's cookie stays set afterwards, so callers switch back to their own user
		// before acting as themselves.
		UseCookieOf(opponent);
		PBEMGameFile file = Download(instanceID);
		GameState state = NewGame().State;
		state.WinnerFaction = winner;
		// The uploaded data is a fresh game state, with only the winner changed.
		file.Data = MySerializer.Serialize(typeof(GameState), state);
		// A Neutral winner means the game goes on; any other faction marks it over, with
		// WinningSide as that faction's enum value.
		file.GameOver = winner != Formation.FactionType.Neutral;
		file.WinningSide = (int)winner;
		// -2 marks "no answer yet", because the upload reports its code only through the callback;
		// 0 is the success the test expects.
		int code = -2;
		new PBEM(ApiUrl.GAME_ID).UploadGame(file, false, next, sideNext, c => code = c);
		Until(() => code != -2);
		Assert.Equal(0, code);
	}

	// UnityMain of a board waiting for the opponent of game instanceID.
	static UnityMain WaitingBoard(int instanceID)
	{
		GameSetup setup = GameSetup.Instance();
		setup.MatchID = instanceID.ToString();
		// A remote match setup makes the board treat MatchID as an online game to fetch.
		setup.MatchSetup = MatchSetupType.LoadRemoteMatch;
		UnityMain main = Add<UnityMain>("UnityMain");
		main.game = NewGame();
		// The first frame runs the new component's start-up before the waiting flags below are
		// set.
		PlayerLoop.Tick();
		UnityMain.IsWaitingForMP = true;
		UnityMain.LastTimeForMpUpdate = Time.realtimeSinceStartup;
		// Seven seconds of time pass since LastTimeForMpUpdate, so the board's next check on the
		// opponent falls due.
		PlayerLoop.Tick(7f);
		return main;
	}

	// The OP.0 screen: a table of rows made from GamePrefab, three tabs, sort popups.
	ChooseOnlineGame OnlineScreen()
	{
		GameObject root = new GameObject("OP.0");
		// The root stays inactive while fields and children are wired, so ChooseOnlineGame sees
		// them all once SetActive(true) runs.
		root.SetActive(false);
		root.AddComponent<UIPanel>();
		ChooseOnlineGame screen = root.AddComponent<ChooseOnlineGame>();
		Add<UITable>("Table", root).gameObject.AddComponent<UIScrollView>();
		foreach (string tab in new[] { "Issue a Challenge", "Accept a Challenge", "Current Games" }) new GameObject(tab).transform.parent = root.transform;
		screen.Loading = Add<UILabel>("Loading", root);
		screen.currentUsername = Add<TextMeshPro>("User", root);
		screen.gamesPopup = Add<UIPopupList>("GamesSort", root);
		screen.myChallengesPopup = Add<UIPopupList>("MySort", root);
		screen.otherChallengesPopup = Add<UIPopupList>("OtherSort", root);
		GameObject row = new GameObject("Row");
		row.AddComponent<UIWidget>();
		row.AddComponent<SavedGameChoice>();
		Add<UILabel>("Opponent", row);
		// The prefab is inactive, so the table's children are only the rows the screen creates
		// from it.
		row.SetActive(false);
		screen.GamePrefab = row;
		root.SetActive(true);
		// Activating the screen sends a request whose outcome is one callback message, so callers
		// must come here with `said` empty.
		Until(() => said.Count == 1);
		Frames(3);
		return screen;
	}

	static GameObject[] Rows(ChooseOnlineGame screen)
	{
		// Rows are the direct children of the table's transform, in their order there.
		return screen.GetComponentInChildren<UITable>().transform.Cast<Transform>().Select(t => t.gameObject).ToArray();
	}

	/// <summary>
	/// Inactive labels count too (true), and Single fails unless the row has exactly one label.
	/// </summary>
	static string Opponent(GameObject row) { return row.GetComponentsInChildren<UILabel>(true).Single().text; }

	[Fact]
	public void LoginPassesTheClientVersionCheckThenTheServerRefusesIt()
	{
		// A static flag; reset so the later assert shows this login cleared it, not an earlier
		// test.
		Login.LoginStarted = false;
		GameObject go = new GameObject("LG.1");
		go.SetActive(false);
		Login login = go.AddComponent<Login>();
		login.username = Add<UIInput>("Username", go);
		login.textpass = Add<UIInput>("Password", go);
		login.login = Add<UIButton>("Login", go);
		go.SetActive(true);
		login.username.value = "bob";
		login.textpass.value = "secret";
		// SendMessage("OnClick") stands for the player's click on the button.
		login.login.gameObject.SendMessage("OnClick", null, SendMessageOptions.DontRequireReceiver);
		Until(() => said.Count > 0);
		Assert.Equal(new[] { Refused }, said);
		Assert.False(Login.LoginStarted);
		// The refused login leaves no current user in the session.
		Assert.Equal(string.Empty, SingletonComponent<PBEMSessionData>.Instance.CurrentUser);
	}

	[Fact]
	public void NewAccountIsRefusedWithTheServersText()
	{
		GameObject go = new GameObject("LG.1.1");
		go.SetActive(false);
		NewAccount form = go.AddComponent<NewAccount>();
		form.userInput = Add<UIInput>("User", go);
		form.emailInput = Add<UIInput>("Email", go);
		form.passInput = Add<UIInput>("Password", go);
		form.confirmInput = Add<UIInput>("Confirm", go);
		form.Submit = Add<UIButton>("Submit", go);
		form.passCheck = Add<UILabel>("PassCheck", go);
		form.userCheck = Add<UILabel>("UserCheck", go);
		form.emailCheck = Add<UILabel>("EmailCheck", go);
		go.SetActive(true);
		form.userInput.value = "carol";
		form.emailInput.value = "carol@example.org";
		form.passInput.value = "secret";
		form.confirmInput.value = "secret";
		// A frame passes after the values are typed, before the click.
		PlayerLoop.Tick();
		form.Submit.gameObject.SendMessage("OnClick", null, SendMessageOptions.DontRequireReceiver);
		Until(() => said.Count > 0);
		Assert.Equal(new[] { Refused }, said);
	}

	[Fact]
	public void IssuedChallengeIsListedUnderMyChallengesOnly()
	{
		SignIn("bob", 1);
		// A challenge by another user that must not appear under the signed-in user's own
		// challenges.
		server.AddChallenge("alice", 2, Map);
		GameSetup setup = GameSetup.Instance();
		setup.BattleName = "Gettysburg";
		setup.ScenarioName = Map;
		setup.Faction = Formation.FactionType.CSA;
		GameObject go = new GameObject("OB.0");
		go.SetActive(false);
		HydraMatchmaking matchmaking = go.AddComponent<HydraMatchmaking>();
		matchmaking.password = Add<UIInput>("Password", go);
		matchmaking.pairedCheckBox = Add<CheckBox>("Paired", go);
		matchmaking.pairedCheckBox.checkMark = Add<UISprite>("Check", go);
		matchmaking.OnPlay();
		Until(() => said.Count > 0);
		// The first message confirms the challenge was issued.
		Assert.Equal(Done, said[0]);

		// Cleared because OnlineScreen waits for exactly one message.
		said.Clear();
		ChooseOnlineGame screen = OnlineScreen();
		screen.IssueChallengeButtonPressed();
		// The list request clears this static flag when it ends, so waiting on it means the rows
		// are final.
		Until(() => !ChooseOnlineGame.newGameBlocked);
		Assert.Equal(new[] { "bob" }, Rows(screen).Select(Opponent));
	}

	[Fact]
	public void RefusedListsDoNotBlockLaterRefreshes()
	{
		// No one is signed in here, so each list request below ends in one refusal message.
		ChooseOnlineGame screen = OnlineScreen();
		said.Clear();
		screen.AcceptChallengeButtonPressed();
		Until(() => said.Count == 1);
		screen.IssueChallengeButtonPressed();
		Until(() => said.Count == 2);
		SignIn("bob", 1);
		server.AddGame("alice", "bob", Map);
		screen.CurrentGamesButtonPressed();
		// After signing in, a later refresh still builds its rows.
		Until(() => Rows(screen).Length == 1);
	}

	[Fact]
	public void AcceptedChallengeBecomesAGameInTheCurrentGamesList()
	{
		SignIn("bob", 1);
		// The user's own challenge is left out of Accept a Challenge, so only the other user's row
		// shows.
		server.AddChallenge("bob", 1, Map);
		server.AddChallenge("alice", 1, Map);
		ChooseOnlineGame screen = OnlineScreen();
		screen.AcceptChallengeButtonPressed();
		Until(() => Rows(screen).Length == 1);
		Assert.Equal("alice", Opponent(Rows(screen)[0]));

		Rows(screen)[0].SendMessage("SelectButtonPressed", null, SendMessageOptions.RequireReceiver);
		screen.JoinGame();
		// Joining raises five messages; the third is the confirmation checked next.
		Until(() => said.Count == 5);
		Assert.Equal("The game has been added to your current games list", said[2]);
		Frames(3);
		// The accepted challenge leaves the Accept a Challenge list.
		Assert.Empty(Rows(screen));

		screen.CurrentGamesButtonPressed();
		Until(() => Rows(screen).Length == 1);
		PBEMGame game = Rows(screen)[0].GetComponent<SavedGameChoice>().pbemGame;
		Assert.Equal(new[] { "alice", "bob" }, game.players.Select(p => p.Name));
		// The accepting user joins as side 2 and is the first to move.
		Assert.Equal(2, game.myself.Side);
		Assert.Equal("bob", game.TurnPlayer);
		Assert.Equal(Map, game.mapName);
	}

	// Switching to Accept a Challenge while Current Games still loads shows the challenges, not the games.
	[Fact]
	public void SwitchingTabsWhileAListLoadsShowsTheNewTabsList()
	{
		SignIn("bob", 1);
		server.AddGame("carol", "bob", Map);
		server.AddChallenge("alice", 1, Map);
		ChooseOnlineGame screen = OnlineScreen();
		screen.CurrentGamesButtonPressed();
		screen.AcceptChallengeButtonPressed();
		Until(() => Rows(screen).Length > 0);
		Frames(3);
		Assert.Equal(new[] { "alice" }, Rows(screen).Select(Opponent));
	}

	[Fact]
	public void CancelledChallengeLeavesMyChallenges()
	{
		SignIn("bob", 1);
		server.AddChallenge("bob", 1, Map);
		ChooseOnlineGame screen = OnlineScreen();
		screen.IssueChallengeButtonPressed();
		Until(() => Rows(screen).Length == 1);
		Rows(screen)[0].SendMessage("SelectButtonPressed", null, SendMessageOptions.RequireReceiver);
		said.Clear();
		screen.DeleteChallenge();
		// Deleting raises two "Done." messages, and the refreshed list clears newGameBlocked.
		Until(() => said.Count == 2 && !ChooseOnlineGame.newGameBlocked);
		Assert.Equal(new[] { Done, Done }, said);
		Assert.Empty(Rows(screen));
	}

	[Fact]
	public void OpeningAnOnlineGameDownloadsItAndLoadsTheBoard()
	{
		SignIn("bob", 1);
		// AddGame returns the instance id that the list, the download and GameSetup.MatchID all
		// use.
		int id = server.AddGame("alice", "bob", Map);
		OpenFromItsRow(id);
		GameSetup setup = GameSetup.Instance();
		Assert.Equal(id.ToString(), setup.MatchID);
		// "{}" is the data AddGame stores for a new game, so this shows the download reached
		// GameSetup unchanged.
		Assert.Equal("{}", setup.pbemGameFile.Data);
		Assert.Equal("rvp", setup.GameType);
		Assert.Equal(Map, setup.ScenarioName);
		Assert.Equal("gettysburg.scn", setup.ScenarioFile);
		Assert.Equal("Online", UserPrefs.GetString("Game Type", string.Empty));
	}

	[Fact]
	public void UploadedTurnPassesTheGameToTheOpponent()
	{
		SignIn("bob", 1);
		// The user listed first is to move as side 1, as the asserts after the upload show.
		int id = server.AddGame("bob", "alice", Map);
		GameSetup.Instance().pbemGameFile = Download(id);
		UnityMain main = Add<UnityMain>("UnityMain");
		// Disabled so the board's frame updates do not run; only the explicit Upload call acts.
		main.enabled = false;
		main.game = NewGame();
		main.Upload();
		Until(() => Application.loadedLevelName == "Title");
		Assert.Equal(new[] { Done }, said);
		// Set so the title screen goes straight to the online menu.
		Assert.True(TitleSceneController.LoadOnlineDirectly);

		PBEMGame game = ListedGame(id);
		Assert.Equal("alice", game.TurnPlayer);
		// After the upload the turn belongs to the other user, side 2, still on turn 1.
		Assert.Equal(2, game.TurnSide);
		Assert.Equal(1, game.TurnNum);
		GameState uploaded = JSONClass.LoadJSON(Download(id).Data);
		Assert.Equal(main.game.State.Meta.ScenarioName, uploaded.Meta.ScenarioName);
		Assert.Equal(main.game.State.Turn, uploaded.Turn);
	}

	[Fact]
	public void OpponentsTurnArrivesThroughPingListAndDownload()
	{
		SignIn("bob", 1);
		// Registers the opponent's session so OpponentUploads can act with that cookie.
		server.AddSession("alice-session", "alice", 2);
		int id = server.AddGame("alice", "bob", Map);
		OpponentUploads("alice", id, "bob", 2, Formation.FactionType.Neutral);
		UseCookieOf("bob");
		UnityMain main = WaitingBoard(id);
		// Kept to show the replay later replaces StateMP with a new object.
		GameState before = main.game.StateMP;
		Until(() => !UnityMain.IsWaitingForMP);
		Assert.Equal(new[] { Done }, said);
		Assert.Equal(PhaseType.CombatInitiative, main.game.State.Phase.Phase);
		// The replay ends by taking a copy of the state as the base of my next upload.
		Until(() => main.game.StateMP != before);
	}

	[Fact]
	public void FinishedGameIsMarkedViewed()
	{
		SignIn("bob", 1);
		server.AddSession("alice-session", "alice", 2);
		int id = server.AddGame("alice", "bob", Map);
		OpponentUploads("alice", id, "bob", 2, Formation.FactionType.USA);
		UseCookieOf("bob");
		// Before the board loads it, the finished game counts as not viewed by this user.
		Assert.False(ListedGame(id).myself.Viewed);
		// USA, the winner given above, is sent as side 1.
		Assert.Equal(1, ListedGame(id).WinningSide);
		UnityMain main = WaitingBoard(id);
		// Loading the finished game raises two messages.
		Until(() => said.Count == 2);
		Assert.True(UnityMain.NoMoreUploadsWeHaveAWinner);
		Assert.Equal(Formation.FactionType.USA, main.game.State.WinnerFaction);
		Assert.True(ListedGame(id).myself.Viewed);
	}

	[Fact]
	public void ResignationOnTheBoardIsUploadedAsResigned()
	{
		SignIn("bob", 1);
		int id = server.AddGame("bob", "alice", Map);
		OpenFromItsRow(id);
		BoardTests.Build(GameSetup.Instance().GameType);
		Assert.True(BoardTests.TickUntil(() => UnityMain.InputRequested, 3000, false));
		Scene.Click(UIHook.GetUIHook("GM.1 Resign"));
		// Read right after the click, while the upload is still under way, to compare with the
		// side the server records.
		Formation.FactionType winner = UnityMain.Instance.game.State.WinnerFaction;
		Until(() => Application.loadedLevelName == "Title");
		Assert.True(server.Resigned(id));
		PBEMGame game = ListedGame(id);
		Assert.True(game.GameOver);
		Assert.Equal((int)winner, game.WinningSide);
	}

	[Fact]
	public void YourTurnNotificationCountsMyGames()
	{
		SignIn("bob", 1);
		server.AddGame("bob", "alice", Map);
		server.AddGame("bob", "carol", Map);
		server.AddGame("dave", "bob", Map);
		GameObject go = new GameObject("Notification");
		go.SetActive(false);
		Tooltip tooltip = go.AddComponent<Tooltip>();
		Set(tooltip, "_label", Add<TextMeshPro>("Label", go));
		Set(tooltip, "_background", Add<UISprite>("Background", go));
		go.AddComponent<NotificationUI>();
		go.SetActive(true);
		Add<NotificationSystem>("NotificationSystem");
		// The tooltip stays empty until the notification system has counted the games.
		Until(() => tooltip.text != "");
		// Only the two games the signed-in user is to move in count, not the one where the other
		// user moves first.
		Assert.Equal("PBEM available matches: 2", tooltip.text);
	}

	[Fact]
	public void TournamentClockRunsDownThenReturnsToTheOnlineMenu()
	{
		SignIn("bob", 1);
		// A tournament game with 90 seconds left for the signed-in user.
		int id = server.AddGame("bob", "alice", Map, "Tournament", 90);
		OpenFromItsRow(id);
		// Some real time passes while the game opens, so the time left may already be below 90.
		Assert.InRange(GameSetup.Instance().pbemGameFile.myself.TournamentTimeLeft, 85, 90);

		GameObject go = new GameObject("Clock");
		go.SetActive(false);
		go.AddComponent<Timer>();
		TournamentTimer clock = go.AddComponent<TournamentTimer>();
		TextMeshPro label = Add<TextMeshPro>("Label", go);
		Set(clock, "_label", label);
		go.SetActive(true);
		PlayerLoop.Tick(30f);
		PBEMGameFile file = GameSetup.Instance().pbemGameFile;
		// The label shows the time left less the seconds since the file's RealTimeSinceStartup.
		Assert.Equal(GameUtils.ToShortTime((int)(file.myself.TournamentTimeLeft - (Time.realtimeSinceStartup - file.RealTimeSinceStartup))), label.text);
		// 30 + 60 = 90 seconds use up the whole clock, so the game leaves for the "Play" scene and
		// the label reads zero.
		PlayerLoop.Tick(60f);
		Until(() => Application.loadedLevelName == "Play");
		Assert.Equal(GameUtils.ToShortTime(0), label.text);
	}

	[Fact]
	public void MessagesOfTheDayAreShown()
	{
		// An empty recipient makes this a message for everyone.
		server.AddMessage("admin", "", "Welcome", "The server is up.");
		GameObject panel = new GameObject("Messages");
		panel.SetActive(false);
		MessagesUI ui = panel.AddComponent<MessagesUI>();
		TextMeshPro text = Add<TextMeshPro>("Text", panel);
		Set(ui, "text", text);
		GameObject go = new GameObject("MessagingSystem");
		go.SetActive(false);
		Set(go.AddComponent<MessagingSystem>(), "_messagesUI", ui);
		go.SetActive(true);
		// The panel is activated only once messages have arrived.
		Until(() => panel.activeSelf);
		// Each message shows as a blank line, its title, its body and another blank line.
		Assert.Equal("\nWelcome\nThe server is up.\n\n", text.text);
	}

	// An HTML page instead of a status line from the messages server (the stand-in's answer to a host name it does not serve) is an error.
	[Fact]
	public void HtmlPageFromTheMessagesServerIsAnError()
	{
		ApiUrl.API_ROOT_URL = "http://localhost:" + server.Port + "/PBEM2/";
		int code = -2;
		new PBEMServerMessages().MessagesListMain(string.Empty, (c, messages) => code = c);
		Until(() => code != -2);
		Assert.NotEqual(0, code);
	}
}
