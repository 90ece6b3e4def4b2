using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using veltatia;
using wbtscli;
using Xunit;

// Saves, resume, autosave, undo and deep copy on headless games between two RandomAIPlayers.
public class SaveAndUndoTests
{
	// The command-line game's controller, with files in the persistent data folder as on the board
	// (GameController) and a hook that may answer a query instead of the player.
	class Ctl : IGameController
	{
		public CliController cli = new CliController();
		public Func<QueryType, GameState, List<int>, ControllerReply?> hook = (q, s, a) => null;
		public string ReadFileText(string f) { return zaldatro.Utilities.ReadFileText(f); }
		public void WriteFileText(string f, string c) { zaldatro.Utilities.WriteFileText(f, c); }
		public ControllerReply Yield(GameState s) { return cli.Yield(s); }
		public Unit pick;
		public ControllerReply SelectUnitForMove(GameState s, List<int> a, out Unit u) { var r = hook(QueryType.SelectUnitForMove, s, a); u = pick; pick = null; return r ?? cli.SelectUnitForMove(s, a, out u); }
		public ControllerReply SelectHexForMove(GameState s, List<int> a, out int h) { h = -1; return hook(QueryType.SelectHexForMove, s, a) ?? cli.SelectHexForMove(s, a, out h); }
		public ControllerReply SelectUnitForBombardment(GameState s, List<int> a, out Unit u) { return cli.SelectUnitForBombardment(s, a, out u); }
		public ControllerReply SelectHexForBombardment(GameState s, List<int> a, out int h) { return cli.SelectHexForBombardment(s, a, out h); }
		public ControllerReply SelectUnitForAdvance(GameState s, List<int> a, out Unit u) { return cli.SelectUnitForAdvance(s, a, out u); }
		public ControllerReply SelectHexForAdvance(GameState s, List<int> a, out int h) { return cli.SelectHexForAdvance(s, a, out h); }
		public ControllerReply PlayCombatInitiative(GameState s, out bool c) { return cli.PlayCombatInitiative(s, out c); }
		public ControllerReply SelectUnitForAttackerRetreat(GameState s, List<int> a, out Unit u) { return cli.SelectUnitForAttackerRetreat(s, a, out u); }
		public ControllerReply SelectUnitForOptOutOfCombat(GameState s, List<int> a, out Unit u) { return cli.SelectUnitForOptOutOfCombat(s, a, out u); }
	}

	static Game NewGame(Ctl c)
	{
		var g = new Game();
		g.AttachGameController(c);
		g.AttachGameView(c.cli);
		return g;
	}

	// As Program.Main: the game runs on its own thread, whose events go to this game; its dice are seeded (same game every run).
	static void Run(Game g, int seed = 0)
	{
		g.State.Meta.AlphaPlayerType = "a";
		g.State.Meta.BetaPlayerType = "a";
		Exception error = null;
		var t = new Thread(() => { try { Dice.useSyncRandom = true; g.State.Dice.Seed = seed; g.SetEventListener(g); g.RunGame(); } catch (Exception e) { error = e; } });
		t.Start();
		Assert.True(t.Join(60000));
		Assert.True(error == null, error?.ToString());
	}

	static Dictionary<int, string> Units(GameState s)
	{
		return s.Units.ToDictionary(u => u.ID, u => s.Map.UnitLocation(u) + "/" + u.Strength + "/" + u.Demoralizations + "/" + u.Active);
	}

	// From unit query n on: a move is undone at the unit query that follows it in the same phase, then
	// check compares the state with the one of snap (taken before the move).
	static Func<QueryType, GameState, List<int>, ControllerReply?> UndoOneMove(int n, Action<GameState> snap, Action<GameState> check)
	{
		int queries = 0, stage = 0;
		ActionList before = null;
		return (q, s, a) => {
			if (q != QueryType.SelectUnitForMove || ++queries < n || stage == 3) return null;
			if (stage == 1 && s.Actions.Count > before.Count && s.Actions.Skip(before.Count).All(x => x is MoveAction || x is EnterAction || x is ChangeOwnershipAction)) { stage = 2; return ControllerReply.Undo; }
			if (stage == 2) { Assert.True(s.Actions.EqualsActionList(before)); check(s); stage = 3; return null; }
			before = s.Actions.DeepCopy();
			snap(s);
			stage = 1;
			return null;
		};
	}

	[Fact]
	public void SaveMidMoveResumesSameStateAndPlaysToEnd()
	{
		UserPrefs.SetString("Game Type", "Single Player");
		var c = new Ctl();
		Game g = NewGame(c);
		g.InitializeGame("gettysburg.scn", Formation.FactionType.USA);
		int moves = 0;
		// the Quit reply of a query ends the game thread through SaveAndQuit
		c.hook = (q, s, a) => {
			if (q != QueryType.SelectHexForMove || ++moves != 6) return null;
			g.SaveGame();
			return ControllerReply.Quit;
		};
		Run(g);
		GameState o = g.State;
		Assert.Equal(PhaseType.Movement, o.Phase.Phase);
		Assert.Equal(1, UserPrefs.GetInt("Autosave"));
		string file = Path.Combine(zaldatro.Utilities.dataPath, "Autosave.veltatia");
		var saved = (GameState)WBAB.GameStateXML.DeserializeObject(File.ReadAllText(file), "veltatia.GameState");
		// MoveAction.EqualsAction compares paths by reference, so a loaded history is compared by value
		Func<veltatia.Action, string> key = x => x.GetType().Name + x.UnitID + x.Faction + (x is MoveAction m ? string.Join(",", m.Path) : "");
		Assert.Equal(o.Actions.Select(key), saved.Actions.Select(key));

		var c2 = new Ctl();
		Game g2 = NewGame(c2);
		g2.ResumeGame("Autosave.veltatia");
		GameState r = g2.State;
		Assert.Equal(o.Turn, r.Turn);
		Assert.Equal("Movement", g2.CurrentStateType());
		Assert.Equal(o.ActiveFaction, r.ActiveFaction);
		Assert.True(r.Markers.EqualsMarkerList(o.Markers));
		Assert.True(r.Map.EqualsMap(o.Map));
		Assert.Equal(Units(o), Units(r));
		// a single-player resume starts a fresh history, in which the player's moves can be undone
		Assert.Empty(r.Actions);
		bool undone = false;
		c2.hook = UndoOneMove(1, s => { }, s => undone = true);
		Run(g2);
		Assert.True(undone);
		Assert.NotEqual(VictoryType.StillInProgress, r.Victory);

		g2.DeleteAutoSave();
		Assert.False(File.Exists(file));
		Assert.Equal(-1, UserPrefs.GetInt("Autosave"));
		var prefs = (System.Collections.Hashtable)JSON.JsonDecode(StringCompresser.Decompress(File.ReadAllText(Path.Combine(zaldatro.Utilities.dataPath, "userprefs.txt"))));
		Assert.Equal(-1, Convert.ToInt32(prefs["Autosave"]));
	}

	[Fact]
	public void UndoOfAMovePutsTheUnitBackAndHistoryMatches()
	{
		var c = new Ctl();
		Game g = NewGame(c);
		g.InitializeGame("gettysburg.scn", Formation.FactionType.USA);
		Dictionary<int, string> units = null;
		bool undone = false;
		c.hook = UndoOneMove(10, s => units = Units(s), s => { Assert.Equal(units, Units(s)); undone = g.GameEnded = true; });
		Run(g);
		Assert.True(undone);
	}

	// A unit with no legal move records nothing, so the next undo takes back the move before it.
	[Fact]
	public void UndoAfterAUnitThatCouldNotMoveUndoesThePreviousMove()
	{
		bool done = false;
		for (int i = 0; i < 20 && !done; i++)
		{
			var c = new Ctl();
			Game g = NewGame(c);
			g.InitializeGame("gettysburg.scn", Formation.FactionType.USA);
			int stage = 0;
			veltatia.Action last = null;
			c.hook = (q, s, a) => {
				if (q != QueryType.SelectUnitForMove || done) return null;
				if (stage == 1) { Assert.Same(last, s.Actions.Last()); stage = 2; return ControllerReply.Undo; }
				if (stage == 2) {
					Assert.DoesNotContain(last, s.Actions);
					Assert.Contains(last.UnitID, a);
					done = g.GameEnded = true;
					return null;
				}
				last = s.Actions.Last();
				c.pick = a.Select(s.UnitWithID).FirstOrDefault(u => s.Map.UnitLocation(u) >= 0 && s.Map.GetLegalMoves(u, s.Dice).Count == 0);
				if (c.pick == null || last.GetType() != typeof(MoveAction) || !((List<int>)s.Phase["unitsSelected"]).Contains(last.UnitID)) { c.pick = null; return null; }
				stage = 1;
				return ControllerReply.Selected;
			};
			Run(g, i);
		}
		Assert.True(done);
	}

	[Fact]
	public void DeepCopyIsIndependentOfItsOriginal()
	{
		var c = new Ctl();
		Game g = NewGame(c);
		g.InitializeGame("gettysburg.scn", Formation.FactionType.USA);
		GameState copy = null;
		Dictionary<int, string> units = null;
		int moves = 0, actions = 0;
		c.hook = (q, s, a) => {
			if (q != QueryType.SelectUnitForMove || ++moves != 10) return null;
			copy = s.DeepCopy();
			Assert.True(copy.EqualsGameState(s));
			units = Units(copy);
			actions = s.Actions.Count;
			copy.Actions.Clear();
			copy.Map.hexToUnit.Clear();
			copy.UnitWithID(s.Units[0].ID).Formation = null;
			Assert.Equal(actions, s.Actions.Count);
			Assert.NotNull(s.Units[0].Formation);
			Assert.NotEmpty(s.Map.hexToUnit);
			copy.Actions.AddRange(s.Actions);
			return null;
		};
		Run(g);
		Assert.NotEqual(VictoryType.StillInProgress, g.State.Victory);
		Assert.Equal(units, Units(copy));
		Assert.Equal(actions, copy.Actions.Count);
		Assert.Equal(VictoryType.StillInProgress, copy.Victory);
	}
}
