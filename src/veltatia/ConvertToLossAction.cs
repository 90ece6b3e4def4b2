/*
 * Records pips converted to losses for one unit. The unit is kept as a reference for display, and
 * its ID is used for equality together with the pip count.
 */
using System;

namespace veltatia
{
	[Serializable]
	public class ConvertToLossAction : Action
	{
		[FullSerializer.fsProperty]
		int pips;

		public ConvertToLossAction ()
		{
		}

		public ConvertToLossAction (Unit aUnit, int aPips)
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
			// Example: a conversion of two pips prints the base text, the unit, then " pips 2".
			return base.ToString () + " " + unit + " pips " + pips;
		}

		public override bool EqualsAction (Action otherAction)
		{
			if (base.EqualsAction (otherAction)) {
				ConvertToLossAction a = (ConvertToLossAction)otherAction;
				return unitID == a.unitID && pips == a.pips;
			} else
				return false;
		}
	}
}
