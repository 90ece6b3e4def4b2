/*
 * Tracks which unit stands on which hex of the loaded grid and applies every change of position as
 * an Action that can be replayed and undone. DoAction and UndoAction send each action type to a
 * handler, and these handlers keep unitToHex, hexToUnit, the per-faction ZOC counts and the
 * approach-fire list in step with each other. The movement handlers withdraw a unit's ZOC from its
 * old hex before moving it and add the ZOC at the new hex afterwards. Higher-level calls such as
 * MoveUnit, AdvanceUnit and RetreatUnit check legality, build the actions, execute them and return
 * them in an ActionList for the caller to record. Queries for legal moves, rally placements,
 * engagements, line of sight and hit chances all read this shared state. The nested classes are
 * the serializable records (attacks, advances, engagements, objectives) that the map hands out and
 * stores.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FullSerializer;
using UnityEngine;
using WBAB;
using veltatia;
using System.Linq;
using System.Text;
using System.Xml.Serialization;


namespace veltatia
{
    /// <summary>
    /// Holds the positional state of one game. The fields marked NonSerialized (hexgrid, gameState,
    /// unitsExertingZOC) must be set up again after loading, through SetGameState,
    /// LoadHexGridAndObjectives and RecalculateZOCs, before units are moved or queried.
    /// </summary>
    [Serializable]
    public class Map : IActionHandler
    {
        #region Constants
        /// <summary>
        /// Elsewhere in this class, positions are compared against the literal -1 rather than this
        /// constant; both mean a unit off the board. Results of HexNeighbor are also checked
        /// against -1 to skip neighbours that do not exist.
        /// </summary>
        public const int OffBoard = -1;               // unit is no longer in play

        /// <summary>
        /// Named flags passed to MoveUnitByPath so its boolean arguments show intent. Advancing
        /// exempts the step from the ZOC-entry rule in IsMoveLegal and is passed on to the unit's
        /// own legality check.
        /// </summary>
        public const bool Advancing = true;
        public const bool NotAdvancing = false;

        /// <summary>
        /// Retreating makes IsMoveLegal demand at least RetreatPathLength hexes and skip both the
        /// ZOC-entry rule and the unit's own legality check.
        /// </summary>
        public const bool Retreating = true;
        public const bool NotRetreating = false;

        /// <summary>
        /// Undoing makes IsMoveLegal skip UnitCanContinue, the night ZOC rule and the unit's own
        /// check, so a stored path can be replayed backwards even when it would not be legal as a
        /// forward move.
        /// </summary>
        public const bool Undoing = true;
        public const bool NotUndoing = false;
        #endregion

        #region Serializable Fields
        // We keep a mapping between the units that are in play (that are on the map) and the hex at which
        // they are placed.

        [fsIgnore]
        public List<Unit> removeUnitsOnSameHex;                 // if two units are placed in the same hex this will contain the duplicate

        /// <summary>
        /// Set by the GameState constructor or by LoadHexGridAndObjectives, and shared by reference
        /// with clones made by DeepCopy. After the parameterless constructor it stays null until
        /// one of those runs, and every grid query fails until then.
        /// </summary>
        [NonSerialized]
        Hexgrid hexgrid = null;                                 // hexgrid.  Not serialized.

        // We maintain a pointer to the game state to use for replaying moves.
        [NonSerialized]
        private GameState gameState;                            // pointer to gamestate. not serialized

        /// <summary>
        /// Counts the units that entered the map through each hex. DoEnterAction increments the
        /// count and UndoEnterAction decrements it. GetLegalMoves multiplies the entry cost of a
        /// hex by one plus this count, so each entry makes the next one through the same hex
        /// dearer.
        /// </summary>
        public SerializableDictionari<int, int> unitsEnteredVia;             // gets zeroed at NEW TURN
        /// <summary>
        /// The authoritative position of every unit in play: a unit is on the map exactly when it
        /// is a key here. Several units can map to one hex when a friendly unit enters an occupied
        /// hex, while hexToUnit keeps only the first occupant of each hex.
        /// </summary>
        public SerializableDictionari<Unit, int> unitToHex;
        /// <summary>
        /// Reverse index read by UnitAtHex, HexContainsUnit, adjacency, line-of-sight and retreat
        /// logic. A unit that has a position in unitToHex but no slot here is invisible to those
        /// queries.
        /// </summary>
        public SerializableDictionari<int, Unit> hexToUnit;
        /// <summary>
        /// Not serialized, and rebuilt by RecalculateZOCs. RemoveZOC takes units out of a hex's set
        /// but leaves the set in place even when it becomes empty, so the number of keys can exceed
        /// the number of hexes currently under ZOC.
        /// </summary>
        [NonSerialized]
        public SerializableDictionari<int, HashSet<Unit>> unitsExertingZOC;  // Maps hexes to collection of units that exert a ZOC into that hex (= myZOC)

        /// <summary>
        /// A key is present only while its count is at least one, because RemoveZOC deletes a key
        /// when the count reaches zero. FactionExertsZOC relies on this and tests only whether the
        /// key exists. Units of every faction other than CSA are counted in the USA map.
        /// </summary>
        SerializableDictionari<int, int> ZOCextertedCSACount;                   // a count of the number of csa units exerting zoc at a hex
        SerializableDictionari<int, int> ZOCextertedUSACount;                   // a count of the number of usa units exerting zoc at a hex

        /// <summary>
        /// AddApproachFires adds entries when a unit ends its move in an enemy ZOC.
        /// RemoveApproachFires deletes every entry naming a unit whenever that unit moves or leaves
        /// the map.
        /// </summary>
        [fsProperty]
        private List<ApproachFire> approachFires;                    // list of attacks from approaching units into ZOCs AND end movement next to enemies (= attack_list)

        /// <summary>
        /// Filled by SavePreCombatApproachFires and null until then.
        /// PreCombatApproachFiresInvolvingUnit takes entries out of it, so each unit's fires are
        /// handed to at most one retreat, advance or shatter action.
        /// </summary>
        [fsProperty] private List<ApproachFire>
            preCombatApproachFires; // a list made before combat to support undo

        /// <summary>
        /// The GameState constructor copies in only objectives whose aspirant is not USA. The
        /// ownership actions and GetHeldObjectives scan this list.
        /// </summary>
        [fsProperty]
        private List<Objective> objectives;                     // a list of all objectives on the map
        #endregion

        /// <summary>
        /// Creates empty collections only. gameState, hexgrid and preCombatApproachFires stay null,
        /// so a map built this way, as during deserialization, needs SetGameState and
        /// LoadHexGridAndObjectives before any movement or grid query.
        /// </summary>
        public Map()
        {
            unitToHex = new SerializableDictionari<Unit, int>();
            hexToUnit = new SerializableDictionari<int, Unit>();
            unitsEnteredVia = new SerializableDictionari<int, int>();
            unitsExertingZOC = new SerializableDictionari<int, HashSet<Unit>>();
            ZOCextertedCSACount = new SerializableDictionari<int, int>();
            ZOCextertedUSACount = new SerializableDictionari<int, int>();
            approachFires = new List<ApproachFire>();
            objectives = new List<Objective>();
        }

        /// <summary>
        /// Chains to the parameterless constructor for the collections, then loads the grid from
        /// the scenario's map file and fills the objective list from the scenario.
        /// </summary>
        public Map(GameState aState) : this ()
        {
            gameState = aState;
            hexgrid = Hexgrid.Load(aState.Scenario.MapFile);
            objectives.Clear();

            foreach (Objective o in aState.Scenario.Objectives)
            {
                // Objectives sought by USA are left out, so only objectives sought by other
                // factions are tracked. GetHeldObjectives likewise returns nothing for USA.
                if (o.Aspirant == Formation.FactionType.USA) // skip the user objectives for now.
                {
                }
                else
                {
                    objectives.Add(o);
                }
            }
        }

        public Hexgrid Hexgrid
        {
            get { return hexgrid; }
        }

        /// <summary>
        /// Needed after deserialization because gameState is not serialized. Every action handler
        /// resolves its unit through gameState.UnitWithID, and the legality checks pass gameState
        /// on to the units.
        /// </summary>
        public void SetGameState(GameState gameState)
        {
            this.gameState = gameState;
        }

        /// <summary>
        /// Returns a fresh copy of the keys of unitToHex, so a list already handed out is not
        /// affected by later placements or removals.
        /// </summary>
        public List<Unit> UnitsInPlay
        {
            get { return unitToHex.Keys.ToList(); }
        }

        /// <summary>
        /// Yields hex numbers, not units: the CurrentHex of each CSA unit that is a key in
        /// unitToHex. The hex is read from the unit itself rather than from unitToHex.
        /// </summary>
        public List<int> ConfederatesInPlay
        {
            get
            {
                List<Unit> unitsInPlay = unitToHex.Keys.ToList();
                List<int> confedHexes = new List<int>();
                foreach (Unit u in unitsInPlay)
                {
                    if (u.Formation.Faction == Formation.FactionType.CSA)
                    {
                        confedHexes.Add(u.CurrentHex);
                    }
                }

                return confedHexes;
            }
        }

        public List<ApproachFire> ApproachFires
        {
            get { return approachFires; }
            // Replaces the list reference outright. The dictionaries and the undo snapshots are
            // not touched.
            set { approachFires = value; }
        }

        public List<Objective> Objectives
        {
            get { return objectives; }
            set { objectives = value; }
        }

        #region Cloning and validaty tests
        // Make a distinct copy of the Map and all information contained in the map,
        // except for the hexgrid, creating fresh lists and hashtables.
        public Map DeepCopy()
        {
            // The copy is made by a round trip through GameStateXML. The clone then gets a new,
            // empty unitsExertingZOC and the same Hexgrid instance as this map. RecalculateZOCs
            // runs on this map after the serialized text has been taken, so the clone's ZOC sets
            // have to be rebuilt separately before they are queried.
            var clone = GameStateXML.SerializeObject(this, "veltatia.Map");
            RecalculateZOCs();
            var newMap = (Map)GameStateXML.DeserializeObject(clone, "veltatia.Map");

            newMap.unitsExertingZOC = new SerializableDictionari<int, HashSet<Unit>>();
            newMap.hexgrid = hexgrid;

            return newMap;
        }

        /// <summary>
        /// Each entry passes through the ApproachFire constructor, so its Modifier is scaled by
        /// Game.DamagesModifier and clamped to 1..10 once more. The units are kept as the given
        /// references rather than rebound by ID. Every call also writes an error-level log line.
        /// </summary>
        public void RestoreApproachFires(List<ApproachFire> afList)
        {
            Debug.LogError("Restore approach fires!");
            approachFires = new List<ApproachFire>();
            foreach (ApproachFire af in afList)
            {
                var approachFire = new ApproachFire(af.Attacker, af.Defender, af.Modifier);

                approachFires.Add(approachFire);
            }
        }
        #endregion

        #region Change Map state using an action
        /// <summary>
        /// Dispatches on the exact runtime type, so a subclass of one of the listed actions falls
        /// through to the ArgumentException. Action.CurrentAction exposes the action being applied
        /// to code reached from the handler and is cleared once the handler returns. NewTurnAction
        /// is accepted only by UndoAction.
        /// </summary>
        public void DoAction(Action action)
        {
            Action.CurrentAction = action;
            Type actionType = action.GetType();

            if (actionType == typeof(AdvanceAction))
            {
                DoAdvanceAction((AdvanceAction)action);
            }
            else if (actionType == typeof(ChangeOwnershipAction))
            {
                DoChangeOwnershipAction((ChangeOwnershipAction)action);
            }
            else if (actionType == typeof(EnterAction))
            {
                DoEnterAction((EnterAction)action);
            }
            else if (actionType == typeof(ExitAction))
            {
                DoExitAction((ExitAction)action);
            }
            else if (actionType == typeof(MoveAction))
            {
                DoMoveUnit((MoveAction)action);
            }
            else if (actionType == typeof(RetreatAction))
            {
                DoRetreatUnit((RetreatAction)action);
            }
            else if (actionType == typeof(ShatterAction))
            {
                DoShatterAction((ShatterAction)action);
            } 
            else
            {
                throw new ArgumentException("Map class cannot handle " + action);
            }
            Action.CurrentAction = null;
        }

        public bool EqualsMap(Map anotherMap)
        {
            // Both maps' ZOCs are rebuilt first, so the count comparison below reflects current
            // positions rather than leftover empty sets.
            RecalculateZOCs();
            anotherMap.RecalculateZOCs();
            // Reference equality settles the question at once; the remaining checks compare
            // content.
            if (this == anotherMap)
            {
                return true;
            }

            if (anotherMap == null)
            {
                return false;
            }

            if (unitToHex.Count != anotherMap.unitToHex.Count)
            {
                return false;
            }

            // Unit positions are compared exactly, by looking up each of this map's units in the
            // other map. For ZOC sets, approach fires and objectives only the counts are compared,
            // not the entries.
            foreach (var entry in this.unitToHex)
            {
                Unit key = entry.Key;
                int hex = entry.Value;
                int otherHex = anotherMap.unitToHex[key];
                if (hex != otherHex)
                {
                    return false;
                }
            }

            if (unitsExertingZOC.Count != anotherMap.unitsExertingZOC.Count)
            {
                return false;
            }

            if (approachFires.Count != anotherMap.approachFires.Count)
            {
                return false;
            }

            if (objectives.Count != anotherMap.objectives.Count)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes one indexed line per approach fire to System.Console; nothing is written when the
        /// list is empty.
        /// </summary>
        public void LogApproachFires()
        {
            if (approachFires.Count > 0) 
            { 
                for (int i = 0; i < approachFires.Count; i++)
                {
                    System.Console.WriteLine("    " + i + ": " + approachFires[i]);
                }
            }
        }

        /// <summary>
        /// Mirror of DoAction that also accepts NewTurnAction, whose only effect on the map is
        /// restoring the approach fires it recorded. The undo handlers replay stored paths
        /// backwards from where the action left the unit, so actions must be undone in reverse
        /// order of execution for those paths to start where the unit actually stands.
        /// </summary>
        public void UndoAction(Action action)
        {
            Action.CurrentAction = action;
            Type actionType = action.GetType();

            if (actionType == typeof(AdvanceAction))
            {
                UndoAdvanceAction((AdvanceAction)action);
            }
            else if (actionType == typeof(ChangeOwnershipAction))
            {
                UndoChangeOwnershipAction((ChangeOwnershipAction)action);
            }
            else if (actionType == typeof(EnterAction))
            {
                UndoEnterAction((EnterAction)action);
            }
            else if (actionType == typeof(ExitAction))
            {
                UndoExitAction((ExitAction)action);
            }
            else if (actionType == typeof(MoveAction))
            {
                UndoMoveUnit((MoveAction)action);
            }
            else if (actionType == typeof(NewTurnAction))
            {
                UndoNewTurnAction((NewTurnAction)action);
            }
            else if (actionType == typeof(RetreatAction))
            {
                UndoRetreatUnit((RetreatAction)action);
            }
            else if (actionType == typeof(ShatterAction))
            {
                UndoShatterAction((ShatterAction)action);
            }
            else
            {
                throw new ArgumentException("Map class cannot handle " + action);
            }
            Action.CurrentAction = null;
        }

        /// <summary>
        /// Relinks the map to the live game after loading. It reloads the grid, then rebuilds both
        /// position dictionaries with the Unit instances held by gameState, matched by ID, so that
        /// later Equals and reference comparisons against game units succeed. SetGameState must
        /// have been called first. The mapObjectives argument is not read here.
        /// </summary>
        public void LoadHexGridAndObjectives(string filename, List<Objective> mapObjectives)
        {
            removeUnitsOnSameHex = new List<Unit>();
            hexgrid = Hexgrid.Load(filename);

            SerializableDictionari<Unit, int> updateUnitToHex = new SerializableDictionari<Unit, int>();
            SerializableDictionari<int, Unit> updateHexToUnit = new SerializableDictionari<int, Unit>();
            foreach (var value in unitToHex)
            {
                Unit u = value.Key;
                int hex = value.Value;
                Unit mapUnit = gameState.UnitWithID(u.ID);
                // When two units share a hex, the first one enumerated keeps it and the other is
                // left out of both dictionaries. Unless the shared hex is -1, the dropped unit is
                // also logged and listed in removeUnitsOnSameHex.
                if (!updateHexToUnit.ContainsKey(hex))
                {
                    updateUnitToHex.Add(mapUnit, hex);
                    updateHexToUnit.Add(hex, mapUnit);
                }
                else
                {
                    if (hex != -1)
                    {

                        Debug.LogError(updateHexToUnit[hex] + " is in same hex as " + u);
                        removeUnitsOnSameHex.Add(u);
                    }
                }
            }


            unitToHex = updateUnitToHex;
            hexToUnit = updateHexToUnit;

            // Approach fires in both the live list and the pre-combat snapshot are pointed at the
            // same gameState units.
            foreach (var apfire in approachFires)
            {
                apfire.UpdateUnits(gameState);
            }

            if (preCombatApproachFires != null)
            {
                foreach (var apfire in preCombatApproachFires)
                {
                    apfire.UpdateUnits(gameState);
                }
            }

            // The per-hex ZOC sets are left empty; RecalculateZOCs rebuilds them, together with
            // the faction counts, from the new positions.
            unitsExertingZOC = new SerializableDictionari<int, HashSet<Unit>>();
        }
        
        /// <summary>
        /// Returns the Commander of whichever unit hexToUnit holds at hex 157, or the string "-1"
        /// when that hex is empty.
        /// </summary>
        public string Get157()
        {
            if (hexToUnit.ContainsKey(157))
            {
                return hexToUnit[157].Commander;
            }

            return "-1";

        }

        // In order to test non-retreats, a unit continues if any of the following are
        // true:
        //
        // 1) It has MP remaining after the movement in this phase is for a move, and
        // the unit is not inside enemy zoc
        // 2) It has MP remaining after the movement in this phase is
        // for an advance, and the unit is not inside enemy zoc
        // 2) There are no enemy units adjacent.
        public bool UnitCanContinue(Hexgrid.Path path, Unit unit)
        {
            // The checks run in order. An end hex that hexToUnit shows as empty gives true at
            // once. An end hex in enemy ZOC gives false, and so does a path costing more than
            // unit.Movement. Otherwise the method looks for a way onward, as described below.
            int currentHex = path.EndSpace;

            if (!HexContainsUnit(currentHex))
            {
                return true;
            }

            if (FactionExertsZOC(unit.Formation.EnemyFaction, currentHex))
            {
                return false;
            }

            // The path needs at least two hexes because the hex just left is read from path[Count
            // - 2].
            Utilities.DebugAssert(path.Count >= 2, "Neutral path size");


            float moveCost = hexgrid.CostPath(path);
            // 1)
            if (moveCost > unit.Movement)
            {
                return false;
            }

            int endSpace = path.EndSpace;
            int fromHex = path[path.Count - 2];

            // Looks for any on-board neighbour of the end hex, other than the hex just left, that
            // fits in the remaining movement, is a legal single step for the unit and is free of
            // enemy ZOC. Finding one gives true.
            for (int i = 0; i < 6; i++)
            {
                int adjHex = hexgrid.HexNeighbor(endSpace, i);
                if (adjHex == -1 || adjHex == fromHex)
                {
                    continue;
                }

                // The cost of the next step is added to the cost of the whole path. Example:
                // Movement 4, path cost 3 and hexside cost 1 give 4, which still passes the test
                // below.
                float adjHexCost = hexgrid.CostHexsideMovement(new Hexgrid.Hexside(endSpace, adjHex)) + moveCost;
                if (adjHexCost <= unit.Movement)
                {
                    Hexgrid.Path oneMove = new Hexgrid.Path(endSpace);
                    oneMove.Add(adjHex);

                    if (unit.IsMoveLegal(gameState, hexgrid, oneMove, false) && !FactionExertsZOC(unit.Formation.EnemyFaction, adjHex))
                    {
                        return true;
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Checks a single step across the hexside shared by the two hexes, delegating to the
        /// unit's own rules with this map. RetreatUnit uses it to screen each candidate retreat
        /// hex.
        /// </summary>
        public bool UnitCanEnterHexFrom(Unit aUnit, int aNewHex, int aCurrentHex)
        {
            Hexgrid.Hexside hexside = new Hexgrid.Hexside(aCurrentHex, aNewHex);
            return aUnit.IsMoveStepLegal(gameState, this, hexgrid, hexside, aCurrentHex, true);
        }

        /// <summary>
        /// Reads the unit's hex from unitToHex, so the unit must be on the map. Each call adds one
        /// to the faction count of every hex the unit influences, even when the HashSet ignores a
        /// repeated unit. Calls must therefore be paired with RemoveZOC at the same hex: the
        /// handlers call RemoveZOC before changing unitToHex and AddZOC after.
        /// </summary>
        private void AddZOC(Unit unit)
        {
            IEnumerable<int> zocParticipants = ZOCExertedFromHex(unitToHex[unit]);

            foreach (int otherHex in zocParticipants)
            {
                if (!unitsExertingZOC.ContainsKey(otherHex))
                {
                    unitsExertingZOC.Add(otherHex, new HashSet<Unit>());
                }

                
                unitsExertingZOC[otherHex].Add(unit);

                // Every faction other than CSA is counted in the USA map.
                if (unit.Formation.Faction == Formation.FactionType.CSA)
                {
                    int currentCount = 0;
                    // A missing key means no unit of this faction influenced the hex yet, so
                    // counting starts at 1.
                    if(!ZOCextertedCSACount.TryGetValue(otherHex, out currentCount))
                    {
                        ZOCextertedCSACount.Add(otherHex, 1);
                    }
                    else
                    {
                        ZOCextertedCSACount[otherHex] = currentCount + 1;
                    }

                }
                else
                {
                    int currentCount = 0;

                    if (!ZOCextertedUSACount.TryGetValue(otherHex, out currentCount))
                    {
                        ZOCextertedUSACount.Add(otherHex, 1);
                    }
                    else
                    {
                        ZOCextertedUSACount[otherHex] = currentCount + 1;
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes the influenced hexes from the unit's current unitToHex entry, so it must run
        /// before the position changes; run afterwards, it would decrement the counts around the
        /// new hex. Units that are not on the map are ignored.
        /// </summary>
        private void RemoveZOC(Unit unit)
        {
            if (!unitToHex.ContainsKey(unit))
            {
                return;
            }

            foreach (var otherHex in ZOCExertedFromHex(unitToHex[unit]))
            {
                if (unitsExertingZOC.ContainsKey(otherHex))
                {
                    unitsExertingZOC[otherHex].Remove(unit);
                }

                if (unit.Formation.Faction == Formation.FactionType.CSA)
                {
                    int currentCount = 0;

                    if (ZOCextertedCSACount.TryGetValue(otherHex, out currentCount))
                    {
                        --currentCount;

                        // The key is deleted at zero so that FactionExertsZOC, which tests only
                        // whether the key exists, keeps meaning at least one unit.
                        if (currentCount == 0)
                        {
                            ZOCextertedCSACount.Remove(otherHex);
                        }
                        else
                        {
                            ZOCextertedCSACount[otherHex] = currentCount;
                        }
                    }
                }
                else
                {
                    int currentCount = 0;

                    if (ZOCextertedUSACount.TryGetValue(otherHex, out currentCount))
                    {
                        --currentCount;

                        if (currentCount == 0)
                        {
                            ZOCextertedUSACount.Remove(otherHex);
                        }
                        else
                        {
                            ZOCextertedUSACount[otherHex] = currentCount;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Discards all three ZOC structures and rebuilds them from unitToHex. It is needed after
        /// loading and after cloning, and after MoveUnitToHexInstantly, because those do not
        /// maintain ZOC themselves.
        /// </summary>
        public void RecalculateZOCs()
        {
            unitsExertingZOC = new SerializableDictionari<int, HashSet<Unit>>();
            ZOCextertedCSACount = new SerializableDictionari<int, int>();
            ZOCextertedUSACount = new SerializableDictionari<int, int>();
            foreach (var unit in UnitsInPlay)
            {
                AddZOC(unit);
            }
        }

        /// <summary>
        /// Replaces the counter map, so every hex returns to zero entries and entry costs in
        /// GetLegalMoves drop back to their base value.
        /// </summary>
        public void ResetUnitsEnteredVia()
        {
            unitsEnteredVia = new SerializableDictionari<int, int>();
        }

        /// <summary>
        /// Refuses only a hex held by an enemy. With a friendly occupant the new unit is still
        /// added to unitToHex, while hexToUnit keeps the existing occupant. The returned
        /// EnterAction has already been executed; it is returned for the caller to record.
        /// </summary>
        public EnterAction AddUnit(Unit unit, int hex)
        {
            Unit hexUnit = UnitAtHex(hex);
            if (hexUnit != null && hexUnit.Formation.Faction != unit.Formation.Faction)
            {
                throw new ArgumentException("Cannot add a unit on top of enemy " + hexUnit);
            }

            EnterAction action = new EnterAction(unit, hex);
            DoAction(action);

            return action;
        }

        /// <summary>
        /// Sets the owner of every objective at the action's hex, since several objectives can
        /// share a hex, and raises one event per objective when a listener exists.
        /// </summary>
        public void DoChangeOwnershipAction(ChangeOwnershipAction anAction)
        {
            foreach (var currentObjective in objectives)
            {
                if (anAction.Hex == currentObjective.Hex)
                {
                    currentObjective.Owner = anAction.Faction;
                    if (Game.EventListener != null)
                    {
                        Game.EventListener.OwnershipChangedEvent(Game.EventListener,
                            new OwnershipChangedEventArgs(Game.EventListener.State, currentObjective.Hex,
                                currentObjective.Owner));
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the unit through gameState by ID so the map holds the game's own instance.
        /// PlaceUnit records the position and the ZOC, hexToUnit is filled only if the hex is
        /// empty, and the entry counter for the hex rises by one. Approach fires are then added
        /// against the unit if it entered an enemy ZOC.
        /// </summary>
        public void DoEnterAction(EnterAction anAction)
        {
            Unit unit = gameState.UnitWithID(anAction.UnitID);
            PlaceUnit(unit, anAction.Hex);
            if (!hexToUnit.ContainsKey(anAction.Hex))
            {
                hexToUnit.Add(anAction.Hex, unit);
            }
            unitsEnteredVia[anAction.Hex] = UnitsEnteredVia(anAction.Hex) + 1;
            AddApproachFires(unit);
        }

        public void DoExitAction(ExitAction anAction)
        {
            // We don't have to do anything here.  The unit will have already left the map when
            // it was turned on, but we add the exit action for historical accuracy.
        }

        /// <summary>
        /// Returns false, changing nothing, for a hex the grid rejects. It throws if the unit
        /// already has a position; otherwise it records unitToHex and CurrentHex and adds the
        /// unit's ZOC. hexToUnit is left to the callers.
        /// </summary>
        public bool PlaceUnit(Unit unit, int hex)
        {
            if (!hexgrid.IsValidHex(hex))
            {
                return false;
            }

            if (unitToHex.ContainsKey(unit))
            {
                throw new ArgumentException("Cannot add a unit that already exists on the map");
            }

            unitToHex.Add(unit, hex);
            unit.CurrentHex = hex;
            AddZOC(unit);
            return true;
        }

        /// <summary>
        /// Remove the unit from the map (pull it from the table)
        /// </summary>
        /// <param name="unit"></param>
        public void RemoveUnit(Unit unit)
        {
            // The order matters. Approach fires go first, then RemoveZOC while unitToHex still
            // holds the unit's hex, then the dictionary entries. CurrentHex is cleared last
            // because the steps before it read it.
            RemoveApproachFires(unit);
            if (unit.CurrentHex != -1)
            {
                RemoveZOC(unit);
            }
            if (unitToHex.ContainsKey(unit))
                unitToHex.Remove(unit);
            if (unit.CurrentHex != -1)
                hexToUnit.Remove(unit.CurrentHex);
            unit.CurrentHex = -1;
        }

        /// <summary>
        /// Moves a unit along a path using a MoveAction.
        /// 
        /// Add all resulting actions (could be more than one action from the move
        /// if there is an ownership change, for example).
        /// 
        /// Also, track the movement involved as a result of the current unit's movement
        /// Track in ApproachFires the attacks against the current unit.
        /// 
        /// </summary>
        /// <param name="unit"> the unit performing the movement</param>
        /// <param name="path"> the path</param>
        /// <param name="isRetreat"> is this a retreat move</param>
        /// <param name="isAdvance"> is this an advance move </param>
        /// <returns></returns>
        public ActionList MoveUnit(Unit unit, Hexgrid.Path path, bool isRetreat, bool isAdvance)
        {
            // Set to the faction opposing the moving unit: USA for a CSA unit, CSA for any other.
            Formation.FactionType activeFaction = Formation.FactionType.CSA;

            if (unit.Formation.Faction == Formation.FactionType.CSA)
            {
                activeFaction = Formation.FactionType.USA;
            }

            // When that opposing faction is next to the destination during the player's turn, the
            // unit is flagged for the combat preview before the move is even checked.
            if (FactionIsAdjacent(activeFaction, path.LastOne()) && UnityMain.mapper != null && UnityMain.mapper.game.State.IsPlayerTurn())
            {
                CombatPredictions.previewUnit = unit;
                CombatPredictions.DirtyPreviewUnit = true;
            }

            ActionList actions = new ActionList();
            // The action is built before the legality check and before the move, so it captures
            // the approach fires involving the unit at its old position; UndoMoveUnit restores
            // these.
            MoveAction action = new MoveAction(unit, path, ApproachFiresInvolvingUnit(unit));

            // An illegal move returns an empty list and leaves the map untouched, so callers can
            // test Count to see whether anything happened.
            if (!IsMoveLegal(unit, path, isRetreat, isAdvance, false))
            {
                return actions;
            }
            actions.Add(action);
            DoAction(action);
            // Ownership actions follow the MoveAction in the list, so undoing the list in reverse
            // order reverts ownership before moving the unit back.
            AddOwnershipChangesForUnitOnPath(actions, unit, path);
            return actions;
        }

        private void DoMoveUnit(MoveAction anAction)
        {
            // Fixed sequence: announce the chosen space, drop the unit's approach fires and its
            // ZOC at the old hex, and move. MoveUnitByPath checks legality again and throws if the
            // move is illegal. The ZOC and new approach fires are then added at the end hex and
            // the move is announced. The assert confirms that unitToHex now names the path's last
            // hex.
            Unit unit = gameState.UnitWithID(anAction.UnitID);
            if (Game.EventListener != null)
            {
                Game.EventListener.SpaceSelectedForMovementEvent(this,
                    new SpaceSelectedForMovementEventArgs(Game.EventListener.State, anAction.Path.EndSpace));
            }
            RemoveApproachFires(unit);
            RemoveZOC(unit);

            MoveUnitByPath(unit, anAction.Path, Map.NotRetreating, Map.NotAdvancing, Map.NotUndoing);
            Utilities.DebugAssert(unitToHex[unit] == anAction.Path.EndSpace, "Unit did not end up in the last space of the intended movement");

            AddZOC(unit);
            AddApproachFires(unit);
            if (Game.EventListener != null)
            {
                Game.EventListener.UnitMovedEvent(Game.EventListener,
                    new UnitMovedEventArgs(Game.EventListener.State, unit, anAction.Path));
            }
        }

        /// <summary>
        /// Withdraws the unit's approach fires and ZOC but leaves it in unitToHex and hexToUnit. It
        /// is meant to be paired with AddUnitToHex, and the hex is queued for CombatView when that
        /// list exists.
        /// </summary>
        public void RemoveUnitFromHex(Unit u)
        {
            RemoveApproachFires(u);
            RemoveZOC(u);
            if (CombatView.removeThornsForHex != null)
            {
                CombatView.removeThornsForHex.Add(u.CurrentHex);
            }
        }

        /// <summary>
        /// Adds ZOC and approach fires at the unit's current unitToHex hex. Calling it without a
        /// prior RemoveUnitFromHex counts the unit's ZOC twice.
        /// </summary>
        public void AddUnitToHex(Unit u)
        {
            AddZOC(u);
            AddApproachFires(u);
        }

        /// <summary>
        /// The map handles no transient actions, so every call throws.
        /// </summary>
        public void ExecuteTransientAction(TransientAction anAction)
        {
            throw new ArgumentException("Cannot handle transient action: " + anAction);
        }

        /// <summary>
        /// Returns true when the unit has no two-step way out of enemy ZOC. Its neighbours are
        /// split into those free of enemy ZOC (hexArray) and those inside it (zocArray), and with
        /// no free neighbour the answer is true at once.
        /// </summary>
        public bool ExtraRetreatSPTest(Unit unit)
        {
            int hex = unitToHex[unit];
            List<int> hexArray = new List<int>();
            List<int> zocArray = new List<int>();
            for (int i = 0; i < 6; i++)
            {
                int adjHex = hexgrid.HexNeighbor(hex, i);
                if (adjHex != -1 && !FactionExertsZOC(unit.Formation.EnemyFaction, adjHex))
                {
                    hexArray.Add(adjHex);
                }
                else if (adjHex != -1)
                {
                    zocArray.Add(adjHex);
                }
            }

            if (hexArray.Count == 0)
            {
                return true;
            }
            // Any second-step hex that is on the board, not in zocArray, free of enemy ZOC and not
            // the unit's own hex makes the answer false. Example: one free neighbour whose other
            // neighbours are all in enemy ZOC or off the board gives true.
            foreach (int escapeHex in hexArray)
            {


                for (int i = 0; i < 6; i++)
                {

                    int adjHex = hexgrid.HexNeighbor(escapeHex, i);
                    if (adjHex == -1 || zocArray.Contains(adjHex) || FactionExertsZOC(unit.Formation.EnemyFaction, adjHex))
                    {
                        continue;
                    }
                    if (adjHex == hex)
                    {
                        continue;
                    }
                    else
                    {
                        return false;
                    }
                }
            }


            return true;
        }

        public void UndoAdvanceAction(AdvanceAction anAction)
        {
            // Walks the stored path backwards with the retreat and undo flags, which skip the
            // ZOC-entry, night and unit checks in IsMoveLegal. The approach fires saved in the
            // action are restored with units rebound through gameState. HasAdvanced is cleared so
            // DetermineEngagements includes the unit again.
            Unit unit = gameState.UnitWithID(anAction.UnitID);
            RemoveZOC(unit);
            Hexgrid.Path path = new Hexgrid.Path(anAction.Path);
            path.Reverse();
            MoveUnitByPath(unit, path, Map.Retreating, Map.NotAdvancing, Map.Undoing);
            AddZOC(unit);

            AddAndNormalizeApproachFires(anAction.ApproachFires);
            if (Game.EventListener != null)
            {
                Game.EventListener.UnitMovedEvent(Game.EventListener,
                    new UnitMovedEventArgs(Game.EventListener.State, unit, path));
            }

            unit.HasAdvanced = false;
        }

        /// <summary>
        /// The earlier owner is not recorded; the owner is set to the faction opposed to the one in
        /// the action, and an event is raised for each objective at the hex.
        /// </summary>
        public void UndoChangeOwnershipAction(ChangeOwnershipAction anAction)
        {
            foreach (var currentObjective in objectives)
            {
                if (anAction.Hex == currentObjective.Hex)
                {
                    currentObjective.Owner = Formation.FactionOpposedTo(anAction.Faction);
                    if (Game.EventListener != null)
                    {
                        Game.EventListener.OwnershipChangedEvent(Game.EventListener,
                            new OwnershipChangedEventArgs(Game.EventListener.State, currentObjective.Hex,
                                currentObjective.Owner));
                    }
                }
            }
        }

        /// <summary>
        /// Membership test against a fixed set of hex numbers. GetLegalMoves drops these hexes from
        /// the reachable destinations.
        /// </summary>
        public bool IsReinforceHex(int startH)
        {
            return startH == 629 || startH == 843 || startH == 595 || startH == 385 || startH == 280 || startH == 140 ||
                   startH == 35 || startH == 24 || startH == 314 || startH == 867;
        }

        /// <summary>
        /// Unknown unit IDs are ignored. Removing the unit also withdraws its ZOC and approach
        /// fires, and the entry counter for the hex drops by one so later entry costs in
        /// GetLegalMoves fall back.
        /// </summary>
        private void UndoEnterAction(EnterAction anAction)
        {
            Unit unit = gameState.UnitWithID(anAction.UnitID);
            if (unit == null)
            {
                return;
            }
            RemoveUnit(unit);
            unitsEnteredVia[anAction.Hex] = UnitsEnteredVia(anAction.Hex) - 1;
            if (Game.EventListener != null)
            {
                Game.EventListener.UndoEnterMoveEvent(Game.EventListener,
                    new UndoEnterMoveEventArgs(Game.EventListener.State, unit));
            }
        }

        public void UndoExitAction(ExitAction anAction)
        {
            // We don't have to do anything here, either.  The game tracks whether a unit has been taken off the board.
        }

        private void UndoMoveUnit(MoveAction anAction)
        {
            // Logs and returns when the ID resolves to no unit. The reversed path is applied with
            // only the undo flag, so the ZOC-entry rule for ordinary moves still applies to it.
            // The approach fires recorded when the move was made are re-added with their units
            // rebound.
            Unit unit = gameState.UnitWithID(anAction.UnitID);
            if (unit == null)
            {
                Debug.LogError("Cannot undo unit movement. There was no prior unit moved.");
                return;
            }
            RemoveApproachFires(unit);
            RemoveZOC(unit);
            Hexgrid.Path path = new Hexgrid.Path(anAction.Path);
            path.Reverse();
            MoveUnitByPath(unit, path, Map.NotRetreating, Map.NotAdvancing, Map.Undoing);
            AddZOC(unit);

            AddAndNormalizeApproachFires(anAction.ApproachFires);
            if (Game.EventListener != null)
            {
                Game.EventListener.UnitMovedEvent(Game.EventListener,
                    new UnitMovedEventArgs(Game.EventListener.State, unit, path));
            }
        }

        /// <summary>
        /// Do the retreat action and handle it by removing old approaches and adding new ones appropriately
        /// </summary>
        /// <param name="action"></param>
        private void DoRetreatUnit(RetreatAction action)
        {
            // No approach fires are added at the end hex: the closing assert requires the retreat
            // to finish outside every enemy unit's ZOC, so none would arise. The event reports
            // whether the retreat was voluntary.
            Unit unit = gameState.UnitWithID(action.UnitID);
            RemoveApproachFires(unit);
            RemoveZOC(unit);
            MoveUnitByPath(unit, action.Path, Map.Retreating, Map.NotAdvancing, Map.NotUndoing);
            Utilities.DebugAssert(unitToHex[unit] == action.Path.EndSpace, "Unit did not end up in the last space of the intended movement");

            AddZOC(unit);
            if (Game.EventListener != null)
            {
                Game.EventListener.UnitRetreatedEvent(Game.EventListener,
                    new UnitRetreatedEventArgs(Game.EventListener.State, unit, action.Path, action.IsVoluntary));
            }
            Utilities.DebugAssert(UnitsExertingZOC(unitToHex[unit]).Where(neighbor => neighbor.Formation.Faction == unit.Formation.EnemyFaction).Count() == 0, "Retreating units cannot end retreat in enemy ZOC");
        }

        public void DoShatterAction(ShatterAction anAction)
        {
            // deathHex and the location are captured before RemoveUnit resets CurrentHex to -1,
            // and the event reports that location. The hexToUnit entry is removed through
            // unitToHex first, so the unit must still be on the map.
            Unit unit = gameState.UnitWithID(anAction.UnitID);
            unit.deathHex = unit.CurrentHex;
            int unitLocation = UnitLocation(unit);
            unit.Deactivate();
            hexToUnit.Remove(unitToHex[unit]);
            RemoveUnit(unit);
            if (Game.EventListener != null)
            {
                Game.EventListener.UnitShatteredEvent(Game.EventListener,
                    new UnitShatteredEventArgs(Game.EventListener.State, unit, unitLocation));
            }
        }
        
        /// <summary>
        /// Replay variant that raises no event and creates no action. Demoralizations are set equal
        /// to Strength, and the hexToUnit removal is skipped for a unit already at -1.
        /// </summary>
        public void ShatterFromReplay(Unit u)
        {
            u.Demoralizations = u.Strength;
            u.deathHex = u.CurrentHex;
            u.Deactivate();
            if (u.CurrentHex != -1)
            {
                hexToUnit.Remove(unitToHex[u]);
            }
            RemoveUnit(u);
        }
        
        private void UndoNewTurnAction(NewTurnAction anAction)
        {
            // When fires were recorded, the current list is replaced by them rather than merged
            // with them; when none were recorded, the list is left as it is.
            if (anAction.ApproachFires != null)
            {
                approachFires = new List<ApproachFire>();
                AddAndNormalizeApproachFires(anAction.ApproachFires.ToList());
            }
        }

        private void UndoRetreatUnit(RetreatAction anAction)
        {
            // Same reverse replay as UndoAdvanceAction: the ZOC is moved with the unit and the
            // pre-combat fires stored in the retreat action are restored.
            Unit unit = gameState.UnitWithID(anAction.UnitID);
            RemoveZOC(unit);
            Hexgrid.Path path = new Hexgrid.Path(anAction.Path);
            path.Reverse();
            MoveUnitByPath(unit, path, Map.Retreating, Map.NotAdvancing, Map.Undoing);
            AddZOC(unit);

            AddAndNormalizeApproachFires(anAction.ApproachFires);
            if (Game.EventListener != null)
            {
                Game.EventListener.UnitMovedEvent(Game.EventListener,
                    new UnitMovedEventArgs(Game.EventListener.State, unit, path));
            }
        }

        public void UndoShatterAction(ShatterAction anAction)
        {
            // Reactivates the unit and places it back on the recorded hex, taking the hexToUnit
            // slot only if it is free, then restores the fires recorded with the shatter.
            // PlaceUnit throws if the unit still has a position.
            Unit unit = gameState.UnitWithID(anAction.UnitID);
            unit.Activate();
            PlaceUnit(unit, anAction.Hex);
            if (!hexToUnit.ContainsKey(anAction.Hex))
            {
                hexToUnit.Add(anAction.Hex, unit);
            }
            AddAndNormalizeApproachFires(anAction.ApproachFires);

            Utilities.DebugAssert(UnitLocation(unit) == anAction.Hex, "Unit not replaced");
        }

        #endregion

        #region Private internal movement
        /// <summary>
        /// Advance a unit we need to keep track of who entered the enemy hex first
        /// And this is part of what we need to undo.
        /// </summary>
        /// <param name="anAdvance"></param>
        /// <returns></returns>
        public ActionList AdvanceUnit(Advance anAdvance)
        {
            // An advance is exactly one step, so the path must hold only the attacker's hex and
            // the target hex.
            if (anAdvance.Path.Count != 2)
            {
                throw new ArgumentException("Advance after combat moves can only be one space");
            }

            if (!unitToHex.ContainsKey(anAdvance.Attacker))
            {
                throw new ArgumentException("Unit must exist on the map");
            }

            ActionList actions = new ActionList();

            // The attacker's pre-combat approach fires are taken out of the saved snapshot and
            // stored in the action so an undo can restore them.
            AdvanceAction action = new AdvanceAction(anAdvance.Attacker, anAdvance.Path,
                PreCombatApproachFiresInvolvingUnit(anAdvance.Attacker));

            DoAction(action);
            actions.Add(action);
            AddOwnershipChangesForUnitOnPath(actions, anAdvance.Attacker, anAdvance.Path);

            return actions;
        }

        public void DoAdvanceAction(AdvanceAction anAction)
        {
            // Same remove-move-add sequence as a move, but with the advance flag, which exempts
            // the step from the ZOC-entry rule. No approach fires are added afterwards.
            Unit unit = gameState.UnitWithID(anAction.UnitID);
            if (Game.EventListener != null)
            {
                Game.EventListener.SpaceSelectedForAdvanceEvent(Game.EventListener,
                    new SpaceSelectedForAdvanceEventArgs(Game.EventListener.State, anAction.Path.EndSpace, unit,
                        anAction.Path.EndSpace));
            }

            RemoveApproachFires(unit);
            RemoveZOC(unit);
            MoveUnitByPath(unit, anAction.Path, Map.NotRetreating, Map.Advancing, Map.NotUndoing);
            Utilities.DebugAssert(unitToHex[unit] == anAction.Path.EndSpace, "Unit did not end up in the last space of the intended movement");

            AddZOC(unit); // whether in the advance or postadvance we want to add the ZOC

            // HasAdvanced then excludes the unit from DetermineEngagements until UndoAdvanceAction
            // clears it.
            unit.HasAdvanced = true;
            if (Game.EventListener != null)
            {
                Game.EventListener.UnitAdvancedEvent(Game.EventListener,
                    new UnitAdvancedEventArgs(Game.EventListener.State, unit, anAction.Path));
            }
        }

        /// <summary>
        /// Move unit along path.
        /// according to the rules, it should always move along the path you give it,
        /// so if it were to end somewhere weird, something is horribly broken
        /// in the game. Not checking those conditions, therefore.
        /// </summary>
        /// <param name="unit"></param>
        /// <param name="path"></param>
        /// <param name="isRetreating"></param>
        /// <param name="isAdvancing"></param>
        /// <param name="anUndo"></param>
        void MoveUnitByPath(Unit unit, Hexgrid.Path path, bool isRetreating, bool isAdvancing, bool anUndo)
        {
            // Only the end of the path is recorded; the hexes in between never appear in
            // hexToUnit. ZOC and approach fires are left to the caller, which must remove them
            // before this call and add them after.
            if (!unitToHex.ContainsKey(unit))
            {
                throw new ArgumentException("Cannot move a unit that does not exist on the map");
            }

            if (!IsMoveLegal(unit, path, isRetreating, isAdvancing, anUndo))
            {
                IsMoveLegal(unit, path, isRetreating, isAdvancing, anUndo);
                throw new ArgumentException("Attempting to make an illegal move");
            }

            unitToHex[unit] = path.EndSpace;
            unit.CurrentHex = path.EndSpace;

            // The start slot is freed only if it names this unit, and the end slot is taken only
            // if the hex is empty, so a friendly unit already holding either slot keeps it.
            Unit unitAtOldHex = UnitAtHex(path.StartingSpace);
            if (unitAtOldHex != null && unitAtOldHex.ID == unit.ID)
            {
                hexToUnit.Remove(path.StartingSpace);
            }

            if (!hexToUnit.ContainsKey(path.EndSpace))
            {
                hexToUnit.Add(path.EndSpace, unit);
                if (path.EndSpace == 157)
                {
                    Debug.LogError("Puttin in 157 --1 " + hexToUnit[path.EndSpace].Commander);
                }
            }
        }

        /// <summary>
        /// Places a unit without legality checks and without touching ZOC or approach fires. If the
        /// target hex is already a key in hexToUnit, the unit is repositioned only when it is that
        /// occupant or force is set, and the method returns false either way.
        /// </summary>
        public bool MoveUnitToHexInstantly(Unit unit, int hex, bool force = false)
        {
            if (hexToUnit.ContainsKey(hex))
            {
                if (Equals(hexToUnit[hex], unit) || force)
                {
                    if (Equals(hexToUnit[hex], unit))
                    {
                        RemoveAllHexToUnit(unit);
                        hexToUnit.Add(hex, unit);
                    }
                    else
                    {
                        hexToUnit[hex] = unit;
                    }

                    unit.CurrentHex = hex;
                    unitToHex[unit] = hex;
                }

                return false;
            }
            // Otherwise every hexToUnit entry naming the unit is cleared. Hex -1 takes the unit
            // out of unitToHex and returns false; any other hex records it in both dictionaries
            // and returns true.
            RemoveAllHexToUnit(unit);
            unit.CurrentHex = hex;
            if (hex == -1)
            {
                unitToHex.Remove(unit);
                return false;
            }

            unitToHex[unit] = hex;
            hexToUnit.Add(hex, unit);
            return true;
        }

        void RemoveAllHexToUnit(Unit u)
        {
            // The matching entries are collected with ToList first, because removing from the
            // dictionary while enumerating it would throw.
            var itemsToRemove = hexToUnit.Where(kvp => Equals(kvp.Value, u)).ToList();
            foreach (var kvp in itemsToRemove)
            {
                hexToUnit.Remove(kvp.Key);
            }
        }

        public bool IsMoveLegal(Unit unit, Hexgrid.Path path, bool retreat, bool advance, bool anUndo)
        {
            // The checks run in order and stop at the first failure: null arguments, a path
            // without a step, a retreat shorter than RetreatPathLength, any hex off the grid,
            // UnitCanContinue and the night rule unless undoing, the ZOC-entry rule for ordinary
            // moves, hexside passability, and last the unit's own rules unless retreating or
            // undoing.
            if (unit == null || unit.Formation == null || path == null)
            {
                return false;
            }

            // A path of one hex has no step, so it is never a move.
            if (path.Count <= 1)
            {
                return false;
            }

            if (retreat && path.Count < Rules.Instance.RetreatPathLength)
            {
                return false;
            }

            foreach (int hex in path) // check to see if the hexes in the path are valid
            {
                if (!hexgrid.IsValidHex(hex))
                {
                    return false;
                }
            }

            // Undo replays skip the onward-movement test because they restore a position that
            // existed before.
            if (!anUndo)
            {
                bool result = UnitCanContinue(path, unit);
                if (result)
                {
                }
                else
                {
                    result = UnitCanContinue(path, unit);
                }

                if (!result)
                {
                    return false;
                }
            }

            // At night a move that is not an undo may not finish in enemy ZOC, whatever kind of
            // move it is.
            if (gameState.TurnType == HourType.Night && !anUndo)
            {
                if (FactionExertsZOC(unit.Formation.EnemyFaction, path.LastOne()))
                {
                    return false;
                }
            }

            // For ordinary moves an enemy-ZOC hex may appear only as the last hex, and not at all
            // if the move starts in enemy ZOC. Example: path a, b, c with only c in ZOC is
            // allowed; b in ZOC, or both a and c in ZOC, is rejected.
            if (!retreat && !advance)
            {
                bool prevHexZOC = FactionExertsZOC(unit.Formation.EnemyFaction, path.StartingSpace);
                for (int i = 1; i < path.Count; i++)
                {
                    if (FactionExertsZOC(unit.Formation.EnemyFaction, path[i]))
                    {
                        if (prevHexZOC)
                        {
                            return false;
                        }
                        if (path[i] != path.EndSpace) //if you are stopping in 
                        { //a hex with the zoc (advancing), it is 
                          //ok to exit with ZOC
                            return false;
                        }
                    }
                }
            }


            // there are no edges that need to be crossed that do not allow movement into them
            if (!hexgrid.IsValidPath(path))
            {
                return false;
            }

            // The unit's own rules are consulted only for ordinary moves and advances; retreats
            // and undos rely on the checks above.
            if (!unit.IsMoveLegal(gameState, hexgrid, path, advance) && !retreat && !anUndo)
            {
                return false;
            }

            return true;
        }

        #region ZOC
        /// <summary>
        /// Every hex of the path, including the starting hex, is checked against every objective.
        /// Each action is executed at once, so an objective crossed twice yields one action,
        /// because its owner already matches on the second visit.
        /// </summary>
        private void AddOwnershipChangesForUnitOnPath(ActionList aList, Unit aUnit, Hexgrid.Path aPath)
        {
            foreach (int hex in aPath)
            {
                foreach (Objective objective in objectives)
                {
                    if (hex == objective.Hex && objective.Owner != aUnit.Formation.Faction)
                    {
                        ChangeOwnershipAction ownershipAction = new ChangeOwnershipAction(hex, aUnit.Formation.Faction);
                        DoAction(ownershipAction);
                        aList.Add(ownershipAction);
                    }
                }
            }
        }

        private void AddAndNormalizeApproachFires(List<ApproachFire> anApproachFires)
        {
            // Null is ignored. Attacker and defender are first replaced by the gameState instances
            // with the same IDs, then the list is merged through the overload that checks for
            // duplicates.
            if (anApproachFires == null)
            {
                return;
            }

            foreach (ApproachFire approachFire in anApproachFires)
            {
                approachFire.UpdateUnits(gameState);
            }

            AddApproachFires(anApproachFires);
        }

        /// <summary>
        /// For each enemy unit exerting ZOC into the unit's hex, records an approach fire whose
        /// modifier is the direct-fire hit chance plus the rule's approaching-fire modifier. No
        /// duplicate check is made here.
        /// </summary>
        private void AddApproachFires(Unit unit)
        {
            foreach (Unit enemy in UnitsExertingZOC(unitToHex[unit]))
            {
                if (enemy.Formation.Faction == unit.Formation.EnemyFaction)
                {
                    int chance = DetermineChanceToHit(enemy, unit, AttackType.DirectFire);
                    // The rule modifier is scaled by Game.ApproachDamageModifier, floored and
                    // clamped to 1..10, and the Attack constructor then scales the sum by
                    // Game.DamagesModifier and clamps it again. Example: chance 5, rule 2 and
                    // scale 1.5 give 3 and a sum of 8, which stays 8 with a DamagesModifier of 1.
                    int modifier = Rules.Instance.ApproachingFireModifier;
                    modifier = Mathf.FloorToInt(modifier * Game.ApproachDamageModifier);
                    modifier = Mathf.Clamp(modifier, 1, 10);
                    approachFires.Add(new ApproachFire(enemy, unit, chance + modifier));
                    // The listener is told to drop the attacks it holds for that enemy.
                    Game.EventListener.RemoveAttacksForUnit(enemy);
                }
            }
        }

        /// <summary>
        /// Merges by attacker and defender: a fire is skipped when the list already holds one for
        /// the same pair, whatever its modifier. The comparison uses Unit.Equals, so units are best
        /// rebound first, as AddAndNormalizeApproachFires does.
        /// </summary>
        public void AddApproachFires(List<ApproachFire> anApproachFires)
        {
            if (anApproachFires == null)
            {
                return;
            }

            foreach (ApproachFire approachFire in anApproachFires)
            {
                bool alreadyPresent = false;
                foreach (ApproachFire existing in approachFires)
                {
                    if (approachFire.Attacker.Equals(existing.Attacker) && approachFire.Defender.Equals(existing.Defender))
                    {
                        alreadyPresent = true;
                        break;
                    }
                }

                if (!alreadyPresent)
                {
                    Debug.LogError("ADDY ATT");
                    approachFires.Add(approachFire);
                }
            }
        }

        private List<ApproachFire> ApproachFiresInvolvingUnit(Unit aUnit)
        {
            // A unit is involved whether it is firing or being fired on.
            return approachFires.FindAll(x => x.Attacker.Equals(aUnit) || x.Defender.Equals(aUnit));
        }

        /// <summary>
        /// Returns null when no snapshot was saved. Otherwise it returns the fires naming the unit
        /// and removes them from the snapshot, so a second call for the same unit returns an empty
        /// list.
        /// </summary>
        public List<ApproachFire> PreCombatApproachFiresInvolvingUnit(Unit aUnit)
        {
            if (preCombatApproachFires == null)
            {
                return null;
            }

            List<ApproachFire> involved = preCombatApproachFires.FindAll(x => x.Attacker.Equals(aUnit) || x.Defender.Equals(aUnit));
            preCombatApproachFires.RemoveAll(x => x.Attacker.Equals(aUnit) || x.Defender.Equals(aUnit));
            return involved;
        }

        public void RemoveAllApproachFires()
        {
            // Clears in place, so any holder of the list reference sees it empty too.
            approachFires.Clear();
        }

        private void RemoveApproachFires(Unit unit)
        {
            // Before anything is removed, the listener is told to drop the attacks of every unit
            // firing on this one. Every fire naming the unit on either side is then deleted.
            foreach (ApproachFire approachFire in ApproachFires)
            {
                if (Equals(approachFire.Defender, unit))
                {
                    Game.EventListener.RemoveAttacksForUnit(approachFire.Attacker);
                }
            }

            approachFires.RemoveAll(x => x.Attacker.Equals(unit) || x.Defender.Equals(unit));
        }

        public List<Engagement> DetermineEngagements(CombatRoundType aRound, Formation.FactionType attacker)
        {
            // Builds one attack for each ordered pair of adjacent enemy units, so two adjacent
            // enemies A and B give both A on B and B on A. Units that opted out or advanced are
            // skipped on either side, and units flagged initiatedCombatSecond are skipped as
            // attackers.
            List<Engagement> engagements = new List<Engagement>();
            List<Attack> attacks = new List<Attack>();

            foreach (Unit unit in UnitsInPlay)
            {
                if (unit.initiatedCombatSecond || unit.OptedOutOfCombat || unit.HasAdvanced)
                {
                    continue;
                }

                foreach (Unit adjacentUnit in UnitsAdjacent(unitToHex[unit]))
                {
                    if (adjacentUnit.OptedOutOfCombat || adjacentUnit.HasAdvanced)
                    {
                        continue;
                    }

                    if (adjacentUnit.Formation.Faction == unit.Formation.EnemyFaction)
                    {
                        int chance = DetermineChanceToHit(unit, adjacentUnit, AttackType.DirectFire);
                        attacks.Add(new Attack(unit, adjacentUnit, chance));
                    }
                }
            }

            // Attacks are grouped into engagements that share any unit. An attack touching no
            // group starts one, touching one joins it, and touching several merges them. Example:
            // A on B and C on D form two groups; B on C touches both and merges them.
            foreach (Attack attack in attacks)
            {
                List<Engagement> touchingEngagements = new List<Engagement>();
                foreach (Engagement engagement in engagements)
                {
                    foreach (Attack existing in engagement)
                    {
                        if (existing.Attacker.Equals(attack.Attacker) || existing.Attacker.Equals(attack.Defender) ||
                            existing.Defender.Equals(attack.Attacker) || existing.Defender.Equals(attack.Defender))
                        {
                            touchingEngagements.Add(engagement);
                            break;
                        }
                    }
                }

                Engagement target;
                if (touchingEngagements.Count == 0)
                {
                    target = new Engagement();
                    engagements.Add(target);
                }
                else if (touchingEngagements.Count == 1)
                {
                    target = touchingEngagements[0];
                }
                else
                {
                    // The later groups are folded into the first touching group and dropped from
                    // the result, so each unit appears in at most one engagement.
                    for (int i = touchingEngagements.Count - 1; i > 0; i--)
                    {
                        touchingEngagements[0].AddRange(touchingEngagements[i]);
                        engagements.Remove(touchingEngagements[i]);
                    }

                    target = touchingEngagements[0];
                }

                target.Add(attack);
            }

            // In the second round, only engagements are kept in which some unit of the given
            // faction initiated combat first, has not fought a second round and has not advanced.
            // The Contains check compares by reference, since Engagement does not override Equals.
            if (aRound == CombatRoundType.Second)
            {
                Utilities.DebugAssert(attacker != Formation.FactionType.Neutral,
                    "cannot determine second round engagements for an invalid faction");
                List<Engagement> secondRoundEngagements = new List<Engagement>();
                foreach (Engagement engagement in engagements)
                {
                    foreach (Attack attack in engagement)
                    {
                        bool attackerQualifies = attack.Attacker.Formation.Faction == attacker && attack.Attacker.initiatedCombatFirst &&
                                                 !attack.Attacker.secondRound && !attack.Attacker.HasAdvanced;
                        bool defenderQualifies = attack.Defender.Formation.Faction == attacker && attack.Defender.initiatedCombatFirst &&
                                                 !attack.Defender.secondRound && !attack.Defender.HasAdvanced;
                        if ((attackerQualifies || defenderQualifies) && !secondRoundEngagements.Contains(engagement))
                        {
                            secondRoundEngagements.Add(engagement);
                            break;
                        }
                    }
                }

                engagements = secondRoundEngagements;
            }

            return engagements;
        }

        public void UpdateEngagement(Engagement engagement)
        {
            // Drops attacks in which either unit is no longer on the map. The stale ones are
            // gathered first so the engagement is not changed while it is being enumerated.
            Engagement staleAttacks = new Engagement();
            foreach (Attack attack in engagement)
            {
                if (UnitLocation(attack.Attacker) == -1 || UnitLocation(attack.Defender) == -1)
                {
                    staleAttacks.Add(attack);
                }
            }

            foreach (Attack attack in staleAttacks)
            {
                engagement.Remove(attack);
            }
        }

        /// <summary>
        /// Reads hexToUnit, so a unit that shares a hex without holding its slot does not count for
        /// that hex.
        /// </summary>
        public bool HexContainsUnit(int hex)
        {
            return hexToUnit.ContainsKey(hex);
        }

        #endregion

        #endregion






        #region Public movement
        /// <summary>
        /// A unit already on the map can start only from its current hex. Otherwise each of its
        /// starting locations qualifies when it holds a friendly unit, or any unit when justForInfo
        /// is set, or when it is empty; empty marsh or rough hexes are refused to cavalry and
        /// artillery.
        /// </summary>
        public List<int> GetStartingHexList(Unit unit, bool justForInfo = false)
        {

            List<int> startHexList = new List<int>();
            if (unitToHex.ContainsKey(unit))
            {
                startHexList.Add(unitToHex[unit]);
            }
            else
            {
                // A missing list is replaced by an empty one so the loops below and later callers
                // need no null check.
                if (unit.StartingLocations == null)
                {
                    unit.StartingLocations = new List<int>();
                }
                foreach (int hex in unit.StartingLocations)
                {
                    if (UnitAtHex(hex) != null)
                    {
                        if (UnitAtHex(hex).Formation.Faction == unit.Formation.Faction || justForInfo)
                        {
                            startHexList.Add(hex);
                        }
                    }
                    else
                    {
                        if (unit is CavalryUnit || unit is ArtilleryUnit || unit is CavalryArtilleryUnit)
                        {
                            if (hexgrid.GetHexType(hex) == Hexgrid.HexType.Marsh ||
                                hexgrid.GetHexType(hex) == Hexgrid.HexType.Rough)
                            {
                                continue;
                            }

                            startHexList.Add(hex);
                        }
                        startHexList.Add(hex);
                    }
                }
            }


            int iterCount = 0;

            // Without starting locations, the hexes found so far are returned as they are.
            if (unit.StartingLocations == null || unit.StartingLocations.Count == 0)
            {
                return startHexList;
            }

            // The first starting location anchors both fallback searches, which run only when no
            // starting location qualified.
            int startH = unit.StartingLocations[0];
            if (startHexList.Count < 1)
            {

                // First fallback: edge hexes within one hex of the anchor, tested with the same
                // occupancy and terrain rules.
                foreach (int hex in hexgrid.HexesWithinRange(startH, 1))
                {
                    if (startHexList.Contains(hex))
                    {

                        continue;
                    }

                    for (int j = 0; j < 6; j++)
                    {
                        // A neighbour direction that returns -1 marks the hex as lying on the edge
                        // of the map.
                        if (hexgrid.HexNeighbor(hex, j) == -1)
                        {
                            if (UnitAtHex(hex) != null)
                            {
                                if (UnitAtHex(hex).Formation.Faction == unit.Formation.Faction)
                                {
                                    startHexList.Add(hex);
                                    break;
                                }
                            }
                            else
                            {
                                if (unit is CavalryUnit || unit is ArtilleryUnit || unit is CavalryArtilleryUnit)
                                {
                                    if (hexgrid.GetHexType(hex) == Hexgrid.HexType.Marsh ||
                                        hexgrid.GetHexType(hex) == Hexgrid.HexType.Rough)
                                    {
                                        break;
                                    }

                                    startHexList.Add(hex);
                                    break;
                                }
                                startHexList.Add(hex);
                                break;
                            }
                        }
                    }
                }
            }

            // excludeHexes holds the edge hexes to test on the next pass of the walk below.
            List<int> excludeHexes = new List<int>();


            // leftLast and rightLast are the two ends of a walk along the map edge. The first edge
            // hex found beside the anchor seeds the left end and later ones the right end.
            int leftLast = -1;
            int rightLast = -1;
            bool foundFirst = false;

            if (startHexList.Count < 1 && iterCount < 100)
            {

                foreach (int hex in hexgrid.HexesWithinRange(startH, 1))
                {
                    if (startHexList.Contains(hex) || startH == hex)
                    {
                        continue;
                    }

                    for (int j = 0; j < 6; j++)
                    {
                        if (hexgrid.HexNeighbor(hex, j) == -1)
                        {
                            if (hex != -1 && !foundFirst)
                            {
                                excludeHexes.Add(hex);
                                leftLast = hex;
                                foundFirst = true;
                                break;
                            }

                            if (hex != -1 && foundFirst)
                            {
                                excludeHexes.Add(hex);
                                rightLast = hex;
                                break;
                            }
                        }
                    }
                }
            }

            // Each pass tests the current edge hexes, then extends the left end by scanning
            // neighbour directions 0 to 5 and the right end by scanning 5 to 0. iterCount grows by
            // 2 per pass, so at most 50 passes run.
            while (startHexList.Count < 1 && iterCount < 100)
            {
                foreach (int hex in excludeHexes)
                {
                    if (UnitAtHex(hex) != null)
                    {
                        if (UnitAtHex(hex).Formation.Faction == unit.Formation.Faction)
                        {
                            startHexList.Add(hex);
                            break;
                        }
                    }
                    else
                    {
                        if (unit is CavalryUnit || unit is ArtilleryUnit || unit is CavalryArtilleryUnit)
                        {
                            if (hexgrid.GetHexType(hex) == Hexgrid.HexType.Marsh ||
                                hexgrid.GetHexType(hex) == Hexgrid.HexType.Rough)
                            {
                                break;
                            }
                            startHexList.Add(hex);
                            break;
                        }
                        startHexList.Add(hex);
                        break;
                    }
                }

                excludeHexes.Clear();


                if (leftLast != -1)
                {
                    foreach (int hex in hexgrid.HexesWithinRange(leftLast, 1))
                    {
                        if (startHexList.Contains(hex) || startH == hex)
                        {
                            continue;
                        }

                        for (int j = 0; j < 6; j++)
                        {
                            if (hexgrid.HexNeighbor(hex, j) == -1 && hex != -1)
                            {
                                excludeHexes.Add(hex);
                                leftLast = hex;
                                break;
                            }
                        }
                    }
                }

                if (rightLast != -1)
                {
                    foreach (int hex in hexgrid.HexesWithinRange(rightLast, 1))
                    {
                        if (startHexList.Contains(hex) || startH == hex)
                        {
                            continue;
                        }

                        for (int j = 5; j >= 0; j--)
                        {
                            if (hexgrid.HexNeighbor(hex, j) == -1 && hex != -1)
                            {
                                excludeHexes.Add(hex);
                                rightLast = hex;
                                break;
                            }
                        }
                    }
                }

                iterCount += 2;
            }


            if (startHexList.Count == 0)
            {
                new ArgumentException("No legal move found.  Entry is blocked.");
            }


            return startHexList;
        }



        /// <summary>
        /// An off-map unit counts as able to move if it just rallied and has rally placements, or
        /// if it is not shattered, without looking at entry hexes. Otherwise a one-step path is
        /// tried from each start hex to each neighbour, and the first one the unit accepts gives
        /// true.
        /// </summary>
        public bool UnitHasLegalMove(Unit unit)
        {

            if (!unitToHex.ContainsKey(unit))
            {
                if (unit.justRallied)
                {
                    List<int> rallyHexes = GetLegalRallyPlacements(unit);
                    if (rallyHexes != null)
                    {
                        return true;
                    }
                }

                if (!unit.IsShattered)
                {
                    return true;
                }
            }

            List<int> startHexList = GetStartingHexList(unit);

            foreach (int startHex in startHexList)
            {
                HashSet<int> adjacentHexes = hexgrid.HexesWithinRange(startHex, 1);
                //start the list with the start hex
                Hexgrid.Path path = new Hexgrid.Path(startHex);
                // The path is seeded with the start hex twice so that index 1 can be overwritten
                // with each neighbour in turn instead of building a new path each time.
                path.Add(startHex);

                foreach (int adjHex in adjacentHexes)
                {
                    if (adjHex == startHex)
                    {
                        continue;
                    }

                    path[1] = adjHex;
                    if (unit.IsMoveLegal(gameState, hexgrid, path, false))
                    {
                        return true;
                    }
                }
            }


            return false;
        }

        /// <summary>
        /// There are three cases. A just-rallied unit off the map gets a one-hex path for each free
        /// rally placement. Any other off-map unit is entering the map and starts with an entry
        /// cost. A unit already on the map searches from its hex at no extra cost.
        /// </summary>
        public List<Hexgrid.Path> GetLegalMoves(Unit unit, Dice aDice)
        {

            bool initialMovement = false;
            if (!unitToHex.ContainsKey(unit))
            {
                if (unit.justRallied) //rally logic
                {
                    List<int> rallyHexes = GetLegalRallyPlacements(unit);
                    List<Hexgrid.Path> paths = new List<Hexgrid.Path>();
                    if (rallyHexes != null)
                    {
                        foreach (int hex in rallyHexes)
                        {
                            if (hexToUnit.ContainsKey(hex))
                            {
                                continue;
                            }

                            if (unit.Commander == "Osborn" && hex == 157)
                            {
                                Debug.LogError("MOVING OSBORN INTO 157 ");
                            }
                            paths.Add(new Hexgrid.Path(hex));
                        }
                    }

                    return paths;
                }

                initialMovement = true;
            }

            List<int> startHexList = GetStartingHexList(unit);
            List<Hexgrid.Path> paths1 = new List<Hexgrid.Path>();


            foreach (int startHex in startHexList)
            {
                float initialMoveModifier = 0;
                if (initialMovement)
                {
                    float terrainCost = 1;
                    // A unit entering at one of its own starting locations pays the road movement
                    // cost; other hexes found by the edge search pay their own terrain cost.
                    if (unit.StartingLocations.Contains(startHex))
                    {
                        terrainCost = Rules.Instance.GetTerrainModifier("RoadModifier").MovementCost;
                    } //if startinglocations are the road when int has
                    else //their own starting location, it goes back to 1
                    {
                        terrainCost = hexgrid.CostHex(startHex);
                    }

                    // Entry cost grows with the units already entered through the hex. Example: a
                    // road cost of 0.5 with two units already entered gives 0.5 × 3 = 1.5, which
                    // MapAStar treats as already spent.
                    initialMoveModifier = terrainCost * (1f + UnitsEnteredVia(startHex));
                }

                MapAStar astar = new MapAStar(gameState, this, unit, startHex, initialMoveModifier);
                foreach (int hex in astar.GetReachableHexes())
                {
                    // Reinforcement hexes are never offered as destinations, even when the search
                    // reaches them.
                    if (IsReinforceHex(hex))
                    {
                        continue;
                    }

                    Hexgrid.Path path = astar.GetPathToHex(hex);
                    paths1.Add(path);

                }
            }

            return paths1;
        }

        /// <summary>
        /// The start hex is chosen in this order: CurrentHex; then the first rally placement for a
        /// just-rallied unit, or unitToHex otherwise; and finally the first starting hex. The path
        /// comes from a MapAStar search with no initial cost, and a null unit gives null.
        /// </summary>
        public Hexgrid.Path GetPath(Unit unit, int hex)
        {

            int startHex = -1;

            if (unit == null)
            {
                return null;
            }


            if (unit.CurrentHex != -1)
            {
                startHex = unit.CurrentHex;
            }

            if (startHex == -1)
            {
                if (unit.justRallied)
                {
                    startHex = GetLegalRallyPlacements(unit)[0];

                }
                else
                {
                    startHex = UnitLocation(unit);

                }
            }

            if (startHex == -1)
            {
                startHex = GetStartingHexList(unit)[0];

            }

            return new MapAStar(gameState, this, unit, startHex, 0).GetPathToHex(hex);
        }

        #endregion

        #region Intervening & Overrun
        #region Rally
        /**
	     * Return any legal rally placement hexes.
	     */
        public List<int> GetLegalRallyPlacements(Unit aUnit)
        {
            // Runs two passes of the same shape. The first collects empty hexes within
            // RallyToFormationDistance of any other on-map unit of the same formation; only if
            // that yields nothing usable does the second collect empty hexes within
            // RallyToFactionDistance of any other on-map unit of the same faction.
            HashSet<int> rallyHexes = new HashSet<int>();
            List<int> blockedHexes;

            int range = Rules.Instance.RallyToFormationDistance;

            foreach (Unit otherUnit in gameState.ActiveUnits)
            {
                if (otherUnit == aUnit)
                {
                    continue;
                }

                if (!otherUnit.Formation.Equals(aUnit.Formation))
                {
                    continue;
                }

                int otherHex = UnitLocation(otherUnit);
                if (otherHex == -1)
                {
                    continue;
                }

                HashSet<int> nearbyHexes = hexgrid.HexesWithinRange(otherHex, range);
                foreach (int hex in nearbyHexes)
                {
                    if (hex == otherHex)
                    {
                        continue;
                    }

                    if (HexContainsUnit(hex))
                    {
                        continue;
                    }

                    rallyHexes.Add(hex);
                }
            }

            // A pass's candidates are kept only if no enemy unit within four hexes can see them.
            // The first non-empty result is returned, and null means there is no placement at all.
            if (rallyHexes.Count > 0)
            {
                blockedHexes = HexesWithNoLineOfSight(rallyHexes, aUnit.Formation.EnemyFaction);
                if (blockedHexes.Count > 0)
                {
                    return blockedHexes;
                }
            }

            range = Rules.Instance.RallyToFactionDistance;
            // we only get here if we didn't find a blocked friendly Formation-placement hex
            rallyHexes = new HashSet<int>();
            foreach (Unit otherUnit in gameState.ActiveUnits)
            {
                if (otherUnit == aUnit)
                {
                    continue;
                }

                if (otherUnit.Formation.Faction != aUnit.Formation.Faction)
                {
                    continue;
                }

                int otherHex = UnitLocation(otherUnit);
                if (otherHex == -1)
                {
                    continue;
                }

                HashSet<int> nearbyHexes = hexgrid.HexesWithinRange(otherHex, range);
                foreach (int hex in nearbyHexes)
                {
                    if (hex == otherHex)
                    {
                        continue;
                    }

                    if (HexContainsUnit(hex))
                    {
                        continue;
                    }

                    rallyHexes.Add(hex);
                }
            }

            if (rallyHexes.Count > 0)
            {
                blockedHexes = HexesWithNoLineOfSight(rallyHexes, aUnit.Formation.EnemyFaction);
                if (blockedHexes.Count > 0)
                {
                    return blockedHexes;
                }
            }


            return null;
        }

        /// <summary>
        /// Returns the candidate hexes that are empty and from which HasEnemiesInLOS sees no unit
        /// of anEnemy within four hexes.
        /// </summary>
        public List<int> HexesWithNoLineOfSight(HashSet<int> aHexes, Formation.FactionType anEnemy)
        {
            List<int> blockedHexes = new List<int>();

            foreach (int hex in aHexes)
            {
                if (!HasEnemiesInLOS(hex, anEnemy))
                {
                    if (!hexToUnit.ContainsKey(hex))
                    {
                        blockedHexes.Add(hex);
                    }
                }
            }

            return blockedHexes;
        }

        #endregion

        #region ZOC and ZOC Retreat

        /// <summary>
        /// True only when the hexside is an escarpment and the neighbour stands higher, so the step
        /// would go uphill.
        /// </summary>
        public bool IntoEscarpment(int hex, int neighbor)
        {
            Hexgrid.HexsideSlope slope = hexgrid.GetHexSlope(new Hexgrid.Hexside(hex, neighbor));
            return slope == Hexgrid.HexsideSlope.Escarpment && hexgrid.GetHexElevation(neighbor) > hexgrid.GetHexElevation(hex);
        }

        /// <summary>
        /// A unit projects ZOC into each adjacent hex except across hexsides typed None,
        /// Breastworks or River, and except uphill across an escarpment. AddZOC and RemoveZOC both
        /// use this, so their results match as long as hexsides and elevations do not change in
        /// between.
        /// </summary>
        public HashSet<int> ZOCExertedFromHex(int hex)
        {
            HashSet<int> zocEffectedHexes = new HashSet<int>();
            HashSet<int> adjacentHexes = hexgrid.HexesWithinRange(hex, 1);
            adjacentHexes.Remove(hex);
            foreach (int adjHex in adjacentHexes)
            {
                Hexgrid.HexsideType side = hexgrid.GetHexside(new Hexgrid.Hexside(hex, adjHex));
                if (side != Hexgrid.HexsideType.None && side != Hexgrid.HexsideType.Breastworks &&
                    !IntoEscarpment(hex, adjHex) && side != Hexgrid.HexsideType.River)
                {
                    zocEffectedHexes.Add(adjHex);
                }
            }

            return zocEffectedHexes;
        }

        /// <summary>
        /// Answers all units adjacent to a given hex
        /// Used to determine if there are Enemy units adjacent
        /// </summary>
        /// <param name="aHex"></param>
        /// <returns></returns>
        public HashSet<Unit> UnitsAdjacent(int aHex)
        {

            // Goes through UnitAtHex, so only the unit holding each hexToUnit slot is reported,
            // and a second unit sharing a hex is not.
            HashSet<Unit> adjacentUnitsToHex = new HashSet<Unit>();

            int[] hexesWithinRange = hexgrid.HexesWithinRange(aHex, 1).ToArray();
            foreach (int otherHex in hexesWithinRange)
            {
                if (otherHex == aHex)
                {
                    continue;
                }

                Unit testUnit = UnitAtHex(otherHex);
                if (testUnit != null)
                {
                    adjacentUnitsToHex.Add(testUnit);
                }
            }
            return adjacentUnitsToHex;
        }

        /// <summary>
        /// Returns the stored set itself, so changes made by the caller alter the map's ZOC data. A
        /// new empty set is returned when the hex has no entry.
        /// </summary>
        public HashSet<Unit> UnitsExertingZOC(int hex)
        {
            HashSet<Unit> temp;
            if (unitsExertingZOC.TryGetValue(hex, out temp))
            {
                return temp;
            }

            return new HashSet<Unit>();
        }

        public bool FactionIsAdjacent(Formation.FactionType faction, int hex)
        {
            foreach (Unit otherUnit in UnitsAdjacent(hex))
            {
                if (otherUnit.Formation.Faction == faction)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Answers from the per-faction counts rather than from the sets, so it costs one lookup.
        /// Neutral and any other faction give false.
        /// </summary>
        public bool FactionExertsZOC(Formation.FactionType faction, int hex)
        {
            if (faction == Formation.FactionType.CSA)
            {
                return ZOCextertedCSACount.ContainsKey(hex);
            }
            else if (faction == Formation.FactionType.USA)
            {
                return ZOCextertedUSACount.ContainsKey(hex);
            }

            return false;
        }

        /// <summary>
        /// True only when every adjacent hex is either under the enemy's ZOC or holds an enemy
        /// unit; a single neighbour that is neither makes it false. Throws when the unit is off the
        /// map.
        /// </summary>
        public bool UnitIsZOCSurrounded(Unit unit)
        {
            int hex = UnitLocation(unit);
            if (hex < 0)
            {
                throw new ArgumentException("Cannot test ZOC Surrounded on a unit unless it exists on the map");
            }

            HashSet<int> adjacentHexes = hexgrid.HexesWithinRange(hex, 1);
            adjacentHexes.Remove(hex);

            foreach (int adjHex in adjacentHexes)
            {
                if (FactionExertsZOC(unit.Formation.EnemyFaction, adjHex))
                {
                    continue;
                }

                Unit testUnit = UnitAtHex(adjHex);
                if (testUnit != null && testUnit.Formation.Faction == unit.Formation.EnemyFaction)
                {
                    continue;
                }
                return false;
            }

            return true;
        }

        public Unit UnitAtHex(int hex)
        {
            // Negative hexes, including the off-board -1, are answered with null without a lookup.
            if (hex < 0)
            {
                return null;
            }

            if (hexToUnit.ContainsKey(hex))
            {
                return hexToUnit[hex];
            }

            return null;
        }

        /// <summary>
        /// Returns -1 for a unit that is not a key in unitToHex.
        /// </summary>
        public int UnitLocation(Unit unit)
        {
            int hex = -1;
            if (unitToHex.ContainsKey(unit))
            {
                hex = unitToHex[unit];
            }

            return hex;
        }

        public bool UnitOnMap(Unit u)
        {
            return unitToHex.ContainsKey(u);
        }

        /// <summary>
        /// Builds a retreat path one hex at a time and executes it only when it is complete. A unit
        /// that finds no exit at some step is shattered instead, and the actions for that are
        /// returned.
        /// </summary>
        public ActionList RetreatUnit(Unit unit, RetreatType aWhyRetreating, List<int> aCausingHexes, Dice aDice)
        {
            if (!unitToHex.ContainsKey(unit))
            {
                throw new ArgumentException("Cannot retreat a unit that does not exist on the map");
            }

            if (aCausingHexes.Count < 1)
            {
                throw new ArgumentException("Must retreat away from at least one hex");
            }

            int startHex = unitToHex[unit];
            Hexgrid.Path retreatPath = new Hexgrid.Path(startHex);

            // Marked is also what makes a friendly unit in the way retreat in turn below.
            unit.Marked = false; // dissociate the retreat from an overrun

            List<int> escapeHexes = new List<int>();
            ActionList retreatActions = new ActionList();
            int targetLength = Rules.Instance.RetreatPathLength;
            int ZOCLoss = 0;

            bool enoughHexes = false;
            bool backAtLast = false;

            HitAction hit;

            while (!backAtLast)
            {
                while (!enoughHexes)
                {
                    bool endSpaceAdjacent = false;
                    // The candidates are the neighbours of the current end that are not already on
                    // the path, that the unit may enter from the end, and that are not among the
                    // hexes it is retreating from.
                    foreach (int adjHex in hexgrid.HexesWithinRange(retreatPath.EndSpace, 1)) //if path next to your 
                    {                                                                          //current path, don't add it to the list
                        foreach (int pathHex in retreatPath)
                        {
                            if (adjHex == pathHex)
                            {
                                endSpaceAdjacent = true;
                            }
                        }

                        if (!endSpaceAdjacent && UnitCanEnterHexFrom(unit, adjHex, retreatPath.EndSpace) &&
                            !aCausingHexes.Contains(adjHex))
                        {
                            escapeHexes.Add(adjHex);
                        }

                        endSpaceAdjacent = false;
                    }

                    // Enemy-ZOC hexes are dropped next; iterating over a copy lets the list be
                    // edited inside the loop.
                    foreach (int hex in escapeHexes.ToList())
                    {
                        if (FactionExertsZOC(unit.Formation.EnemyFaction, hex))
                        {
                            escapeHexes.Remove(hex);
                        }
                    }

                    // Hexes holding an enemy unit are never valid retreat destinations.
                    foreach (int adjHex in hexgrid.HexesWithinRange(retreatPath.EndSpace, 1))
                    {
                        if (UnitAtHex(adjHex) == null)
                        {
                            continue;
                        }

                        if (UnitAtHex(adjHex).Formation.Faction == unit.Formation.EnemyFaction)
                        {
                            escapeHexes.Remove(adjHex);
                        }
                    }

                    // If the filtering left nothing, the candidates are gathered again without the
                    // ZOC filter, so a ZOC hex is taken, at the cost of a hit later, rather than
                    // no hex at all. Enemy-occupied hexes are removed again just below.
                    if (escapeHexes.Count == 0 && !enoughHexes)
                    {
                        foreach (int adjHex in hexgrid.HexesWithinRange(retreatPath.EndSpace, 1))
                        {
                            foreach (int pathHex in retreatPath)
                            {
                                if (adjHex == pathHex)
                                {
                                    endSpaceAdjacent = true;
                                }
                            }

                            if (!endSpaceAdjacent && UnitCanEnterHexFrom(unit, adjHex, retreatPath.EndSpace) &&
                                !aCausingHexes.Contains(adjHex))
                            {
                                escapeHexes.Add(adjHex);
                            }

                            endSpaceAdjacent = false;
                        }
                    }

                    foreach (int adjHex in hexgrid.HexesWithinRange(retreatPath.EndSpace, 1))
                    {
                        if (UnitAtHex(adjHex) == null)
                        {
                            continue;
                        }

                        if (UnitAtHex(adjHex).Formation.Faction == unit.Formation.EnemyFaction)
                        {
                            escapeHexes.Remove(adjHex);
                        }
                    }

                    // With no exit at all, the unit takes hits equal to its attacking strength, is
                    // demoralized into shattering and is removed through a ShatterAction carrying
                    // its pre-combat fires.
                    if (escapeHexes.Count == 0 && !enoughHexes)
                    {
                        hit = unit.AddHits(unit.AttackingStrength);
                        retreatActions.Add(hit);

                        DemoralizeAction demoralize = unit.ShatterImmediately();
                        retreatActions.Add(demoralize);

                        int unitLocation = UnitLocation(unit);
                        ShatterAction shatter = new ShatterAction(unit, unitLocation, PreCombatApproachFiresInvolvingUnit(unit));
                        retreatActions.Add(shatter);
                        DoAction(shatter);


                        return retreatActions;
                    }


                    // Each candidate is scored by the sum of its distances to every causing hex
                    // and to the starting hex, and only the highest-scoring candidates stay.
                    // Example: a candidate 2 from causing hex C and 1 from start S scores 3 and
                    // beats one at 1 and 1 scoring 2.
                    Dictionary<int, int> minHexCost = new Dictionary<int, int>();


                    foreach (int aHex in escapeHexes.ToList())
                    {
                        List<int> aCausingHexesHere = new List<int>(aCausingHexes);
                        aCausingHexesHere.Add(startHex);
                        foreach (int i in aCausingHexesHere)
                        {
                            if (minHexCost.ContainsKey(aHex))
                            {
                                minHexCost[aHex] += hexgrid.DistanceBetweenHexes(aHex, i);
                            }
                            else
                            {
                                minHexCost.Add(aHex, hexgrid.DistanceBetweenHexes(aHex, i));
                            }
                        }
                    }

                    int max = 0;

                    foreach (KeyValuePair<int, int> kvpair in minHexCost)
                    {
                        if (kvpair.Value > max)
                        {
                            max = kvpair.Value;
                        }
                    }

                    List<int> removeList = new List<int>();

                    removeList.Clear();
                    foreach (int hex in escapeHexes.ToList())
                    {
                        if (minHexCost[hex] >= max)
                        {
                            continue;
                        }

                        removeList.Add(hex);
                    }

                    foreach (int hex in removeList)
                    {
                        escapeHexes.Remove(hex);
                    }

                    removeList.Clear();



                    // A single survivor of the scoring becomes the next hex of the path at once.
                    if (escapeHexes.Count == 1 && !enoughHexes)
                    {
                        retreatPath.Add(escapeHexes[0]);
                        enoughHexes = true;
                    }


                    removeList.Clear();
                    // Occupied candidates, which can only be friendly at this point, are dropped
                    // only when an empty one remains; if every candidate is occupied they all
                    // stay, and the unit may end the step on a friendly unit.
                    foreach (int hex in escapeHexes.ToList())
                    {
                        if (UnitAtHex(hex) == null)
                        {
                            continue;
                        }

                        removeList.Add(hex);
                    }

                    if (removeList.Count < escapeHexes.Count)
                    {
                        foreach (int hex in removeList)
                        {
                            escapeHexes.Remove(hex);
                        }
                    }


                    if (escapeHexes.Count == 0 && !enoughHexes)
                    {
                        hit = unit.AddHits(unit.AttackingStrength);
                        retreatActions.Add(hit);
                        DemoralizeAction demoralize = unit.ShatterImmediately();
                        retreatActions.Add(demoralize);
                        int unitLocation = UnitLocation(unit);
                        ShatterAction shatter = new ShatterAction(unit, unitLocation, PreCombatApproachFiresInvolvingUnit(unit));
                        retreatActions.Add(shatter);
                        DoAction(shatter);
                        return retreatActions;
                    }


                    if (escapeHexes.Count == 1 &&
                        !enoughHexes) //if there is one remaining option, use it to get the full retreat
                    {
                        retreatPath.Add(escapeHexes[0]);
                        enoughHexes = true;
                    }



                    //whatever ended up getting through our barrage of restrictions
                    //is the final option that remains
                    if (!enoughHexes)
                    {
                        // Ties that survive every filter are broken with the dice.
                        retreatPath.Add(aDice.SelectRandom<int>(escapeHexes));
                        enoughHexes = true;
                    }

                    escapeHexes.Clear();
                }

                // Ending a step on a friendly unit pushes it. A marked unit retreats away from its
                // own hostile hexes. An unmarked unit that fails a morale roll of 0 to 9 during a
                // non-voluntary retreat takes one hit and retreats from the causing hexes plus the
                // hex the retreating unit came from.
                if (UnitAtHex(retreatPath.EndSpace) != null)
                {
                    Unit theirUnit = UnitAtHex(retreatPath.EndSpace);

                    if (theirUnit.Marked)
                    {
                        retreatActions.AddRange(RetreatUnit(theirUnit, aWhyRetreating, theirUnit.HostileHexes, aDice));
                    }
                    else if (!theirUnit.MoraleCheck(aDice.Roll0_9()))
                    {
                        if (aWhyRetreating != RetreatType.Voluntary)
                        {

                            hit = theirUnit.AddHits(1);
                            retreatActions.Add(hit);

                            DemoralizeAction demoralize = theirUnit.ResolveFriendlyRetreatHit();
                            retreatActions.Add(demoralize);

                            int adjHex = retreatPath[retreatPath.Count - 2];
                            List<int> causingHexes = new List<int>(aCausingHexes);
                            causingHexes.Add(adjHex);

                            retreatActions.AddRange(RetreatUnit(theirUnit, RetreatType.FromFriendly, causingHexes,
                                aDice));
                        }
                    }
                }


                // The path includes the start hex, so targetLength + 1 hexes means targetLength
                // steps; with a length of 2 the path must hold 3 hexes. Otherwise enoughHexes is
                // reset and another hex is added.
                if (retreatPath.Count >= targetLength + 1 && UnitAtHex(retreatPath.EndSpace) == null &&
                    !FactionExertsZOC(unit.Formation.EnemyFaction, retreatPath.EndSpace))
                {
                    backAtLast = true;
                }
                else
                {
                    enoughHexes = false;
                }
            }

            // Every path hex past the start that lies in enemy ZOC costs one hit, so a retreat
            // through two such hexes adds 2 hits.
            foreach (int pathHex in retreatPath)
            {
                if (FactionExertsZOC(unit.Formation.EnemyFaction, pathHex) && pathHex != startHex)
                {
                    if (UnityMain.tutorialController != null)
                    {
                        UnityMain.tutorialController.ShowZOCRetreatLossesTip(pathHex);
                    }
                    ZOCLoss++;
                }
            }

            if (ZOCLoss > 0)
            {
                
                hit = unit.AddHits(ZOCLoss);
                if (unit.Commander == "Davis")
                {
                    Debug.Log("Davis hitsAdds: " + ZOCLoss);
                }
                retreatActions.Add(hit);
            }

            // The ZOC result is resolved even when ZOCLoss is zero, and its actions are kept in
            // the list.
            ActionList zocHits = unit.ResolveZOCRetreatHit(ZOCLoss);
            retreatActions.AddRange(zocHits);

            // A unit shattered by these hits takes one more hit when ExtraRetreatSPTest finds no
            // two-step escape, and is then removed instead of retreating.
            if (unit.IsShattered)
            {
                if (ExtraRetreatSPTest(unit))
                {
                    hit = unit.AddHits(1);
                    retreatActions.Add(hit);
                    DamageAction dum = unit.ResolveShatterHit();
                    if (dum != null)
                    {
                        retreatActions.Add(dum);
                    }
                }


                unit.Deactivate();
                int unitLocation = UnitLocation(unit);
                ShatterAction shatter = new ShatterAction(unit, unitLocation, PreCombatApproachFiresInvolvingUnit(unit));
                DoAction(shatter);
                retreatActions.Add(shatter);
                return retreatActions;
            }


            // The unit is moved only now. The action records its pre-combat fires and the active
            // faction, and ownership of objectives along the path is updated afterwards.
            RetreatAction retreat = new RetreatAction(unit, retreatPath, PreCombatApproachFiresInvolvingUnit(unit),
                gameState.ActiveFaction, aWhyRetreating);
            DoAction(retreat);
            retreatActions.Add(retreat);

            AddOwnershipChangesForUnitOnPath(retreatActions, unit, retreatPath);

            Utilities.DebugAssert(unitToHex[unit] == retreatPath.EndSpace,
                "Retreating unit did not end up in the last space of the intended movement");

            return retreatActions;
        }
        #endregion

        /// <summary>
        /// Lists the enemy-occupied hexes within four hexes of the unit that its hex can see.
        /// Throws for a unit off the map.
        /// </summary>
        public List<int> GetBombardmentTargets(Unit unit)
        {
            if (!unitToHex.ContainsKey(unit))
            {
                throw new ArgumentException(
                    "Cannot get bombardment targets for a unit that does not exist on the map");
            }

            List<int> targets = new List<int>();
            HashSet<int> nearbyHexes = hexgrid.HexesWithinRange(unitToHex[unit], 4);

            foreach (int hex in nearbyHexes)
            {
                Unit otherUnit = UnitAtHex(hex);
                if (otherUnit != null && otherUnit.Formation.Faction == unit.Formation.EnemyFaction &&
                    hexgrid.HasLOS(unitToHex[unit], hex))
                {
                    targets.Add(hex);
                }
            }

            return targets;
        }

        /// <summary>
        /// Lists every hex within four hexes of origin that has line of sight from it, whether or
        /// not it is occupied.
        /// </summary>
        public List<int> GetBombardmentHexes(int origin)
        {

            List<int> validHexes = new List<int>();
            HashSet<int> nearbyHexes = hexgrid.HexesWithinRange(origin, 4);

            foreach (int hex in nearbyHexes)
            {
                if (hexgrid.HasLOS(origin, hex))
                {
                    validHexes.Add(hex);
                }
            }

            return validHexes;
        }

        /// <summary>
        /// Stops at the first unit of anEnemy within four hexes that has line of sight to aHex.
        /// </summary>
        public bool HasEnemiesInLOS(int aHex, Formation.FactionType anEnemy)
        {
            HashSet<int> nearbyHexes = hexgrid.HexesWithinRange(aHex, 4);

            foreach (int hex in nearbyHexes)
            {
                Unit otherUnit = UnitAtHex(hex);
                if (otherUnit != null && otherUnit.Formation.Faction == anEnemy && hexgrid.HasLOS(aHex, hex))
                {
                    return true;
                }
            }

            return false;
        }

        public bool HasEnemiesInLOS(Unit unit)
        {
            if (!unitToHex.ContainsKey(unit))
            {
                throw new ArgumentException(
                    "Cannot check for enemies for a unit that does not exist on the map");
            }

            return HasEnemiesInLOS(unitToHex[unit], unit.Formation.EnemyFaction);
        }

        /// <summary>
        /// Throws unless both units are on the map; the distance comes from their unitToHex
        /// entries.
        /// </summary>
        public int DistanceBetweenUnits(Unit unit1, Unit unit2)
        {
            if (!unitToHex.ContainsKey(unit1) || !unitToHex.ContainsKey(unit2))
            {
                throw new ArgumentException("Cannot measure distance between units unless they both exist on the map");
            }

            return hexgrid.DistanceBetweenHexes(unitToHex[unit1], unitToHex[unit2]);
        }





        /// <summary>
        /// Direct fire needs adjacent units; any other distance is logged and gives -1, which a
        /// caller adding modifiers carries into its sum. The base chance comes from the shared
        /// hexside, with an artillery flag, for direct fire, and from the hex-to-hex table for
        /// other attack types.
        /// </summary>
        public int DetermineChanceToHit(Unit attacker, Unit defender, AttackType aType)
        {
            int distance = DistanceBetweenUnits(attacker, defender);
            if (aType == AttackType.DirectFire)
            {
                if (distance != 1)
                {
                    Debug.LogError("A:" + attacker.Commander + " " + attacker.CurrentHex + " D:" +defender.Commander + " " + defender.CurrentHex);
                    return -1;
                }
            }

            int chance;
            if (aType == AttackType.DirectFire)
            {
                bool isArtillery = (attacker is ArtilleryUnit || attacker is CavalryArtilleryUnit);
                chance = hexgrid.HitChanceAcrossHexside(
                    new Hexgrid.Hexside(unitToHex[attacker], unitToHex[defender]), isArtillery);
            }
            else
            {
                chance = hexgrid.HitChanceBetweenHexes(unitToHex[attacker], unitToHex[defender]);
            }

            // Rule modifiers follow for a ZOC-surrounded defender or attacker and for unit-type
            // matchups, then the attacker's morale. Example: base 4 with modifiers of +1 and +1
            // and morale 2 gives 8; base 9 with morale 3 gives 12, which is clamped to 10.
            if (UnitIsZOCSurrounded(defender))
            {
                chance += Rules.Instance.GetCombatModifier("PositiveZOCSurrounded");
            }

            if (UnitIsZOCSurrounded(attacker))
            {
                Utilities.DebugAssert(Rules.Instance.GetCombatModifier("NegativeZOCSurrounded") < 0,
                    "NegativeZOCSurrounded not negative");
                chance += Rules.Instance.GetCombatModifier("NegativeZOCSurrounded");
            }

            /*
             * Unit-specific adjustments
             */

            if (attacker is ArtilleryUnit || attacker is CavalryArtilleryUnit)
            {
                if (defender is CavalryUnit)
                {
                    chance += Rules.Instance.GetCombatModifier("PositiveArtilleryVCavalry");
                }

                if (aType == AttackType.DirectFire)
                {
                    chance += Rules.Instance.GetBombardmentModifier(1, 5);
                }
            }
            else if (attacker is CavalryUnit)
            {
                if (defender is ArtilleryUnit || defender is CavalryArtilleryUnit)
                {
                    Utilities.DebugAssert(Rules.Instance.GetCombatModifier("NegativeArtilleryVCavalry") < 0,
                        "NegativeArtilleryVCavalry not negative");
                    chance += Rules.Instance.GetCombatModifier("NegativeArtilleryVCavalry");
                }
                else if (defender is InfantryUnit)
                {
                    Utilities.DebugAssert(Rules.Instance.GetCombatModifier("NegativeInfantryVCavalry") < 0,
                        "NegativeInfantryVCavalry not negative");
                    chance += Rules.Instance.GetCombatModifier("NegativeInfantryVCavalry");
                }
            }
            else if (attacker is InfantryUnit)
            {
                if (defender is ArtilleryUnit || defender is CavalryArtilleryUnit)
                {
                    chance += Rules.Instance.GetCombatModifier("PositiveInfantryVArtillery");
                }
                else if (defender is CavalryUnit)
                {
                    chance += Rules.Instance.GetCombatModifier("PositiveInfantryVCavalry");
                }
            }

            chance += attacker.Morale;

            chance = chance < 1 ? 1 : chance > 10 ? 10 : chance;

            return chance;
        }
        #endregion

        #region Helper Functions
        /// <summary>
        /// Always empty for USA. For any other faction, it gives the hexes of objectives that
        /// faction both seeks and currently owns.
        /// </summary>
        public HashSet<int> GetHeldObjectives(Formation.FactionType faction)
        {
            HashSet<int> heldObjectivesHexes = new HashSet<int>();
            if (faction == Formation.FactionType.USA)
            {
                return heldObjectivesHexes;
            }
            foreach (var entry in objectives)
            {
                if (entry.Aspirant == faction)
                {
                    if (entry.Owner == entry.Aspirant)
                    {
                        heldObjectivesHexes.Add(entry.Hex);
                    }
                }
            }

            return heldObjectivesHexes;
        }

        /// <summary>
        /// Copies the list but not the ApproachFire objects, so the snapshot shares entries with
        /// approachFires while later additions or removals in approachFires leave it unchanged.
        /// </summary>
        public void SavePreCombatApproachFires()
        {
            preCombatApproachFires = new List<ApproachFire>(approachFires);
        }

        /// <summary>
        /// Records the hostile hexes of the unit, which RetreatUnit later reads when that unit is
        /// pushed while marked.
        /// </summary>
        public void SetCurrentEngagement(Unit unit)
        {

            SetHostileHexes(unit);
        }

        /// <summary>
        /// Refreshes the hostile hexes of both sides of every attack. The asserts expect each side
        /// to have at least one adjacent enemy.
        /// </summary>
        public void SetHostileHexes(List<Attack> anEngagement)
        {
            foreach (Attack attack in anEngagement)
            {
                SetHostileHexes(attack.Attacker);
                Utilities.DebugAssert(attack.Attacker.HostileHexes.Count > 0,
                    "No hexes with units hostile to attacker");
                SetHostileHexes(attack.Defender);
                Utilities.DebugAssert(attack.Defender.HostileHexes.Count > 0,
                    "No hexes with units hostile to defender");
            }
        }

        public void SetHostileHexes(Unit aUnit)
        {
            aUnit.HostileHexes = HexesOpposing(aUnit);
        }

        /// <summary>
        /// Lists the enemy-occupied hexes adjacent to the unit; the unit's own hex is in range but
        /// never matches, because it holds no enemy. Throws when the unit's location is not a valid
        /// hex.
        /// </summary>
        public List<int> HexesOpposing(Unit aUnit) //find attackable hexes, based on which unit I got
        {
            int hex = UnitLocation(aUnit);
            if (!hexgrid.IsValidHex(hex))
            {
                throw new ArgumentException(
                    "Cannot find opposing units to a unit unless it exists on the map");
            }

            List<int> hostileHexes = new List<int>(); // list of hostile hexes
            HashSet<int> hexesWithinRange = hexgrid.HexesWithinRange(hex, 1);
            foreach (int otherHex in hexesWithinRange)
            {
                Unit otherUnit = UnitAtHex(otherHex);
                if (otherUnit != null && otherUnit.Formation.Faction == aUnit.Formation.EnemyFaction)
                {
                    hostileHexes.Add(otherHex);
                }
            }

            return hostileHexes;
        }

        /// <summary>
        /// Hexes nobody has entered through yet give 0.
        /// </summary>
        public int UnitsEnteredVia(int aHex)
        {
            if (unitsEnteredVia.ContainsKey(aHex))
            {
                return unitsEnteredVia[aHex];
            }

            return 0;
        }


        #endregion
        #region Serializable classes

        #region Attack+ApproachFire+Bombardment
        /// <summary>
        /// Base record for one unit firing on another. The parameterless constructor, used when
        /// deserializing, fills both sides with placeholder units that UpdateUnits later swaps for
        /// the game's own instances by ID. The XmlInclude attributes let XmlSerializer handle
        /// Bombardment and ApproachFire wherever an Attack is declared.
        /// </summary>
        [Serializable]
        [XmlInclude(typeof(Bombardment))]
        [XmlInclude(typeof(ApproachFire))]
        public class Attack : SerializableObject
        {
            [fsProperty]
            public Unit Attacker;
            [fsProperty]
            public Unit Defender;
            [fsProperty]
            public int Modifier;

            public Attack()
            {
                Attacker = new Unit();
                Defender = new Unit();
            }

            public Attack(Unit attacker, Unit defender, int modifier)
            {
                Attacker = attacker;
                Defender = defender;
                // Modifier is scaled by Game.DamagesModifier, floored and clamped to 1..10.
                // Example: 7 with a scale of 1.5 gives 10, and 0 gives 1.
                Modifier = Mathf.FloorToInt(modifier * Game.DamagesModifier);
                Modifier = Mathf.Clamp(Modifier, 1, 10);
            }

            public override string ToString()
            {
                // Removes the nested-type prefix from the type name, so the text reads, for
                // example, "ApproachFire <attacker> vs <defender>".
                return base.ToString().Replace("veltatia.Map+", string.Empty) + " " + Attacker + " vs " + Defender;
            }

            /// <summary>
            /// Rebinds both sides to the units gameState holds for their IDs, so comparisons with
            /// live units succeed after loading.
            /// </summary>
            public void UpdateUnits(GameState aGameState)
            {
                Attacker = aGameState.UnitWithID(Attacker.ID);
                Defender = aGameState.UnitWithID(Defender.ID);
            }
        }

        /// <summary>
        /// Adds nothing to Attack; the subclass only marks the kind of attack.
        /// </summary>
        [Serializable]
        public class Bombardment : Attack
        {
            public Bombardment()
            {
            }

            public Bombardment(Unit attacker, Unit defender, int modifier) : base(attacker, defender, modifier)
            {
            }
        }

        /// <summary>
        /// Adds nothing to Attack; the map stores these as the fire against a unit that ended next
        /// to enemies.
        /// </summary>
        [Serializable]
        public class ApproachFire : Attack
        {
            public ApproachFire()
            {
            }

            public ApproachFire(Unit attacker, Unit defender, int modifier) : base(attacker, defender, modifier)
            {
            }
        }
        #endregion
        /// <summary>
        /// Class to represent something that can happen after an attack/engagement
        /// e.g. A advances into B if B leaves the hex.
        /// </summary>
        [Serializable]
        public class Advance : SerializableObject
        {
            /// <summary>
            /// AttackerLocation and AdvanceLocation are the two ends of Path, which AdvanceUnit
            /// requires to be exactly two hexes long.
            /// </summary>
            [fsProperty]
            public Unit Attacker;
            [fsProperty]
            public int AttackerLocation;
            [fsProperty]
            public int AdvanceLocation;
            [fsProperty]
            public Hexgrid.Path Path;

            /// <summary>
            /// Placeholder values for deserialization; the path starts empty.
            /// </summary>
            public Advance()
            {
                Attacker = new Unit();

                Path = new Hexgrid.Path();
            }

            public Advance(Unit attacker, int attackerLocation, int advanceLocation)
            {
                Attacker = attacker;
                AttackerLocation = attackerLocation;
                AdvanceLocation = advanceLocation;

                Hexgrid.Path path = new Hexgrid.Path(new List<int> {AttackerLocation, AdvanceLocation});
                Path = path;
            }

            /// <summary>
            /// The advance is still possible only while the attacker is the unit hexToUnit holds at
            /// its original hex and the target hex is empty.
            /// </summary>
            public bool IsPossible(Map map)
            {
                return Attacker.Equals(map.UnitAtHex(AttackerLocation)) && null == map.UnitAtHex(AdvanceLocation);
            }

            public override string ToString()
            {
                return base.ToString().Replace("veltatia.Map+", string.Empty) + " " + Attacker + " s" +
                       Attacker.AttackingStrength + " " + Path;
            }
        }

        /// <summary>
        /// A group of attacks linked by shared units, as built by DetermineEngagements.
        /// </summary>
        [Serializable]
        public class Engagement : List<Attack>
        {
            public Engagement()
            {
            }

            /// <summary>
            /// Lists the distinct units in the order of their first appearance; List.Contains
            /// compares them with Unit.Equals.
            /// </summary>
            public List<Unit> Participants
            {
                get
                {
                    List<Unit> participants = new List<Unit>();
                    foreach (Attack hit in this)
                    {
                        if (!participants.Contains(hit.Attacker))
                        {
                            participants.Add(hit.Attacker);
                        }

                        if (!participants.Contains(hit.Defender))
                        {
                            participants.Add(hit.Defender);
                        }
                    }

                    return participants;
                }
            }

            /// <summary>
            /// Produces "Engagements [" followed by each attack and two spaces, then "]".
            /// </summary>
            public string ToString()
            {
                StringBuilder outstring = new StringBuilder("Engagements [");
                foreach (Attack attack in this)
                {
                    outstring.Append(attack);
                    outstring.Append("  ");
                }

                outstring.Append("]");

                return outstring.ToString();
            }

            /// <summary>
            /// Null and empty count as equal to each other. Otherwise equality means the same
            /// length and, position by position, the same attacker and defender Commander strings,
            /// so the same attacks in a different order compare unequal. Equals is not overridden,
            /// so Equals-based lookups still compare by reference.
            /// </summary>
            public static bool operator ==(Engagement a, Engagement b) 
            {
                if (GameUtils.IsNullOrEmpty(a) && !GameUtils.IsNullOrEmpty(b))
                {
                    return false;
                }

                if (GameUtils.IsNullOrEmpty(b) && !GameUtils.IsNullOrEmpty(a))
                {
                    return false;
                }

                if (GameUtils.IsNullOrEmpty(a) && GameUtils.IsNullOrEmpty(b))
                {
                    return true;
                }

                if (a.Count != b.Count)
                {
                    return false;
                }

                

                for (int i = 0; i < a.Count; i++)
                {
                    if (a[i].Attacker.Commander != b[i].Attacker.Commander)
                    {
                        return false;
                    }

                    if (a[i].Defender.Commander != b[i].Defender.Commander)
                    {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// The exact negation of the == operator, case by case.
            /// </summary>
            public static bool operator !=(Engagement a, Engagement b)
            {
                if (GameUtils.IsNullOrEmpty(a) && !GameUtils.IsNullOrEmpty(b))
                {
                    return true;
                }

                if (GameUtils.IsNullOrEmpty(b) && !GameUtils.IsNullOrEmpty(a))
                {
                    return true;
                }

                if (GameUtils.IsNullOrEmpty(a) && GameUtils.IsNullOrEmpty(b))
                {
                    return false;
                }

                if (a.Count != b.Count)
                {
                    return true;
                }



                for (int i = 0; i < a.Count; i++)
                {
                    if (a[i].Attacker.Commander != b[i].Attacker.Commander)
                    {
                        return true;
                    }

                    if (a[i].Defender.Commander != b[i].Defender.Commander)
                    {
                        return true;
                    }
                }

                return false;
            }
        }


        /// <summary>
        /// A scored hex. Aspirant is the faction trying to hold it and Owner the faction holding it
        /// now; ownership actions change only Owner.
        /// </summary>
        [Serializable]
        public class Objective : SerializableObject
        {
            [fsProperty]
            public int Hex;
            [fsProperty]
            public Formation.FactionType Aspirant;
            [fsProperty]
            private Formation.FactionType owner;

            [fsProperty]
            private int activeTurn;
            [fsProperty]
            private string groupName;

            public Objective()
            {
            }

            public Objective(int hex, Formation.FactionType aspirant, Formation.FactionType owner, int activeturn, string groupname)
            {
                Hex = hex;
                Aspirant = aspirant;
                this.owner = owner;
                activeTurn = activeturn;
                groupName = groupname;
            }

            public int ActiveTurn
            {
                get { return activeTurn; }
                set { activeTurn = value; }
            }

            public string GroupName
            {
                get { return groupName; }
                set { groupName = value; }
            }

            public Formation.FactionType Owner
            {
                get { return owner; }
                set { owner = value; }
            }

            public override string ToString()
            {
                string outstring = string.Empty;
                // A leading "! " marks an objective its aspirant currently owns.
                if (Aspirant == owner)
                {
                    outstring += "! ";
                }

                if (!string.IsNullOrEmpty(groupName))
                {
                    outstring += groupName + " ";
                }

                outstring += "Hex " + Hex + " by " + Aspirant + ", owner: " + owner;
                return outstring;
            }
        }
        #endregion
    }
}
