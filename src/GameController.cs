/*
 * Connects a game model running on a worker thread to a Unity front end that must be driven from
 * the main thread. When the selection queries (unit and hex choices) are called off the main
 * thread, they queue a record of themselves and block until the main thread calls AnswerQueries.
 * AnswerQueries calls the same method again with the same state and list, so its main-thread
 * branch can set up highlights and board UI. The worker then asks the active faction's IPlayer for
 * the real choice. Event handlers called off the main thread queue an EventRecord with a timing
 * and return at once; invoking that record later reruns the handler on the main thread, where it
 * animates the map, updates the board and writes the combat log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using zaldatro;
using veltatia;
using FullSerializer;

[Serializable]
public class GameController : ScriptableObject, veltatia.IGameController, veltatia.IGameView
{
	/// <summary>
	/// Reset to an empty dictionary in Awake.
	/// </summary>
	public Dictionary<string, string> fileData;
	public string DataPath;
	/// <summary>
	/// Guards the thread check and queuing in every handler that takes it. CombatEnded and DebugLog
	/// do their main-thread work after releasing it; the other handlers hold it throughout.
	/// </summary>
	private object eventLocker = new System.Object();
	/// <summary>
	/// Monitor for the query handshake: the worker waits on it after queuing a record, and
	/// AnswerQueries pulses it after answering one.
	/// </summary>
	private object queryLocker = new System.Object();
	
	/// <summary>
	/// A deferred call to one of this class's event handlers, rerun by Invoke with the original
	/// sender and arguments. Fields marked fsProperty are written by FullSerializer; the MethodBase
	/// itself is excluded and only its name survives in FunctionName.
	/// </summary>
	[Serializable]
	public class EventRecord
	{
		[fsProperty]
		public object Object;
		[fsIgnore]
		public System.Reflection.MethodBase Function;
		[fsProperty]
		public object Sender;
		[fsProperty]
		public EventArgs EventArgs;
		[fsProperty]
		public float EventTiming;
		[fsProperty]
		public string FunctionName;
		
		// Inital blank so we can serialize        
		public EventRecord() { }
		
		/// <summary>
		/// All four references must be non-null or an ArgumentException is thrown. eventTiming is
		/// stored exactly as given, including the zero and negative values some handlers pass.
		/// </summary>
		public EventRecord(object Object, System.Reflection.MethodBase function, object sender, EventArgs eventArgs, float eventTiming)
		{
			if (Object == null || function == null || sender == null || eventArgs == null)
				throw new ArgumentException("Cannot instantiate an EventRecord with null object, function, sender, or eventArgs");
			this.Object = Object;
			this.Function = function;
			this.Sender = sender;
			this.EventArgs = eventArgs;
			this.EventTiming = eventTiming;
			this.FunctionName = function.Name;
		}

		/// <summary>
		/// Function must take (object sender, an EventArgs-derived argument), as every handler that
		/// queues itself does. It is invoked on Object, which EnqueueEvent sets to this controller.
		/// </summary>
		public void Invoke()
		{
			Function.Invoke(Object, new object[] {Sender, EventArgs});
		}
		
		public override string ToString()
		{
			return "EventRecord<" + Function.Name + ", " + EventArgs + ", " + EventTiming + ">";
		}
	}

	/// <summary>
	/// A blocked query from the worker thread: the calling method plus the state and candidate list
	/// it received, so the main thread can call the same method again. Unlike EventRecord it is not
	/// serialized and its fields are readonly.
	/// </summary>
	public class ModelQueryRecord
	{
		public readonly object Object;
		public readonly System.Reflection.MethodBase Function;
		public readonly GameState GameState;
		public readonly IList Available;

		public ModelQueryRecord(object Object, System.Reflection.MethodBase function, GameState gameState, IList available)
		{
			// available may be null, since Yield and PlayCombatInitiative pass none; the other
			// three may not.
			if (Object == null || function == null || gameState == null)
				throw new ArgumentException("Cannot instantiate a ModelQueryRecord with null values");
			this.Object = Object;
			this.Function = function;
			this.GameState = gameState;
			this.Available = available;
		}

		public object Invoke()
		{
			// Arguments are rebuilt by position: state first, then the list if present, then nulls
			// for the remaining parameters, which are the query methods' out parameters.
			// SelectUnitForMove(state, list, out selected) gets [state, list, null];
			// PlayCombatInitiative(state, out choice) gets [state, null].
			List<object> args = new List<object>();
			if (GameState != null)
				args.Add(GameState);
			if (Available != null)
				args.Add(Available);
			while (Function.GetParameters().Length != args.Count)
				args.Add(null);
			// Returns the query's ControllerReply; on the main thread every query method answers
			// Invalyd.
			return Function.Invoke(Object, args.ToArray());
		}
	
		public override string ToString()
		{
			return string.Format("[ModelQueryRecord " + Function.Name + "]");
		}
	}

	/// <summary>
	/// Events raised off the main thread, kept in the order the worker raised them and exposed
	/// through EventQueue().
	/// </summary>
	private Queue<EventRecord> eventQueue = new Queue<EventRecord>();
	private Queue<EventRecord> eventQueueImmediate;

	public Queue<EventRecord> EventQueue()
	{
		return eventQueue;
	}

	/// <summary>
	/// Creates the queue on first access and returns the same instance afterwards.
	/// </summary>
	public Queue<EventRecord> EventQueueImmediate
	{
		get {
			if (eventQueueImmediate == null)
				eventQueueImmediate = new Queue<EventRecord>();
			return eventQueueImmediate;
		}
	}

	/// <summary>
	/// Read and written under queryLocker by AnswerQueries and EnqueueModelQueryAndBlock.
	/// </summary>
	private Queue<ModelQueryRecord> modelQueryQueue = new Queue<ModelQueryRecord>();

	public Queue<ModelQueryRecord> ModelQueryQueue()
	{
		return modelQueryQueue;
	}

	// Players:
	private Dictionary<Formation.FactionType, IPlayer> players = new Dictionary<Formation.FactionType, IPlayer>();

	/// <summary>
	/// Counter shared by all instances; Awake hands out 1, 2, 3 and so on to instance in creation
	/// order.
	/// </summary>
	private static int instances = 1;
	private int instance = 0;

	private AsyncHydra hydra;

	private BoardSceneController boardController;
	private MapSceneController mapController;

	public DeathCounter deathCounter;
	[fsIgnore]
	private CombatLog combatLog;

	
	/// <summary>
	/// Runs when the ScriptableObject is created. It resets the queues, the player map and
	/// fileData, so anything registered before it runs is dropped. It also looks up scene objects
	/// once: the combat log, the board and map scene controllers, and the AsyncHydra instance.
	/// </summary>
	private void Awake()
	{
		instance = instances++;
		combatLog = FindObjectOfType<CombatLog>();
		// FindObjectsOfTypeAll also returns inactive objects; if several carry this name, the last
		// one enumerated wins.
		foreach (DeathCounter assetDeath in Resources.FindObjectsOfTypeAll<DeathCounter>())
			if (assetDeath.gameObject.name == "Combat Resolution")
				deathCounter = assetDeath;

		fileData = new Dictionary<string, string>();
		eventQueue = new Queue<EventRecord>();
		modelQueryQueue = new Queue<ModelQueryRecord>();
		players = new Dictionary<Formation.FactionType, IPlayer>();
		
		boardController = LinkGameObject.LinkGameObjectInScene<BoardSceneController>(true);
		mapController = LinkGameObject.LinkGameObjectInScene<MapSceneController>(true);
		hydra = AsyncHydra.Instance;
	}
	
	/// <summary>
	/// Swaps in an empty queue, dropping unanswered records; no worker is pulsed here.
	/// </summary>
	public void RefreshQueries() {
		modelQueryQueue = new Queue<ModelQueryRecord>();
	}

	/// <summary>
	/// Compares exact runtime types, so a subclass of HumanPlayer is not treated as human. The
	/// indexer throws if no player is registered for the active faction.
	/// </summary>
	public bool IsHumanPlayerActive(GameState state)
	{
		IPlayer playerTest = players[state.ActiveFaction];
		return playerTest.GetType() == typeof(HumanPlayer);
	}

	/// <summary>
	/// Adds or replaces the player for a faction. The worker branch of every query looks the active
	/// faction up here, so each faction that can become active needs an entry first.
	/// </summary>
	internal void SetPlayerForFaction(Formation.FactionType factionType, IPlayer player)
	{
		string debugString = "Setting ";
		if (player is HumanPlayer)
			debugString += "Human ";
		else
			debugString += "Remote ";
		debugString += "player as " + factionType;

		if (!players.ContainsKey(factionType))
			players.Add(factionType, player);
		else
			players[factionType] = player;
	}
	
	/// <summary>
	/// Throws KeyNotFoundException until USA has a registered player; BetaPlayer below does the
	/// same for CSA.
	/// </summary>
	public IPlayer AlphaPlayer
	{
		get { return players[Formation.FactionType.USA]; }
	}
	
	public IPlayer BetaPlayer
	{
		get { return players[Formation.FactionType.CSA]; }
	}
	
	public void Quit()
	{
	}
	
	/// <summary>
	/// Answers at most one query per call and does nothing when the queue is empty. It dequeues the
	/// record and reruns its method on the calling thread, normally the main thread, so the
	/// method's UI branch runs. It then pulses queryLocker to wake one waiting worker.
	/// </summary>
	public void AnswerQueries()
	{
		lock (queryLocker)
		{
			if (modelQueryQueue.Count > 0)
			{
				ModelQueryRecord record = modelQueryQueue.Dequeue();
				record.Invoke();
				System.Threading.Monitor.Pulse(queryLocker);
			}
		}
	}
	
	/// <summary>
	/// Must be called directly from the query method, because stack frame 1 is taken as the method
	/// to rerun. Monitor.Wait releases queryLocker while blocked, which lets AnswerQueries take the
	/// lock, and reacquires it before returning.
	/// </summary>
	private void EnqueueModelQueryAndBlock(GameState state, IList available)
	{
		lock (queryLocker)
		{
			System.Reflection.MethodBase method = new System.Diagnostics.StackTrace().GetFrame(1).GetMethod();
			modelQueryQueue.Enqueue(new ModelQueryRecord(this, method, state, available));
			System.Threading.Monitor.Wait(queryLocker);
		}
	}
	
	/// <summary>
	/// Frame 1 is the handler that called this, so the record reruns that handler. In a multiplayer
	/// game with a live StateMP, a second record with timing 1.0 is also queued there. The local
	/// record keeps the caller's timing because length is changed only after that record is built.
	/// </summary>
	private void EnqueueEvent(object sender, EventArgs eventArgs, float length)
	{
		System.Reflection.MethodBase method = new System.Diagnostics.StackTrace().GetFrame(1).GetMethod();
		eventQueue.Enqueue(new EventRecord(this, method, sender, eventArgs, length));
		
		// Bake the event into the non-AI Queue
		if (UnityMain.IsMPGame && UnityMain.mapper.game.StateMP != null)
		{
			//No delay for catchup animatiosn in MP
			//Looks strange if in slow motion.
			length = 1.0f;
			UnityMain.mapper.game.StateMP.EventQueueMP().Enqueue(new EventRecord(this, method, sender, eventArgs, length));
		}
	}
	
	/// <summary>
	/// Like EnqueueEvent, but writes to the immediate queue and makes no multiplayer copy.
	/// </summary>
	private void EnqueueEventCallImmediate(object sender, EventArgs eventArgs, float length)
	{
		System.Reflection.MethodBase method = new System.Diagnostics.StackTrace().GetFrame(1).GetMethod();
		eventQueueImmediate.Enqueue(new EventRecord(this, method, sender, eventArgs, length));
	}
	
	/// <summary>
	/// Sends a Continue selection to the input handler. DayStarted, MarkerPulled and VictoryChecked
	/// use it in place of showing a screen when no board controller exists.
	/// </summary>
	private void SetInputContinue() {
		UnityMain.SetInputSelection(null, UnityMain.InputSelectionType.Continue);
	}
	
	/// <summary>
	/// Every query and most handlers branch on this. False means the caller is the worker and must
	/// queue; true means the call is a rerun and may touch Unity objects.
	/// </summary>
	private bool IsMainThread() {
		return (System.Threading.Thread.CurrentThread == UnityMain.MainThread);
	}
	
	public string ReadFileText(string filename)
	{
		return zaldatro.Utilities.ReadFileText(filename);
	}
	
	public void WriteFileText(string filename, string contents)
	{
		zaldatro.Utilities.WriteFileText(filename, contents);
	}
	
	/// <summary>
	/// On the worker, blocks until the main thread has rerun this call, then reports Selected. On
	/// the main thread there is nothing to show, so it returns Invalyd.
	/// </summary>
	public ControllerReply Yield(GameState state)
	{
		if (!IsMainThread())
		{
			EnqueueModelQueryAndBlock(state, null);
			return ControllerReply.Selected;
		}
		return ControllerReply.Invalyd;
	}
	
	/// <summary>
	/// Each selection query has its own static pair like this one, written by the worker just
	/// before it blocks. avails0 is read back after the worker wakes.
	/// </summary>
	static int[] avails0;
	static GameState state0;
	public ControllerReply SelectUnitForMove(GameState state, List<int> anAvailable, out Unit selected)
	{
		selected = null;
		List<Unit> available;
		if (!IsMainThread()) {
			// Snapshot taken before blocking. The player receives a fresh list built from it, so
			// it sees the contents as they were before the main-thread rerun, which is handed the
			// same anAvailable list.
			avails0 = anAvailable.ToArray();
			state0 = state;
			EnqueueModelQueryAndBlock(state, anAvailable);
			
			return players[state.ActiveFaction].SelectUnitForMove(state, new List<int>(avails0), out selected);
		} else {
			// A null list is only logged; state.UnitList still receives it.
			if (anAvailable == null)
				Debug.LogError("Error: list of available units is null.");
			available = state.UnitList(anAvailable);
			
			// Show Movement Path
			if (UnityMain.RunningReplays)
			{
				foreach (Unit unit in available)
				{
					UnityMain.mapper.HighlightHexForSelect(state.Map.UnitLocation(unit), unit);
					
					mapController.FocusOnUnit(unit);
				}
			}
			
			// Board setup happens only when a human plays the active faction. With no candidates
			// the commit control is highlighted, and the readout shows "All units moved." instead
			// of "0 units available to move."
			if (boardController != null) {
				if (IsHumanPlayerActive(state))
				{
					boardController.HideDialogs();
					boardController.SetActiveFaction(state.ActiveFaction);
					boardController.SetupUnitList(state, available, false);
					if (available.Count > 0) {
						boardController.HighlightCommit(false);
						boardController.SetReadoutDetail(available.Count + " units available to move.");
					} else {
						boardController.HighlightCommit(true);
						boardController.SetReadoutDetail("All units moved.");
					}
					boardController.SetupUnitList(state, available, false);
					boardController.SetUndoActive(state.UndoableActionExists());
				}
			}
			
			// Highlighting for AI Phases
			foreach (Unit unit in available)
				UnityMain.mapper.HighlightHexForSelect(state.Map.UnitLocation(unit), unit);
			
			return ControllerReply.Invalyd; // Signal to caller that it needs to wait until model is resumed
		}
	}
	
	static List<int> avails1;
	static GameState state1;
	public ControllerReply SelectUnitForOptOutOfCombat(GameState state, List<int> anAvailable, out Unit selected)
	{
		selected = null;
		List<Unit> available;
		if (!IsMainThread()) {
			// Only the reference is kept here, so the player sees any changes made to the list
			// during the main-thread rerun.
			avails1 = anAvailable;
			state1 = state;
			EnqueueModelQueryAndBlock(state, anAvailable);
			
			return players[state.ActiveFaction].SelectUnitForOptOutOfCombat(state, avails1, out selected);
		} else {
			available = state.UnitList(anAvailable);
			
			if (boardController != null) {
				if (IsHumanPlayerActive(state))
				{
					boardController.HideDialogs();
					boardController.SetActiveFaction(state.ActiveFaction);
				}
			}
			
			foreach (Unit unit in available)
				UnityMain.mapper.HighlightHexForSelect(state.Map.UnitLocation(unit), unit);
			
			return ControllerReply.Invalyd;
		}
	}
	
	static List<int> avails2;
	static GameState state2;
	public ControllerReply SelectHexForMove(GameState state, List<int> available, out int selected)
	{
		selected = -1;
		if (!IsMainThread()) {
			avails2 = available;
			state2 = state;
			EnqueueModelQueryAndBlock(state, available);
			// After the player chooses a hex, its six neighbours are checked for tutorial tips.
			// This runs on the worker thread and reads the shared game state rather than the state
			// argument.
			ControllerReply retval = players[state.ActiveFaction].SelectHexForMove(state, avails2, out selected);
			
			SerializableDictionari<int, Unit> unitsInHex = UnityMain.mapper.game.State.Map.hexToUnit;
			if (retval == ControllerReply.Selected)
			{
				// Each flag limits its tip to one ShowTip call per selection, even when several
				// neighbours qualify; tips appear only on the player's turn.
				bool checkSlopeTip = false;
				bool checkZoCTip = false;
				for (int i = 0; i < 6; i++)
				{
					int dir = UnityMain.mapper.game.State.Map.Hexgrid.HexNeighbor(selected, i);
					Hexgrid.Hexside hexside = new Hexgrid.Hexside(selected, dir);
					if (UnityMain.mapper.game.State.Map.Hexgrid.GetHexSlope(hexside) == Hexgrid.HexsideSlope.Slope)
					{
						if (!checkSlopeTip)
						{
							checkSlopeTip = true;
							if (UnityMain.mapper.game.State.IsPlayerTurn())
							{
									Vector3 hexIndicatorPosition = (Vector3)UnityMain.mapper.PixelForHex(selected, state.Map.Hexgrid);
									UnityMain.tutorialController.ShowTip("Slopes and Elevation", new Vector3(hexIndicatorPosition.x, hexIndicatorPosition.y, 0), false);	
							}
						}
					}
					// A neighbour holding a unit of a faction other than the active one triggers
					// the Zones of Control tip.
					if (unitsInHex.ContainsKey(dir) && unitsInHex[dir].Formation.Faction != UnityMain.mapper.game.State.ActiveFaction)
					{
						if (!checkZoCTip)
						{
							checkZoCTip = true;
							if (UnityMain.mapper.game.State.IsPlayerTurn())
							{
								Vector3 hexIndicatorPosition = (Vector3)UnityMain.mapper.PixelForHex(selected, state.Map.Hexgrid);
								UnityMain.tutorialController.ShowTip("Zones of Control", new Vector3(hexIndicatorPosition.x, hexIndicatorPosition.y, 0), false);
							}
						}
					}
				}
			}
			
			return retval;
		} else {
			if (boardController != null) {
				if (IsHumanPlayerActive(state))
				{
					boardController.SetActiveFaction(state.ActiveFaction);
					boardController.SetUndoActive(state.UndoableActionExists());
				}
			}

			return ControllerReply.Invalyd;
		}
	}
	
	/// <summary>
	/// Static, so the bombardment tips are attempted at most once per process, across all
	/// controller instances.
	/// </summary>
	static bool checkBombardmentTip;
	static List<int> avails3;
	static GameState state3;
	public ControllerReply SelectUnitForBombardment(GameState state, List<int> anAvailable, out Unit selected)
	{
		selected = null;
		// Runs on both threads, before the thread branch.
		UnityMain.mapper.game.SetCombatLog(combatLog);
		List<Unit> available;
		
		if (!IsMainThread()) {
			avails3 = anAvailable;
			state3 = state;
			EnqueueModelQueryAndBlock(state, anAvailable);
			return players[state.ActiveFaction].SelectUnitForBombardment(state, avails3, out selected);
		} else {
			available = state.UnitList(anAvailable);
			
			// Highlighting Valid Bombardable Hexsides
			List<int> allTargets = new List<int>(); 
			// The targets of every candidate are merged, duplicates included, and highlighted in
			// one call.
			foreach (int i in anAvailable)
			{
				List<int> targetsOf = state.Map.GetBombardmentTargets(UnityMain.mapper.game.State.UnitWithID(i));
				allTargets.AddRange(targetsOf);
			}
			UnityMain.mapper.HighlightBombardableUnits(allTargets);
			
			if (boardController != null) {
				boardController.SetPhaseTextLabel("Attacker Bombards");
				if (IsHumanPlayerActive(state))
				{
					boardController.HideDialogs();
					boardController.SetupUnitList(state, available, false);
					if (available.Count > 0) {
						if (!checkBombardmentTip)
						{
							checkBombardmentTip = true;
							if (UnityMain.mapper.game.State.IsPlayerTurn())	
							{
								// Both tips are anchored at the first candidate's hex.
								Vector3 hexIndicatorPosition = (Vector3)UnityMain.mapper.PixelForHex(available[0].CurrentHex, state.Map.Hexgrid);
								UnityMain.tutorialController.ShowTip("Bombardment", new Vector3(hexIndicatorPosition.x, hexIndicatorPosition.y, 0), false);
								UnityMain.tutorialController.ShowTip("Line of Sight", new Vector3(hexIndicatorPosition.x, hexIndicatorPosition.y, 0), false);
							}
						}
						boardController.SetActiveFaction(state.ActiveFaction);
						boardController.SetReadoutTitle("Select Bombardment");
						boardController.SetReadoutDetail(available.Count + " units available to bombard with");
						boardController.HighlightCommit(false);
					} else {
						boardController.SetReadoutTitle("Commit Bombardment");
						boardController.HighlightCommit(true);
					}
					boardController.SetUndoActive(state.UndoableActionExists());
				}
			}
			
			// Highlighting for AI Phases
			foreach (Unit unit in available)
				UnityMain.mapper.HighlightHexForSelect(state.Map.UnitLocation(unit), unit);
			
			return ControllerReply.Invalyd;
		}
	}
	
	static List<int> avails4;
	static GameState state4;
	public ControllerReply SelectHexForBombardment(GameState state, List<int> available, out int selected)
	{
		selected = -1;
		if (!IsMainThread()) {
			avails4 = available;
			state4 = state;
			EnqueueModelQueryAndBlock(state, available);
			return players[state.ActiveFaction].SelectHexForBombardment(state, avails4, out selected);
		} else {
			if (boardController != null) {
				if (IsHumanPlayerActive(state))
				{
					// PhaseSelectedUnit supplies the unit named in the readout; the commit title
					// is shown instead when no hex is available.
					if (available.Count > 0) {
						Unit unit = state.PhaseSelectedUnit();
						boardController.SetActiveFaction(state.ActiveFaction);
						boardController.SetReadoutDetail("Selected " + unit.Commander + " - Choose a target hex");
					} else {
						boardController.SetReadoutTitle("Commit Bombardment");
					}
					boardController.SetUndoActive(state.UndoableActionExists());
				}
			}
			
			UnityMain.mapper.HighlightBombardableUnits(available);
			
			return ControllerReply.Invalyd;
		}
	}
	
	static List<int> avails5;
	static GameState state5;
	public ControllerReply SelectUnitForAdvance(GameState state, List<int> anAvailable, out Unit selected)
	{
		selected = null;
		List<Unit> available;
		if (!IsMainThread()) {
			avails5 = anAvailable;
			state5 = state;
			EnqueueModelQueryAndBlock(state, anAvailable);
			return players[state.ActiveFaction].SelectUnitForAdvance(state, avails5, out selected);
		} else {
			available = state.UnitList(anAvailable);
			
			if (boardController != null) {
				if (IsHumanPlayerActive(state))
				{
					if (available.Count > 0) {
						// The board's faction comes from the first candidate's formation, not from
						// state.ActiveFaction.
						boardController.SetActiveFaction(available[0].Formation.Faction);
						boardController.SetReadoutTitle("Select Unit to Advance");
						boardController.HighlightCommit(false);
						
						CombatView.dirtyAdvance = true;
						
					} else {
						boardController.SetReadoutTitle(string.Empty);
						boardController.HighlightCommit(true);
					}
					boardController.SetupUnitList(state, available, false);
					boardController.SetUndoActive(state.UndoableActionExists());
				}
			}
			
			// Clears earlier highlights before the candidates are marked.
			UnityMain.mapper.RemoveHighlights();
			
			foreach (Unit unit in available)
				UnityMain.mapper.HighlightHexForSelect(state.Map.UnitLocation(unit), unit);
			
			return ControllerReply.Invalyd;
		}
	}
	
	static List<int> avails6;
	static GameState state6;
	public ControllerReply SelectHexForAdvance(GameState state, List<int> available, out int selected)
	{
		selected = -1;
		if (!IsMainThread()) {
			avails6 = available;
			state6 = state;
			EnqueueModelQueryAndBlock(state, available);
			return players[state.ActiveFaction].SelectHexForAdvance(state, avails6, out selected);
		} else {
			if (boardController != null) {
				if (IsHumanPlayerActive(state))
				{
					boardController.SetActiveFaction(state.ActiveFaction);
					boardController.SetUndoActive(state.UndoableActionExists());
				}
			}

			// The mapper receives a copy of the list.
			UnityMain.mapper.AdvanceinHexes(new List<int>(available), state.PhaseSelectedUnit());
			return ControllerReply.Invalyd;
		}
	}
	
	public ControllerReply PlayCombatInitiative(GameState state, out bool choice)
	{
		// Shown before the thread branch, so it is called once on the worker and again when the
		// query is rerun on the main thread.
		UnityMain.tutorialController.ShowTip("Initiative", new Vector3(0,0,0), true);
		choice = false;
		if (!IsMainThread()) {
			EnqueueModelQueryAndBlock(state, null);
			return players[state.ActiveFaction].PlayCombatInitiative(state, out choice);
		} else {
			if (boardController != null) {
				if (IsHumanPlayerActive(state))
				{
					boardController.SetActiveFaction(state.ActiveFaction);
					boardController.SetUndoActive(state.UndoableActionExists());
					// The dialog's answer reaches the input handler as a Boolean selection rather
					// than as this method's return value.
					Dialog.Callback callbackPlayInitiative = delegate(bool aChoice) { UnityMain.SetInputSelection(aChoice, UnityMain.InputSelectionType.Boolean); };
					RootGUIController.ShowYesNoDialog("INITIATIVE", "Use your Combat Initiative to substitute the next marker pulled with " + state.Markers.Initiative + " Combat?", "COMBAT!", "RANDOM", callbackPlayInitiative);
				}
			}
			return ControllerReply.Invalyd; // Signal to caller that it needs to wait until model is resumed
		}
	}
	
	static List<int> avails7;
	static GameState state7;
	public ControllerReply SelectUnitForAttackerRetreat(GameState state, List<int> anAvailable, out Unit selected)
	{
		selected = null;
		if (!IsMainThread()) {
			avails7 = anAvailable;
			state7 = state;
			EnqueueModelQueryAndBlock(state, anAvailable);
			return players[state.ActiveFaction].SelectUnitForAttackerRetreat(state, avails7, out selected);
		} else {
			// Remove the bombard highlights
			UnityMain.mapper.RemoveBombardHighlights();

			List<Unit> available = state.UnitList(anAvailable);
			if (boardController != null) {
				boardController.SetPhaseTextLabel("Attacking Units Eligible for Retreat");
				if (IsHumanPlayerActive(state))
				{
					boardController.SetActiveFaction(state.ActiveFaction);
					boardController.SetReadoutTitle("Select Retreat Option");
					boardController.SetReadoutDetail(available.Count + " units available to retreat before combat");
					// Commit is highlighted only when no unit can retreat.
					boardController.HighlightCommit(available.Count <= 0);
					boardController.SetupUnitList(state, available, false);
					boardController.SetUndoActive(state.UndoableActionExists());
				}
			}
			
			foreach (Unit unit in available)
				UnityMain.mapper.HighlightHexForSelect(state.Map.UnitLocation(unit), unit);
			
			// Focuses on the first candidate only; with no candidates nothing is focused.
			foreach (Unit unit in available)
			{
				mapController.FocusOnUnit(unit);
				break;
			}
			return ControllerReply.Invalyd; // Signal to caller that it needs to wait until model is resumed
		}
	}

	/// <summary>
	/// Only the thread check and the replay exit run under eventLocker; the pip reset runs after
	/// the lock is released. During replays the main-thread pass returns without resetting
	/// anything.
	/// </summary>
	public void CombatEnded(object sender, CombatEndedEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread()) {
				EnqueueEvent(sender, e, 0.1f);
				return;
			}

			if (UnityMain.RunningReplays)
				return;
		}
		List<Unit> available = e.GameState.UnitList(e.Available);
		foreach (Unit unit in available)
		{
			unit.ResetDamages();
			UnityMain.mapper.formationManager.RefreshPips(unit, unit.ID);
		}

		UnityMain.mapper.ResetCombatArrows();
	}

	public void ScenarioLoaded(object sender, ScenarioLoadedEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread()) {
				EnqueueEvent(sender, e, 0.1f);
				return;
			}
			// Only the first main-thread rerun per instance performs setup; later calls return
			// here, though off-thread calls are still queued each time.
			if (scenarioLoaded) {
				return;
			} else {
				scenarioLoaded = true;
			}
			
			mapController.NewGameSetup();
			if (boardController != null)
			{
				boardController.SetGameState(e.GameState, this);
				boardController.UpdateVictoryBar(e.GameState);
			}
			// Single-player games apply unit facing; otherwise the board, if present, gets the
			// turn readout.
			if (e.isSingleplayer)
			{
				UnityMain.mapper.formationManager.ApplyFacing();
			}
			else if (boardController != null)
			{
				boardController.SetReadoutTitle("It is now your turn.");
			}
		}
	}
	
	/// <summary>
	/// Off the main thread, the message is queued only outside replays and dropped during them. On
	/// the main thread it goes to the combat log after the lock is released.
	/// </summary>
	public void DebugLog(object sender, DebugLogEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread()) {
				if (!UnityMain.RunningReplays)
					EnqueueEvent(sender, e, 0.1f);
				return;
			}
		}
		combatLog.AddLog(e.debugging);
	}
	
	public void CombatStarted(object sender, CombatStartedEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread()) {
				if (!UnityMain.RunningReplays)
					EnqueueEvent(sender, e, 0.1f);
				return;
			}
		}

		if (boardController != null)
		{
			boardController.SetReadoutTitle("Executing combat turn");
			boardController.SetReadoutDetail(string.Empty);
		}
	}
	
	public void TurnStarted(object sender, TurnStartedEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread()) {
				if (!UnityMain.RunningReplays)
					EnqueueEvent(sender, e, 0.1f);
				return;
			}
			
			// In replays the game is advanced to the turn start before the board is touched.
			if (UnityMain.RunningReplays)
			{
				UnityMain.Instance.game.StartTurnFromReplay();
			}
			
			// The flag is static and set only here; while it is true, TurnStarted leaves the board
			// unchanged.
			if (e.IsNewDaY && !UnityMain.IsMPGame) {
				WaitingTurnForNewDay = true;
			}
			if (boardController != null && !WaitingTurnForNewDay)
			{
				boardController.SetGameState(e.GameState, this);
				boardController.ShowChitCup(e.GameState);
			}
		}
	}

	public void DayStarted(object sender, DayStartedEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread()) {
				EnqueueEvent(sender, e, -1f);
				return;
			}
			
			// With a board, the start screen runs as a coroutine on the board's MonoBehaviour;
			// without one, the game is told to continue straight away.
			if (boardController != null)
			{
				boardController.StartCoroutine(boardController.ShowGameStartScreen(e.GameState, this));
			}
			else
			{
				SetInputContinue();
			}
		}
	}

	public void MarkerPulled(object sender, MarkerPulledEventArgs e)
	{
		lock (eventLocker)
		{

			if (!IsMainThread()) {
				EnqueueEvent(sender, e, -1f);
				return;
			}
			
			if (UnityMain.RunningReplays)
				UnityMain.Instance.game.RemovePulledMarker(e.Marker);
				
			// Clears a reinforcement preview left by UnitSelectedForMovement. If its CurrentHex is
			// still -1, its map object is removed; the flag is cleared either way.
			if (reinforcementOnMap)
			{
				//Removing the unit trhat was meant to be on the map ... this is a bug
				//If the port is closed.
				if (reinforcement.CurrentHex == -1)
					UnityMain.mapper.RemoveDestroyUnit(reinforcement);
				reinforcementOnMap = false;
			}
			
			if (boardController != null)
			{
				boardController.StartCoroutine(boardController.ShowTurnOverDialog(e.GameState, e.Marker));
			}
			else
			{
				SetInputContinue();
			}
			
			// All selection and bombardment highlights are cleared after the turn-over dialog has
			// been started.
			UnityMain.mapper.RemoveBombardHighlights();
			mapController.UnHighlightAllUnits();
			UnityMain.mapper.RemoveHighlights();
		}
	}

	public void ActiveFactionChanged(object sender, ActiveFactionChangedEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread()) {
				EnqueueEvent(sender, e, 0.0f);
				return;
			}
			// Outside multiplayer, non-player turns switch to the alternate cursor.
			UnityMain.Instance.game.SetActiveFactionNow(e.ActiveFaction);
			if (!UnityMain.mapper.game.State.IsPlayerTurn() && !UnityMain.IsMPGame)
			{
				Cheats.AlternateCursor = true;
			}
		}
	}
	
	/// <summary>
	/// No lock or thread check: this runs on whatever thread raises it and is never queued.
	/// </summary>
	public void UnitSelectedForRally(object sender, UnitSelectedForRallyEventArgs e)
	{
		Debug.LogError("rallyyyyyyyyyyyyyyyyyyy ..... to arms.........this is Sparta.... de mata.. :)) ");
		UnityMain.mapper.formationManager.SetDemoralization(e.SelectedUnit, e.SelectedUnit.ID, e.SelectedUnit.Demoralizations, e.SelectedUnit.Commander, false);
	}

	public void UnitSelectedForHeal(object sender, UnitSelectedForHealEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, 2.0f);
				return;
			}
			
			// Only multiplayer replays apply the heal here; in other cases only the demoralization
			// display is refreshed.
			if (UnityMain.IsMPGame && UnityMain.RunningReplays)
			{
				e.SelectedUnit.Heal();
				mapController.FocusOnUnit(e.SelectedUnit);
			}
			
			UnityMain.mapper.formationManager.SetDemoralization(e.SelectedUnit, e.SelectedUnit.ID, e.SelectedUnit.Demoralizations, e.SelectedUnit.Commander, false);
			
			int hex = e.SelectedUnit.CurrentHex;
			Vector2 pixel = UnityMain.mapper.PixelForHex(hex, UnityMain.mapper.game.State.Map.Hexgrid);
			// The text lands 24 pixels right of and 5 below the hex's pixel, at depth 20: for a
			// hex at (300, 200) it is placed at (324, 195, 20).
			Vector3 posPixel = new Vector3(pixel.x - 50, pixel.y, 0);
			CombatView.CombatText newText = new CombatView.CombatText(posPixel + new Vector3(74, -5, 20), "Heal 1", 2.0f, 2);
			CombatView.damageText.Add (newText);
			mapController.FocusOnUnit(e.SelectedUnit);
			
		}
	}

	public virtual void AsyncTurn(object sender, GameAsyncEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, 0.0f);
				return;
			}
			
			Debug.Log("Need to send game " + e.FileName + " '" + e.GameMeta.MatchName + "' to " + e.GameState.ActiveFaction);
			if (hydra == null)
				Debug.LogError("AsyncHydra is null!");
			
			// Posts only if actions were added since loading: with ActionCountWhenLoaded at 12,
			// posting needs an ActionCount of 13 or more.
			if (e.GameState.ActionCount > e.GameState.ActionCountWhenLoaded)
			{
				hydra.PostTurn(e.GameMeta.MatchID, e.FileName, e.GameState);
			}
			else
				Debug.Log("Not posting because no new actions");
		}
	}

	public virtual void VictoryChecked(object sender, VictoryCheckedEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, -1f);
				return;
			}
			

			if (boardController != null)
			{
				boardController.ShowVictoryCheckScreen(e.GameState, e.VictoryCheck);
			}
			else
			{
				SetInputContinue();
			}
		}
	}
	
	public void DebugTakeScreenShot(object sender, DebugScreenShotArgs e) {
	}
	
	public void OwnershipChanged(object sender, OwnershipChangedEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, 0f);
				return;
			}
			
			// In replays, objectives at the changed hex take the new owner before the scoreboxes
			// update; the capture sound plays only when CSA becomes the owner.
			if (UnityMain.RunningReplays)
			{
				foreach (Map.Objective objective in UnityMain.Instance.game.State.Map.Objectives)
				{
					if (e.ObjectiveSpace == objective.Hex)
						objective.Owner = e.ObjectiveOwner;
				}
			}
				
			// SCOREBOXES
			mapController.UpdateObjectives(e.ObjectiveSpace, e.ObjectiveOwner);
			if (e.ObjectiveOwner == Formation.FactionType.CSA)
				ZALVINIAAudio.instance.Play_ObjectiveCaptured();
		}
	}
	
	/// <summary>
	/// Per instance, so ScenarioLoaded sets up the scene at most once per controller.
	/// </summary>
	private bool scenarioLoaded;
	public static bool WaitingTurnForNewDay;
	/// <summary>
	/// Set while a reinforcement is shown at a starting location it has not entered; MarkerPulled,
	/// UnitSelectedForMovement and UndoEnterMove clear it.
	/// </summary>
	private bool reinforcementOnMap;
	Unit reinforcement;
	
	public void UnitSelectedForMovement(object sender, UnitSelectedForMovementEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, 0f);
				return;
			}
			
			if (reinforcementOnMap)
			{
				//Removing the unit trhat was meant to be on the map ... this is a bug
				//If the port is closed.
				if (reinforcement.CurrentHex == -1)
					UnityMain.mapper.RemoveDestroyUnit(reinforcement);
				reinforcementOnMap = false;
			}

			// In replays the event's unit is replaced by the live unit with the same commander
			// name, if one exists.
			if (UnityMain.RunningReplays && UnityMain.mapper.formationManager.getUnitForName(e.SelectedUnit.Commander) != null)
			{
				e.SelectedUnit = UnityMain.mapper.formationManager.getUnitForName(e.SelectedUnit.Commander);

				mapController.FocusOnUnit(e.SelectedUnit);
			}

			string name = e.SelectedUnit.Commander;
			if (name == "Brcknbgh")
				name = "Brockenbrough";
			
			if (boardController != null)
			{
				boardController.SetReadoutDetail("Selected " + e.SelectedUnit.Commander);
			}
			UnityMain.mapper.RemoveUnitMovementHighlight(e.SelectedUnit);
			UnityMain.mapper.UpdateHexHighlightForSelect(UnityMain.mapper.game.State.Map.UnitLocation(e.SelectedUnit), e.SelectedUnit);
			UnityMain.mapper.ShowAvailableHexes(e.SelectedUnit, e.MoveSpaces);
			// A reinforcement not yet on the map is shown at its first starting location.
			// CurrentHex is set just long enough for MoveUnit and ShowUnitTips to use it, then
			// restored to -1, so the model's location is unchanged.
			if (e.SelectedUnit.CurrentHex == -1 && !e.SelectedUnit.justRallied)
			{
				reinforcement = e.SelectedUnit;
				reinforcement.CurrentHex = reinforcement.StartingLocations[0];
				UnityMain.mapper.MoveUnit(reinforcement, reinforcement.CurrentHex);
				
				reinforcementOnMap = true;	
				ShowUnitTips(reinforcement);
				reinforcement.CurrentHex = -1;
			}
			else
			{
				ShowUnitTips(e.SelectedUnit);
			}
			
		}
	}
	
	/// <summary>
	/// Tips are anchored at the unit's current hex and shown only on the player's turn. Each type
	/// test that matches requests its own tip, so one unit can trigger several.
	/// </summary>
	private void ShowUnitTips(Unit u)
	{
		Vector3 position = (Vector3)UnityMain.mapper.PixelForHex(u.CurrentHex, UnityMain.mapper.game.State.Map.Hexgrid);
		if (UnityMain.mapper.game.State.IsPlayerTurn())
		{
			UnityMain.tutorialController.ShowTip("Units", new Vector3(position.x, position.y, 0), false);
			if (u is CavalryUnit)
				UnityMain.tutorialController.ShowTip("Cavalry", new Vector3(position.x, position.y, 0), false);
			if (u is ArtilleryUnit)
				UnityMain.tutorialController.ShowTip("Artillery", new Vector3(position.x, position.y, 0), false);
			if (u is CavalryArtilleryUnit)
				UnityMain.tutorialController.ShowTip("Cavalry Artillery", new Vector3(position.x, position.y, 0), false);
			if (u is InfantryUnit)
				UnityMain.tutorialController.ShowTip("Infantry", new Vector3(position.x, position.y, 0), false);
			UnityMain.tutorialController.ShowTip("Movement Basics", new Vector3(position.x, position.y, 0), false);
		}
	}
	
	/// <summary>
	/// The timing is 0 on the player's turn and 0.5 otherwise; the main-thread rerun does nothing
	/// more.
	/// </summary>
	public void SpaceSelectedForMovement(object sender, SpaceSelectedForMovementEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				if (!IsMainThread())
				{
					if (e.GameState.IsPlayerTurn())
						EnqueueEvent(sender, e, 0f);
					else
						EnqueueEvent(sender, e, 0.5f);
				}
				return;
			}
		}
	}
	
	/// <summary>
	/// Static, so each of these tips is attempted at most once per process.
	/// </summary>
	static bool checkRetreatTip;
	static bool checkFriendlyRetreatTip;
	public void UnitSelectedForAttackerRetreat(object sender, UnitSelectedForAttackerRetreatEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, 0.4f);
				return;
			}
			
			// In replays the live unit is looked up by commander name before its retreat
			// highlights are shown.
			if (UnityMain.RunningReplays)
			{
				e.SelectedUnit = UnityMain.mapper.formationManager.getUnitForName(e.SelectedUnit.Commander);
			}
			
			if (boardController != null)
			{
				boardController.SetReadoutDetail("Selected" + e.SelectedUnit.Commander + " - Choose a hex to advance into");
			}
			UnityMain.mapper.HighlightAttackerRetreating(e.SelectedUnit);
		}
	}

	public void UnitSelectedForAttackerOptOut(object sender, UnitSelectedForAttackerOptOutEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, 0f);
				return;
			}
		}
	}

	public void EngagementSelected(object sender, EngagementSelectedEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				// The delay is read from the map controller's animation timings when the event is
				// queued, on the worker thread.
				EnqueueEvent(sender, e, mapController.animationTimings.EngagementPan);
				return;
			}
			
			UnityMain.mapper.formationManager.ApplyFacing();
			// Focuses on the first involved unit, so involved must not be empty.
			mapController.FocusOnUnit(e.involved[0]);
			
		}
	}
	
	
	public void UnitMoved(object sender, UnitMovedEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				// On AI turns the delay shrinks with the AISpeed preference, lerping from 0.8 s
				// per path entry toward 0.1 s with t clamped to 0..1. A 5-entry path gives 4.0 at
				// speed 0, 2.05 at 0.5 and 0.1 at 1.
				if (e.GameState.IsPlayerTurn())
					EnqueueEvent(sender, e, 0);
				else
					EnqueueEvent(sender, e, Mathf.Lerp(e.Path.Count * 0.8f, 0.1f, UserPrefs.GetFloat("AISpeed", 0.0f)));
				return;
			}
			
			if (UnityMain.RunningReplays && UnityMain.mapper.formationManager.getUnitForName(e.Unit.Commander) != null)
			{
				e.Unit = UnityMain.mapper.formationManager.getUnitForName(e.Unit.Commander);
			}
			
			string printPath = "Unit Moved - " + e.Unit.Commander + " : Path - " + e.Path.StartingSpace;
			for (int i = 1; i < e.Path.Count; ++i)
			{
				printPath += "," + e.Path[i];
			}
			
			UnityMain.mapper.MoveUnitOnPath(e.Unit, e.Path, Color.white);
		}
	}

	public void UnitRetreated(object sender, UnitRetreatedEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, 0.25f);
				return;
			}

			// Involuntary retreats show the damage accumulated in DamageOnRetreat by approach fire
			// and combat, then clear it. This runs before the replay remap, so it uses the unit
			// object the event carried. A stored 2 reads "-2 SP"; a stored 0 shows nothing.
			if (e.isVoluntary == RetreatType.Involuntary)
			{
				int hex = e.Path.StartingSpace;
				Vector2 pixel = UnityMain.mapper.PixelForHex(hex, UnityMain.mapper.game.State.Map.Hexgrid);
				Vector3 posPixel = new Vector3(pixel.x - 50, pixel.y, 0);
				CombatView.CombatText newText = new CombatView.CombatText(posPixel + new Vector3(74, -5, 20), "-" + e.Unit.DamageOnRetreat + " SP", 2.0f, 2);
				if (e.Unit.DamageOnRetreat > 0)
					CombatView.damageText.Add (newText);
				e.Unit.DamageOnRetreat = 0;
			}

			if (UnityMain.RunningReplays)
			{
				e.Unit = UnityMain.mapper.formationManager.getUnitForName(e.Unit.Commander);
			}

			if (!checkRetreatTip)
			{
				checkRetreatTip = true;
				Vector3 hexIndicatorPosition = (Vector3)UnityMain.mapper.PixelForHex(e.Unit.CurrentHex, UnityMain.mapper.game.State.Map.Hexgrid);
				UnityMain.tutorialController.ShowTip("Retreat", new Vector3(hexIndicatorPosition.x, hexIndicatorPosition.y, 0), false);	
			}

			if (boardController != null)
			{
				// Index 0 of the path is skipped. The first later hex holding a unit of the active
				// faction triggers the friendly-retreat tip, at most once per process.
				CombatView.retreatPaths.Add(e.Path);
				for (int i = 1; i < e.Path.Count; ++i)
				{
					int dir = e.Path[i];
					SerializableDictionari<int, Unit> unitsInHex = UnityMain.mapper.game.State.Map.hexToUnit;
					if (!checkFriendlyRetreatTip && unitsInHex.ContainsKey(dir) && unitsInHex[dir].Formation.Faction == UnityMain.mapper.game.State.ActiveFaction)
					{
						checkFriendlyRetreatTip = true;
						Vector3 hexIndicatorPosition = (Vector3)UnityMain.mapper.PixelForHex(dir, UnityMain.mapper.game.State.Map.Hexgrid);
						UnityMain.tutorialController.ShowTip("Retreat Through Friendly Units", new Vector3(hexIndicatorPosition.x, hexIndicatorPosition.y, 0), false);	
					}
				}
			}

			UnityMain.mapper.RemoveRetreatHighlights();
			mapController.FocusOnUnit(e.Unit);
			UnityMain.mapper.RetreatUnit(e.Unit, e.Path, new Color(1, 0.25f, 0));
		}
	}
	
	public void CombatStageChanged(object sender, CombatStageChangedEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, -1f);
				return;
			}

			// Marks an AI combat turn on the board and lets the map controller continue after its
			// feedback.
			if (!UnityMain.mapper.game.State.IsPlayerTurn() && boardController != null)
			{
				boardController.isAICombatTurn = true;
			}
			
			mapController.ContinueAfterFeedback = true;
		}
	}
	
	public void UnitSelectedForAdvance(object sender, UnitSelectedForAdvanceEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, 0f);
				return;
			}
		}
	}
	
	public void SpaceSelectedForAdvance(object sender, SpaceSelectedForAdvanceEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, 0f);
				return;
			}
			
			if (UnityMain.RunningReplays)
			{
				e.advancingUnit = UnityMain.mapper.formationManager.getUnitForName(e.advancingUnit.Commander);
			}
			
			// In replays the advancing unit has already been swapped for the live one found by
			// commander name.
			UnityMain.mapper.UnitAdvancing(e.advancingUnit, e.SelectedSpace, e.StartingHex);
		}
	}
	
	public void UnitAdvanced(object sender, UnitAdvancedEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, 0.2f);
				return;
			}
			
			if (UnityMain.RunningReplays)
			{
				e.Unit = UnityMain.mapper.formationManager.getUnitForName(e.Unit.Commander);
			}
			
			string printPath = "Unit Advanced After Combat - " + e.Unit.Commander + " : Path - " + e.Path.StartingSpace;
			for (int i = 1; i < e.Path.Count; ++i)
			{
				printPath += "," + e.Path[i];
			}
			
			if (boardController != null)
			{
				boardController.SetReadoutTitle("Unit Advanced: " + e.Unit.Commander);
			}
			
			// Advances use a pale yellow path colour, while normal moves use white.
			UnityMain.mapper.MoveUnitOnPath(e.Unit, e.Path, new Color(1f, 1f, 0.5f));
			mapController.UnHighlightAllUnits();
		}
	}

	public void UnitSelectedForBombardment(object sender, UnitSelectedForBombardmentEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, 0.1f);
				return;
			}
			
			if (UnityMain.RunningReplays)
			{
				e.SelectedUnit = UnityMain.mapper.formationManager.getUnitForName(e.SelectedUnit.Commander);

				mapController.FocusOnUnit(e.SelectedUnit);
			}
			
			// Remove the old bombard highlights here.
			UnityMain.mapper.RemoveCanBombardHighlights();
			UnityMain.mapper.UpdateHexHighlightForSelect(UnityMain.mapper.game.State.Map.UnitLocation(e.SelectedUnit), e.SelectedUnit);
		}
	}

	private int spaceSelectedForBombardment;
	public void SpaceSelectedForBombardment(object sender, SpaceSelectedForBombardmentEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, 0f);
				return;
			}
			
			// Records the chosen hex on this instance before the target unit at it is highlighted.
			spaceSelectedForBombardment = e.SelectedSpace;
			UnityMain.mapper.RemoveHighlights(); //only remove units highlights
			
			UnityMain.mapper.HighlightUnitToBombard(UnityMain.mapper.game.State.Map.UnitAtHex(e.SelectedSpace));
		}
	}
	
	public void UnitBombarded(object sender, UnitBombardedEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, 1.4f);
				return;
			}

			if (UnityMain.RunningReplays)
			{
				e.BombardingUnit = UnityMain.mapper.formationManager.getUnitForName(e.BombardingUnit.Commander);
			}
			
			UnityMain.mapper.RemoveBombardHighlights();
			
			mapController.UnitBombarding(e.BombardingUnit, e.SpaceBombarded);
			mapController.UnHighlightAllUnits();

			int hex = e.SpaceBombarded;
			Vector2 pixel = UnityMain.mapper.PixelForHex(hex, UnityMain.mapper.game.State.Map.Hexgrid);
			Vector3 posPixel = new Vector3(pixel.x, pixel.y, 0);
			// The demoralization text and display change happen only outside replays and only for
			// a positive count.
			if (e.Demoralizations > 0 && !UnityMain.RunningReplays)
			{
				int demorCount = e.Demoralizations;
				CombatView.CombatText newText = new CombatView.CombatText(posPixel, demorCount.ToString() + " DEMORALIZED ", 2.0f, 2);
				UnityMain.mapper.formationManager.SetDemoralization(e.Target, e.Target.ID, e.Demoralizations, e.Target.Commander, true);
				CombatView.damageText.Add (newText);
			}
			
			if (boardController != null)
			{
				boardController.SetReadoutTitle("Bombardment!");
				boardController.HighlightCommit(false);
			}
		}
	}

	static bool checkApproachTip;
	public void UnitApproachFired(object sender, UnitApproachFiredEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, 1.4f);
				return;
			}

			if (UnityMain.RunningReplays)
			{
				e.Target = UnityMain.mapper.formationManager.getUnitForName(e.Target.Commander);
				e.Attacker = UnityMain.mapper.formationManager.getUnitForName(e.Attacker.Commander);
			}
			
			UnitInfo atkInfo = UnitInfo.GetUnitWithID(e.Attacker.ID);
			UnityMain.mapper.formationManager.AddApproachFiring(e.Attacker.ID, e.Attacker);//WARNING: HACKISH
			
			if (!checkApproachTip)
			{
				checkApproachTip = true;
				Vector3 hexIndicatorPosition;
				// A deathHex of 0 anchors the tip at the current hex; any other value anchors it
				// at deathHex.
				if (e.Target.deathHex == 0)
					hexIndicatorPosition = (Vector3)UnityMain.mapper.PixelForHex(e.Target.CurrentHex, UnityMain.mapper.game.State.Map.Hexgrid);
				else
					hexIndicatorPosition = (Vector3)UnityMain.mapper.PixelForHex(e.Target.deathHex, UnityMain.mapper.game.State.Map.Hexgrid);
				UnityMain.tutorialController.ShowTip("Approach Fire", new Vector3(hexIndicatorPosition.x, hexIndicatorPosition.y, 0), false);
			}

			CombatView.dirtyApproachFire = true;
			int TargetHex = e.TargetHex;
			// A non-positive target hex falls back to the hex the target died in.
			if (TargetHex <= 0) {
				TargetHex = e.Target.deathHex;	
			}
			mapController.UnitAttacking(e.Attacker, TargetHex);

			Vector2 pixel = UnityMain.mapper.PixelForHex(TargetHex, UnityMain.mapper.game.State.Map.Hexgrid);
			Vector3 posPixel = new Vector3(pixel.x, pixel.y, 0);
			// The chance is clamped to 0..10 and printed with a trailing 0 as a percentage: 7
			// reads "70%", and 0 stays "0%".
			e.ChanceToHit = Mathf.Clamp(e.ChanceToHit, 0, 10);
			
			string chanceToHit = PrintName(e.Attacker) + " approach fired at " + PrintName(e.Target) + " with " + e.Shots + " strength (" + e.ChanceToHit + ((e.ChanceToHit > 0) ? "0" : string.Empty) + "% chance)";
			if (e.ChanceToHit <= 0)
			{
				Debug.LogError("NEGATIVE CHANCE TO HIT: " + e.ChanceToHit + " between " + e.Attacker + " and " + e.Target + " with " + e.Hits + " hits.");
			}
			string readoutText = chanceToHit + " resulting in " + e.Hits + " hits";

			bool anyDamage = false;
			int totalDamage = 0;
			int totalUnit = e.Target.Strength;
			int x = 0;//placeholders
			// A loss is taken only when the approach-loss list is non-empty and the shot had both
			// chance and hits. An entry above 1 shows as one loss and is decremented, so an entry
			// of 3 yields one loss now and stays at 2 for later shots; an entry of 0 or 1 is
			// removed. One pip is removed even when the entry was 0.
			if (e.Target.actualLossesApproach.Count > 0 && e.ChanceToHit > 0 && e.Hits > 0)
			{
				x = e.Target.actualLossesApproach[0];
				if (x > 1)//replace this number with number for fires enough to kill a whole unit
				{
					x = 1; //Replace To Representative SigleHit
					e.Target.actualLossesApproach[0] -= 1;
				}
				else
					e.Target.actualLossesApproach.RemoveAt(0);

				totalUnit -= x;
				e.Target.DamageOnRetreat += x;
				
				UnityMain.mapper.formationManager.AddOneDamage(e.Target, e.Target.ID);
				UnityMain.mapper.formationManager.RemoveOnePip(e.Target.ID);
				if (x > 0)
				{
					anyDamage = true;
					readoutText += " (" + x + " dead"; 
					// e.Hits is reduced here, after the readout has already printed the original
					// hit count.
					e.Hits -= x;
					totalDamage += x;
				}
			}
			// With e.Hits already reduced, this is the original hits minus twice the loss. It only
			// decides whether a demoralization step runs; when a queued entry exists, that entry's
			// value replaces the computed one.
			int demoralized = e.Hits - totalDamage;
			if (demoralized > 0)
			{
				if (e.Target.actualDemoralizationsApproach.Count > 0)
					demoralized = e.Target.actualDemoralizationsApproach[0];
				
				// An entry larger than the remaining strength is capped to that strength, and only
				// that much is deducted from the entry; otherwise the entry is used whole and
				// removed. Example: 3 hits, losses [1], demoralizations [2], strength 5 gives "(1
				// dead, 2 demoralized)." and 3 damage.
				if (demoralized > totalUnit && e.Target.actualDemoralizationsApproach.Count > 0)
				{
					demoralized = totalUnit;
					if (e.Target.actualDemoralizationsApproach.Count > 0)
						demoralized = Mathf.Min(demoralized, e.Target.actualDemoralizationsApproach[0]);
					
					e.Target.actualDemoralizationsApproach[0] -= demoralized;
				}
				else if (e.Target.actualDemoralizationsApproach.Count > 0)
				{
					demoralized = e.Target.actualDemoralizationsApproach[0];
					e.Target.actualDemoralizationsApproach.RemoveAt(0);

				}
				if (demoralized > 0)
				{
					if (anyDamage)
						readoutText += ", ";
					else
						readoutText += " (";
					
					anyDamage = true;
					
					readoutText += demoralized + " demoralized";

					totalDamage += demoralized;
				}
			}
			if (anyDamage)
				readoutText += ")";
			readoutText += ".";

			CombatView.CombatText newText = new CombatView.CombatText(posPixel + new Vector3(74, -5, 20), totalDamage + " Damage", 2.0f, 2);
			// The sound follows the attacker's type first: artillery and cavalry artillery
			// attackers play the artillery sound; otherwise infantry targets play infantry and
			// every other target plays cavalry.
			if (totalDamage > 0)
			{
				CombatView.damageText.Add (newText);
				if(e.Attacker is CavalryArtilleryUnit || e.Attacker is ArtilleryUnit)
					ZALVINIAAudio.instance.Play_DamageTakenArtillery();
				else if(e.Target is InfantryUnit)
					ZALVINIAAudio.instance.Play_DamageTakenInfantry();
				else
					ZALVINIAAudio.instance.Play_DamageTakenCavalry();
			}
			
			if (demoralized > 0)
			{
				UnityMain.mapper.formationManager.SetDemoralization(e.Target, e.Target.ID, demoralized, e.Target.Commander, true);
			}
			
			// Replays keep these lines out of the combat log.
			if (!UnityMain.RunningReplays)
				combatLog.AddLog(readoutText);
		}
	}
	
	/// <summary>
	/// Wraps the commander name in the bracketed colour tags the log text uses, with one colour for
	/// USA and another for every other faction. A null unit gives "NULL".
	/// </summary>
	public static string PrintName(Unit u)
	{
		string coloredName = string.Empty;
		if (u == null)
			return "NULL";
		if (u.Formation.Faction == Formation.FactionType.USA)
			coloredName += "[0000ff]";//"<color=blue>";
		else
			coloredName += "[-][ff0000]";//"<color=red>";
		coloredName += u.Commander + "[-][000000]";//"</color>";
		return coloredName;
	}

	static bool checkCombatTip;
	public void UnitAttacked(object sender, UnitAttackedEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, 1.4f);
				return;
			}

			if (UnityMain.RunningReplays)
			{
				e.Attacker = UnityMain.mapper.formationManager.getUnitForName(e.Attacker.Commander);
				e.Target = UnityMain.mapper.formationManager.getUnitForName(e.Target.Commander);
			}
			
			if (!checkCombatTip)
			{
				checkCombatTip = true;
				Vector3 hexIndicatorPosition;
				if (e.Target.deathHex == 0)
					hexIndicatorPosition = (Vector3)UnityMain.mapper.PixelForHex(e.Target.CurrentHex, UnityMain.mapper.game.State.Map.Hexgrid);
				else
					hexIndicatorPosition = (Vector3)UnityMain.mapper.PixelForHex(e.Target.deathHex, UnityMain.mapper.game.State.Map.Hexgrid);
				UnityMain.tutorialController.ShowTip("Combat Basics", new Vector3(hexIndicatorPosition.x, hexIndicatorPosition.y, 0), false);	
			}
			
			// The round type decides which combat panel is marked dirty.
			if (e.round == CombatRoundType.First)
			{
				CombatView.dirtyCombatPhaseFirst = true;
			}
			else
			{
				CombatView.dirtyCombatPhaseSecond = true;
			}
			
			int TargetHex = e.TargetHex;
			if (TargetHex <= 0) {
				TargetHex = e.Target.deathHex;	
			}
			mapController.UnitAttacking(e.Attacker, TargetHex);

			Vector2 pixel = UnityMain.mapper.PixelForHex(TargetHex, UnityMain.mapper.game.State.Map.Hexgrid);
			Vector3 posPixel = new Vector3(pixel.x, pixel.y, 0);
			e.ChanceToHit = Mathf.Clamp(e.ChanceToHit, 0, 10);
			
			string roundText = string.Empty;
			if (e.round == CombatRoundType.Second)
				roundText = " 2nd round";
			
			string chanceToHit = PrintName(e.Attacker) + roundText + " fired at " + PrintName(e.Target) + ": " + e.Shots + " strength (" + e.ChanceToHit + ((e.ChanceToHit > 0) ? "0" : string.Empty) + "% hit chance)";
			string readoutText = chanceToHit + " resulting in " + e.Hits + " hits";

			bool anyDamage = false;
			int totalDamage = 0;
			// Unlike approach fire, the cap here is the event's attacking strength, and it drops
			// only when a queued loss above 1 is trimmed to 1.
			int totalUnit = e.AttackingStrength;
			int x = 0;//placeholders

			// Queued losses are trimmed as in approach fire, but e.Hits is left unchanged and a
			// chance to hit is not required.
			if (e.Target.actualLossesCombat.Count > 0 && e.Hits > 0)
			{
				x = e.Target.actualLossesCombat[0];
				if (x > 1)//replace this number with number for fires enough to kill a whole unit
				{
					x = 1; //Replace To Representative SigleHit
					totalUnit -= x;
					e.Target.actualLossesCombat[0] -= 1;
				}
				else
					e.Target.actualLossesCombat.RemoveAt(0);

				e.Target.DamageOnRetreat += x;
				UnityMain.mapper.formationManager.AddOneDamage(e.Target, e.Target.ID);
				UnityMain.mapper.formationManager.RemoveOnePip(e.Target.ID);
				if (x > 0)
				{
					anyDamage = true;
					readoutText += " (" + x + " dead"; 
					totalDamage += x;
				}
			}
			// Hits minus the shown loss, capped at totalUnit. When capped, the capped amount is
			// deducted from the first queued entry; below the cap that entry is removed. Example:
			// 4 hits, losses [2], strength 3 gives one loss, a cap of 2, and "(1 dead, 2
			// demoralized)." with 3 damage.
			int demoralized = e.Hits - totalDamage;
			if (demoralized > 0 && totalUnit > 0)
			{
				if (demoralized > totalUnit)
				{
					demoralized = totalUnit;
					if (e.Target.actualDemoralizationsCombat.Count > 0)
						e.Target.actualDemoralizationsCombat[0] -= demoralized;
				}
				else if (e.Target.actualDemoralizationsCombat.Count > 0)
					e.Target.actualDemoralizationsCombat.RemoveAt(0);
					
				if (e.Hits > 0)
				{
					if (anyDamage)
						readoutText += ", ";
					else
						readoutText += " (";
					
					readoutText += demoralized + " demoralized";
					
					// Without a loss the parenthesis is closed here, because the closing step
					// below runs only when a loss was shown.
					if (!anyDamage)
						readoutText += ")";
					
					totalDamage += demoralized;
				}
			}
			if (anyDamage)
				readoutText += ")";
			readoutText += ".";
			
			if (e.Attacker.Commander == "Gamble" && e.Target.Commander == "Davis" && e.round == CombatRoundType.Second)
				Debug.LogError("Gamble event Davis totalDamage: " + totalDamage);

			// Second-round fire shows the raw hit count as damage instead of the computed total.
			if (e.round == CombatRoundType.Second)
				totalDamage = e.Hits;

			CombatView.CombatText newText = new CombatView.CombatText(posPixel + new Vector3(74, -5, 20), totalDamage + " Damage", 2.0f, 2);
			
			if (totalDamage > 0)
			{
				CombatView.damageText.Add (newText);
				if (e.Attacker is CavalryArtilleryUnit || e.Attacker is ArtilleryUnit)
					ZALVINIAAudio.instance.Play_DamageTakenArtillery();
				else if(e.Target is InfantryUnit)
					ZALVINIAAudio.instance.Play_DamageTakenInfantry();
				else
					ZALVINIAAudio.instance.Play_DamageTakenCavalry();
			}

			if (demoralized > 0)
			{
				UnityMain.mapper.formationManager.SetDemoralization(e.Target, e.Target.ID, demoralized, e.Target.Commander, true);
			}
			
			// Called a second time, now with the target's current hex rather than TargetHex.
			mapController.UnitAttacking(e.Attacker, e.Target.CurrentHex);
				
			if (!UnityMain.RunningReplays)
				combatLog.AddLog(readoutText);
			
			// Morale is printed as (Morale + BaseMorale) followed by a 0, so 3 plus 4 reads "70%".
			// The stand or retreat wording follows anyDamage, that is, whether a loss or
			// demoralization was shown.
			string standRetreat = PrintName(e.Target) + "'s Morale is tested (" + (e.Target.Morale + Rules.Instance.BaseMorale) + "0% stand chance): ";
			if (anyDamage)
				standRetreat += e.Target + " retreats.";
			else
				standRetreat += e.Target + " stands.";
			if (!UnityMain.RunningReplays)
				combatLog.AddLog(standRetreat);

			// Targets that took hits are highlighted blue and focused.
			if (e.Hits > 0)
			{
				UnitInfo atkInfo = UnitInfo.GetUnitWithID(e.Target.ID);
				mapController.HighlightUnit(atkInfo, true, new Color(0, 0, 1f));
				mapController.FocusOnUnit(e.Target);
			}
		}
	}
	
	public void UnitHit(object sender, UnitHitEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, 0f);
				return;
			}
			
			// Damage is shown only for units whose Active flag is set; facing is reapplied either
			// way.
			if (e.Unit.Active)
			{
				mapController.ShowUnitDamage(e.Unit, e.Hex);
			}
			
			UnityMain.mapper.formationManager.ApplyFacing();
			
		}
	}

	public void UnitDemoralized(object sender, UnitDemoralizedEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, 0f);
				return;
			}
			
			// Only replays change the unit here, adding the amount to Demoralizations with
			// floating text and a log line. Outside replays only the death counter and the victory
			// bar change.
			if (UnityMain.RunningReplays)
			{
				e.Unit = UnityMain.mapper.formationManager.getUnitForName(e.Unit.Commander);
				int hex = e.Unit.CurrentHex;
				if (hex <= 0) {
					hex = e.Unit.deathHex;
				}
				Vector2 pixel = UnityMain.mapper.PixelForHex(hex, UnityMain.mapper.game.State.Map.Hexgrid);
				Vector3 posPixel = new Vector3(pixel.x, pixel.y, 0);
				CombatView.CombatText newText = new CombatView.CombatText(posPixel, e.Amount.ToString() + " DEMO", 2.0f, 2);
				CombatView.damageText.Add (newText);
				
				e.Unit.Demoralizations += e.Amount;
				UnityMain.mapper.formationManager.SetDemoralization(e.Unit, e.Unit.ID, e.Unit.Demoralizations, e.Unit.Commander, false);
				
				string demoralizedText = PrintName(e.Unit) + " got hit: " + e.Amount + " demoralizations.";
				combatLog.AddLog(demoralizedText);
			}
			
			if (e.Unit.Formation.Faction == Formation.FactionType.USA)
				deathCounter.addedUSADemoralized += e.Amount;
			else
				deathCounter.addedCSADemoralized += e.Amount;
			
			if (boardController != null)
			{
				boardController.UpdateVictoryBar(e.GameState);
			}
		}
	}

	public void UnitLosses(object sender, UnitLossesEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, 0f);
				return;
			}
			
			// Nothing happens on the main thread outside replays. e.Amount expresses the loss as a
			// negative number.
			if (UnityMain.RunningReplays)
			{
				Debug.Log(e.Unit + " b4 hit: " + e.Unit.AttackingStrength + "/" + e.Unit.Strength);
				
				e.Unit = UnityMain.mapper.formationManager.getUnitForName(e.Unit.Commander);
				int hex = e.Unit.CurrentHex;
				if (hex <= 0) {
					hex = e.Unit.deathHex;
				}
				Vector2 pixel = UnityMain.mapper.PixelForHex(hex, UnityMain.mapper.game.State.Map.Hexgrid);
				Vector3 posPixel = new Vector3(pixel.x, pixel.y, 0);
				
				// Strength drops only when it exceeds the loss, and the same amount first comes
				// off demoralizations. With strength 5 and Amount -2, demoralizations drop by up
				// to 2 and strength becomes 3; with strength 2 the unit is unchanged, though the
				// text, log and dead count still record the loss.
				if(e.Unit.Strength > -e.Amount)
				{
					if(e.Unit.Demoralizations > 0)
					{
						int reduceDemo = Mathf.Min(e.Unit.Demoralizations, -e.Amount);
						e.Unit.Demoralizations -= reduceDemo;
					}
					e.Unit.Strength += e.Amount;
				}
				
				CombatView.CombatText newText = new CombatView.CombatText(posPixel, e.Amount.ToString() + " HIT", 2.0f, 2);
				CombatView.damageText.Add (newText);

				Debug.Log(e.Unit + " after hit: " + e.Unit.AttackingStrength + "/" + e.Unit.Strength);
				
				string woundText = PrintName(e.Unit) + " got hit: " + -e.Amount + " damage.";
				combatLog.AddLog(woundText);
				
				if (e.Unit.Formation.Faction == Formation.FactionType.USA)
					deathCounter.addedUSADead += -e.Amount;
				else
					deathCounter.addedCSADead += -e.Amount;
				
				// Pips are redrawn from the resulting strength.
				UnityMain.mapper.formationManager.ChangePipsonUnit(e.Unit.ID, e.Unit.Strength);
			}
		}
	}
	
	public void UnitRallied(object sender, UnitRalliedEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, 0.5f);
				return;
			}
			combatLog.AddLog("Unit Rallied - " + PrintName(e.Unit) + " " + e.pipsRallied + " pips.");
		}
	}
	
	static bool checkShatteredTip;
	public void UnitShattered(object sender, UnitShatteredEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, 2.25f);
				return;
			}
			
			// In replays the live unit is removed from its hex before the counters and visuals
			// run. ShatterFromReplay is applied only after the map object has been removed.
			if (UnityMain.RunningReplays)
			{
				e.Unit = UnityMain.mapper.formationManager.getUnitForName(e.Unit.Commander);
				UnityMain.Instance.game.State.Map.RemoveUnitFromHex(e.Unit);
			}
			
			if (e.Unit.Formation.Faction == Formation.FactionType.USA)
				deathCounter.addedUSAShattered ++;
			else
				deathCounter.addedCSAShattered ++;
			
			// Placed at the unit object's world position, shifted by -3 on z.
			CombatView.CombatText newText = new CombatView.CombatText(UnitInfo.GetUnitWithID(e.Unit.ID).transform.position - new Vector3(0, 0, 3), " SHATTERED", 2.0F, 2);
			ZALVINIAAudio.instance.Play_UnitScattered();
			CombatView.damageText.Add (newText);

			mapController.ShowUnitDeath(e.Unit, e.Hex);
			mapController.FocusOnUnit(e.Unit);
			UnityMain.mapper.RemoveArrowForHex(e.Hex);


			Vector2 pixel = UnityMain.mapper.PixelForHex(e.Unit.CurrentHex, UnityMain.mapper.game.State.Map.Hexgrid);
			Vector3 posPixel = new Vector3(pixel.x, pixel.y, 0);
			
			UnityMain.mapper.RemoveShatterUnit(e.Unit);
			if (UnityMain.RunningReplays)
			{
				UnityMain.Instance.game.State.Map.ShatterFromReplay(e.Unit);
			}
			
			if (!checkShatteredTip)
			{
				checkShatteredTip = true;
				Vector3 hexIndicatorPosition;
				if (e.Unit.deathHex == 0)
					hexIndicatorPosition = (Vector3)UnityMain.mapper.PixelForHex(e.Unit.CurrentHex, UnityMain.mapper.game.State.Map.Hexgrid);
				else
					hexIndicatorPosition = (Vector3)UnityMain.mapper.PixelForHex(e.Unit.deathHex, UnityMain.mapper.game.State.Map.Hexgrid);
				UnityMain.tutorialController.ShowTip("Shattering and Rally", new Vector3(hexIndicatorPosition.x, hexIndicatorPosition.y, 0), false);
			}

			combatLog.AddLog(PrintName(e.Unit) + " shattered.");
			
			if (boardController != null)
			{
				boardController.UpdateVictoryBar(e.GameState);
			}
		}
	}
	
	public void GameOver(object sender, GameOverEventArgs e)
	{
		lock (eventLocker)
		{
			// Off the main thread the event is queued with timing 0.5; the main-thread rerun has
			// nothing more to do.
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, 0.5f);
				return;
			}
		}
	}

	public void UndoEnterMove(object sender, UndoEnterMoveEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, 0.1f);
				return;
			}

			// In replays the unit is swapped for the live one, if found, before its map object is
			// removed and the preview flag cleared.
			if (UnityMain.RunningReplays && UnityMain.mapper.formationManager.getUnitForName(e.Unit.Commander) != null)
			{
				e.Unit = UnityMain.mapper.formationManager.getUnitForName(e.Unit.Commander);
			}
			//THIS IS CALLED FROM UNDO ITEM IN REGULAR GAMES
			reinforcementOnMap = false;
			UnityMain.mapper.RemoveDestroyUnit(e.Unit);
		}
	}
	
	public void PhaseChanged(object sender, PhaseChangedEventArgs e)
	{
		lock (eventLocker)
		{
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, -1f);
				return;
			}

			// Replays set the local phase to the new one before the map controller is allowed to
			// continue.
			if (UnityMain.RunningReplays)
			{
				UnityMain.Instance.game.State.Phase.SetPhase(e.NewPhase);
			}

			mapController.ContinueAfterFeedback = true;
		}
	}

	public void Resync(object sender, ResyncEventArgs e)
	{
		lock (eventLocker)
		{
			// Off the main thread the event is queued; the main-thread rerun does nothing more.
			if (!IsMainThread())
			{
				EnqueueEvent(sender, e, -1f);
				return;
			}
		}
	}

	/// <summary>
	/// No lock or thread check: it sets the board title directly on whatever thread calls it.
	/// </summary>
	public void ReadOut(object sender, ReadOutEventArgs e)
	{
		if (boardController != null)
			boardController.SetReadoutTitle(e.Msg);
	}
}
