/*
 * Records a number of demoralization pips against one unit. The unit is kept as a reference for
 * display, and its ID is used for equality together with the pip count.
 */
using System;

namespace veltatia
{
	[Serializable]
	public class DemoralizeAction : Action
	{
		[FullSerializer.fsProperty]
		int pips;

		public DemoralizeAction ()
		{
		}

		public DemoralizeAction (Unit aUnit, int aPips)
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
			// Example: three pips print the base text, the unit, then " pips 3".
			return base.ToString () + " " + unit + " pips " + pips;
		}

		public override bool EqualsAction (Action otherAction)
		{
			if (base.EqualsAction (otherAction)) {
				DemoralizeAction a = (DemoralizeAction)otherAction;
				return unitID == a.unitID && pips == a.pips;
			} else
				return false;
		}
	}
}
