/*
 * Checks the game's rules through the real Game, Map, Hexgrid and Unit classes on the shipped
 * Gettysburg scenario: loading, movement, zones of control, fire and morale, retreat, night rally,
 * bombardment, victory, undo, line of sight and copying. xUnit makes a new instance, and so a
 * fresh game, for each test, so placing units or setting their fields affects only that test.
 * Helpers find units by commander name, put them on hexes and recompute zones of control, then ask
 * IsMoveLegal about paths. Tests that must answer the game's queries run the game loop with
 * DispatchProxy players that record or script their replies and end the game with Quit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using veltatia;
using Xunit;

// The rules the game rests on, through the real classes on the shipped scenario, map and rules.
public class RulesTests
{
	readonly Game game;
	/// <summary>
	/// State, Map and Grid are read through the game each time, so they follow any state the game
	/// swaps in.
	/// </summary>
	GameState State { get { return game.State; } }
	Map Map { get { return game.State.Map; } }
	Hexgrid Grid { get { return game.State.Map.Hexgrid; } }

	public RulesTests() { game = NewGame("gettysburg.scn"); }

	/// <summary>
	/// Null players are handed to CliController as they are; the game is also set as its own event
	/// listener.
	/// </summary>
	static Game NewGame(string scenario, IPlayer usa = null, IPlayer csa = null)
	{
		var c = new wbtscli.CliController(usa, csa);
		var g = new Game { saveOnQuit = false };
		g.AttachGameController(c);
		g.AttachGameView(c);
		g.InitializeGame(scenario, Formation.FactionType.USA);
		g.SetEventListener(g);
		return g;
	}

	/// <summary>
	/// First throws when no unit has this commander.
	/// </summary>
	Unit U(string commander) { return State.Units.First(u => u.Commander == commander); }

	// Puts units where a test wants them and recomputes the zones of control.
	void Place(params (string unit, int hex)[] at)
	{
		foreach (var p in at) Map.MoveUnitToHexInstantly(U(p.unit), p.hex);
		// Recomputed once after all moves so the legality checks see the new positions.
		Map.RecalculateZOCs();
	}

	/// <summary>
	/// The path starts with the hex the move begins from, as the ZOC test's moves that start in a
	/// zone show.
	/// </summary>
	bool Legal(string unit, params int[] path) { return U(unit).IsMoveLegal(State, Grid, new Hexgrid.Path(path.ToList()), false); }
	/// <summary>
	/// HexNeighbor gives a negative hex off the map, so edge hexes have fewer than six neighbours.
	/// </summary>
	List<int> Neighbors(int hex) { return Enumerable.Range(0, 6).Select(i => Grid.HexNeighbor(hex, i)).Where(h => h >= 0).ToList(); }

	[Fact]
	public void LoadingNeedsEveryRequiredElement()
	{
		// The shipped scenario has 9 units, 8 of them on the map, 3 objectives and a last turn of
		// 6.
		Assert.Equal(9, State.Units.Count);
		Assert.Equal(8, State.Units.Count(u => Map.UnitOnMap(u)));
		Assert.Equal(3, Map.Objectives.Count);
		Assert.Equal(6, State.Scenario.EndingTurn);

		string data = Path.Combine(AppContext.BaseDirectory, "Resources", "Data");
		var broken = new[] {
			("gettysburg.scn", "<EndingTurn>6</EndingTurn>", "EndingTurn"),
			("veltatia.rls", "<BaseMorale>3</BaseMorale>", "BaseMorale"),
			("gettysburg.map", "<Width>30</Width>", "Width"),
		};
		foreach (var (file, element, name) in broken)
		{
			// A new temp folder for each broken file, deleted in the finally even when an assert
			// fails.
			string dir = Directory.CreateTempSubdirectory("rules").FullName;
			try
			{
				File.Copy(Path.Combine(data, "gettysburg.scn.xml"), Path.Combine(dir, "gettysburg.scn"), true);
				// Only the broken file is written next to the scenario; for the scenario itself
				// this overwrites the copy just made.
				File.WriteAllText(Path.Combine(dir, file), File.ReadAllText(Path.Combine(data, file + ".xml")).Replace(element, ""));
				var e = Assert.ThrowsAny<Exception>(() => NewGame(Path.Combine(dir, "gettysburg.scn")));
				// The load must fail with a message naming the missing element.
				Assert.Contains(name, e.Message);
			}
			finally { Directory.Delete(dir, true); }
		}
	}

	[Fact]
	public void MovementCostsFollowTerrainAndHexsides()
	{
		// Meredith moves 5: clear hexes cost 1, a road side 0.5, woods 2, a stream side 1 more.
		Assert.True(Legal("Meredith", 35, 65, 95, 125, 155, 185));
		// Each False case repeats the True path before it with one more hex, at its end here and
		// at its start below, so the pair pins the allowance at its limit.
		Assert.False(Legal("Meredith", 35, 65, 95, 125, 155, 185, 215));
		Assert.True(Legal("Meredith", 140, 170, 200, 230, 260, 290, 320, 350, 380));
		Assert.True(Legal("Meredith", 284, 314, 344, 374, 404));
		Assert.False(Legal("Meredith", 254, 284, 314, 344, 374, 404));
		Assert.True(Legal("Meredith", 370, 400, 430, 460, 490));
		Assert.False(Legal("Meredith", 340, 370, 400, 430, 460, 490));
	}

	[Fact]
	public void ZoneOfControlStopsAndHoldsMovement()
	{
		Place(("Archer", 155));
		// Every neighbour of the enemy's hex lies in its zone, which the next assert confirms.
		List<int> zoc = Neighbors(155);
		Assert.All(zoc, h => Assert.True(Map.FactionExertsZOC(Formation.FactionType.CSA, h)));
		// zocNext is a second zone hex next to zocHex; outside lies next to zocHex but outside the
		// zone; outside2 lies outside the zone three hexes from the enemy.
		int zocHex = 125, zocNext = zoc.First(h => h != zocHex && Grid.DistanceBetweenHexes(h, zocHex) == 1);
		int outside = Neighbors(zocHex).First(h => !zoc.Contains(h) && h != 155);
		int outside2 = Neighbors(outside).First(h => !zoc.Contains(h) && Grid.DistanceBetweenHexes(h, 155) == 3);

		Assert.True(Legal("Meredith", outside2, outside, zocHex));              // may enter
		Assert.False(Legal("Meredith", outside, zocHex, zocNext));              // must stop on entering
		Assert.True(Legal("Meredith", zocHex, outside, outside2));              // may leave from the start
		Assert.False(Legal("Meredith", zocHex, zocNext));                       // not from ZOC to ZOC
		// Stepping out of the zone and back into a different zone hex in the same move is refused
		// too.
		Assert.False(Legal("Meredith", zocHex, outside, Neighbors(outside).First(h => zoc.Contains(h) && h != zocHex)));
	}

	[Fact]
	public void FireChanceAndHits()
	{
		// base to-hit of the target's terrain + unit-type modifiers + attacker's morale, from 1 to 10
		Place(("Meredith", 95), ("Archer", 125), ("Ferguson", 94), ("Davis", 374), ("Cutler", 404));
		Assert.Equal(3 + 3, Map.DetermineChanceToHit(U("Meredith"), U("Archer"), AttackType.DirectFire));
		// Ferguson's unit type adds 1 to the chance of being hit; the reverse fire below takes 1
		// away.
		Assert.Equal(3 + 1 + 3, Map.DetermineChanceToHit(U("Meredith"), U("Ferguson"), AttackType.DirectFire));
		Assert.Equal(3 - 1 + 3, Map.DetermineChanceToHit(U("Ferguson"), U("Meredith"), AttackType.DirectFire));
		Assert.Equal(2 + 2, Map.DetermineChanceToHit(U("Davis"), U("Cutler"), AttackType.DirectFire));
		// For this pair of units the result is -1 rather than a chance.
		Assert.Equal(-1, Map.DetermineChanceToHit(U("Archer"), U("Davis"), AttackType.DirectFire));
		U("Archer").Morale = 9;
		// With morale 9 the sum would pass 10, and it is held at 10.
		Assert.Equal(10, Map.DetermineChanceToHit(U("Archer"), U("Meredith"), AttackType.DirectFire));

		// hits stop at the fighting strength; a morale check passes below BaseMorale + morale, 0 always, 9 never
		Unit m = U("Meredith");
		m.Demoralizations = 2;
		// With 5 strength less 2 demoralizations the fighting strength is 3, so hits of 2 then 4
		// stop at 3.
		m.AddHits(2);
		m.AddHits(4);
		Assert.Equal(3, m.Hits);
		Assert.Throws<ArgumentException>(() => m.AddHits(0));
		// BaseMorale 3 plus morale 3 gives 6: a check of 5 passes and 6 fails.
		Assert.True(m.MoraleCheck(5));
		Assert.False(m.MoraleCheck(6));
		m.Morale = -9;
		// Even with morale -9 a check of 0 passes; with morale 9 a check of 9 still fails.
		Assert.True(m.MoraleCheck(0));
		m.Morale = 9;
		Assert.False(m.MoraleCheck(9));
	}

	[Fact]
	public void RetreatMovesAwayAndABlockedRetreatShatters()
	{
		Place(("Meredith", 155), ("Archer", 125));
		Map.RetreatUnit(U("Meredith"), RetreatType.Involuntary, new List<int> { 125 }, State.Dice);
		int hex = U("Meredith").CurrentHex;
		Assert.Equal(Rules.Instance.RetreatPathLength, Grid.DistanceBetweenHexes(155, hex));
		// The retreat ends RetreatPathLength hexes from its start and three hexes from the enemy
		// it leaves.
		Assert.Equal(3, Grid.DistanceBetweenHexes(125, hex));

		// Hex 0 is a corner with at most three neighbours, one for each enemy named below.
		List<int> around = Neighbors(0);
		string[] enemies = { "Archer", "Davis", "Pegram" };
		Place(new[] { ("Cutler", 0) }.Concat(around.Select((h, i) => (enemies[i], h))).ToArray());
		// Every neighbour holds an enemy, so the retreat has nowhere to go and the unit is
		// shattered off the map.
		Map.RetreatUnit(U("Cutler"), RetreatType.Involuntary, new List<int> { around[0] }, State.Dice);
		Assert.True(U("Cutler").IsShattered);
		Assert.False(Map.UnitOnMap(U("Cutler")));
		Assert.Null(Map.UnitAtHex(0));
	}

	[Fact]
	public void NightRallyRestoresShatteredUnitsButNeverTheLastPip()
	{
		Unit meredith = U("Meredith"), cutler = U("Cutler");
		// Demoralizations equal to strength make the unit shattered.
		meredith.Demoralizations = meredith.Strength;
		meredith.Active = false;
		cutler.Strength = 1;
		cutler.Demoralizations = 1;
		game.RallyShatteredUnits(meredith.Formation);
		// Rallying removes 3 of its 5 demoralizations.
		Assert.Equal(5 - 3, meredith.Demoralizations);
		Assert.False(meredith.IsShattered);
		Assert.True(meredith.Active && meredith.justRallied);
		Assert.True(cutler.IsShattered);                 // one strength point never rallies
		Assert.Equal(1, meredith.PipsToRally());
		meredith.Morale = 1;
		meredith.Demoralizations = 5;
		// With morale 1 and 5 demoralizations it needs 2 pips to rally.
		Assert.Equal(2, meredith.PipsToRally());
	}

	// A side's player that notes each list of units it is asked to move, then quits the game.
	public class MoveAsker : DispatchProxy
	{
		public List<List<int>> Asked = new List<List<int>>();
		protected override object Invoke(MethodInfo method, object[] args)
		{
			Assert.Equal("SelectUnitForMove", method.Name);
			// The offered list is copied in case the game changes it after the call returns.
			Asked.Add(new List<int>((List<int>)args[1]));
			// Quit ends RunGame at the first move query.
			return ControllerReply.Quit;
		}
	}

	[Fact]
	public void TheSideOfANightRalliedFormationMovesIt()
	{
		IPlayer usa = DispatchProxy.Create<IPlayer, MoveAsker>(), csa = DispatchProxy.Create<IPlayer, MoveAsker>();
		Game g = NewGame("gettysburg.scn", usa, csa);
		Unit ferguson = g.State.Units.First(u => u.Commander == "Ferguson");   // his formation's only unit
		// Ferguson's unit is shattered as a replay would do it, so it should rally at night.
		g.State.Map.ShatterFromReplay(ferguson);
		g.State.Turn = 4;
		Assert.Equal(HourType.Night, g.State.TurnType);
		Assert.Equal(Formation.FactionType.USA, g.State.ActiveFaction);
		// A single Neutral marker for his formation is the only one left to pull.
		g.State.Markers.UnpulledMarkers = new List<Marker> { new Marker(Formation.FactionType.Neutral, ferguson.Formation, false) };
		g.RunGame();
		Assert.False(ferguson.IsShattered);
		Assert.Empty(((MoveAsker)usa).Asked);
		// Although USA is the active side, only CSA, whose formation rallied, is asked to move,
		// and only that unit.
		Assert.Equal(new List<int> { ferguson.ID }, Assert.Single(((MoveAsker)csa).Asked));
	}

	[Fact]
	public void BombardmentHitsDemoralizeAndShatter()
	{
		// Pegram bombards Meredith three hexes away: clear 3 + morale 3, range 3 modifier -1.
		Place(("Pegram", 125), ("Meredith", 215));
		Assert.Equal(3, Grid.DistanceBetweenHexes(125, 215));
		Assert.Contains(215, Map.GetBombardmentTargets(U("Pegram")));
		// Strength 30 makes hits from the bombardment all but certain.
		U("Pegram").Strength = 30;
		U("Meredith").FearsArtillery = true;
		game.ExecuteBombardmentChoiceAction(new BombardmentChoiceAction(U("Pegram"), 215));
		var fire = State.Actions.OfType<BombardmentAction>().Single();
		Assert.Equal(3 + 3 - 1, fire.ChanceToHit);
		Assert.True(fire.Hits > 0);
		// The hits show on the action, yet the target has none recorded and ends shattered and off
		// the map.
		Assert.Equal(0, U("Meredith").Hits);
		Assert.True(U("Meredith").IsShattered);
		Assert.False(Map.UnitOnMap(U("Meredith")));
	}

	[Fact]
	public void VictoryCheckNamesTheFirstConditionThatHolds()
	{
		State.Turn = 6;
		VictoryCheck last = State.Scenario.VictoryCheckOnTurn(6), early = State.Scenario.VictoryCheckOnTurn(3);
		// On the last turn USA wins while the objectives are as the scenario sets them.
		Assert.Equal(Formation.FactionType.USA, last.Evaluate(State, false).Faction);
		Map.Objectives[0].Owner = Formation.FactionType.CSA;
		Map.Objectives[1].Owner = Formation.FactionType.CSA;
		Assert.Equal(Formation.FactionType.CSA, last.Evaluate(State, false).Faction);
		// Two objectives are not enough for the turn 3 check; all three give a VictoryPoints win.
		Assert.Null(early.Evaluate(State, false));
		Map.Objectives[2].Owner = Formation.FactionType.CSA;
		Assert.Equal(VictoryType.VictoryPoints, early.Evaluate(State, false).Victory);
		State.Turn = 0;                                   // objectives not yet active count for nobody
		Assert.Null(early.Evaluate(State, false));

		State.Turn = 6;
		// On turn 6 the game ends with the CSA win set by the objectives above.
		Assert.True(game.EvaluateGameOver());
		Assert.Equal(VictoryType.VictoryPoints, game.Victory);
		Assert.Equal(Formation.FactionType.CSA, State.WinnerFaction);
	}

	// A side's player that answers each query with the next scripted reply, given the offered list, then quits.
	public class Scripted : DispatchProxy
	{
		public Queue<Func<List<int>, (ControllerReply, object)>> Replies = new Queue<Func<List<int>, (ControllerReply, object)>>();
		protected override object Invoke(MethodInfo method, object[] args)
		{
			// With no script left the player quits, which ends RunGame.
			if (Replies.Count == 0) return ControllerReply.Quit;
			(ControllerReply reply, object chosen) = Replies.Dequeue()((List<int>)args[1]);
			// The chosen item goes back to the caller in the third argument; the offered list is
			// the second.
			args[2] = chosen;
			return reply;
		}
	}

	[Fact]
	public void NightRallyOfAMovingUnitIsUndoneWithItsSelectionOrItsMove()
	{
		IPlayer usa = DispatchProxy.Create<IPlayer, Scripted>(), csa = DispatchProxy.Create<IPlayer, Scripted>();
		Game g = NewGame("gettysburg.scn", usa, csa);
		var state = g.State;
		// A USA formation with at least two units on the map and no enemy in their line of sight.
		var pair = state.Units.Where(u => u.Formation.Faction == Formation.FactionType.USA && state.Map.UnitOnMap(u) && !state.Map.HasEnemiesInLOS(u))
			.GroupBy(u => u.Formation).First(f => f.Count() >= 2).ToList();
		Unit a = pair[0], b = pair[1];
		int aHex = a.CurrentHex, bHex = b.CurrentHex;
		// Two demoralizations, so a rally shows as a drop to 1.
		a.Demoralizations = 2;
		state.Turn = 4;
		Assert.Equal(HourType.Night, state.TurnType);
		state.Markers.UnpulledMarkers = new List<Marker> { new Marker(Formation.FactionType.Neutral, a.Formation, false) };
		var replies = ((Scripted)(object)usa).Replies;
		// A rallies when selected; backing out at the hex query takes the rally back
		replies.Enqueue(l => (ControllerReply.Selected, a));
		// Selecting the unit rallied it; Undo at the hex query must put its demoralizations back
		// to 2.
		replies.Enqueue(l => { Assert.Equal(1, a.Demoralizations); return (ControllerReply.Undo, -1); });
		replies.Enqueue(l => { Assert.Equal(2, a.Demoralizations); return (ControllerReply.Selected, b); });
		// B moves, then A rallies and moves; one Undo puts A back unrallied and leaves B's move
		replies.Enqueue(l => (ControllerReply.Selected, l.First(h => h != bHex)));
		replies.Enqueue(l => (ControllerReply.Selected, a));
		replies.Enqueue(l => (ControllerReply.Selected, l.First(h => h != aHex)));
		// This single Undo takes back the rally and move of A only.
		replies.Enqueue(l => (ControllerReply.Undo, null));
		g.RunGame();
		Assert.Equal((aHex, 2), (a.CurrentHex, a.Demoralizations));
		Assert.NotEqual(bHex, b.CurrentHex);
	}

	[Fact]
	public void UndoOfAMovePutsTheUnitAndTheObjectiveBack()
	{
		Place(("Davis", 406), ("Cutler", 35));
		Assert.Equal(1, Grid.DistanceBetweenHexes(406, 376));
		var moves = Map.MoveUnit(U("Davis"), new Hexgrid.Path(new List<int> { 406, 376 }), false, false);
		// Recorded so UndoLastAction has the move to take back.
		game.RecordActions(moves);
		Assert.Equal(376, U("Davis").CurrentHex);
		// Entering the objective hex hands it to the unit's side, CSA.
		Assert.Equal(Formation.FactionType.CSA, Map.Objectives.First(o => o.Hex == 376).Owner);

		State.UndoLastAction();
		Assert.Equal(406, U("Davis").CurrentHex);
		Assert.Same(U("Davis"), Map.UnitAtHex(406));
		Assert.Null(Map.UnitAtHex(376));
		// Undo gives the objective back to USA along with the unit's hex.
		Assert.Equal(Formation.FactionType.USA, Map.Objectives.First(o => o.Hex == 376).Owner);
	}

	[Fact]
	public void LineOfSightAlongASpineIsBlockedOnlyWhenBothSpineHexesBlock()
	{
		// From odd column 3, row 5, two right three up runs between 43 and 54: one blocking side is seen past, two are not.
		var grid = new Hexgrid(10, 10);
		grid.SetHexType(43, Hexgrid.HexType.Woods);
		// One blocking hex beside the line leaves it open; a second, at 54, closes it.
		Assert.True(grid.HasLOS(53, 25));
		grid.SetHexType(54, Hexgrid.HexType.Town);
		Assert.False(grid.HasLOS(53, 25));
	}

	[Fact]
	public void EachGridMeasuresDistancesWithItsOwnWidth()
	{
		// Hex 30 is one row below hex 0 on the 30-wide map, but three rows below on a 10-wide grid.
		Assert.Equal(1, Grid.DistanceBetweenHexes(0, 30));
		// A grid built 10 wide counts rows by its own width, not the map's.
		Assert.Equal(3, new Hexgrid(10, 10).DistanceBetweenHexes(0, 30));
	}

	[Fact]
	public void ACopyOfTheGameStateKeepsTheDayAndTheExitedStrength()
	{
		// A copy carries on the same day with the same strength points already off the map.
		game.StartTurn();
		game.DoAction(new ExitAction(U("Meredith")));
		GameState copy = State.DeepCopy();
		Assert.Equal(1, copy.Day);
		// All of Meredith's strength counts as exited in the copy.
		Assert.Equal(U("Meredith").Strength, copy.StrengthPointsExited(Formation.FactionType.USA));
	}
}
