/*
 * Builds the Board and Map scene objects by hand on top of the UnityEngine stub, adds UnityMain
 * last, and lets its game thread play while the tests tick the stub's player loop. Each test calls
 * Build or AtFirstMoveQuery, drives the game through UnityMain.SetInputSelection or button clicks,
 * and checks the game state or the scene objects. TickUntil repeats four steps: Settle waits until
 * the game thread parks, the condition is checked, Watch presses any Continue button that is
 * showing, and one 0.1 s frame runs. The constructor and Dispose reset the player loop, so each
 * test starts with an empty scene and its game thread is joined before the next test begins.
 */
using System;
using System.Linq;
using UnityEngine;
using veltatia;
using Xunit;
using static Scene;

// A local battle on the board: the objects the Board and Map scenes hold, built by hand, and the player loop ticked.
public class BoardTests : IDisposable
{
	/// <summary>
	/// UnityMain's private static game thread, read by reflection. Dispose and Settle watch it, and
	/// a null value means no game thread has started.
	/// </summary>
	static readonly System.Reflection.FieldInfo gameThread = typeof(UnityMain).GetField("gameThread", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
	public BoardTests()
	{
		// Clears whatever an earlier test left in the player loop, so this test's scene holds only
		// what it builds.
		PlayerLoop.Reset();
		UserPrefs.SetString("Game Type", string.Empty); // an online game's pref would start the board online
	}
	// Reset destroys UnityMain, which interrupts the game thread
	public void Dispose()
	{
		// Taken before Reset, so the join below waits on the thread this test's game ran on.
		var thread = (System.Threading.Thread)gameThread.GetValue(null);
		PlayerLoop.Reset();
		// A test that never started a game leaves the thread null. Otherwise the thread must end
		// within 5 seconds of the reset.
		Assert.True(thread == null || thread.Join(5000));
	}

	// a screen's root: a hook shown while its code is on the screen stack
	static GameObject Screen(string key, GameObject parent) { var go = Hook(key, parent); go.SetActive(false); go.AddComponent<ScreenIndex>().ScreenNames = new[] { key }; return go; }
	/// <summary>
	/// GetField searches the runtime type, and only public fields are found in base classes. A
	/// private field declared by a base class gives null here, and SetValue then throws.
	/// </summary>
	static void Set(object o, string field, object value) { o.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).SetValue(o, value); }

	// Board scene: GameSetup, UnityMain, the HUD hooks BoardSceneController looks up; Map scene: Mapper and its prefabs
	internal static UnityMain Build(string gameType)
	{
		// kept from the Title level
		var audio = Obj("ZALVINIA_AudioManager");
		var emitter = audio.AddComponent<FMOD_StudioEventEmitter>();
		var music = audio.AddComponent<ZALVINIAAudio>();
		music.bgm = music.weather = emitter;
		// The game type ("pva" or "ava" in these tests) is set on GameSetup before UnityMain is
		// added at the end.
		var setup = GameSetup.Instance();
		setup.GameType = gameType;
		var prefabs = Obj("Prefabs", null, false);
		var hud = Obj("Main NGUI UI");
		hud.AddComponent<UIRoot>();
		var web = Obj("Web View", hud);
		web.AddComponent<GUITexture>();
		web.AddComponent<Awesomium.Unity.WebUIComponentHandler>();
		// HtmlViewer's private _webComponent is given the WebUIComponent on "Web View".
		// HistoryButtonsShowTheirShippedPages later finds that same component by type and reads
		// its Source.
		Set(Hook("HistoryHtml", Screen("RU.0", hud)).AddComponent<HtmlViewer>(), "_webComponent", web.AddComponent<Awesomium.Unity.WebUIComponent>());
		var html = web.AddComponent<HtmlTexture>();
		html._lowerLeft = Obj("Lower Left", hud);
		html._upperRight = Obj("Upper Right", hud);
		// Hooks with no components. Each one only has to exist so that a lookup by its key finds
		// an object.
		foreach (var key in new[] { "Reinforcements Button", "Flyout Menu Button", "Show SubMenu", "Calendar Button",
			"Turn Button", "Turn Progress Button", "Victory Button", "Formation Button", "GM Share Button", "GM.2 Mail", "GM.2 Facebook",
			"GM.2 Twitter", "AlphaForms", "BravoForms", "GS.0 History", "RU.0 Back2", "GM.1 Main Menu",
			"GM.1 Resign", "GM.1 Settings", "EG.0 Main Menu", "EG.0 Cont", "FormHistory", "CalHistory", "Commit Button",
			"Next Button", "TN.0 VP Indicator", "Action Fade Paper", "CSA Flag Static", "USA Flag Static", "CSA Flag Waving", "USA Flag Waving" })
			Hook(key, hud);
		Hook("Undo Button", hud).AddComponent<BoxCollider>();
		var action = Hook("Action Button", hud);
		action.AddComponent<UIPlayTween>();
		action.AddComponent<ActionFlyout>();
		Hook("GM.0 VP Background", hud).AddComponent<UISprite>();
		Hook("GM.0 VP Indicator", hud).AddComponent<MyTweens.ScaleTween>();
		foreach (var key in new[] { "GM.0 VP CSA", "GM.0 VP USA" })
		{
			var vp = Hook(key, hud);
			vp.AddComponent<TMPro.TextMeshPro>();
			vp.AddComponent<MyTweens.ScaleTween>();
		}
		foreach (var key in new[] { "MP.0 Turn", "Readout Title Label", "Readout Detail Label", "GM.0 Time", "GM.0 Date", "GM.0 Initiative",
			"GM.0 Opponent", "GM.0 Battle", "GM.0 Scenario" })
			Hook(key, hud).AddComponent<TMPro.TextMeshPro>();
		Hook("Phase Text Label", hud).AddComponent<UILabel>();
		Hook("Save game", hud).AddComponent<UIButton>();
		Hook("GM.1 Main Menu2", hud).AddComponent<UIButton>();
		var gs = Screen("GS.0", hud).AddComponent<GameStart>();
		Hook("GS Continue", gs.gameObject);
		gs.victoryConditionsTitle = Add<TMPro.TextMeshPro>("Title", gs.gameObject);
		Set(gs, "separator", Obj("Separator", gs.gameObject));
		var eg = Screen("EG.0", hud);
		eg.AddComponent<EndGame>();
		Add<TMPro.TextMeshPro>("Winner", eg);
		Record(Screen("TR.0", hud), prefabs);
		var bsc = Hook("Board Controller", hud).AddComponent<BoardSceneController>();
		// Record returns the panel it was given, so chitPanel is the TR.1 object itself. That
		// object is made with Obj rather than Screen, so it carries no ScreenIndex. Watch closes
		// it through "TR.1 Close".
		bsc.chitPanel = Record(Obj("TR.1", hud, false), prefabs);
		Hook("TR.1 Close", bsc.chitPanel);
		TurnOver(Screen("TN.0", hud));
		var cl = Screen("CL.0", hud);
		cl.AddComponent<UIPanel>();
		Add<UITable>("Table", cl);
		cl.AddComponent<Calendar>();
		Screen("VS.0", hud).AddComponent<VictoryStatus>();
		// The hook's parent is the VC.0 screen root that Screen returned, so VictoryStatus sits on
		// that screen and not on the button.
		Hook("VC Continue", Screen("VC.0", hud)).transform.parent.gameObject.AddComponent<VictoryStatus>();

		// Map scene
		var map = Obj("Map");
		var mapper = map.AddComponent<Mapper>();
		var hex = Add<SpriteRenderer>("Hexmark", prefabs);
		mapper.hexmark = hex.gameObject.AddComponent<Hexmark>();
		mapper.mapArt = Add<SpriteRenderer>("Map Art", map);
		mapper.mapPlayableArea = Add<BoxCollider2D>("Playable Area", map);
		mapper.UnitParent = Obj("Units", map);
		mapper.ContainerPrefab = Obj("Container", prefabs);
		mapper.ContainerPrefab.AddComponent<MapFeedback>().DestroyIfEmpty = true;
		// Formations is filled while inactive and only activated below. Its components therefore
		// come to life with the full sprite list: 4 kinds × 7 parts = 28 sprites, in the order the
		// loops add them.
		var formations = Obj("Formations", map, false);
		mapper.formationManager = formations.AddComponent<FormationManager>();
		foreach (var kind in new[] { "Artillery", "Cavalry", "Horse-Artillery", "Infantry" })
			foreach (var part in new[] { "-Body", "-Body-demoralized", "-Head", "-Head-demoralized", "-Preview-Demoralized", "-Body-dark-grey-stroke", "-Head-dark-grey-stroke" })
				mapper.formationManager.UnitSprites.Add(Resources.Load<Sprite>(kind + part));
		formations.SetActive(true);
		var pipSet = Obj("PipSet", prefabs);
		pipSet.AddComponent<UnitInfo>();
		Add<TMPro.TextMeshPro>("UnitName", pipSet).gameObject.AddComponent<MeshRenderer>();
		Add<TMPro.TextMeshPro>("Morale", pipSet).gameObject.AddComponent<MeshRenderer>();
		var ps = pipSet.AddComponent<PipSet>();
		var pip = Obj("Pip", prefabs);
		foreach (var part in new[] { "body", "demoralizedBody", "headboard", "demoralizedHead", "badge", "CP-demoralization" })
		{
			var p = Add<SpriteRenderer>(part, pip);
			p.gameObject.AddComponent<UISprite>();
		}
		pip.AddComponent<Pip>();
		ps.PipPrefab = pip;
		ps.unitNameMaterials = new[] { new Material(), new Material() };
		mapper.PipSetPrefab = pipSet;
		// the reinforcements dialog the human's move query shows when off-map units may enter
		var re = Screen("RE.0", hud);
		var offscreen = re.AddComponent<OffscreenUnitsDialog>();
		re.AddComponent<UIPanel>();
		re.AddComponent<UIScrollView>();
		Add<UIGrid>("Grid", re);
		Add<UISprite>("Panel", re);
		Obj("RE Button Column", re);
		offscreen.UnitPrefab = Add<UnitInfo>("RE Unit", prefabs).gameObject;
		Obj("Pips", offscreen.UnitPrefab);
		offscreen.PipSetPrefab = pipSet;
		var rig = Obj("Camera Rig", map);
		Obj("Main Camera", rig).AddComponent<Camera>().tag = "MainCamera";
		var input = Obj("Input", map);
		input.AddComponent<ZALVINIAPan>();
		input.AddComponent<InputHandler>().cameraRig = rig;
		// MapSceneController shares the Mapper's container prefab, the one whose MapFeedback has
		// DestroyIfEmpty set.
		map.AddComponent<MapSceneController>().ContainerPrefab = mapper.ContainerPrefab;
		var predictions = Add<CombatPredictions>("Combat Predictions", map);
		predictions.unitPreview = Obj("Unit Preview", map).transform;

		Add<CombatView>("Combat View", map);
		var uiCamera = Obj("UI Camera", hud);
		uiCamera.AddComponent<Camera>().tag = "UICamera";
		uiCamera.AddComponent<UICamera>();
		var tail = Obj("Tail", hud);
		tail.AddComponent<MeshFilter>();
		tail.AddComponent<MeshRenderer>();
		tail.AddComponent<TutorialTail>();
		Add<TutorialController>("Tutorial", hud).tutorialEvents = new System.Collections.Generic.List<TutorialController.TutorialEvent>();

		// the prefabs the map's effects load by path
		var arrow = Add<AttackArrow>("AttackArrow", prefabs);
		Set(arrow, "attackText", Add<TMPro.TextMeshPro>("Text", arrow.gameObject));
		Set(arrow, "normalSprite", Add<SpriteRenderer>("Normal", arrow.gameObject));
		Set(arrow, "approachSprite", Add<SpriteRenderer>("Approach", arrow.gameObject));
		Resources.Prefabs["AttackArrow"] = arrow.gameObject;
		var sprite = Add<SpriteRenderer>("Sprite", prefabs).gameObject;
		var cannon = Add<CannonFire>("CannonFireObj", prefabs);
		// A single sprite object stands in for every cannon and musket effect sprite and for their
		// smoke.
		cannon.cannonFires = cannon.airBursts = new[] { sprite };
		cannon.targetHexSmoke = cannon.fireSmoke = sprite;
		Resources.Prefabs["Prefabs/CannonFireObj"] = cannon.gameObject;
		foreach (var name in new[] { "Prefabs/InfantryMusketFireObj", "Prefabs/CavalryMusketFireObj" })
		{
			var musket = Add<MusketFire>(name, prefabs);
			musket.musketFires = new[] { sprite };
			musket.fireSmoke = sprite;
			musket.shotLocations = new[] { musket.transform };
			Resources.Prefabs[name] = musket.gameObject;
		}
		foreach (var name in new[] { "Images/MapFeedback/IsRetreating", "Images/MapFeedback/IsAdvancing" })
		{
			var marker = Obj(name, prefabs);
			Add<SpriteRenderer>("Arrow", marker);
			Resources.Prefabs[name] = marker;
		}
		var text = Add<TMPro.TextMeshPro>("White Text", prefabs);
		text.gameObject.AddComponent<MeshRenderer>();
		Resources.Prefabs["Prefabs/White Text"] = text.gameObject;
		Add<DeathCounter>("Combat Resolution", hud);
		var log = Add<CombatLog>("Combat Log", hud);
		log.logPrefab = Add<UILabel>("Log", prefabs).gameObject;
		log.sprite = Add<UIWidget>("Sprite", log.gameObject).gameObject;
		log.ScrollBar = Add<UIScrollBar>("Scroll Bar", log.gameObject);
		log.bombardmentStrings = new System.Collections.Generic.List<string>();
		Add<UIScrollView>("Log Scroll", log.gameObject);

		// UnityMain is added only after every hook, screen and prefab above exists, and it is
		// handed the Mapper built for the Map scene.
		var main = Add<UnityMain>("UnityMain");
		main.setMapper = mapper;
		return main;
	}

	// a turn record (TR.0, and the chit cup TR.1): the active chits, the pending and done grids
	static GameObject Record(GameObject panel, GameObject prefabs)
	{
		// TurnRecord gets its label, a marker prefab kept under Prefabs, the two "Active" markers
		// and four grids. Each grid is a "Grid" child under its own named object.
		panel.AddComponent<TweenAlpha>();
		var record = panel.AddComponent<TurnRecord>();
		record.turnRecord = Add<TMPro.TextMeshPro>("Label", panel);
		record.MarkerPrefab = Marker("Marker", prefabs).gameObject;
		Marker("CSA Active", panel);
		Marker("USA Active", panel);
		foreach (var grid in new[] { "CSA Pending", "USA Pending", "CSA Done", "USA Done" }) Add<UIGrid>("Grid", Obj(grid, panel));
		return panel;
	}
	// the turn-over wheel: the pulled chit and seven more, the labels
	static void TurnOver(GameObject panel)
	{
		Hook("TO Continue", panel);
		var window = Obj("TO Window", panel);
		var axis = Obj("TO Wheel Axis", Obj("TO Wheel Frame", window));
		axis.AddComponent<TweenAlpha>();
		for (int i = 1; i <= 8; i++) Marker("TurnOverUnit" + i, axis);
		foreach (var label in new[] { "TOTime", "TODate", "TOSide" }) Add<UILabel>(label, window);
		Add<TMPro.TextMeshPro>("HoursRemaining", window);
		panel.AddComponent<TurnOver>();
	}
	static FormationMarker Marker(string name, GameObject parent)
	{
		var marker = Add<FormationMarker>(name, parent);
		marker.nameLabel = marker.gameObject.AddComponent<UILabel>();
		marker.unitSprite = Add<UISprite>("Badge", marker.gameObject);
		return marker;
	}

	// the player's part in a game the AI plays: Continue on each screen that waits for it
	static void Watch()
	{
		foreach (var key in new[] { "GS Continue", "TO Continue", "VC Continue", "TR.1 Close" })
		{
			var button = UIHook.GetUIHook(key);
			if (button.activeInHierarchy) button.SendMessage("OnClick", null, SendMessageOptions.DontRequireReceiver);
		}
	}

	// As in a real frame's time, the game thread runs on to its next wait (0.5 ms parked) before a frame, so the
	// frames a game needs do not depend on the machine's speed.
	static void Settle()
	{
		var t = (System.Threading.Thread)gameThread.GetValue(null);
		var clock = System.Diagnostics.Stopwatch.StartNew();
		for (long calm = 0; t != null && t.IsAlive && clock.ElapsedMilliseconds < 5000; System.Threading.Thread.Yield())
			if ((t.ThreadState & System.Threading.ThreadState.WaitSleepJoin) == 0) calm = clock.ElapsedTicks;
			else if (clock.ElapsedTicks - calm > System.Diagnostics.Stopwatch.Frequency / 2000) break;
	}

	/// <summary>
	/// The condition is checked before each frame and once more after the last one, so it is tested
	/// maxFrames + 1 times. Each frame is 0.1 s of game time, so 3000 frames cover 300 s. Pass
	/// watch as false when a Continue screen must stay up.
	/// </summary>
	internal static bool TickUntil(Func<bool> done, int maxFrames, bool watch = true)
	{
		for (int i = 0; i < maxFrames; i++)
		{
			Settle();
			if (done()) return true;
			if (watch) Watch();
			PlayerLoop.Tick(0.1f);
		}
		Settle();
		return done();
	}

	/// <summary>
	/// The phase entry must hold a List&lt;int&gt;. Any other type throws on the cast.
	/// </summary>
	static System.Collections.Generic.List<int> Avail(UnityMain main, string key) { return (System.Collections.Generic.List<int>)main.game.State.Phase[key]; }
	// a board against the AI, at the human's first move query: the game and the first unit offered
	static (UnityMain main, Unit unit) AtFirstMoveQuery()
	{
		// "pva": the human plays against the AI. The wait lasts until a move query offers at least
		// one unit, and the first unit of that list is returned.
		var main = Build("pva");
		Assert.True(TickUntil(() => Asked(main, QueryType.SelectUnitForMove) && Avail(main, "unitsAvailable").Count > 0, 3000));
		return (main, main.game.State.UnitList(Avail(main, "unitsAvailable"))[0]);
	}
	// the game thread waits for the human's answer to this query (not for a Continue)
	static bool Asked(UnityMain main, QueryType query)
	{
		// inputTypeRequested is private and static, so it is read by reflection and compared
		// boxed. A Continue request does not count as a query.
		var wants = typeof(UnityMain).GetField("inputTypeRequested", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
		return UnityMain.InputRequested && !Equals(wants, UnityMain.InputSelectionType.Continue) && main.game != null && main.game.State.Phase.Query == query && main.game.State.IsPlayerTurn();
	}

	[Fact]
	public void AiAgainstAiPlaysToTheEndGameScreen()
	{
		var main = Build("ava");
		// A whole AI-against-AI game gets up to 12000 frames (1200 s of game time).
		Assert.True(TickUntil(() => main.game != null && main.game.GameEnded, 12000));
		var eg = UIHook.GetUIHook("EG.0");
		// the last combat's events play before the end screen: up to about 170 frames were seen
		Assert.True(TickUntil(() => eg.activeInHierarchy, 1000));
		// The Winner label must read the winning faction followed by " Victory".
		Assert.Equal(main.game.State.WinnerFaction + " Victory", eg.GetComponentsInChildren<TMPro.TextMeshPro>().First(t => t.name == "Winner").text);
	}

	// a reset request clears the combat arrows shown on the map
	[Fact]
	public void CombatArrowResetRequestRemovesTheMapsArrows()
	{
		var (main, unit) = AtFirstMoveQuery();
		var grid = main.game.State.Map.Hexgrid;
		// Takes the first of the six neighbor directions whose result is not negative, so the
		// arrow points at a hex that exists on the grid.
		int from = main.game.State.Map.UnitLocation(unit), to = Enumerable.Range(0, 6).Select(i => grid.HexNeighbor(from, i)).First(h => h >= 0);
		UnityMain.mapper.ShowCombatArrow(unit.Formation.Faction, from, to, 2, false);
		Assert.Single(UnityEngine.Object.FindObjectsOfType<AttackArrow>());
		CombatView.ResetCombatArrows();
		// The stub's Destroy only queues the object, so the arrows drop out of FindObjectsOfType
		// only after this frame.
		PlayerLoop.Tick();
		Assert.Empty(UnityEngine.Object.FindObjectsOfType<AttackArrow>());
	}

	[Fact]
	public void HistoryButtonsShowTheirShippedPages()
	{
		var main = Build("pva");
		// Watch is off, so the GS.0 screen stays open while its history button is clicked.
		Assert.True(TickUntil(() => main.game != null, 10, false));
		var web = UnityEngine.Object.FindObjectOfType<Awesomium.Unity.WebUIComponent>();
		// Each button must point the web view at a local file with the expected name, and that
		// file must exist on disk. Source is cleared after each one, so the next check cannot pass
		// on the previous page.
		foreach (var (button, page) in new[] { ("GS.0 History", "index.htm"), ("CalHistory", "Calendar_Day.htm"), ("FormHistory", "Scenario_Day 1.htm") })
		{
			Click(UIHook.GetUIHook(button));
			Assert.True(web.Source.IsFile);
			Assert.Equal(page, System.IO.Path.GetFileName(web.Source.LocalPath));
			Assert.True(System.IO.File.Exists(web.Source.LocalPath));
			Click(UIHook.GetUIHook("RU.0 Back2"));
			web.Source = null;
		}
	}

	[Fact]
	public void HumanMoveIsMadeOnTheMapUndoneAndTheAiPlaysItsSide()
	{
		var (main, unit) = AtFirstMoveQuery();
		int from = unit.CurrentHex;
		UnityMain.SetInputSelection(unit.ID, UnityMain.InputSelectionType.Unit);
		Assert.True(TickUntil(() => Asked(main, QueryType.SelectHexForMove), 300));
		// Any offered hex other than the unit's own, so the move really changes its location.
		int to = Avail(main, "spacesAvailable").First(h => h != from);
		UnityMain.SetInputSelection(to, UnityMain.InputSelectionType.Hex);
		var pips = UnitInfo.GetUnitWithID(unit.ID).GetComponent<PipSet>();
		// The move is done once the next unit query comes. Both the game's map and the unit's
		// PipSet must then report the new hex.
		Assert.True(TickUntil(() => Asked(main, QueryType.SelectUnitForMove), 300));
		Assert.Equal(to, main.game.State.Map.UnitLocation(unit));
		Assert.Equal(to, pips.CurrentLoc);

		UnityMain.SetInputSelection(null, UnityMain.InputSelectionType.Undo);
		// Undo first puts the unit back in the game state. The pip set may follow a few frames
		// later, so it gets its own wait.
		Assert.True(TickUntil(() => Asked(main, QueryType.SelectUnitForMove) && main.game.State.Map.UnitLocation(unit) == from, 300));
		Assert.True(TickUntil(() => pips.CurrentLoc == from, 100));

		// the human ends each of its moves at once and declines combat initiative; the AI moves a CSA unit
		var csa = main.game.State.Map.UnitsInPlay.Where(u => u.Formation.Faction == Formation.FactionType.CSA).ToDictionary(u => u, u => u.CurrentHex);
		Assert.True(TickUntil(() =>
		{
			if (Asked(main, QueryType.SelectUnitForMove)) UnityMain.SetInputSelection(null, UnityMain.InputSelectionType.Commit);
			if (Asked(main, QueryType.PlayCombatInitiative)) UnityMain.SetInputSelection(false, UnityMain.InputSelectionType.Boolean);
			return csa.Any(p => main.game.State.Map.UnitLocation(p.Key) != p.Value);
		}, 3000));
	}

	// a marker steering toward a far goal from rest covers about the same ground in a second at 30 and at 120 frames a second
	[Fact]
	public void MarkerSteeringCoversTheSameGroundInASecondAtAnyFrameRate()
	{
		AtFirstMoveQuery();
		var flock = UnityEngine.Object.FindObjectsOfType<PipFlocking>().First();
		// Puts the marker at a fixed start, at rest, with a far goal. It then runs fps frames of
		// 1/fps s each, which is one second, and returns the distance covered. Every call resets
		// this state, so the 120 fps run does not affect the 30 fps run.
		float Travel(int fps)
		{
			var start = new Vector3(0, 0, .5f);
			flock.transform.position = start;
			flock.goal = new System.Collections.Generic.List<Vector3> { new Vector3(10000, 0, 0) };
			flock.rotGoal = new System.Collections.Generic.List<Quaternion> { Quaternion.identity };
			Set(flock, "currentSpeed", 0f);
			for (int i = 0; i < fps; i++) PlayerLoop.Tick(1f / fps);
			return Vector3.Distance(start, flock.transform.position);
		}
		// The distance at 120 fps divided by the distance at 30 fps must lie within 10% of 1.
		Assert.InRange(Travel(120) / Travel(30), 0.9f, 1.1f);
	}

	[Fact]
	public void MoveQueryOfferingARalliedUnitWithNoRallyRoomIsAnswered()
	{
		var (main, unit) = AtFirstMoveQuery();
		var state = main.game.State;
		int formationDistance = Rules.Instance.RallyToFormationDistance, factionDistance = Rules.Instance.RallyToFactionDistance;
		var listener = Game.EventListener;   // per thread: on this one it may still be an earlier test's game
		try
		{
			// the unit shatters and rallies where no hex is in rally range: it is still offered, off the map
			Rules.Instance.RallyToFormationDistance = Rules.Instance.RallyToFactionDistance = 0;
			Game.EventListener = main.game;
			state.Map.ShatterFromReplay(unit);
			main.game.RallyShatteredUnits(unit.Formation);
			Assert.True(unit.justRallied);
			Assert.Null(state.Map.GetLegalRallyPlacements(unit));
			UnityMain.SetInputSelection(null, UnityMain.InputSelectionType.Undo);   // nothing to undo: the query is put again
			// First the game thread takes the Undo, which clears the request. Then the wait is for
			// the move query to be put again, still offering the unit.
			Assert.True(TickUntil(() => !UnityMain.InputRequested, 10));
			Assert.True(TickUntil(() => Asked(main, QueryType.SelectUnitForMove), 300));
			Assert.Contains(unit.ID, Avail(main, "unitsAvailable"));
			// the move ends and the next marker is pulled
			int unpulled = state.Markers.UnpulledMarkers.Count;
			UnityMain.SetInputSelection(null, UnityMain.InputSelectionType.Commit);
			Assert.True(TickUntil(() => state.Markers.UnpulledMarkers.Count < unpulled, 3000));
		}
		finally
		{
			Rules.Instance.RallyToFormationDistance = formationDistance;
			Rules.Instance.RallyToFactionDistance = factionDistance;
			Game.EventListener = listener;
		}
	}

	// a pip given the demoralized look for a moment shows its normal look again when set back
	[Fact]
	public void PipGivenATemporaryDemoralizedLookShowsItsNormalLookWhenSetBack()
	{
		var (main, unit) = AtFirstMoveQuery();
		var pip = UnitInfo.GetUnitWithID(unit.ID).GetComponentsInChildren<Pip>().First(p => !p.demoralized);
		var body = pip.transform.FindChild("body").GetComponent<SpriteRenderer>();
		// The second argument asks for the temporary look: the normal body sprite must be hidden.
		// After it is set back, the body must show and the demoralized body must not.
		pip.SetDemoralized(true, true);
		Assert.False(body.enabled);
		pip.SetDemoralized(false);
		Assert.True(body.enabled);
		Assert.False(pip.transform.FindChild("demoralizedBody").GetComponent<SpriteRenderer>().enabled);
	}

	[Fact]
	public void PipTakenOffByALossAndPutBackByAHitCountIsShownAgain()
	{
		var (main, unit) = AtFirstMoveQuery();
		var pips = UnitInfo.GetUnitWithID(unit.ID).GetComponent<PipSet>();
		int count = pips.NumPips;
		var formations = UnityMain.mapper.formationManager;
		// One pip off for a loss. Setting the count back and refreshing must restore the original
		// number.
		formations.RemoveOnePip(unit.ID);
		Assert.Equal(count - 1, pips.NumPips);
		formations.ChangePipsonUnit(unit.ID, count);
		formations.RefreshPips(unit, unit.ID);
		Assert.Equal(count, pips.NumPips);
	}

	// a reinforcement grid entry without a UnitInfo is kept, and units added to the list still get entries
	[Fact]
	public void ReinforcementGridKeepsAnEntryWithoutUnitInfoAndListsNewUnits()
	{
		var (main, unit) = AtFirstMoveQuery();
		var units = main.game.State.Map.UnitsInPlay.Where(u => u.Formation.Faction == unit.Formation.Faction).Take(2).ToList();
		ScreenIndex.ReplaceScreen("RE.0");
		var dialog = UIHook.GetUIHook("RE.0").GetComponent<OffscreenUnitsDialog>();
		dialog.SetUnitList(units.Take(1).ToList());
		PlayerLoop.Tick();
		var grid = dialog.GetComponentInChildren<UIGrid>().transform;
		// A child without UnitInfo is placed in the grid between the two SetUnitList calls.
		// Ticking after each call runs the stub's destroy queue, so any entry destroyed by
		// SetUnitList is gone before the children are read.
		var spacer = Obj("Spacer", grid.gameObject);
		dialog.SetUnitList(units);
		PlayerLoop.Tick();
		var ids = Enumerable.Range(0, grid.childCount).Select(i => grid.GetChild(i).GetComponent<UnitInfo>()).Where(info => info != null).Select(info => info.UnitID);
		// The grid must list exactly the two units' IDs in any order, and the spacer must still be
		// a child of the grid.
		Assert.Equal(units.Select(u => u.ID).OrderBy(id => id), ids.OrderBy(id => id));
		Assert.Same(grid, spacer.transform.parent);
	}

	[Fact]
	public void SaveDuringPlayThenLeaveTheBoardForTitle()
	{
		// RootGUIController is added before the board is built, and the board's Save game and Main
		// Menu buttons are then used.
		Add<RootGUIController>("Controllers");
		var main = Build("pva");
		Assert.True(TickUntil(() => Asked(main, QueryType.SelectUnitForMove), 3000));
		UIHook.GetUIHook("Save game").SendMessage("OnClick", null, SendMessageOptions.DontRequireReceiver);
		Assert.True(ScreenIndex.ContainsScreen("LP.99"));
		// what the save list's "new save" does
		string file = "BoardTests.veltatia";
		// The file is deleted first, so its existence below shows that this save wrote it. The
		// game clears SetRequestSave once it has handled the request.
		System.IO.File.Delete(System.IO.Path.Combine(zaldatro.Utilities.dataPath, file));
		UnityMain.SetSaveName = file;
		UnityMain.SetRequestSave = true;
		Assert.True(TickUntil(() => !UnityMain.SetRequestSave, 10));
		Assert.True(System.IO.File.Exists(System.IO.Path.Combine(zaldatro.Utilities.dataPath, file)));

		var thread = (System.Threading.Thread)gameThread.GetValue(null);
		UIHook.GetUIHook("GM.1 Main Menu").SendMessage("OnClick", null, SendMessageOptions.DontRequireReceiver);
		// Leaving for Title must load that level within 10 frames, with Watch off, and must end
		// the game thread within 5 s.
		Assert.True(TickUntil(() => Application.loadedLevelName == "Title", 10, false));
		Assert.True(thread.Join(5000));
		Assert.False(UnityMain.GameIsRunning());
		// Uses the stub's == operator, which is true for a destroyed object, so this checks that
		// the level change destroyed UnityMain.
		Assert.True(main == null);
	}
}
