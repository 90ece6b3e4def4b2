using System.Collections.Generic;
using System.Linq;

namespace veltatia
{
    /// <summary>
    /// Simple storage class for the small number of GameState variables that change over the course of
    /// a MiniGame.
    /// </summary>
    public class MiniGameState
    {
        // miniGames can end early, with no victor, but the entire battle continues. This is used
        // to say common things like "ADVANCE TO CONTACT!" Normally victory has to depend on unit positions,
        // but this is a simple way to hack it.
        [FullSerializer.fsProperty]
        public VictoryType victory;              
        /// <summary>
        /// Read alongside victory when a minigame ends early without a victor.
        /// </summary>
        [FullSerializer.fsProperty]
        public Formation.FactionType winnerFaction;

		[FullSerializer.fsProperty]
        private ActionList actions;             // currently legal actions
		[FullSerializer.fsProperty]
        public MarkerList markers;
		[FullSerializer.fsProperty]
        public int turn;                       // turn counter
		[FullSerializer.fsProperty]
        private PhaseState phase;              // holds stuff to do with the current game phase
		[FullSerializer.fsProperty]
        private PhaseState restorePhaseState;   // used for the undo button. TURN, RESUPPLY, or BOTH
		[FullSerializer.fsProperty]
        public Formation.FactionType activeFaction;     // faction that is currently choosing its actions (frequently different from phase.ActiveFaction!)

        // serialized variables for dictionaries. I can't get Fullserializer to handle enumerables, so we
        // rebuild the actual dictionaries on each load.
		[FullSerializer.fsProperty]
        public SerializableDictionari<int, Unit> units;
		[FullSerializer.fsProperty]
        public SerializableDictionari<int, Formation.FactionType> ObjectivesOwner;

        // variable that (like the vars above) holds data about things that will change
        // during a game. So it shouldn't be in the BattleMap.
		[FullSerializer.fsProperty]
        public List<Map.ApproachFire> approachFires;

        /// <summary>
        /// default constructor, for fullserializer
        /// </summary>
        public MiniGameState()
        {
        }

        /// <summary>
        /// Create a temporary struct from a GameState, in order to do stuff.
        /// </summary>
        public MiniGameState(GameState bigState)
        {
            // copy over all
            victory = bigState.Victory;
            winnerFaction = bigState.WinnerFaction;

            // Actions are deep-copied because the list holds the action objects themselves, not
            // just references to shared ones.
            actions = bigState.Actions.DeepCopy();      // remember this holds the actions themselves!
            markers = new MarkerList(bigState.Markers);
            turn = bigState.Turn;
            phase = new PhaseState(bigState.Phase);
            if (bigState.RestorePhaseState != null)
            {
                restorePhaseState = new PhaseState(bigState.RestorePhaseState);
            }
            else
            {
                // With no stored undo state, the current phase is copied instead, so
                // RestorePhaseState is never null after this constructor.
                restorePhaseState = new PhaseState(bigState.Phase);
            }
            activeFaction = bigState.ActiveFaction;

            // rebuild dictionaries
            // hack to get dictionaries serialized, while still being able to grab
            // the ids in bigState.Units
            units = new SerializableDictionari<int, Unit>();

            approachFires = new List<Map.ApproachFire>();
            foreach (Map.ApproachFire approach in bigState.Map.ApproachFires)
            {
                // Each approach fire is rebuilt from attacker, defender and modifier, so later
                // changes to the map's list do not reach the snapshot.
                approachFires.Add(new Map.ApproachFire(approach.Attacker, approach.Defender, approach.Modifier));
            }

            foreach ( Unit unit in bigState.Units ) {
                // Exact runtime type is compared, not "is", so a subclass is matched only by its
                // own branch. Because CavalryArtilleryUnit is tested separately, a unit of that
                // type is cloned as itself rather than falling into another branch.
                if ((unit.GetType() == typeof(InfantryUnit)))
                {
                    InfantryUnit newUnit = new InfantryUnit();
                    newUnit.CloneUnit(unit);
                    // Keyed by unit ID; two units with the same ID would make Add fail and abort
                    // the snapshot.
                    units.Add(unit.ID, newUnit);
                }
                else if ((unit.GetType() == typeof(CavalryUnit))) {
                    CavalryUnit newUnit = new CavalryUnit();
                    newUnit.CloneUnit(unit);
                    units.Add(unit.ID, newUnit);
                }
                else if ((unit.GetType() == typeof(CavalryArtilleryUnit)))
                {
                    CavalryArtilleryUnit newUnit = new CavalryArtilleryUnit();
                    newUnit.CloneUnit(unit);
                    units.Add(unit.ID, newUnit);
                }
                else if ((unit.GetType() == typeof(ArtilleryUnit)))
                {
                    ArtilleryUnit newUnit = new ArtilleryUnit();
                    newUnit.CloneUnit(unit);
                    units.Add(unit.ID, newUnit);
                }
                else
                {
                    // Any type not listed above is cloned as a plain Unit, so fields that only
                    // exist on an unlisted subclass are not carried into the snapshot.
                    Unit newUnit = new Unit();
                    newUnit.CloneUnit(unit);
                    units.Add(unit.ID, newUnit);
                }
            }
            ObjectivesOwner = new SerializableDictionari<int, Formation.FactionType>();
            foreach (Map.Objective objective in bigState.Map.Objectives)
            {
                // Keyed by objective hex; two objectives on one hex would make Add fail.
                ObjectivesOwner.Add(objective.Hex, objective.Owner);
            }
        }


        // properties
        internal ActionList Actions
        { get { return actions; } }
        internal PhaseState Phase
        { get { return phase; } }
        internal PhaseState RestorePhaseState
        { get { return restorePhaseState; } }
    }
}
