/*
 * Builds headless Gettysburg games in which one CliController serves as both controller and view
 * for the two given IPlayer objects, then plays each game on a worker thread that must finish
 * within 60000 ms. Other tests call AIPlayer's selection methods directly on a rigged state. The
 * rest build small DagNode trees by hand to check UCT selection, expansion and the decider's
 * best-move report. Private fields of the MCTS player and its threads are read by reflection
 * through Field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using mcts;
using veltatia;
using wbtscli;
using Xunit;

// The AI opponents play whole games through the command-line game's controller; the tree search's choice rules.
public class AITests
{
	static Game NewGame(IPlayer usa, IPlayer csa)
	{
		Game game = new Game { saveOnQuit = false };
		CliController controller = new CliController(usa, csa);
		game.AttachGameController(controller);
		game.AttachGameView(controller);
		game.InitializeGame("gettysburg.scn", Formation.FactionType.USA);
		// Both player types are set after InitializeGame, because InitializeGame is what creates
		// State.
		game.State.Meta.AlphaPlayerType = "a";
		game.State.Meta.BetaPlayerType = "a";
		return game;
	}

	static GameState Play(IPlayer usa, IPlayer csa)
	{
		Game game = NewGame(usa, csa);
		Exception error = null;
		Thread thread = new Thread(() => {
			// Any exception on the game thread is stored rather than lost, so the test thread can
			// assert on it after Join.
			try { game.SetEventListener(game); game.RunGame(); } catch (Exception e) { error = e; }
		});
		thread.Start();
		// Join returns false once the 60000 ms pass, so a game that never ends fails here instead
		// of blocking the run.
		Assert.True(thread.Join(60000), "game did not end");
		Assert.Null(error);
		Assert.True(game.GameEnded);
		// Any other VictoryType, StillInProgress included, fails the test.
		Assert.Contains(game.State.Victory, new[] { VictoryType.Draw, VictoryType.VictoryPoints, VictoryType.Complex });
		return game.State;
	}

	static T Field<T>(object o, string name)
	{
		// GetField returns null for a misspelt name, and the call then throws
		// NullReferenceException instead of returning a default.
		return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
	}

	static AIPlayer_MCTS QuickMCTS()
	{
		AIPlayer_MCTS player = new AIPlayer_MCTS();
		// A small DecisionTime keeps every MCTS move short enough for a whole game to fit inside
		// Play's time limit.
		player.Parameters.DecisionTime = 50;
		player.Parameters.DumpTrees = false;
		player.Parameters.DoConsoleOutput = false;
		return player;
	}

	[Fact]
	public void AIPlayerFinishesAGameAgainstRandom()
	{
		GameState state = Play(new AIPlayer(), new RandomAIPlayer());
		Console.WriteLine("AIPlayer vs Random: " + state.Victory + ", winner " + state.WinnerFaction + ", turn " + state.Turn);
	}

	[Fact]
	public void MCTSFinishesAGameAgainstAIPlayerAndStopsItsThreads()
	{
		AIPlayer_MCTS mcts = QuickMCTS();
		GameState state = Play(mcts, new AIPlayer());
		Console.WriteLine("MCTS vs AIPlayer: " + state.Victory + ", winner " + state.WinnerFaction + ", turn " + state.Turn);
		MCTSThread[] threads = Field<MCTSThread[]>(Field<MCTSDecider>(mcts, "mcts"), "threads");
		// The array must be non-empty, or the check on the next line would pass with nothing to
		// check.
		Assert.NotEmpty(threads);
		Assert.All(threads, t => Assert.False(Field<Thread>(t, "searchThread").IsAlive));
	}

	[Fact]
	public void AIPlayerMovesUSAWhenCSAHoldsEveryObjectiveOnTheLastTurn()
	{
		GameState state = NewGame(new AIPlayer(), new AIPlayer()).State;
		// Turn 6 with every objective held by CSA is the lost position the test name describes,
		// and the USA AI must still select rather than pass.
		state.Turn = 6;
		foreach (Map.Objective o in state.Map.Objectives) o.Owner = Formation.FactionType.CSA;
		Unit usa = state.Units.First(u => u.Formation.Faction == Formation.FactionType.USA && u.CurrentHex > 0);
		AIPlayer ai = new AIPlayer();
		Unit selected;
		Assert.Equal(ControllerReply.Selected, ai.SelectUnitForMove(state, new List<int> { usa.ID }, out selected));
		int hex;
		// Only one hex is offered, so a Selected reply must name exactly that hex.
		Assert.Equal(ControllerReply.Selected, ai.SelectHexForMove(state, new List<int> { usa.CurrentHex + 1 }, out hex));
		Assert.Equal(usa.CurrentHex + 1, hex);
	}

	// An edge from 'from' with the given playouts of the given value, counted at 'from' too.
	static DagEdge Edge(DagNode from, object selection, int visits, float value, DagNode to = null)
	{
		DagEdge edge = from.AddEdgeForSelection(selection);
		edge.Target = to ?? new DagNode();
		// Each playout is recorded on both the edge and its source node, so a node's visit count
		// is the sum of its edges' visits.
		for (int i = 0; i < visits; i++) { edge.UpdateFromPlayout(value); from.UpdateFromPlayout(value); }
		return edge;
	}

	/// <summary>
	/// The fixed seed makes ties break the same way on every run, and flip true scores the edges
	/// for the other side.
	/// </summary>
	static object UCT(DagNode node, bool flip) { return node.SelectEdgeUCT(new Random(1), flip).Selection; }

	[Fact]
	public void UCTPrefersUnvisitedThenBetterMeanForTheSideToMoveThenFewerVisits()
	{
		DagNode node = new DagNode();
		Edge(node, "good", 10, 0.6f);
		Edge(node, "bad", 10, 0.4f);
		// With equal visits only the mean decides: 0.6 wins for the side to move, while 0.4 wins
		// once flip reverses the values.
		Assert.Equal("good", UCT(node, false));
		Assert.Equal("bad", UCT(node, true));
		// An edge with zero visits is picked before every visited edge, whichever side is to move.
		Edge(node, "new", 0, 0f);
		Assert.Equal("new", UCT(node, false));
		Assert.Equal("new", UCT(node, true));

		DagNode explore = new DagNode();
		Edge(explore, "often", 30, 0.5f);
		Edge(explore, "rarely", 5, 0.5f);
		// Both means are 0.5, so only exploration separates them, and the edge with 5 of the
		// node's 35 visits beats the one with 30.
		Assert.Equal("rarely", UCT(explore, false));

		DagNode tie = new DagNode();
		Edge(tie, "a", 10, 0.5f);
		Edge(tie, "b", 10, 0.5f);
		Random rand = new Random(1);
		HashSet<object> chosen = new HashSet<object>();
		for (int i = 0; i < 50; i++) chosen.Add(tie.SelectEdgeUCT(rand, false).Selection);
		// Both tied edges must turn up in 50 draws from one Random, which shows the tie is broken
		// at random rather than by order.
		Assert.Equal(2, chosen.Count);
	}

	[Fact]
	public void ExpandTriesEachMoveOnceAndARemovedEdgeIsTriedAgain()
	{
		DagNode node = new DagNode();
		node.Initialise(new List<int> { 1, 2, 3 });
		Random rand = new Random(1);
		List<object> tried = new List<object> { node.Expand(rand).Selection, node.Expand(rand).Selection, node.Expand(rand).Selection };
		// Expand gives each of the three moves once, in no fixed order, so the selections are
		// sorted before comparing.
		Assert.Equal(new object[] { 1, 2, 3 }, tried.OrderBy(o => (int)o));
		Assert.False(node.HasUnexpandedMoves);
		node.RemoveOutgoingEdge(node.GetEdgeForSelection(2));
		// Removing the edge for move 2 makes it unexpanded again, so the next Expand must return
		// it.
		Assert.Equal(2, node.Expand(rand).Selection);
	}

	[Fact]
	public void BestMoveSumsVisitsOverThreadsSkipsMarkersAndTakesTheFirstOfATie()
	{
		// Both players are null because only the game's State is used.
		GameState state = NewGame(null, null).State;
		MCTSParameters parameters = new MCTSParameters { DumpTrees = false, DoConsoleOutput = false };
		MCTSDecider decider = new MCTSDecider(parameters);
		decider.SearchForBestMove(state);
		decider.ReportBestMove();
		MCTSThread[] threads = Field<MCTSThread[]>(decider, "threads");
		// One real search and report create the decider's threads; each then gets a root for this
		// state, whose Target is replaced below.
		foreach (MCTSThread t in threads) t.ChangeRoot(state);

		// thread 0: x 30, y 10, and below x a marker, then hexes 7 and 8 tied; thread 1: x 5, y 20
		DagNode afterMarker = new DagNode();
		Edge(afterMarker, 7, 15, 0.5f);
		Edge(afterMarker, 8, 15, 0.5f);
		DagNode afterX = new DagNode();
		Edge(afterX, new Marker(), 30, 0.5f, afterMarker);
		DagNode root0 = new DagNode();
		Edge(root0, 1, 30, 0.5f, afterX);
		Edge(root0, 2, 10, 0.5f);
		DagNode root1 = new DagNode();
		Edge(root1, 1, 5, 0.5f);
		Edge(root1, 2, 20, 0.5f);
		threads[0].Root.Target = root0;
		threads[1].Root.Target = root1;

		// Move 1 wins on summed visits, 30+5=35 against 10+20=30; below it the Marker is skipped,
		// and hexes 7 and 8 tie at 15 visits, so the first one, 7, is reported.
		Assert.Equal(new object[] { 1, 7 }, decider.ReportBestMove());
	}
}
