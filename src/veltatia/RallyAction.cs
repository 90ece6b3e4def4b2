/*
 * A demoralize-style action that rallies a unit by a number of pips, reusing DemoralizeAction's
 * fields and matching on unit ID and pips.
 */
using System;

namespace veltatia
{
	[Serializable]
	public class RallyAction : DemoralizeAction
	{
		public RallyAction ()
		{
		}
		
		public RallyAction (Unit aUnit, int aPips)
			: base (aUnit, aPips)
		{
		}

		public override bool EqualsAction (Action otherAction)
		{
			if (base.EqualsAction (otherAction)) {
				RallyAction a = (RallyAction)otherAction;
				if (unitID != a.unitID) {
					return false;
				}
				if (Pips != a.Pips) {
					return false;
				}
				return true;
			} else
				return false;
		}
	}
}
