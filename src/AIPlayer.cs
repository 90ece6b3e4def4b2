using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using veltatia;
using static veltatia.Map;

/// <summary>
/// Rule-based opponent: it picks units at random and target hexes by distance to objectives or
/// enemy units. A unit chosen by a SelectUnitFor call is held until the matching SelectHexFor call
/// clears it.
/// </summary>
public class AIPlayer : IPlayer
{
	Unit selectedUnit;
	/// <summary>
	/// Fixed seed, so the same sequence of game states gives the same choices from run to run.
	/// </summary>
	System.Random rand = new System.Random(42);

	public AIPlayer()
	{
	}

	public string PlayerID()
	{
		return "random";
	}

	public string PlayerType()
	{
		return "a";
	}

	// Returns a random element in a list
	private T SelectRandom<T>(IList<T> list)
	{
		// Throws on an empty list, because Next(0) returns 0 and index 0 is out of range; callers
		// check Count first.
		return list[rand.Next(list.Count)];
	}

	// Returns a space that is closest to the list of target spaces
	private int SelectRandomSpaceCloseToTargets(GameState state, IList<int> spaces, IList<int> targets)
	{
		if (spaces == null || targets == null) {
			throw new System.ArgumentException("Cannot choose a space from a null list");
		}

		if (spaces.Count <= 0) {
			throw new System.ArgumentException("Query should not be asked if no spaces are available");
		}

		// Random starting pick, kept only when no distance beats int.MaxValue, for example when
		// targets is empty.
		int selectedHex = SelectRandom(spaces);
		int minDistance = int.MaxValue;

		foreach (int spaceHex in spaces)
		{
			foreach (int targetHex in targets)
			{
				int distance = state.Map.Hexgrid.DistanceBetweenHexes(spaceHex, targetHex);
				// Strict less-than, so on a tie the first space in list order wins, not a random
				// one.
				if (distance < minDistance)
				{
					minDistance = distance;
					selectedHex = spaceHex;
				}
			}
		}

		return selectedHex;
	}

	/// <summary>
	/// Returns int.MaxValue when either list is empty, which passes the "&gt;= 8" test in
	/// SelectHexForMove.
	/// </summary>
	private int GetClosestDistanceToCSAObjectives(GameState state, IList<int> csaUnits,  IList<int> csaObjs)
	{
		int minDistance = int.MaxValue;

		foreach (int objHex in csaObjs)
		{
			foreach (int unitHex in csaUnits)
			{
				int distance = state.Map.Hexgrid.DistanceBetweenHexes(objHex, unitHex);
				if (distance < minDistance)
				{
					minDistance = distance;
				}
			}
		}

		return minDistance;
	}

	// Returns the CSA objective that is closest to a CSA unit
	private int SelectMostThreatenedCsaObjective(GameState state, IList<int> csaUnits,  IList<int> csaObjs)
	{
		// Throws when csaObjs is empty. Otherwise it is replaced by the objective nearest any CSA
		// unit, with ties going to the earlier objective.
		int selectedObjHex = SelectRandom(csaObjs);
		int minDistance = int.MaxValue;

		foreach (int objHex in csaObjs)
		{
			foreach (int unitHex in csaUnits)
			{
				int distance = state.Map.Hexgrid.DistanceBetweenHexes(objHex, unitHex);
				if (distance < minDistance)
				{
					minDistance = distance;
					selectedObjHex = objHex;
				}
			}
		}

		return selectedObjHex;
	}

	public ControllerReply SelectUnitForMove(GameState state, List<int> available, out Unit selected)
	{
		selected = null;

		if (available == null) {
			Debug.LogError("Error: Cannot select a unit from a null list");
			return ControllerReply.Finished;
		}

		// no units can move, end turn
		if (available.Count <= 0) {
			return ControllerReply.Finished;
		}

		// Choose a random unit that has not yet acted
		int selectedId = SelectRandom(available);
		selectedUnit = state.UnitWithID(selectedId);
		selected = selectedUnit;

		InputHandler.PanToLocationU(selected);

		return ControllerReply.Selected;
	}

	public ControllerReply SelectUnitForOptOutOfCombat(GameState state, List<int> available, out Unit selected)
	{
		selected = null;

		if (available == null) {
			throw new System.ArgumentException("Cannot choose a unit from an null list");
		}

		if (available.Count <= 0) {
			// no units can move, end turn
			return ControllerReply.Finished;
		}

		selectedUnit = state.UnitWithID(SelectRandom(available));
		selected = selectedUnit;

		return ControllerReply.Selected;
	}

	// Returns a list of spaces near the rebel seminary
	public IList<int> SelectSpaceNearSeminary()
	{
		// Fixed hex numbers for this map. Changing the map layout means updating this list.
		return new List<int> { 433, 432, 431, 465, 497, 533, 534, 435, 501, 538, 437 };
	}

	public ControllerReply SelectHexForMove(GameState state, List<int> available, out int selected)
	{
		selected = -1;

		if (selectedUnit == null) {
			throw new System.InvalidOperationException("Selected Unit is null, cannot choose best hex to move to");
		}
		int selectedHex = -1;

		// Create a list of objectives that CSA aspires to but does not own
		IList<int> csaObjs = state.Map.Objectives.Cast<Objective>()
			.Where(objective => objective.Aspirant == Formation.FactionType.CSA && objective.Owner != Formation.FactionType.CSA)
			.Select(objective => objective.Hex)
			.ToList();

		// CSA units and CSA-aspired objectives are used here whichever faction is moving.
		IList<int> csaUnits = state.Map.ConfederatesInPlay;

		// Move towards enemy objectives
		switch (selectedUnit.Formation.Faction)
		{
			case Formation.FactionType.USA:
				// Before turn 6, targets a space near the seminary if no confederate unit is within 8 spaces of a CSA objective
				IList<int> targets = new List<int>();
				// Example: on turn 3, with the nearest confederate 10 hexes from any open CSA
				// objective, USA units head for the seminary area.
				// With every CSA-aspired objective CSA-owned there is none to guard: the seminary it is.
				if ((state.Turn < 6 || csaObjs.Count == 0) && GetClosestDistanceToCSAObjectives(state, csaUnits, csaObjs) >= 8) {
					targets = SelectSpaceNearSeminary();

					if(targets.Contains(selectedUnit.CurrentHex)) {
						// A unit already on a target hex asks for a different unit instead of
						// moving.
						return ControllerReply.Different;
					}
				} else {
					// csaObjs is not empty here (see above).
					int bestTarget = SelectMostThreatenedCsaObjective(state, csaUnits, csaObjs);
					targets = new int[]{ bestTarget };

					if(csaObjs.Contains(selectedUnit.CurrentHex)) {
						return ControllerReply.Different;
					}
				}

				selectedHex = SelectRandomSpaceCloseToTargets(state, available, targets);

				break;
			case Formation.FactionType.CSA:
				// move closer to objectives owned by enemy
				selectedHex = SelectRandomSpaceCloseToTargets(state, available, csaObjs);
				break;
			default:
				throw new System.ArgumentException("Selected Unit has an invalid faction - cannot determine best hex to move to");
		}

		// Clearing this forces a fresh SelectUnitFor call before the next hex choice.
		selectedUnit = null;

		selected = selectedHex;

		return ControllerReply.Selected;
	}

	public ControllerReply SelectUnitForBombardment(GameState state, List<int> available, out Unit selected)
	{
		selected = null;

		if (available == null) {
			throw new System.ArgumentException("Cannot select a unit from a null list");
		}

		// no units can attack, end phase
		if (available.Count <= 0) {
			return ControllerReply.Finished;
		}

		// Choose a random unit that can bombard
		int selectedId = SelectRandom(available);
		selectedUnit = state.UnitWithID(selectedId);
		selected = selectedUnit;


		return ControllerReply.Selected;
	}

	public ControllerReply SelectHexForBombardment(GameState state, List<int> available, out int selected)
	{
		// When this throws, the out parameter is never assigned.
		if (selectedUnit == null) {
			throw new System.InvalidOperationException("Selected Unit is null, cannot choose best hex to bombard");
		}
		int selectedHex = -1;

		switch (selectedUnit.Formation.Faction)
		{
			case Formation.FactionType.USA:
				// move closer to confederates that are in play
				IList<int> csaUnits = state.Map.UnitsInPlay
					.Cast<Unit>()
					.Where(unit => unit.Formation.Faction != selectedUnit.Formation.Faction)
					.Select(unit => state.Map.UnitLocation(unit))
					.ToList();

				selectedHex = SelectRandomSpaceCloseToTargets(state, available, csaUnits);
				break;
			case Formation.FactionType.CSA:
				// move closer to objectives owned by enemy
				IList<int> csaObjs = state.Map.Objectives.Cast<Objective>()
					.Where(objective => objective.Aspirant == Formation.FactionType.CSA && objective.Owner != Formation.FactionType.CSA)
					.Select(objective => objective.Hex)
					.ToList();
				selectedHex = SelectRandomSpaceCloseToTargets(state, available, csaObjs);
				break;
			default:
				throw new System.ArgumentException("Selected Unit has an invalid faction - cannot determine best hex to bombard");
		}

		selectedUnit = null;

		selected = selectedHex;

		return ControllerReply.Selected;
	}
		
		
	public ControllerReply SelectUnitForAdvance(GameState state, List<int> available, out Unit selected)
	{
		selected = null;

		if (available == null) {
			Debug.LogError("Error: Cannot select a unit from a null list");
			return ControllerReply.Finished;
		}

		if (available.Count <= 0) {
			// no units can move, end turn
			return ControllerReply.Finished;
		}

		selectedUnit = state.UnitWithID(SelectRandom(available));
		selected = selectedUnit;

		return ControllerReply.Selected;
	}

	public ControllerReply SelectHexForAdvance(GameState state, List<int> available, out int selected)
	{
		if (selectedUnit == null) {
			throw new System.InvalidOperationException("Selected Unit is null, cannot choose best hex to advance to");
		}
		int selectedHex = -1;

		// Move towards enemies in play
		switch (selectedUnit.Formation.Faction)
		{
			case Formation.FactionType.USA:
				// move closer to confederates that are in play
				IList<int> csaUnits = state.Map.UnitsInPlay
					.Cast<Unit>()
					.Where(unit => unit.Formation.Faction != selectedUnit.Formation.Faction)
					.Select(unit => state.Map.UnitLocation(unit))
					.ToList();

				selectedHex = SelectRandomSpaceCloseToTargets(state, available, csaUnits);

				break;
			case Formation.FactionType.CSA:
				// move closer to objectives owned by enemy
				IList<int> csaObjs = state.Map.Objectives.Cast<Objective>()
					.Where(objective => objective.Aspirant == Formation.FactionType.CSA && objective.Owner != Formation.FactionType.CSA)
					.Select(objective => objective.Hex)
					.ToList();
				selectedHex = SelectRandomSpaceCloseToTargets(state, available, csaObjs);
				break;
			default:
				throw new System.ArgumentException("Selected Unit has an invalid faction - cannot determine best hex to advance to");
		}

		selectedUnit = null;

		selected = selectedHex;

		return ControllerReply.Selected;
	}
		
	public ControllerReply PlayCombatInitiative(GameState state, out bool choice)
	{
		// A fair coin flip, taken from the low bit of the random value.
		choice = (1 == rand.Next() % 2);
		return ControllerReply.Selected;
	}

	public ControllerReply SelectUnitForAttackerRetreat(GameState state, List<int> available, out Unit selected)
	{
		selected = null;

		if (available == null) {
			throw new System.ArgumentException("Cannot select a unit from a null list");
		}

		if (available.Count <= 0) {
			// no units can retreat, end phase
			return ControllerReply.Finished;
		}

		// randomly retreat just to add some variety
		if (rand.Next() % 10 == 0) {
			selected = state.UnitWithID(SelectRandom(available));
			return ControllerReply.Selected;
		}

		return ControllerReply.Finished;
	}
}
