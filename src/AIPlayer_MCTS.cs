using System;
using System.Collections.Generic;
using veltatia;
using UnityEngine;
using mcts;

/// <summary>
/// Tree-search opponent. It searches, then replays the stored decision sequence one step per query
/// while the stored answers fit the queries.
/// </summary>
public class AIPlayer_MCTS : IPlayer
{
	MCTSDecider mcts;
	MCTSDecider.Decision aiDecision;
	int decisionIndex;
	
	public MCTSParameters Parameters { get; private set; }

	System.Random rand = new System.Random(42);

	private T SelectRandom<T>(IList<T> list)
	{
		return list[rand.Next(list.Count)];
	}
	
	public AIPlayer_MCTS()
	{
		Parameters = new MCTSParameters();
		mcts = new MCTSDecider(Parameters);
	}

	public string PlayerType()
	{
		return "a";
	}

	public string PlayerID()
	{
		return "mcts";
	}
	
	
	public void PrepareTurn(GameState state)
	{
		if (Parameters.DoConsoleOutput)
		{
			Console.WriteLine("AI Player " + state.ActiveFaction + " is beginning turn");

			Console.Write("Thinking...");
		}

		DateTime startTime = System.DateTime.Now;
		
		// The search keeps running while this thread sleeps. The priority is raised only for the
		// DecisionTime window and lowered again afterwards.
		mcts.SearchForBestMove(state);
		
		mcts.SetSearchPriority(System.Threading.ThreadPriority.Normal);

		System.Threading.Thread.Sleep(Parameters.DecisionTime);
		mcts.SetSearchPriority(System.Threading.ThreadPriority.Lowest);

		
		// Read after the sleep, so it reflects however many playouts finished in that window.
		aiDecision = mcts.ReportBestMove();
		decisionIndex = 0;

		if (Parameters.DumpTrees)
		{
			mcts.DumpTree();
		}
		
		DateTime endTime = System.DateTime.Now;

		if (Parameters.DoConsoleOutput)
		{
			Console.WriteLine(" complete (" + (endTime - startTime) + ") - Confidence: " + mcts.AverageRewardAtRoot);
			Console.WriteLine ("Playouts: " + mcts.NumPlayouts + " - Root visits: " + mcts.NumRootVisits);
		}
	}
	
	/// <summary>
	/// Answers come from the stored decision list in order, one per query. Once the list runs out,
	/// a new search is made; if it gives no fitting answer, a random available option is used.
	/// </summary>
	private ControllerReply SelectMove<T>(GameState state, List<T> available, out T selected)
	{
		// determines and sets 'selected' and returns the appropriate ControllerReply

		selected = default(T);

		if (available.Count > 0)
		{
			// A stored answer that is not one of this query's options (a marker, the opponent or
			// another query came between) calls for a new search from this state. A search cannot
			// start at a hex query (int), as the unit picked before it is not in the saved state.
			if (!StoredDecisionFits(available) && typeof(T) != typeof(int))
			{
				PrepareTurn(state);
			}
			if (StoredDecisionFits(available))
			{
				selected = (T)aiDecision[decisionIndex++];

			}
			else
			{
				selected = SelectRandom(available);
			}
		}
		else
		{
			return ControllerReply.Finished;
		}

		// Every answer, whether stored or random, advances the tree so later searches start from
		// the current position.
		mcts.DescendTree(selected);

		return ControllerReply.Selected;
	}

	private bool StoredDecisionFits<T>(List<T> available)
	{
		return aiDecision != null && decisionIndex < aiDecision.Count && aiDecision[decisionIndex] is T && available.Contains((T)aiDecision[decisionIndex]);
	}

	public ControllerReply SelectUnitForMove(GameState state, List<int> available, out Unit selected)
	{
		UnityEngine.Debug.LogError("MCTS");
		// Each move phase starts a new search, which blocks for at least Parameters.DecisionTime.
		PrepareTurn(state);
		return SelectMove(state, state.UnitList(available), out selected);
	}
	
	public ControllerReply SelectHexForMove(GameState state, List<int> available, out int selected)
	{
		return SelectMove(state, available, out selected);
	}

	public ControllerReply SelectUnitForBombardment(GameState state, List<int> available, out Unit selected)
	{
		return SelectMove(state, state.UnitList(available), out selected);
	}
	
	public ControllerReply SelectHexForBombardment(GameState state, List<int> available, out int selected)
	{
		return SelectMove(state, available, out selected);
	}
	
	public ControllerReply SelectUnitForAdvance(GameState state, List<int> available, out Unit selected)
	{
		return SelectMove(state, state.UnitList(available), out selected);
	}
	
	public ControllerReply SelectHexForAdvance(GameState state, List<int> available, out int selected)
	{
		return SelectMove(state, available, out selected);
	}
	
	public ControllerReply PlayCombatInitiative(GameState state, out bool choice)
	{
		// The order false, true must match the order the decider uses for initiative choices.
		List<bool> choices = new List<bool> { false, true };
		return SelectMove(state, choices, out choice);
	}

	public ControllerReply SelectUnitForAttackerRetreat(GameState state, List<int> available, out Unit selected)
	{
		return SelectMove(state, state.UnitList(available), out selected);
	}

	public ControllerReply SelectUnitForOptOutOfCombat(GameState state, List<int> available, out Unit selected)
	{
		return SelectMove(state, state.UnitList(available), out selected);
	}
}
