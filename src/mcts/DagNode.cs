using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace mcts
{
	/// <summary>
	/// A node in the DAG for MCTS.
	/// A node is not owned by an MCTSThread, so several
	/// MCTSThreads can hit the same node. The expectation is that
	/// when we tell an MCTSThread to stop (because we need to
	/// update the root of the DAG with the result of a new move),
	/// we will wait for all MCTSThreads to stop before updating
	/// the root. However, the mechanism should be compatible
	/// with updating the root while the DAG is being built.
	/// </summary>
	public class DagNode
	{
		/* Need a small random stirring to break ties in node selection */
		private const float epsilon = 0.000001f;

		/// <summary>
		/// A list of this node's in-edges
		/// </summary>
		private List<DagEdge> inEdges;

		/// <summary>
		/// A list of this node's out-edges
		/// </summary>
		private List<DagEdge> outEdges;

		/// <summary>
		/// The moves that have not been expanded from this node
		/// </summary>
		private List<object> unexpandedMoves;

		/// <summary>
		/// This node's node in the visit queue.
		/// This should be maintained by the thread that puts
		/// this node in the visit queue
		/// </summary>
		internal LinkedListNode<DagNode> visitQueueNode;

		/// <summary>
		/// Default constructor
		/// This is only here as a placeholder
		/// for serialisation
		/// </summary>
		internal DagNode()
		{
			// Starts with no moves; Initialise is called again with the real moves before the node
			// is used or recycled.
			this.Initialise(new List<object>());
		}

		#region Public Properties
		/// <summary>
		/// Gets a read-only list of in-edges
		/// </summary>
		internal ReadOnlyCollection<DagEdge> InEdges
		{
			get
			{
				return this.inEdges.AsReadOnly();
			}
		}

		/// <summary>
		/// Gets a read-only list of out-edges
		/// </summary>
		internal ReadOnlyCollection<DagEdge> OutEdges
		{
			get
			{
				return this.outEdges.AsReadOnly();
			}
		}

		/// <summary>
		/// Gets the number of times this node has been visited.
		/// This is the number of positions with the same transposition
		/// index as this node, visited by the MCTS Threads, so it's
		/// not a *great* estimate of the node's true reward.
		/// </summary>
		internal int Visits
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the total value of moves that have
		/// been tried by MCTS from this node.
		/// This is in [0, this.Visits].
		/// </summary>
		internal float TotalValue
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the average value of moves that have
		/// been tried by MCTS from this node.
		/// This is in [0, 1].
		/// </summary>
		internal float AverageValue
		{
			get
			{
				// An unvisited node reports +Infinity, so its edge wins UCT selection over any
				// visited sibling.
				return this.Visits > 0 ? this.TotalValue / this.Visits : float.PositiveInfinity;
			}
		}

		/// <summary>
		/// Gets or sets the transposition table key for
		/// the state this node represents
		/// </summary>
		internal string TranspositionTableKey
		{
			get;
			set;
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Reinitialise this node, for recycling
		/// </summary>
		/// <param name="moves">Moves.</param>
		internal void Initialise<T>(List<T> moves)
		{
			// Every field is reset here, because recycled nodes come back with edges, visits and a
			// key from their old position.
			this.inEdges = new List<DagEdge>();
			this.outEdges = new List<DagEdge>();
			this.TotalValue = 0;
			this.Visits = 0;
			this.unexpandedMoves = new List<object>();
			// Copies into a List<object> so that a node can hold moves of any T chosen at each
			// decision point.
			foreach(T move in moves)
			{
				this.unexpandedMoves.Add(move);
			}
			// Cleared so that recycling this node later does not remove another node's
			// transposition table entry.
			this.TranspositionTableKey = null;
		}

		/// <summary>
		/// Returns true if this node has unexpanded moves
		/// </summary>
		internal bool HasUnexpandedMoves
		{
			get
			{
				return (this.unexpandedMoves.Count > 0);
			}
		}

		/// <summary>
		/// Returns this node's out-edge for the given selection
		/// </summary>
		internal DagEdge GetEdgeForSelection(object selection)
		{
			foreach (DagEdge edge in this.outEdges)
			{
				// Compares with Equals, not reference identity, so boxed ints and bools from a new
				// game still match existing edges.
				if (edge.Selection.Equals(selection))
					return edge;
			}
			return null;
		}

		/// <summary>
		/// Select an out-neighbour using the UCT formula.
		/// If flipValues is true (for the minimising player),
		/// we subtract exploitation_weighting * Q(S, A) from
		/// 1, rather than adding it. It's legitimate to
		/// use Q(S, A) directly, rather than 1 - Q(S, A),
		/// because Q(S, A) remains consistent across state
		/// transpositions.
		/// We assume moves only exist for one player at
		/// a time, i.e. we never need to use wait and
		/// yield actions.
		/// </summary>
		/// <param name="rand">Source of randomness</param>
		/// <param name="flipValues">If true, the
		/// exploitation weighting is subtracted rather than added.</param>
		internal DagEdge SelectEdgeUCT(Random rand, bool flipValues)
		{
			if (this.outEdges.Count == 0)
				throw new System.InvalidOperationException("Should not be selecting from a node that has no children");
			DagEdge selectedEdge = null;
			// Starts below any finite score, so the first edge with a non-NaN value is always
			// taken.
			float bestUCT = float.MinValue;
			foreach (DagEdge edge in this.outEdges)
			{
				float neighbourValue = edge.Target.AverageValue;
				if (flipValues && edge.Target.Visits > 0)
					/* Assumes that perfect state reward is 1 */
					neighbourValue = 1 - neighbourValue;
				// Worked example: Visits 100, edge.Visits 10, neighbour value 0.6. ln 100 = 4.605,
				// 4.605 / 10 = 0.4605, sqrt = 0.679, times sqrt 2 = 0.960, so UCT = 1.56.
				float nodeVisitsLog = (float)System.Math.Log(this.Visits);
				float explorationWeighting = (float)(System.Math.Sqrt(2));
				float uctVal = neighbourValue + explorationWeighting * (float)(System.Math.Sqrt(nodeVisitsLog / edge.Visits));
				// A NaN score would never compare greater than bestUCT, so it is reported here
				// rather than silently skipped.
				if (float.IsNaN(uctVal))
				{
					throw new System.InvalidOperationException("UCT value is NaN");
				}
				// Adds at most 1e-6, which only reorders edges whose scores are otherwise equal.
				// This stops the first edge in the list from always winning ties.
				uctVal += (float)rand.NextDouble() * epsilon;
				if (uctVal > bestUCT)
				{
					selectedEdge = edge;
					bestUCT = uctVal;
				}
			}
			if (selectedEdge == null)
				throw new System.InvalidOperationException("Failed to select an edge");
			return selectedEdge;
		}

		/// <summary>
		/// Selects a move that has not been expanded yet,
		/// chosen uniformly at random from the unexpanded moves.
		/// This creates a new edge and adds it to the list of out-edges.
		/// </summary>
		/// <returns>The selected move.</returns>
		internal DagEdge Expand(Random rand)
		{
			if (this.unexpandedMoves.Count == 0)
				throw new System.InvalidOperationException("Cannot expand a node with no unexpanded moves");
			// The move is removed as well as chosen, so each unexpanded move produces exactly one
			// out-edge.
			int index = rand.Next(this.unexpandedMoves.Count);
			object move = this.unexpandedMoves[index];
			this.unexpandedMoves.RemoveAt(index);
			DagEdge edge = new DagEdge(this, move);
			this.outEdges.Add(edge);
			return edge;
		}

		/// <summary>
		/// Creates an edge for the given selection, and adds it to
		/// the list of out-edges. This is different from Expand in that
		/// it doesn't remove a selection from the list of unexpanded
		/// moves, and it just creates an edge for the selection given.
		/// </summary>
		/// <returns>The created edge.</returns>
		/// <param name="selection">Selection.</param>
		internal DagEdge AddEdgeForSelection(object selection)
		{
			DagEdge edge = new DagEdge(this, selection);
			this.outEdges.Add(edge);
			return edge;
		}

		/// <summary>
		/// Updates this node's visits and total value
		/// based on playouts from this node
		/// </summary>
		/// <param name="value">Value of the playout.</param>
		public void UpdateFromPlayout(float value)
		{
			// Value and visits go up together, so AverageValue stays in the same range as the
			// playout values passed in.
			this.TotalValue += value;
			this.Visits++;
		}

		/// <summary>
		/// Adds an incoming edge to this node.
		/// This is only called by the DagEdge edge
		/// constructor, and edges are not removed.
		/// </summary>
		/// <param name="edge">Edge.</param>
		internal void AddIncomingEdge(DagEdge edge)
		{
			if (edge.Target != this)
				throw new InvalidOperationException("Edge does not target this node");
			this.inEdges.Add(edge);
		}

		/// <summary>
		/// Removes an incoming edge from this node.
		/// </summary>
		/// <param name="edge">Edge.</param>
		public void RemoveIncomingEdge(DagEdge edge)
		{
			/* This will fail if edge is not an in-edge */
			if (!this.inEdges.Remove(edge))
				throw new InvalidOperationException("That is not an edge into this node");
		}

		/// <summary>
		/// Removes an out-edge from this node, and
		/// adds its selection to the unexpanded
		/// moves (if reExpand is true).
		/// </summary>
		/// <param name="edge">Edge to remove</param>
		/// <param name="reExpand">If set to <c>true</c>
		/// re-expand the selection.</param>
		public void RemoveOutgoingEdge(DagEdge edge, bool reExpand = true)
		{
			/* This will fail if edge is not an out-edge */
			if (!this.outEdges.Remove(edge))
				throw new InvalidOperationException("That is not an edge from this node");
			/* Re-add the edge selection to the unexpanded moves list */
			if (reExpand)
				this.unexpandedMoves.Add(edge.Selection);
		}

		/// <summary>
		/// Removes this node from the DAG, by removing
		/// all out- and in-edges.
		/// </summary>
		public void RemoveFromDag()
		{
			// Parents re-expand the edge's selection by default, so the move can be tried again
			// later with a fresh node. This method does not clear this node's own lists;
			// Initialise does that when the node is reused.
			foreach (DagEdge edge in this.inEdges)
			{
				if (edge.Source != null)
					edge.Source.RemoveOutgoingEdge(edge);
			}
			foreach (DagEdge edge in this.outEdges)
			{
				if (edge.Target != null)
					edge.Target.RemoveIncomingEdge(edge);
			}
		}
		#endregion
	}
}
