/*
 * A recorded choice of a single unit to rally, storing the unit, its ID and its faction. It is
 * undoable by the player and matches another action on unit ID.
 */
using System;

namespace veltatia
{
	[Serializable]
	public class RallyChoiceAction : TransientAction
	{
		public RallyChoiceAction ()
		{
		}
		
		public RallyChoiceAction (Unit aUnit)
		{
			unit = aUnit;
			unitID = aUnit.ID;
			faction = aUnit.Formation.Faction;
		}

		public override bool IsUndoableByPlayer ()
		{
			return true;
		}

		public override string ToString ()
		{
			return base.ToString () + " " + unit;
		}
		
		public override bool EqualsAction (Action otherAction)
		{
			if (base.EqualsAction (otherAction)) {
				// Reads the ID through otherAction.UnitID, so no cast to RallyChoiceAction is
				// needed here.
				if (unitID != otherAction.UnitID) {
					return false;
				}
				return true;
			}
			return false;
		}
	}
}
