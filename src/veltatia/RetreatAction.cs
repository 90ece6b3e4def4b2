/*
 * A move made as a retreat, adding whether the retreat is voluntary to MoveAction. Its faction is
 * the active faction passed in rather than the unit's, and EqualsAction adds unit ID and path
 * checks to the MoveAction comparison.
 */
using System;
using System.Collections.Generic;
using static veltatia.Hexgrid;

namespace veltatia
{
	[Serializable]
	public class RetreatAction : MoveAction
	{
		[FullSerializer.fsProperty]
		RetreatType isVoluntary;
		
		public RetreatAction ()
		{
		}
		
		public RetreatAction (Unit aUnit, Path aPath, List<Map.ApproachFire> aRelevantApproachFires, Formation.FactionType activeFaction, RetreatType aIsVoluntary)
			: base (aUnit, aPath, aRelevantApproachFires)
		{
			// Overwrites the unit's faction set by the MoveAction constructor, so the action is
			// credited to the side whose turn it is.
			faction = activeFaction;
			isVoluntary = aIsVoluntary;
		}
		
		public RetreatType IsVoluntary { 
			get { return isVoluntary;} 
		}
		public override bool EqualsAction (Action otherAction)
		{
			// The base MoveAction comparison already checks unit, path and approach fires; the
			// voluntary flag is not compared.
			if (base.EqualsAction (otherAction)) {
				RetreatAction a = (RetreatAction)otherAction;
				if (unitID != a.unitID) {
					return false;
				}
				if (Path != a.Path) {
					return false;
				}
				return true;
			} else
				return false;
		}
	}
}
