namespace mcts
{
	public class MCTSParameters
	{
		/// <summary>
		/// Defaults: 2 threads, 10000 nodes per thread, no transposition table, with tree dumps and
		/// console output on.
		/// </summary>
		public MCTSParameters()
		{
			this.DoConsoleOutput = true;
			this.DecisionTime = 10000;
			this.DumpTrees = true;
			this.NumThreads = 2;
			this.UseTranspositionTable = false;
			// This limit applies to each thread separately, so total node use is NumThreads times
			// this value.
			this.MaximumNodesInMemory = 10000;
		}

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="mcts.MCTSThread"/> should dump
		/// its search tree to file.
		/// </summary>
		/// <value><c>true</c> if dump trees; otherwise, <c>false</c>.</value>
		public bool DumpTrees
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="mcts.MCTSThread"/> outputs
		/// extra information to the console.
		/// </summary>
		/// <value><c>true</c> if do console output; otherwise, <c>false</c>.</value>
		public bool DoConsoleOutput
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the allocated time in which to make a decision.
		/// </summary>
		/// <value>The decision time.</value>
		public int DecisionTime
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the number of parallel MCTS threads.
		/// </summary>
		/// <value>The number of threads.</value>
		public int NumThreads
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="mcts.MCTSThread"/> is making
		/// use of the transposition table property.
		/// </summary>
		/// <value><c>true</c> if use transposition table; otherwise, <c>false</c>.</value>
		public bool UseTranspositionTable
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the number of nodes allocated in memory for an MCTSThread.
		/// </summary>
		/// <value>The maximum nodes in memory (per MCTSThread).</value>
		public int MaximumNodesInMemory
		{
			get;
			set;
		}
	}
}
