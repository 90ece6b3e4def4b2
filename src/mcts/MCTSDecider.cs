using System.Collections.Generic;
using System.Threading;

using veltatia;

namespace mcts
{
	/// <summary>
	/// A wrapper around an array of MCTSThreads.
	/// Acts as the interface for external calls.
	/// </summary>
	public class MCTSDecider
	{
		/// <summary>
		/// The MCTS threads
		/// </summary>
		private MCTSThread[] threads;
		private MCTSParameters parameters;

		public MCTSDecider(MCTSParameters parameters)
		{
			this.parameters = parameters;
			this.threads = null;
		}

		/// <summary>
		/// The number of playouts assigned to threads in this decider
		/// </summary>
		public int NumPlayouts
		{
			get
			{
				int total = 0;
				// Threads are created only by SearchForBestMove. Reading this before that call
				// dereferences null.
				foreach (MCTSThread thread in this.threads)
				{
					total += thread.NumPlayouts;
				}
				return total;
			}
		}

		/// <summary>
		/// Gets the average reward at the root nodes for each thread
		/// </summary>
		public float AverageRewardAtRoot
		{
			get
			{
				float totalValue = 0;
				int totalVisits = 0;
				foreach (MCTSThread thread in this.threads)
				{
					if (thread.Root.Target != null)
					{
						totalValue += thread.Root.Target.TotalValue;
						totalVisits += thread.Root.Target.Visits;
					}
				}
				// With no visits at any root this is 0 / 0, which gives NaN.
				return totalValue / totalVisits;
			}
		}

		/// <summary>
		/// Gets the total number of visits to root nodes
		/// for each thread
		/// </summary>
		public int NumRootVisits
		{
			get
			{
				int totalVisits = 0;
				foreach (MCTSThread thread in this.threads)
				{
					if (thread.Root.Target != null)
						totalVisits += thread.Root.Target.Visits;
				}
				return totalVisits;
			}
		}

	#region Public methods
		/// <summary>
		/// The first call creates and starts the threads. Later calls re-root the stopped threads
		/// at the new state, keep whatever of their DAGs can be reused, and start them again.
		/// </summary>
		public void SearchForBestMove(GameState state)
		{
			if (this.threads == null)
			{
				this.threads = new MCTSThread[this.parameters.NumThreads];
				for (int i = 0; i < this.parameters.NumThreads; i++)
				{
					this.threads[i] = new MCTSThread(this.parameters, state, i);
					this.threads[i].Start();
				}
			}
			else
			{
				for (int i = 0; i < this.parameters.NumThreads; i++)
				{
					threads[i].ChangeRoot(state);
					// The count is reset so NumPlayouts reflects only the search for this state.
					threads[i].NumPlayouts = 0;
				}
				this.ResumeSearch();
			}
		}

		/// <summary>
		/// Starts the threads from where they were stopped
		/// </summary>
		private void ResumeSearch()
		{
			for (int i = 0; i < this.parameters.NumThreads; i++)
			{
				threads[i].Start();
			}
		}

		/// <summary>
		/// Locks each threads descent to the given selection.
		/// </summary>
		/// <param name="selection">Selection.</param>
		public void DescendTree(object selection)
		{
			for (int i = 0; i < this.parameters.NumThreads; i++)
			{
				this.threads[i].LockSelection(selection);
			}
		}

		/// <summary>
		/// Tells all MCTS threads to stop and waits for them to finish.
		/// </summary>
		public void StopSearch()
		{
			/* Wait for thread to quit, but don't let it update the root */
			for (int i = 0; i < this.threads.Length; i++)
			{
				// All threads are told to stop before any join, so they wind down in parallel
				// instead of one after another.
				this.threads[i].Stop();
			}
			for (int i = 0; i < this.threads.Length; i++)
			{
				this.threads[i].Join();
			}
		}

		/// <summary>
		/// Sets the priority of the mcts threads
		/// </summary>
		/// <param name="priority">Priority to use.</param>
		public void SetSearchPriority(ThreadPriority priority)
		{
			for (int i = 0; i < this.threads.Length; i++)
			{
				this.threads[i].SetPriority(priority);
			}
		}

		/// <summary>
		/// Takes each MCTSThread's idea of the best move, and
		/// repeatedly follows the one with the most votes.
		/// </summary>
		/// <returns>The sequence of best moves.</returns>
		public Decision ReportBestMove()
		{
			// Search is stopped so that no thread changes edges or visit counts during the vote.
			this.StopSearch();
			Decision results = new Decision();
			DagNode[] candidates = new DagNode[this.threads.Length];
			for(int i = 0; i < this.threads.Length; i++)
			{
				candidates[i] = this.threads[i].Root.Target;
			}
			while(true)
			{
				// Visits for the same selection are summed across threads. Example: thread A has
				// x:30, y:10 and thread B has x:5, y:20, so x scores 35, y scores 30, and x wins.
				SerializableDictionari<object,int> moveValues = new SerializableDictionari<object,int>();
				foreach (DagNode candidate in candidates)
				{
					if (candidate != null)
					{
						foreach (DagEdge edge in candidate.OutEdges)
						{
							if (moveValues.ContainsKey(edge.Selection))
								moveValues[edge.Selection] += edge.Visits;
							else
								moveValues.Add(edge.Selection, edge.Visits);
						}
					}
				}
				/* If there are no more moves, the decision is complete. */
				if (moveValues.Count == 0)
				{
					break;
				}
				object bestMove = null;
				// Starting at -1 means a move with zero visits can still be chosen. On a tie, the
				// first move in enumeration order wins.
				int bestScore = -1;
				foreach (KeyValuePair<object,int> kvp in moveValues)
				{
					if (kvp.Value > bestScore)
					{
						bestMove = kvp.Key;
						bestScore = kvp.Value;
					}
				}
				/* Don't return the markers pulled. */
				if(!(bestMove is Marker))
				{
					results.Add(bestMove);
				}
				for (int i = 0; i < candidates.Length; i++)
				{
					if (candidates[i] != null)
					{
						DagEdge edge = candidates[i].GetEdgeForSelection(bestMove);
						// A thread whose DAG lacks the winning move drops out of the remaining
						// votes.
						candidates[i] = (edge == null ? null : edge.Target);
					}
				}
			}
			// The threads stay stopped until the next SearchForBestMove, so none outlives the game.
			return results;
		}

		/// <summary>
		/// Dumps the MCTSThrad's search trees to file
		/// </summary>
		public void DumpTree()
		{
			foreach (MCTSThread mcts in this.threads)
			{
				mcts.DumpTree();
			}
		}
	#endregion

		/// <summary>
		/// The sequence of moves chosen in a decision
		/// </summary>
		public class Decision : List<object>
		{
			public Decision()
			{
			}
		}
	}
}
