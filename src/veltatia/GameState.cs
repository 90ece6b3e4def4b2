/*
 * Holds the full state of one game: the scenario, map, units, action history, markers, dice, turn
 * and day counters, phase state and result. It applies and reverts turn-level actions against that
 * state. A game starts either from a scenario constructor or from a deserialized object, which
 * must then go through CleanupLoadedGameState to reload the scenario, rules and map grid and to
 * relink units to formations. StartNewTurn builds the NewTurnAction that DoNewTurnAction or
 * DoNewTurnActionFromReplay apply and UndoNewTurnAction reverses. UndoLastAction only pops actions
 * after committedActionIndex. DeepCopy and RestoreWithMiniState produce and reload snapshots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using FullSerializer;

namespace veltatia {
	[Serializable]
	[System.Xml.Serialization.XmlRoot("veltatia.GameState")]
	public class GameState : IActionHandler {
		#region Fields

		[fsProperty]
		private Queue<GameController.EventRecord> eventQueueMP;
		[fsProperty]
		private int randomSeed;
		[fsProperty]
		public Scenario Scenario;
		[fsProperty]
		private string scenarioName;
		[fsProperty]
		private Map map;
		[fsProperty]
		private GameMeta meta;
        [fsProperty]
        private CombatStageType combatStageR;
		/// <summary>
		/// This field is not serialized. CleanupLoadedGameState sets it to ActionCount, which marks
		/// how much history came from the save.
		/// </summary>
		[NonSerialized]
		int actionCountWhenLoaded;
		[fsProperty]
		private ActionList actions;
		/// <summary>
		/// Holds the index of the last committed action, or -1 when nothing has been committed.
		/// Only actions past it count as undoable.
		/// </summary>
		[fsProperty]
		private int committedActionIndex;
		[fsProperty]
		private MarkerList markers;
		[fsProperty]
		private Dice dice;
		[fsProperty]
		private int turn;
		[fsProperty]
		private int day;
		[fsProperty]
		private PhaseState phaseState;
		[fsProperty]
		private PhaseState restorePhaseState;
		[fsProperty]
		private Formation.FactionType activeFaction;	// USA or CSA
		[fsProperty]
		private List<Unit> units = new List<Unit>();
		/// <summary>
		/// Stays null until the first exit. StrengthPointsExited reads a null map or a missing
		/// faction as 0.
		/// </summary>
		[fsProperty]
		private SerializableDictionari<Formation.FactionType,int> strengthPointsExited;	// keys: Formation.Faction
		[fsProperty]
		private VictoryType victory;
		[fsProperty]
		private Formation.FactionType winnerFaction;

        public int ID;

        [fsProperty]
        bool isFirstTurn = true;

		#endregion Fields

        #region Constructors
        public GameState() {
        }

		// Initialize a scenario
		internal GameState(string scenarioFilename, Formation.FactionType initiatingPlayerFaction) {
			if (initiatingPlayerFaction == Formation.FactionType.Neutral) {
				throw new ArgumentException("Cannot initialize a Scenario with an invalid player faction");
			}

            System.Random r = new System.Random();
            ID = r.Next();

            eventQueueMP = new Queue<GameController.EventRecord>();
			meta = new GameMeta();
			meta.ScenarioFile = scenarioFilename;
			actions = new ActionList();
			committedActionIndex = -1;
			units = new List<Unit>();
			// The same units list is handed to the Scenario constructor and is then walked by the
			// placement loop below.
			Scenario = new Scenario(scenarioFilename, units);
			Rules.Instance.Load(Scenario.RulesFile);
			map = new Map(this);
			markers = new MarkerList();
			dice = new Dice();

			// case of initialization
			Phase = new PhaseState();
			RestorePhaseState = null;
			victory = VictoryType.StillInProgress;
			winnerFaction = Formation.FactionType.Neutral;
			markers.SetInitiativeDictionary(Scenario.GetCombatInitiatives());
			activeFaction = initiatingPlayerFaction;

			// Populate our units with their current information
			foreach (Unit unit in Units) {
				// Only units whose StartingTurn is earlier than the scenario's starting turn are
				// placed and activated here. A unit starting on turn 3 of a scenario that begins
				// on turn 3 waits for DoNewTurnAction, which activates units with StartingTurn <=
				// turn.
				if (unit.StartingTurn < Scenario.StartingTurn) {
					if (!map.PlaceUnit(unit, unit.StartingLocations[0])) {
						UnityEngine.Debug.LogError("Couldn't place " + unit + " at hex: " + unit.StartingLocations[0]);
					}

					// The entry is added only when none exists for that hex, because
					// Dictionary-style Add throws on an existing key.
					if (!map.hexToUnit.ContainsKey(unit.StartingLocations[0])) {
						map.hexToUnit.Add(unit.StartingLocations[0], unit);
					}

					unit.Activate();
				}
			}

        }

		// Initialize a scenario
		public GameState(string scenarioFilename, Formation.FactionType initiatingPlayerFaction, int x) {
			if (initiatingPlayerFaction == Formation.FactionType.Neutral) {
				throw new ArgumentException("Cannot initialize a Scenario with an invalid player faction");
			}
			eventQueueMP = new Queue<GameController.EventRecord>();
			meta = new GameMeta();
			meta.ScenarioFile = scenarioFilename;
			actions = new ActionList();
			committedActionIndex = -1;
			units = new List<Unit>();
			Scenario = new Scenario(scenarioFilename, units);
			Rules.Instance.Load(Scenario.RulesFile);
			map = new Map(this);
			markers = new MarkerList();
			dice = new Dice();

			// case of initialization
			Phase = new PhaseState();
			RestorePhaseState = null;
			victory = VictoryType.StillInProgress;
			winnerFaction = Formation.FactionType.Neutral;
			markers.SetInitiativeDictionary(Scenario.GetCombatInitiatives());
			activeFaction = initiatingPlayerFaction;

		}

        /// <summary>
        /// Builds the snapshot used by DeepCopy. Scenario, map and actions copy themselves, while
        /// phase states, markers and the exited-points map are rebuilt from the originals. ID,
        /// randomSeed, the combat stage and isFirstTurn are not assigned here, so they keep their
        /// field defaults.
        /// </summary>
        private GameState(GameState other) {
            System.Environment.SetEnvironmentVariable("MONO_REFLECTION_SERIALIZER", "yes");
			eventQueueMP = new Queue<GameController.EventRecord>(other.eventQueueMP);
			Phase = new PhaseState(other.Phase);
			RestorePhaseState = other.restorePhaseState == null ? null : new PhaseState(other.restorePhaseState);
			activeFaction = other.activeFaction;

			Scenario = other.Scenario.DeepCopy();
			map = other.map.DeepCopy();
			actions = other.actions.DeepCopy();
			committedActionIndex = other.committedActionIndex;
			markers = new MarkerList(other.markers);
			dice = other.dice; // Random is read-only - no need for alt constructor
			Turn = other.turn;
			day = other.day;
			strengthPointsExited = other.strengthPointsExited == null ? null : new SerializableDictionari<Formation.FactionType, int>(other.strengthPointsExited);
			victory = other.victory;
			winnerFaction = other.winnerFaction;

            // Round-trips the unit list through BinaryFormatter to get units that are separate
            // objects from the original's. This requires Unit and everything it references to be
            // [Serializable].
            using (MemoryStream stream = new MemoryStream()) {
                System.Runtime.Serialization.IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                formatter.Serialize(stream, other.units);
                stream.Seek(0, SeekOrigin.Begin);
                units = (List<Unit>)formatter.Deserialize(stream);
            }

            // Fix up ZOCs
            map.RecalculateZOCs();

			using (MemoryStream stream = new MemoryStream()) {

				System.Runtime.Serialization.IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
				// GameMeta is copied the same way, so the copy's metadata can change without
				// touching the source.
				formatter.Serialize(stream, other.meta);
				stream.Seek(0, SeekOrigin.Begin);
				meta = new GameMeta();
				meta = (GameMeta)formatter.Deserialize(stream);
			}

        }

        #endregion Constructors

		public Queue<GameController.EventRecord> EventQueueMP() { return eventQueueMP; }

        public int RandomSeed() {
            return randomSeed;
        }

        #region Properties

        public Map Map { 
			get { return map; } 
			set { map = value; }
		}

		/// <summary>
		/// Properties marked fsIgnore only expose fsProperty fields, so each value is serialized
		/// once, through its field.
		/// </summary>
		[fsIgnore]
		public GameMeta Meta { 
			get { return meta; } 
			set { meta = value; }
		}

		[fsIgnore]
        public CombatStageType CombatStageP {
            get { return combatStageR; }
            set { combatStageR = value; }
        }

		public int ActionCount {
			// Returns 0 rather than throwing when no action list exists yet.
			get { return actions == null ? 0 : actions.Count; }
		}

		[fsIgnore]
		public int ActionCountWhenLoaded {
			get { return actionCountWhenLoaded; }
			set { actionCountWhenLoaded = value; }
		}

		[fsIgnore]
		public ActionList Actions {
			get { return actions; }
			set { actions = value; }
		}

		[fsIgnore]
		public MarkerList Markers {
			get { return markers; }
			set { markers = value; }
		}

		[fsIgnore]
		public Dice Dice {
			get { return dice; }
			set { dice = value; }
		}

		public int TransientActionCount {
			// Counts consecutive TransientAction entries walking backward from the newest action,
			// and stops at the first non-transient one.
			get {
				int result = 0;
				for (int i = actions.Count - 1; i > 0; i--) {
					if (actions[i] is TransientAction) {
						result++;
					} else {
						break;
					}
				}
				return result;
			}
		}

		[fsIgnore]
		public int Turn {
			get { return turn; }
			set { turn = value; }
		}

		[fsIgnore]
		public int Day {
			get { return day; }
			set { day = value; }
		}

		public HourType TurnType {
			get {
				// A turn counts as Night only when it appears in Scenario.NightTurns; every other
				// turn is Day.
				if (Scenario.NightTurns.Contains(turn)) {
					return HourType.Night;
				}
				return HourType.Day;
			}
		}

		[fsIgnore]
		public PhaseState Phase {
			get { return phaseState; }
			set { phaseState = value; }
		}

		public Unit PhaseSelectedUnit() {
			// The phase stores the selected unit as a SerializableObject holding an int ID. A
			// missing key or a negative ID means no selection.
			SerializableObject selectedUnitIndex = (SerializableObject)Phase["selectedUnit"];
			if (selectedUnitIndex == null) {
				return null;
			}
			int index = selectedUnitIndex.myInt;
			if (index < 0) {
				return null;
			}
			return UnitWithID(index);
		}

		[fsIgnore]
		public PhaseState RestorePhaseState {
			get { return restorePhaseState; }
			set { restorePhaseState = value; }
		}

		[fsIgnore]
		public Formation.FactionType ActiveFaction {
			get { return activeFaction; }
			set { activeFaction = value; }
		}

		[fsIgnore]
		public List<Unit> Units {
			get { return units; }
			set { units = value; }
		}

		[fsIgnore]
		public VictoryType Victory {
			get { return victory; }
			set { victory = value; }
		}

		[fsIgnore]
		public Formation.FactionType WinnerFaction {
			get { return winnerFaction; }
			set { winnerFaction = value; }
		}

		/// <summary>
		/// Collects units whose formation still holds a movement marker, plus the IDs listed in
		/// Phase["unitsAvailable"] resolved through UnitWithID.
		/// </summary>
		public List<Unit> UnitsUnMovedThisTurn() {
			List<Unit> unMovedThisTurn = new List<Unit>();
			// Any unit whose formation is not yet moved this turn is one of those units
			foreach (Formation aFormation in Markers.MovementMarkers) {
				foreach (Unit unit in units) {
					if (unit.Formation.Equals(aFormation)) {
						unMovedThisTurn.Add(unit);
					}
				}
			}
			// Units still available in the current phase are added as well
			if (Phase["unitsAvailable"] != null) {
				foreach (int index in (List<int>)Phase["unitsAvailable"]) {
					unMovedThisTurn.Add(UnitWithID(index));
				}
			}
			return unMovedThisTurn;
		}

		/// <summary>
		/// Adds each turn's minutes from Scenario.MinutesPerTurn to the starting time, and falls
		/// back to 1 minute for turns with no entry. For example, with starting turn 1, entries
		/// {1:60, 2:60} and turn 4, the loop adds 60 + 60 + 1 = 121 minutes. Any turn at or before
		/// the start returns the starting time.
		/// </summary>
		public DateTime DateTimeFromTurn(int turn) {
			int minutesInTurn = 1;
			DateTime result = new DateTime(Scenario.StartingDateTime.Ticks);
			SerializableDictionari<int,int> turnsAndMinutes = Scenario.MinutesPerTurn;
			for (int i = Scenario.StartingTurn; i < turn; i++) {
				if (turnsAndMinutes.TryGetValue(i, out minutesInTurn)) {
					result = result.AddMinutes(minutesInTurn);
				} else {
					result = result.AddMinutes(1);
				}
			}
			return result;
		}

		public List<Unit> ActiveUnits {
			// A new list is built on each read, so callers may modify it freely.
			get {
				List<Unit> result = new List<Unit>();
				foreach (Unit unit in units) {
					if (unit.Active) {
						result.Add(unit);
					}
				}
				return result;
			}
		}

		#endregion Properties

		#region Methods

        /// <summary>
        /// Rebuilds the parts of a deserialized state that are not saved. The order matters: the
        /// Scenario and rules must load before the map grid and before FormationWithID relinks each
        /// unit. ZOCs are recalculated last because placement can move units.
        /// </summary>
        public void CleanupLoadedGameState() {
			actionCountWhenLoaded = ActionCount;
            
            if(meta == null) {
                meta = new GameMeta();
            }
            
			// Dice are always replaced on load rather than taken from the save.
			dice = new Dice();


			if (!string.IsNullOrEmpty(scenarioName))
				meta.ScenarioName = scenarioName;

			// When no scenario file was saved, the scenario name stands in as the file name. Two
			// specific names are mapped to a fixed scenario file.
			if (meta.ScenarioFile == null || meta.ScenarioFile.Length == 0) {
				meta.ScenarioFile = meta.ScenarioName;
				if (meta.ScenarioFile == "Gettysburg Day 1" || meta.ScenarioFile == "Day 1") {
					meta.ScenarioFile = "gettysburg.scn";
				}
			}

			// An empty unit list is passed so that loading the scenario leaves the loaded units
			// untouched.
			Scenario = new Scenario(meta.ScenarioFile, new List<Unit>());
			Rules.Instance.Load(Scenario.RulesFile);
            
            map.LoadHexGridAndObjectives(Scenario.MapFile, Scenario.Objectives);
            // Units that the map reports in removeUnitsOnSameHex are dropped from the game after
            // the grid load.
            foreach (Unit unit in map.removeUnitsOnSameHex) {
                units.Remove(unit);
            }

			foreach (Unit unit in Units) {
				unit.Formation = FormationWithID(unit.FormationID);

                // In multiplayer, a unit that is off the map with a recorded deathHex is shattered
                // through the replay path. Otherwise a unit that is missing from the map, has no
                // deathHex and is outside IsInReinforceHex returns to its first starting location.
                if (unit.CurrentHex == -1 && UnityMain.IsMPGame && unit.deathHex != 0) {
                    map.ShatterFromReplay(unit);
                } else if (!IsInReinforceHex(unit) && map.UnitLocation(unit) == -1 && unit.deathHex == 0) {
					map.MoveUnitToHexInstantly(unit, unit.StartingLocations[0], false);
				}
			}
            map.RecalculateZOCs();
		}

		/// <summary>
		/// Returns true when the unit has no starting locations, or when its first starting
		/// location is one of a fixed set of hex indices. CleanupLoadedGameState skips re-placing
		/// such units.
		/// </summary>
		private bool IsInReinforceHex(Unit u) {
			if (u.StartingLocations == null || u.StartingLocations.Count == 0) {
				return true;
			}

			int hex = u.StartingLocations[0];

			return hex == 629 || hex == 843 || hex == 595 || hex == 385 ||
				hex == 280 || hex == 140 || hex == 35 || hex == 24 || hex == 314 || hex == 867;

		}

		public GameState DeepCopy() { return new GameState(this); }

		/// <summary>
		/// Alpha pairs with USA and Beta with CSA. It is the player's turn when the side whose
		/// player type is "p" is the active faction.
		/// </summary>
		public bool IsPlayerTurn() {
			if (Meta.AlphaPlayerType == "p" && ActiveFaction == Formation.FactionType.USA ||
				Meta.BetaPlayerType == "p" && ActiveFaction == Formation.FactionType.CSA) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns CSA whenever Alpha is not "p", including when neither side is "p".
		/// </summary>
		public Formation.FactionType PlayerFaction() {
			if (Meta.AlphaPlayerType == "p") {
				return Formation.FactionType.USA;
			}
			return Formation.FactionType.CSA;
		}

		/// <summary>
		/// Dispatches on the exact runtime type, so subclasses of ExitAction or NewTurnAction fall
		/// through to the exception.
		/// </summary>
		public void DoAction(Action action) {
			if (action.GetType() == typeof(ExitAction)) {
				DoExitAction((ExitAction)action);
			} else if (action.GetType() == typeof(NewTurnAction)) {
				DoNewTurnAction((NewTurnAction)action);
			} else {
				throw new ArgumentException("Cannot handle action type: " + action.GetType().ToString());
			}
		}

		/// <summary>
		/// The map applies the exit first, and then the unit's Strength is added to its faction's
		/// total. For example, 4 already exited plus a strength-3 unit gives 7.
		/// </summary>
		internal void DoExitAction(ExitAction anAction) {
			map.DoAction(anAction);
			if (strengthPointsExited == null) {
				strengthPointsExited = new SerializableDictionari<Formation.FactionType, int>();
			}
			Unit exitedUnit = anAction.UnitInGameState(this);
			Formation.FactionType faction = exitedUnit.Formation.Faction;
			strengthPointsExited[faction] = StrengthPointsExited(faction) + exitedUnit.Strength;
		}

		/// <summary>
		/// Advances turn and day, clears approach fires on night turns, resets entry data and
		/// reinitializes markers. It then activates every unshattered unit whose StartingTurn has
		/// arrived.
		/// </summary>
		internal void DoNewTurnAction(NewTurnAction anAction) {
			Turn = anAction.Turn;
			if (anAction.NewDay) {
				day++;
			}
			// Remove approach fires from prior night
			if (TurnType == HourType.Night) {
				map.RemoveAllApproachFires();
			}

			map.ResetUnitsEnteredVia();

			markers.Init(Scenario, turn, Dice);
			foreach (Unit u in Units) {
				if (!u.IsShattered && u.StartingTurn <= turn) {
					u.Activate();
					// A unit that just rallied only has its flag cleared this turn, while every
					// other activated unit is marked rested with WasTurn reset.
					if (u.justRallied) {
						UnityEngine.Debug.LogError("Just unrallied: " + u.Commander + " in turn: " + turn);
						u.justRallied = false;
					} else {
						u.Rested = true;
						u.WasTurn = false;
					}
				}
			}
		}

		/// <summary>
		/// Lists units that have both WasTurn and Rested set.
		/// </summary>
		public List<Unit> LogRestedUnits() {
			List<Unit> log = new List<Unit>();
			foreach(Unit u in Units) {
				if (!u.WasTurn) {
						continue;
				}
				
				if (u.Rested) {
					log.Add(u);	
				}
			}

			return log;
		}

		/// <summary>
		/// Matches DoNewTurnAction, except that it leaves justRallied, Rested and WasTurn
		/// untouched.
		/// </summary>
		public void DoNewTurnActionFromReplay(NewTurnAction anAction) {
			Turn = anAction.Turn;
			if (anAction.NewDay) {
				day++;
			}

            // Remove approach fires from prior night
			if (TurnType == HourType.Night) {
				map.RemoveAllApproachFires();
			}

			map.ResetUnitsEnteredVia();

			markers.Init(Scenario, turn, Dice);
			foreach (Unit u in Units) {
				if (!u.IsShattered && u.StartingTurn <= turn) {
					u.Activate();
				}
			}

		}

		/// <summary>
		/// Compares only turn, map, actions, commit index, markers, result, and each unit's ID,
		/// Strength and Demoralizations.
		/// </summary>
		public bool EqualsGameState(GameState anotherState) {
			if (this == anotherState) {
				return true;
			}
			if (anotherState == null) {
				return false;
			}
			if (turn != anotherState.turn) {
				return false;
			}
			if (!map.EqualsMap(anotherState.map)) {
				return false;
			}
			if (!actions.EqualsActionList(anotherState.actions)) {
				return false;
			}
			if (committedActionIndex != anotherState.committedActionIndex) {
				return false;
			}
			if (!markers.EqualsMarkerList(anotherState.markers)) {
				return false;
			}
			if (winnerFaction != anotherState.winnerFaction) {
				return false;
			}
			if (victory != anotherState.victory) {
				return false;
			}
			// Units are paired by list position, so both lists need the same order, and the other
			// state needs at least as many units.
			for (int i = 0; i < Units.Count; i++) {
				Unit myUnit = Units[i];
				Unit anotherUnit = anotherState.Units[i];
				if (myUnit.ID != anotherUnit.ID) {
					return false;
				}
				if (myUnit.Strength != anotherUnit.Strength) {
					return false;
				}
				if (myUnit.Demoralizations != anotherUnit.Demoralizations) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Sums activeVictoryPoints over the active units of the given faction and
		/// shatterVictoryPoints over its shattered units.
		/// </summary>
		public float EvaluateVictoryPoints(Formation.FactionType opposingFaction) {
			float vp = 0;
			foreach (Unit u in ActiveUnits) {
				if (u.Formation.Faction == opposingFaction) {
					vp += u.activeVictoryPoints();
				}
			}
			foreach (Unit u in ExpiredUnits) {
				if (u.Formation.Faction == opposingFaction) {
					vp += u.shatterVictoryPoints();
				}
			}
		
			return vp;
		}

        // Returns the hex indices of a faction's Exit Hexes
        internal List<int> ExitHexes(Formation.FactionType aFaction) {
			if (aFaction == Formation.FactionType.CSA) {
				return Scenario.CSAExitHexes;
			} 
			return Scenario.USAExitHexes;
		}

		public List<Unit> ExpiredUnits {
			get {
				List<Unit> result = new List<Unit>();
				foreach (Unit unit in units) {
					if (unit.IsShattered) {
						result.Add(unit);
					}
				}
				return result;
			}
		}

		public bool FormationHasMovableUnits(Formation aFormation) {
			foreach (Unit unit in ActiveUnits) {
				if (unit.Formation.Equals(aFormation) && unit.Movement > 0 && map.UnitHasLegalMove(unit)) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Looks up the formation by anID and asserts that the formation found carries that same
		/// ID.
		/// </summary>
		public Formation FormationWithID(int anID) {
			Formation formation = this.Scenario.Formations[anID];
			Utilities.DebugAssert(formation.ID == anID, "Formation ID mismatch");
			return formation;
		}

		/// <summary>
		/// Nothing happens when turn is 0 or less. In that case CompletePhaseRestore would set
		/// Phase to the null restore state.
		/// </summary>
		internal void BeginPhaseRestore() {
			if (turn > 0) {
				// stack current phase state temporarily while we restore
				RestorePhaseState = Phase;
				Phase = new PhaseState();
				// The unit picked before a hex query is not saved: restore at its unit query.
				if (restorePhaseState.Query == QueryType.SelectHexForMove || restorePhaseState.Query == QueryType.SelectHexForBombardment || restorePhaseState.Query == QueryType.SelectHexForAdvance)
					restorePhaseState.Query--;
			}
		}

		/// <summary>
		/// Swaps the stashed phase back in and clears the stash. Call this only after
		/// BeginPhaseRestore.
		/// </summary>
		internal void CompletePhaseRestore() {
			Phase = restorePhaseState;
            RestorePhaseState = null;
		}

        public void DeleteRestorePhase() {
            RestorePhaseState = null;
        }

		internal bool PhaseIsCombat() {
			// Every phase other than Movement and CombatInitiative counts as combat.
			if (Phase.Phase == PhaseType.Movement || Phase.Phase == PhaseType.CombatInitiative) {
				return false;
			} 
			return true;
		}

		internal List<Action> GetReplayActions() {
			return actions.GetReplayActions(activeFaction);
		}

		/// <summary>
		/// The hours tip shows on every call except the game's first. The night tip shows whenever
		/// the next turn is a night turn.
		/// </summary>
		internal NewTurnAction StartNewTurn() {
			if (!isFirstTurn) {
                if (UnityMain.tutorialController != null) {
                    UnityMain.tutorialController.ShowHoursTip();
                }
            }
            isFirstTurn = false;
			Utilities.DebugAssert(turn < Scenario.EndingTurn, "Game should never move past last turn in Scenario");
			// A turn of 0 or less starts the scenario, so turn 0 gives Scenario.StartingTurn,
			// while turn 5 gives 6.
			int nextTurn = turn <= 0 ? Scenario.StartingTurn : turn + 1;
			bool newDay = false;
			// A new day begins on the first turn, or after any turn that has a victory check.
			if (nextTurn == Scenario.StartingTurn || Scenario.VictoryCheckOnTurn(turn) != null) {
				newDay = true;
			}
			NewTurnAction newTurnAction;
			if (Scenario.NightTurns.Contains(nextTurn)) {
                // On night turns the current approach fires are stored in the action, which lets
                // UndoNewTurnAction restore them through the map.
                newTurnAction = new NewTurnAction(nextTurn, newDay, map.ApproachFires, markers.Initiative, activeFaction);
                if (UnityMain.tutorialController != null) {
                    UnityMain.tutorialController.ShowNightTip();
                }
			} else {
				newTurnAction = new NewTurnAction(nextTurn, newDay, initiative: markers.Initiative, initiatingFaction: activeFaction);
			}

			return newTurnAction;
		}

		internal int StrengthPointsExited(Formation.FactionType aFaction) {
			if (strengthPointsExited == null || !strengthPointsExited.ContainsKey(aFaction)) {
				return 0;
			}
			return strengthPointsExited[aFaction];
		}

		/// <summary>
		/// For example, an unfinished game on turn 3 in a movement phase reads "Turn 3, " plus the
		/// faction name and " to move.".
		/// </summary>
		public string Summary {
			get {
				if (Victory == VictoryType.StillInProgress) {
					string postfix;
					if (PhaseIsCombat()) {
						postfix = " to fight.";
					} else {
						postfix = " to move.";
					}
					return "Turn " + Turn + ", " + Formation.FactionToString(activeFaction) + postfix;
				}
				if (victory == VictoryType.Draw) {
					return "Game ended in a draw.";
				}
				return "Game over. " + Formation.FactionToString(winnerFaction) + " won.";
			}
		}

		internal void SwitchActiveFaction() {
			if (activeFaction == Formation.FactionType.Neutral) {
				throw new ArgumentException("Cannot switch from an invalid faction");
			}
			// Any non-Neutral value other than USA switches to USA.
			activeFaction = activeFaction == Formation.FactionType.USA ?
				Formation.FactionType.CSA : Formation.FactionType.USA;
		}

		public bool UndoableActionExists() {
			// Only actions after committedActionIndex can be undone.
			return Actions.Count > (committedActionIndex + 1);
		}

		public void ExecuteTransientAction(TransientAction anAction) {
			throw new ArgumentException("Cannot handle transient action: " + anAction);
		}

		public void ExecuteTransientActions() {
			Actions.ExecuteTransientActions();
		}

		/// <summary>
		/// Everything now in the list becomes permanent for UndoLastAction. For example, with 5
		/// actions the index becomes 4, and UndoableActionExists returns false until more are
		/// added.
		/// </summary>
		public void CommitActions() {
			committedActionIndex = Actions.Count - 1;
		}

		/// <summary>
		/// Pops suffix actions until one non-suffix action has been removed, then pops trailing
		/// prefix actions. For example, with the commit index at 3 and actions 4 prefix, 5 main, 6
		/// suffix, it removes 6, then 5, then 4. It never removes actions at or before the commit
		/// index.
		/// </summary>
		public void UndoLastAction() {
			bool complete = false;
			// try to undo last action - if last action is a suffix, undo any compound actions created by it
			while (!complete) {
				if (UndoableActionExists()) {
					Action lastAction = Actions[Actions.Count - 1];
					Game.EventListener.UndoAction(lastAction);
					Actions.Remove(lastAction);
					if (!Action.IsSuffixAction(lastAction)) {
						complete = true;
					}
				} else {
					complete = true;
				}
			}
			// remove any prefix actions that may exist
			complete = false;
			while (!complete) {
				if (UndoableActionExists()) {
					Action lastAction = Actions[Actions.Count - 1];
					if (Action.IsPrefixAction(lastAction)) {
						Game.EventListener.UndoAction(lastAction);
						Actions.Remove(lastAction);
					} else {
						complete = true;
					}
				} else {
					complete = true;
				}
			}
		}

		/// <summary>
		/// Only NewTurnAction can be undone here. Any other type throws.
		/// </summary>
		public void UndoAction(Action anAction) {
			if (anAction.GetType() == typeof(NewTurnAction)) {
				UndoNewTurnAction((NewTurnAction)anAction);
			} else {
				throw new ArgumentException("Cannot undo action type: " + anAction.GetType().ToString());
			}
		}

		/// <summary>
		/// Reverses DoExitAction by restoring the map and subtracting the unit's Strength from its
		/// faction's total.
		/// </summary>
		internal void UndoExitAction(ExitAction anAction) {
			map.UndoAction(anAction);
			Unit exitedUnit = anAction.UnitInGameState(this);
			Formation.FactionType faction = exitedUnit.Formation.Faction;
			Utilities.DebugAssert(StrengthPointsExited(faction) > 0, "Undoing ExitAction when no points exited");
			strengthPointsExited[faction] = StrengthPointsExited(faction) - exitedUnit.Strength;
		}

		private void UndoNewTurnAction(NewTurnAction anAction) {
			// Steps back to the turn before the action and restores approach fires only when the
			// action captured some.
			Turn = anAction.Turn - 1;
			if (anAction.NewDay) {
				day--;
			}
			if (anAction.ApproachFires != null) {
				map.UndoAction(anAction); // restore any removed approach fires
			}
			markers.ResetToAllPulled();
			markers.Initiative = anAction.Initiative;

			// Only units whose StartingTurn equals the undone turn are deactivated, which matches
			// the units that DoNewTurnAction first activated on that turn.
			foreach (Unit u in Units) {
				if (u.StartingTurn == anAction.Turn) {
					u.Deactivate();
				}
			}
		}

		public List<int> UnitIDs(List<Unit> aUnits) {
			List<int> anIDs = new List<int>();
			foreach (Unit unit in aUnits) {
				anIDs.Add(unit.ID);
			}
			return anIDs;
		}

		/// <summary>
		/// Skips IDs whose unit is inactive. An ID with no matching unit throws when Active is read
		/// on the null result. A null list gives an empty result.
		/// </summary>
		public List<Unit> UnitList(List<int> anIndices) {
			List<Unit> unitsList = new List<Unit>();
			if (anIndices != null) {
				foreach (int index in anIndices) {
					if (UnitWithID(index).Active) {
						unitsList.Add(UnitWithID(index));
					}
				}
			}
			return unitsList;
		}

		public void AddUnitInList(Unit u, List<Unit> myList) {
			myList.Add(u);
		}


		/// <summary>
		/// Linear search over units. Returns null when no unit has the ID.
		/// </summary>
		public Unit UnitWithID(int anID) {
			foreach (Unit unit in units) {
				if (unit.ID == anID) {
					return unit;
				}
			}
			return null;
		}


		/// <summary>
		/// Overwrites the state from a snapshot. Unit data is cloned in place from mgs.units keyed
		/// by each unit's ID, so the unit objects themselves are kept. RestorePhaseState is left as
		/// it was when the snapshot has none.
		/// </summary>
		public void RestoreWithMiniState(MiniGameState mgs) {
			victory = mgs.victory;
			winnerFaction = mgs.winnerFaction;
			actions = mgs.Actions.DeepCopy();
			markers = new MarkerList(mgs.markers);
			Turn = mgs.turn;
			Phase = new PhaseState(mgs.Phase);
			if (mgs.RestorePhaseState != null) {
				RestorePhaseState = new PhaseState(mgs.RestorePhaseState);
			}
			activeFaction = mgs.activeFaction;
			foreach (Unit unit in units) {
				unit.CloneUnit(mgs.units[unit.ID]);
			}

			// The hex-to-unit maps are rebuilt from scratch, so only active units with a
			// CurrentHex other than -1 end up on the map.
			Map.hexToUnit = new SerializableDictionari<int, Unit>();
			Map.unitToHex = new SerializableDictionari<Unit, int>();

			foreach (Unit unit in units) {
				if (unit.CurrentHex == -1) continue;
				if (unit.Active) {
					UnityEngine.Debug.Log("State place: " + unit.Commander);
					Map.hexToUnit.Add(unit.CurrentHex, unit);
					Map.unitToHex.Add(unit, unit.CurrentHex);
				}
			}

			// Objective owners come from the snapshot, keyed by each objective's hex.
			foreach (Map.Objective obj in Map.Objectives) {
				obj.Owner = mgs.ObjectivesOwner[obj.Hex];
			}

			// ZOCs are recalculated only after positions and approach fires are restored, and the
			// map is then pointed back at this state.
			Map.RestoreApproachFires(mgs.approachFires);
			Map.RecalculateZOCs();
			Map.SetGameState(this);
		}

		public Marker ActiveMarker() { 
			object marker = Phase["marker"];
			if (marker != null) {
				// Yields null when the stored value is not a Marker.
				return marker as Marker;
			}
			return null;
		}

		public int SelectedSpace() {
			object selectedSpace = Phase["selectedSpace"];
			if (selectedSpace != null) { 
				// -1 means no space is selected.
				return ((SerializableObject) selectedSpace).myInt;
			}
			return -1;
		}

		/// <summary>
		/// Combines the scenario, ID, turn, markers and phase into one line.
		/// </summary>
		public override string ToString() {
			string result = Scenario.ToString();
			result += " ID = " + ID;
			result += " Turn=" + turn;
			result += " " + Markers.ToString();
			result += " " + Phase.ToString();
			return result;
		}
		#endregion Methods
	}
} // veltatia
