/*
 * Records a number of pips of damage to one unit. The unit is kept as a reference for display, and
 * its ID is used for equality together with the pip count.
 */
using System;

namespace veltatia
{
	[Serializable]
	public class DamageAction : Action
	{
		[FullSerializer.fsProperty]
		int pips;

		public DamageAction ()
		{
		}

		public DamageAction (Unit aUnit, int aPips)
		{
			unit = aUnit;
			unitID = aUnit.ID;
			pips = aPips;
		}

		public int Pips { 
			get { return pips;} 
		}

		public override string ToString ()
		{
			// Prints in the same shape as the other pip actions, for example ending in " pips 3".
			return base.ToString () + " " + unit + " pips " + pips;
		}

		public override bool EqualsAction (Action otherAction)
		{
			if (base.EqualsAction (otherAction)) {
				DamageAction a = (DamageAction)otherAction;
				return unitID == a.unitID && pips == a.pips;
			} else
				return false;
		}
	}
}
