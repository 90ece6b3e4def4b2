/*
 * Acts as a game controller that makes every choice at random, with a fixed seed so runs repeat.
 * Each move, bombardment or advance takes two calls. First a SelectUnitFor method picks a unit at
 * random and keeps it in selectedUnit. Then the matching SelectHexFor method reads that unit's
 * faction, gathers target hexes, picks the available hex nearest any target and clears
 * selectedUnit. USA units head toward units of other factions, and CSA units toward objectives
 * they aspire to but do not own.
 */
using System.Collections.Generic;
using System;
using veltatia;
using System.Linq;
namespace wbtscli {

	public class RandomAIPlayer : IPlayer {

    /// <summary>
    /// Seed 42 gives the same number sequence on each construction, so the same sequence of calls
    /// produces the same choices.
    /// </summary>
    private Random rand = new Random (42);
    /// <summary>
    /// Set by the unit choices for move, bombardment and advance, then read and cleared by the
    /// matching hex choice.
    /// </summary>
    private Unit selectedUnit;

    public RandomAIPlayer() {
		}

		/// <summary>
		///	Select a random element from the given list
		/// </summary>
		/// <returns>A randomly chosen element of <paramref name="list"/>.</returns>
		/// <param name="list">The list to choose from.</param>
		private T SelectRandom<T>(IList<T> list)
		{	
			// Callers check that the list is non-empty first, and Next(Count) yields an index from
			// 0 to Count - 1.
			int randomIndex = rand.Next(list.Count);
			return list[randomIndex];
		}

    /// <summary>
    /// Selects the space within <paramref name="spaces"/> that is the closest to any of the hexes given in <paramref name="targets"/>, or a random space if there are no targets
    /// </summary>
    /// <returns>The number of the hex from <paramref name="spaces"/> that is closest to any of the hexes of the set of <paramref name="targets"/></returns>
    /// <param name="spaces">The spaces to select the hex from on the basis of distance to the target set.</param>
    /// <param name="targets">The targets to be used to select the resultant hex from <paramref name="spaces"/>.</param>
    /// <param name="pickFrom">Pick-from - currently unused.</param>
    /// <param name="state">State.</param>
    private int SelectRandomSpaceCloseToTargets(GameState state, IList<int> spaces, IList<int> targets, int pickFrom) {

      if (spaces== null||targets==null) {
				throw new System.ArgumentException ("Cannot choose a space from a null list");
			}

			if (spaces.Count <= 0) {
				throw new System.ArgumentException ("Query should not be asked if no spaces are available");
			}

      // This random pick is kept only when no pair gives a distance below Int32.MaxValue, as with
      // an empty targets list.
      int selected = SelectRandom(spaces);
      int closest = Int32.MaxValue;

			foreach (int space in spaces) {
				foreach (int target in targets) {

          int dist = state.Map.Hexgrid.DistanceBetweenHexes(space, target);

          // Strict less-than keeps the earliest space on ties: if spaces [3, 7] are each two hexes
          // from target 5, the result is 3.
          if ( dist < closest) {
            closest = dist;
            selected = space;
          }
			  }
			}
      return selected;
    }

    public ControllerReply SelectUnitForMove (GameState state, List<int> available, out Unit selected) {

			selected = null;

			if (available==null) {
				throw new System.ArgumentException ("Cannot choose a unit from an null list");
			}

			// An empty list ends this step instead of throwing.
			if (available.Count <= 0) { 
				return ControllerReply.Finished;
			}

			selectedUnit = state.UnitWithID (SelectRandom<int>(available));
			selected = selectedUnit;
			return ControllerReply.Selected;
		}

		public ControllerReply SelectHexForMove (GameState state, List<int> available, out int selected) {

      // SelectUnitForMove must run first, and a second call without a new unit selection throws
      // here because the unit is cleared below.
      if (selectedUnit == null) {
        throw new System.InvalidOperationException ("Selected Unit is null, cannot choose best hex to move to");
      }

      int bestHex = -1;

      switch(selectedUnit.Formation.Faction) {

        case Formation.FactionType.USA :

          // Targets are the hexes of all units in play whose faction differs from the selected
          // unit's.
          IList<int> cSAUnitLocations = state.Map.UnitsInPlay.Cast<Unit>().Where(unit => !(unit.Formation.Faction==selectedUnit.Formation.Faction) ).Select(unit =>state.Map.UnitLocation(unit)).ToList();
          bestHex = SelectRandomSpaceCloseToTargets(state, available, cSAUnitLocations, 5);

          break;

        case Formation.FactionType.CSA:
          // Targets are objectives the CSA aspires to but does not own yet.
          IList<int> uSAObjectiveLocations = state.Map.Objectives.Cast<Map.Objective>().Where(objective => objective.Aspirant== Formation.FactionType.CSA && !(objective.Owner == Formation.FactionType.CSA) ).Select(objective =>objective.Hex).ToList();
          bestHex = SelectRandomSpaceCloseToTargets(state, available, uSAObjectiveLocations, 5);

          break;

        default:
          throw new System.ArgumentException ("Selected Unit has an invalid faction - cannot determine best hex to move to");
      }

      // Clearing forces a fresh unit selection before the next hex choice.
      selectedUnit = null;
      selected = bestHex;

			return ControllerReply.Selected;
		}

		public ControllerReply SelectUnitForBombardment(GameState state, List<int> available, out Unit selected) {
			selected = null;
			if (available==null) {
				throw new System.ArgumentException ("Cannot select a unit from a null list");
			}

			if (available.Count <= 0) { 
				return ControllerReply.Finished;
			}

			// Stored for SelectHexForBombardment to read.
			selectedUnit = state.UnitWithID (SelectRandom<int>(available));
			selected = selectedUnit;

			return ControllerReply.Selected;
		}

		public ControllerReply SelectHexForBombardment(GameState state, List<int> available, out int selected) {
      // SelectUnitForBombardment must run first, and the target rules match SelectHexForMove.
      if (selectedUnit == null) {
        throw new System.InvalidOperationException ("Selected Unit is null, cannot choose best hex to bombard");
      }

      int bestHex = -1;

      switch(selectedUnit.Formation.Faction) {

        case Formation.FactionType.USA :

          IList<int> cSAUnitLocations = state.Map.UnitsInPlay.Cast<Unit>().Where(unit => !(unit.Formation.Faction==selectedUnit.Formation.Faction) ).Select(unit =>state.Map.UnitLocation(unit)).ToList();
          bestHex = SelectRandomSpaceCloseToTargets(state, available, cSAUnitLocations, 5);

          break;

        case Formation.FactionType.CSA:
          IList<int> uSAObjectiveLocations = state.Map.Objectives.Cast<Map.Objective>().Where(objective => objective.Aspirant== Formation.FactionType.CSA && !(objective.Owner == Formation.FactionType.CSA) ).Select(objective =>objective.Hex).ToList();
          bestHex = SelectRandomSpaceCloseToTargets(state, available, uSAObjectiveLocations, 5);

          break;

        default:
          throw new System.ArgumentException ("Selected Unit has an invalid faction - cannot determine best hex to bombard");
      }

      selectedUnit = null;
      selected = bestHex;
			
      return ControllerReply.Selected;
		}

		public ControllerReply SelectUnitForAdvance(GameState state, List<int> available, out Unit selected) {

			selected = null;

			if (available==null) {
				throw new System.ArgumentException ("Cannot select a unit from a null list");
			}

			if (available.Count <= 0) { 
				return ControllerReply.Finished;
			}

			selectedUnit = state.UnitWithID (SelectRandom<int>(available));
			selected = selectedUnit;

			return ControllerReply.Selected;
		}

    public ControllerReply SelectHexForAdvance(GameState state, List<int> available, out int selected) {
      // SelectUnitForAdvance must run first, and the target rules match SelectHexForMove.
      if (selectedUnit == null) {
        throw new System.InvalidOperationException ("Selected Unit is null, cannot choose best hex to advance to");
      }

      int bestHex = -1;

      switch(selectedUnit.Formation.Faction) {

        case Formation.FactionType.USA :

          IList<int> cSAUnitLocations = state.Map.UnitsInPlay.Cast<Unit>().Where(unit => !(unit.Formation.Faction==selectedUnit.Formation.Faction) ).Select(unit =>state.Map.UnitLocation(unit)).ToList();
          bestHex = SelectRandomSpaceCloseToTargets(state, available, cSAUnitLocations, 5);

          break;

        case Formation.FactionType.CSA:
          IList<int> uSAObjectiveLocations = state.Map.Objectives.Cast<Map.Objective>().Where(objective => objective.Aspirant== Formation.FactionType.CSA && !(objective.Owner == Formation.FactionType.CSA) ).Select(objective =>objective.Hex).ToList();
          bestHex = SelectRandomSpaceCloseToTargets(state, available, uSAObjectiveLocations, 5);

          break;

        default:
          throw new System.ArgumentException ("Selected Unit has an invalid faction - cannot determine best hex to advance to");
      }

      selectedUnit = null;
      selected = bestHex;

      return ControllerReply.Selected;
    }


    public ControllerReply PlayCombatInitiative(GameState state, out bool choice) {
			// True when the random value is odd, which happens about half the time.
			choice = (1 == rand.Next() % 2);
			return ControllerReply.Selected;
		}

		public ControllerReply SelectUnitForAttackerRetreat(GameState state, List<int> available, out Unit selected) {
			selected = null;

			if (available==null) {
				throw new System.ArgumentException ("Cannot select a unit from a null list");
			}

			if (available.Count <= 0) { 
				return ControllerReply.Finished;
			}

			// A unit is chosen one time in ten, and otherwise the step ends with nothing selected.
			// Unlike the other unit choices, this one leaves selectedUnit unchanged.
			if ((rand.Next() % 10) == 0) {
				selected = state.UnitWithID (SelectRandom<int>(available));
				return ControllerReply.Selected;
			} else {
				return ControllerReply.Finished;
			}
		}

		public ControllerReply SelectUnitForOptOutOfCombat(GameState state, List<int> available, out Unit selected) {
			selected = null;

			if (available==null) {
				throw new System.ArgumentException ("Cannot select a unit from a null list");
			}

			if (available.Count <= 0) { 
				return ControllerReply.Finished;
			}

			// The same one-in-ten chance applies to opting a random unit out of combat.
			if ((rand.Next() % 10) == 0) {
				selected = state.UnitWithID (SelectRandom<int>(available));
				return ControllerReply.Selected;
			} else {
				return ControllerReply.Finished;
			}
		}

    /// <summary>
    /// Nothing is prepared here, since choices depend only on the random generator and any pending
    /// unit selection.
    /// </summary>
    public void PrepareTurn(GameState state) {
    }

    public string PlayerID() {
      return "random";
    }

    public string PlayerType() {
      return "a";
    }
  }
}
