using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Threading;

using veltatia;

namespace mcts
{
    /// <summary>
    /// A single MCTS thread
    /// </summary>
    public partial class MCTSThread
    {
        #region Private fields
        /// <summary>
        /// The parameters guiding MCTS operations
        /// </summary>
        private MCTSParameters parameters;

        /// <summary>
        /// The root of the tree above which no sampling takes place.
        /// A state in the real game that matches root will correspond
        /// to this thread.
        /// </summary>
        private DagEdge root;

        /// <summary>
        /// The out-edge of the MCTS root we've locked
        /// down, as well as how many levels of out-edges
        /// from root we've locked down.
        /// This level lets us determine which out-edges to
        /// delete from root.Target as new moves are locked
        /// into the root of the tree.
        /// </summary>
        private int lockLevel;

        /// <summary>
        /// The current node we are in during the playout phase (out of the tree)
        /// </summary>
        private DagNode currentPlayoutNode;

        /// <summary>
        /// The depth in the tree (number of calls to getNextSelection)
        /// </summary>
        private int playoutDepth;

        /// <summary>
        /// The edge we expanded when we moved out of the tree
        /// </summary>
        private DagEdge expandedEdge;

        /// <summary>
        /// The edges the current playout has taken
        /// </summary>
        private List<DagEdge> playoutEdges;

        /// <summary>
        /// Flag to indicate this thread should quit searching
        /// </summary>
        private bool quit;

        /// <summary>
        /// Source of randomness for selecting unexpanded moves.
        /// </summary>
        private Random rand;

        /// <summary>
        /// A GameState for the game we're making a decision for
        /// (either a real one, or a simulation of one).
        /// This is so that we can start a new game with
        /// this state.
        /// </summary>
        private GameState savedGameState;

        /// <summary>
        /// A mini game state for the game we're making a
        /// decision for
        /// </summary>
        private MiniGameState savedMiniGameState;

        /// <summary>
        /// The faction making a decision in this model.
        /// Only used for perspective evaluation.
        /// </summary>
        internal readonly Formation.FactionType myFaction;

        /// <summary>
        /// The thread that runs the MCTS algorithm
        /// </summary>
        private Thread searchThread;

        /// <summary>
        /// The number of playouts performed by this thread thus far
        /// </summary>
        private int numPlayouts;

        /// <summary>
        /// A transposition table that maps a game state string to
        /// a DAG node, if transposition tables are active.
        /// </summary>
        private SerializableDictionari<string, DagNode> transpositionTable;

        /// <summary>
        /// Keep track of the number of nodes allocated to force
        /// a recycle when we reach the limit
        /// </summary>
        private int numNodesAllocated;
        
        /// <summary>
        /// A stack of nodes to recycle
        /// </summary>
        private Stack<DagNode> nodesToRecycle;
        
        /// <summary>
        /// A queue of nodes to recycle when we need more nodes
        /// </summary>
        private LinkedList<DagNode> visitQueue;
        #endregion

        /// <summary>
        /// Creates a new MCTSThread with the given parameters.
        /// </summary>
        /// <param name="parameters">Controls search parameters</param>
        /// <param name="state">The state of the game</param>
        /// <param name='threadIndex'>Zero-indexed of this thread</param>
        internal MCTSThread(MCTSParameters parameters, GameState state, int threadIndex)
        {
            this.parameters = parameters;
            // The seed is offset by index so that threads created within the same tick do not play
            // identical random games.
            this.rand = new System.Random(System.Environment.TickCount + (threadIndex * 100));
            this.searchThread = null;
            // Root is an edge with no source and no selection. It lets the root node be treated
            // like any other playout edge during back-propagation.
            this.root = new DagEdge(null, null);
            this.lockLevel = 0;
            this.myFaction = state.ActiveFaction;
            // Kept as a private deep copy, so simulated games never change the caller's state.
            this.savedGameState = state.DeepCopy();
            this.savedMiniGameState = new MiniGameState(state);
            this.quit = false;
            this.playoutEdges = new List<DagEdge>();
            this.transpositionTable = new SerializableDictionari<string, DagNode>();
            this.numNodesAllocated = 0;
            this.nodesToRecycle = new Stack<DagNode>();
            this.visitQueue = new LinkedList<DagNode>();
        }

        /// <summary>
        /// Gets a reference to the out-edge emanating from the root of this MCTS tree
        /// </summary>
        public DagEdge Root
        {
            get
            {
                return this.root;
            }
        }

        /// <summary>
        /// Gets the number of playouts this thread has performed
        /// </summary>
        public int NumPlayouts
        {
            get
            {
                return this.numPlayouts;
            }
            internal set
            {
                this.numPlayouts = value;
            }
        }

        /// <summary>
        /// Marks a node for recycling.
        /// Removes the node from the DAG and puts it in the nodes
        /// to recycle stack
        /// </summary>
        /// <param name='node'>The node to recycle</param>
        private void MarkNodeForRecycling(DagNode node)
        {
            // Unlinking comes first, so no remaining edge, table entry or queue entry can reach
            // the node once it is queued for reuse.
            node.RemoveFromDag();
            if (node.TranspositionTableKey != null)
            {
                this.transpositionTable.Remove(node.TranspositionTableKey);
            }
            this.removeFromVisitQueue(node);
            this.nodesToRecycle.Push(node);
        }

        /// <summary>
        /// Changes the root of this MCTS tree to the match the
        /// given state, pruning the old tree if there was
        /// a branch for the state that followed.
        /// </summary>
        /// <param name="state">The new state being analysed</param>
        internal void ChangeRoot(GameState state)
        {
            // Takes the same lock PerformSearch holds for a whole playout, so the root changes
            // only between playouts.
            lock (this)
            {
                DagNode newRoot = null;
                if (this.parameters.UseTranspositionTable)
                {
                    string key = this.GetTranspositionTableKey(state);
                    this.transpositionTable.TryGetValue(key, out newRoot);
                }
                if (newRoot != null)
                {
                    /* If we are going to use this node as the root of the tree,
                     * it's important that it's unreachable by the visit queue,
                     * in case it bumps this node off in the meantime.
                     */
                    this.removeFromVisitQueue(newRoot);
                }
                if (this.root.Target != null && this.root.Target != newRoot)
                {
                    // The old root becomes eligible for recycling once it is no longer the root.
                    this.addToVisitQueue(this.root.Target);
                }
                // Locked selections belong to the old root, so the count starts again from zero.
                this.lockLevel = 0;
                this.root = new DagEdge(null, null);
                if (newRoot != null)
                {
                    this.root.Target = newRoot;
                }
                this.savedGameState = state.DeepCopy();
                this.savedMiniGameState = new MiniGameState(state);
            }
        }

        /// <summary>
        /// Locks the immediate action the root node will take
        /// to the given selection
        /// </summary>
        /// <param name="selection">The locked-in selection</param>
        internal void LockSelection(object selection)
        {
            lock (this)
            {
                DagNode node = this.root.Target;
                for (int levelIndex = 0; levelIndex < this.lockLevel && node != null; levelIndex++)
                {
                    // Each earlier lock leaves at most one out-edge at its level, which is then
                    // index 0. A lock that matched no edge leaves nothing below it.
                    node = node.OutEdges.Count > 0 ? node.OutEdges[0].Target : null;
                }
                if (node == null)
                    return;
                // Iterates over a copy because RemoveOutgoingEdge changes outEdges.
                foreach (DagEdge edge in new List<DagEdge>(node.OutEdges))
                {
                    if (!edge.Selection.Equals(selection))
                    {
                        /* This will prevent selection from bein re-expanded. */
                        node.RemoveOutgoingEdge(edge, /*reExpand=*/false);
                        if (edge.Target != null)
                        {
                            /* Remove the incoming edge to the target of edge,
                             * so that the target can't get to the root node.
                             */
                            edge.Target.RemoveIncomingEdge(edge);
                        }
                    }
                }
                this.lockLevel++;
            }
        }

        /// <summary>
        /// Start sampling from the tree root.
        /// As the sampling progresses, nodes will be
        /// added to the DAG.
        /// </summary>
        internal void Start()
        {
            // A thread can be restarted only after its previous search thread has fully stopped.
            if (this.searchThread != null && this.searchThread.ThreadState != System.Threading.ThreadState.Stopped)
                throw new System.InvalidOperationException("Thread already started");
            this.quit = false;
            searchThread = new Thread(new ThreadStart(this.PerformSearch));
            searchThread.Name = "PerformSearch" + this.myFaction.ToString();
            searchThread.Start();
            // Spins so that Stop and Join, called right after Start, act on a running thread.
            while (!this.searchThread.IsAlive)
            {
                // Just to wait till the search thread is alive
            }
        }

        /// <summary>
        /// Tell the search thread to stop
        /// </summary>
        internal void Stop()
        {
            // The flag is checked only between playouts, so a game in progress runs to its end
            // first.
            this.quit = true;
        }

        /// <summary>
        /// Wait until the search thread is not running
        /// </summary>
        internal void Join()
        {
            /* Illegal to call Join without telling the thread to stop */
            if (this.quit != true)
                throw new System.InvalidOperationException("Must Stop() before calling Join()");
            this.searchThread.Join();
        }

        /// <summary>
        /// Sets the priority of the thread used for search
        /// </summary>
        /// <param name="priority">Priority to give to the thread</param>
        internal void SetPriority(ThreadPriority priority)
        {
            this.searchThread.Priority = priority;
        }

        /// <summary>
		/// The MCTS sampling algorithm.
		/// </summary>
		private void PerformSearch()
		{
			/* Keep pumping playouts until we're told to stop. */
			while (!this.quit)
			{
				// One whole simulated game runs under the lock. ChangeRoot and LockSelection
				// therefore never see a playout half done.
				lock (this)
				{
					/* Set members that keep track of the current playout to NULL */
					this.currentPlayoutNode = null;
					this.playoutDepth = 0;
					this.expandedEdge = null;
					this.playoutEdges.Clear();
					

					/* Create a new game in order to simulate one */
					MCTSController gameController = new MCTSController(this);
					Game game = new Game();
                    game.saveOnQuit = false;
                    UnityEngine.Debug.Log("Incarca Controller-ul in 4");
					game.AttachGameController(gameController);
					game.AttachGameView(gameController);

					// Each playout starts from a fresh copy, because the game changes the state it
					// is given.
					GameState stateToLoad = this.savedGameState.DeepCopy();
					
					stateToLoad.RestoreWithMiniState(this.savedMiniGameState);

                    game.InitializeGame(stateToLoad);
                    game.SetEventListener(game);
                    game.ReInitializeGame();
                    game.RunGame();

				}
				// Sleeping briefly outside the lock gives waiting callers such as ChangeRoot a
				// chance to acquire it.
				Thread.Sleep(1);
			}
		}

		/// <summary>
		/// Creates a suitable DagNode to represent state with the given moves.
		/// If the node is already in the transposition table, that node will
		/// be returned.
		/// </summary>
		/// <returns>The DagNode for the given state.</returns>
		/// <param name="state">State to get the node for.</param>
		/// <param name="moves">Moves from the state.</param>
		private DagNode getNodeForState<T>(GameState state, List<T> moves)
		{
			// With the table on, states that share a key share one node, so the search graph is a
			// DAG rather than a tree.
			if (this.parameters.UseTranspositionTable)
			{
				string key = this.GetTranspositionTableKey(state);
				if (this.transpositionTable.ContainsKey(key))
				{
					return this.transpositionTable[key];
				}
				DagNode transNode = this.createNode<T>(moves);
				transNode.TranspositionTableKey = key;
				this.transpositionTable.Add(key, transNode);
				return transNode;
			}
			else
			{
				return this.createNode<T>(moves);
			}
		}

		/// <summary>
		/// Attempts to create a suitable node for the given
		/// transition from the state to the set of actions.
		/// If memory has been exhausted, nodes will be
		/// recycled.
		/// </summary>
		/// <returns>The node.</returns>
		/// <param name="actions">Actions.</param>
		private DagNode createNode<T>(List<T> actions)
		{
			/* If we can create a new node, do. */
			if (this.numNodesAllocated < this.parameters.MaximumNodesInMemory)
			{
				// Nodes are only freshly allocated until the per-thread limit is reached. After
				// that, every new node is a recycled one.
				this.numNodesAllocated++;
				DagNode node = new DagNode();
				/* Constructing the node is sufficient to initialise it
				 * This should rarely happen, because the limit should
				 * be set comfortably above the number of nodes that can
				 * be added in a single playout.
				 */
				node.Initialise(actions);
				return node;
			}
			/* If there are no dead nodes to recycle, find the node that
			 * was visited least often in a playout and mark it as dead.
			 * This way, node creation is amortised constant time.
			 */
			if (this.nodesToRecycle.Count == 0)
			{
				// The head of the queue is the node least recently visited. Nodes on the current
				// path were removed from the queue, so they cannot be picked here.
				DagNode deadNode = this.visitQueue.First.Value;
				this.visitQueue.RemoveFirst();
				deadNode.visitQueueNode = null;
				this.MarkNodeForRecycling(deadNode);
			}
			/* At this point, there will be a dead node that can be
			 * raised from the dead. It would be better not to spread
			 * the method for *creating* a new node over several methods.
			 */
			DagNode recycledNode = this.nodesToRecycle.Pop();
			recycledNode.Initialise(actions);
			return recycledNode;
		}

		/// <summary>
		/// Adds the node to the visit queue so that it may be recycled.
		/// Nodes are added to the tail of the visit queue, so head nodes
		/// are more likely to be recycled.
		/// </summary>
		/// <param name="node">Node to mark as visited.</param>
		private void addToVisitQueue(DagNode node)
		{
			// The node stores its own list entry, so it can be removed from the queue in constant
			// time.
			LinkedListNode<DagNode> linkedListNode = this.visitQueue.AddLast(node);
			node.visitQueueNode = linkedListNode;
		}

		/// <summary>
		/// Removes the node from the visit queue.
		/// Used when we are about to reuse the node as the root node
		/// of this MCTS tree.
		/// </summary>
		/// <param name="node">Node to remove.</param>
		private void removeFromVisitQueue(DagNode node)
		{
			if (node.visitQueueNode != null)
			{
				this.visitQueue.Remove(node.visitQueueNode);
				node.visitQueueNode = null;
			}
		}

	#region IGameController implementation
		/// <summary>
		/// Gets the next selection in the MCTS playout.
		/// </summary>
		/// <returns>The next selection.</returns>
		/// <param name="state">The current game state.</param>
		/// <param name="moves">The moves available from state.</param>
		public T GetNextSelection<T>(GameState state, List<T> moves)
		{
			// Playout state is per thread, so calls from any other thread are rejected.
			if (Thread.CurrentThread != searchThread)
				throw new System.InvalidOperationException("Wrong thread");
			/* Increment the size of the playout. */
			this.playoutDepth++;
			
			/* If this is the first playout, we haven't parsed the root node
			 * out of the root of the MCTS search tree. Usually, this will
			 * already exist and the MCTS process will stay in the tree
			 * until all moves from that node have been expanded, but not
			 * always.
			 */
			if (this.currentPlayoutNode == null)
			{
				this.playoutEdges.Add(this.root);
				/* If we don't have an expanded node for the root already,
				 * we need to create one.
				 */
				if (this.root.Target == null)
				{
					this.root.Target = this.getNodeForState(state, moves);
				}
				this.currentPlayoutNode = root.Target;
			}
			// Three stages: a fully expanded node selects by UCT; a node with untried moves
			// expands one; after an expansion, a node is created and play becomes random.
			if (this.expandedEdge == null && !currentPlayoutNode.HasUnexpandedMoves)
			{
				/* We were at an expanded node. Use UCT to select the move. */
				bool flipValues = (state.ActiveFaction != this.myFaction);
				DagEdge edge = currentPlayoutNode.SelectEdgeUCT(this.rand, flipValues);
				if (this.LeavesTree(edge.Selection, moves))
					return moves[this.rand.Next(moves.Count)];
				this.currentPlayoutNode = edge.Target;
				// The node is taken out of the queue while on the current path, so a recycle
				// during this playout cannot reuse it. It is queued again in CompletePlayout.
				this.removeFromVisitQueue(this.currentPlayoutNode);
				// With shared transposition nodes a path can revisit an edge. Back-propagation
				// would then count it twice, so this is an error.
				if (this.playoutEdges.Contains(edge))
					throw new System.InvalidOperationException("Cycle detected");
				this.playoutEdges.Add(edge);
				return (T) edge.Selection;
			}
			else if(this.expandedEdge == null)
			{
				/* We were at an un-expanded node.*/
				DagEdge expanded = this.currentPlayoutNode.Expand(this.rand);
				if (this.LeavesTree(expanded.Selection, moves))
				{
					this.currentPlayoutNode.RemoveOutgoingEdge(expanded);
					return moves[this.rand.Next(moves.Count)];
				}
				this.expandedEdge = expanded;
				if (this.playoutEdges.Contains(this.expandedEdge))
					throw new System.InvalidOperationException("Cycle detected");
				this.playoutEdges.Add(this.expandedEdge);
				return (T) expandedEdge.Selection;
			}
			else if (this.expandedEdge != null && this.expandedEdge.Target == null)
			{
				/* Just expanded a selection, add a node for the new state. */
				this.expandedEdge.Target = this.getNodeForState<T>(state, moves);
				this.currentPlayoutNode = this.expandedEdge.Target;
				this.removeFromVisitQueue(this.currentPlayoutNode);
			}
			/* If we're here, we're at a leaf node (first time here, or we've just
			 * reached a terminal state). Need to pick a random next state
			 */
			/* MCTS tech report suggests
			 * that it is better to use a heuristic than random moves,
			 * for some games, but that doesn't seem to always be the case.
			 * Suppose we just go with random playouts, for now.
			 */
			/* There are some cases when random moves are not good,
			 * for instance when there is a 'back' option that just leads
			 * back to a previously-populated node, which may cause endless
			 * 'reversal' cycles.
			 */

			return moves[this.rand.Next(moves.Count)];
		}

		/// <summary>
		/// The dice can bring a node a query its moves were not made for (a marker, other units).
		/// Then the playout leaves the tree at this node and goes on at random.
		/// </summary>
		private bool LeavesTree<T>(object selection, List<T> moves)
		{
			if (selection is T && moves.Contains((T)selection))
				return false;
			this.expandedEdge = this.playoutEdges[this.playoutEdges.Count - 1];
			return true;
		}

		/// <summary>
		/// Tells this controller to descend the MCTS tree with move.
		/// This is only for use in state transitions that pass from
		/// one controller to another
		/// </summary>
		/// <param name="state">The state of the game being controlled</param>
		/// <param name="move">Move.</param>
		public void DescendMove(GameState state, object move)
		{
			if (Thread.CurrentThread != searchThread)
				throw new System.InvalidOperationException("Wrong thread");

			if (this.expandedEdge == null)
			{
				if (this.currentPlayoutNode == null)
				{
					// A marker can come before any decision, so the root has to be entered here as
					// well.
					this.playoutEdges.Add(this.root);
					if (this.root.Target == null)
					{
						/* This may not have the correct move set. If for whatever reason
						 * the root hasn't been properly set before getting here, it's
						 * an error that should be resolved anyway.
						 */
						this.root.Target = this.getNodeForState<object>(state, new List<object>());
					}
					this.currentPlayoutNode = this.root.Target;
				}
				DagEdge edge = this.currentPlayoutNode.GetEdgeForSelection(move);
				/* This is the first time this move has been tried from this node */
				if (edge == null)
				{
					// A new marker edge counts as this playout's expansion, so the decisions after
					// it are played at random.
					edge = this.expandedEdge = currentPlayoutNode.AddEdgeForSelection(move);
				}

				this.playoutEdges.Add(edge);
				/* This isn't recommended usage, but if this was the expanded
				 * move that already had an edge, we need to make sure our
				 * playout stays within the tree
				 */
				if (edge.Target != null)
				{
					this.currentPlayoutNode = edge.Target;
					this.removeFromVisitQueue(this.currentPlayoutNode);
				}
			}
		}

		/// <summary>
		/// Determines whether this MCTS player wants to end playout at the current state
		/// </summary>
		/// <returns><c>true</c> if this player wants to end playout; otherwise, <c>false</c>.</returns>
		public bool WantToEndPlayout()
		{
			return false;
		}

		/// <summary>
		/// Completes a time-limited playout, back-propagating
		/// the given mctsValue up to all nodes that were visited.
		/// </summary>
		/// <param name="mctsValue">Result of the game</param>
		public void CompletePlayout(float mctsValue)
		{
			if (Thread.CurrentThread != this.searchThread)
				throw new System.InvalidOperationException("Wrong thread");
			// Nothing was recorded, so there is no path to update.
			if (playoutEdges.Count == 0)
				return;
			this.numPlayouts++;
			/* If we didn't expand a node in this playout, we
			 * reached the end of the game. Create a node for the
			 * terminal state so we don't lose the reward.
			 */
			/* Edge case - if we didn't have to make any decisions,
			 * all playout edges will have non-null targets.
			 */
			if (this.playoutEdges[this.playoutEdges.Count - 1].Target == null)
			{
				DagNode terminalNode = this.createNode<object>(new List<object>());
				this.playoutEdges[this.playoutEdges.Count - 1].Target = terminalNode;
			}
			/* We can now update all nodes in the tree from this playout,
			 * including those immediately below the lockedDownSelection.
			 */
			foreach (DagEdge edge in this.playoutEdges)
			{
				edge.UpdateFromPlayout(mctsValue);
				/* Don't mark the root as visited - it shouldn't be reused at all */
				if (edge != this.root)
					this.addToVisitQueue(edge.Target);
			}
			this.playoutEdges.Clear();
		}

		/// <summary>
		/// Gets the heuristic evaluation of the given state.
		/// </summary>
		/// <returns>A value in [0, 1] indicating the value of the state,
		/// from the perspective of <see cref="myFaction"/>.</returns>
		/// <param name="state">The current game state.</param>
		public float GetHeuristicEvaluation(GameState state)
		{
			float strengthDifference = 0;
			foreach (Unit u in state.Units)
			{
				if (u.CurrentHex != -1)
				{
					if (u.Formation.Faction == this.myFaction)
						strengthDifference += u.AttackingStrength;
					else
						strengthDifference -= u.AttackingStrength;
				}
			}
			// Scaled 0.01 per point of strength around 0.5. Example: own strength 40, enemy 25,
			// gives 0.5 + 15 × 0.01 = 0.65.
			return (0.5f + strengthDifference * 0.01f);
		}
	#endregion

	#region Debugging/internal use
		/// <summary>
		/// Dumps this MCTS thread's search tree to an HTML file.
		/// </summary>
		public void DumpTree()
		{
			// The timestamped file name keeps one dump per thread and call without overwriting
			// earlier dumps.
			StreamWriter oSW = new StreamWriter(string.Format("mcts_{0}.html", DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff")));
			oSW.WriteLine(@"
				<!DOCTYPE html>
				<html>
					<head>
						<title>MCTS</title>
						<script src='http://code.jquery.com/jquery-1.11.0.min.js'></script>
						<script>
							$(document).ready(function(){
								$('body').click(function(e){
									var el = e.target;
									if (el.nodeName.toLowerCase() == 'li')
										$(el).children('ul').toggle('fast');
								});
							});
						</script>
					</head>
					<body>
						<ul>".Trim());

			this.root.DumpTree(oSW);
			oSW.WriteLine("</ul></body></html>");
			oSW.Close();
		}

		public void dumpToGraphviz()
		{
			using (StreamWriter sw = new StreamWriter(@"test.dot"))
			{
				sw.WriteLine("digraph {");
				sw.WriteLine("node [shape=point];");
				SerializableDictionari<DagNode, string> itemToNodeName = new SerializableDictionari<DagNode, string>();
				// The root node is named first. Other nodes get numbered names as the walk first
				// reaches them, and a shared node is visited only once.
				itemToNodeName.Add(this.root.Target, "root");
				int counter = 1;
				Stack<DagNode> search = new Stack<DagNode>();
				search.Push(this.root.Target);
				while (search.Count > 0)
				{
					DagNode node = search.Pop();
					if (itemToNodeName.ContainsKey(node))
					{
						string thisNode = itemToNodeName[node];
						foreach (DagEdge edge in node.OutEdges)
						{
							string targetNode;
							if (itemToNodeName.ContainsKey(edge.Target))
							{
								targetNode = itemToNodeName[edge.Target];
							}
							else
							{
								targetNode = "node" + (counter++);
								itemToNodeName.Add(edge.Target, targetNode);
								search.Push(edge.Target);
							}
							sw.WriteLine("{0} -> {1} [label=\"{2}\"];", thisNode, targetNode, edge.Selection);
						}
					}
				}
				sw.WriteLine("}");
			}
		}
	#endregion
    }
}
