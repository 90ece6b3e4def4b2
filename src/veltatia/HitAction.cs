/*
 * Records how many hits one unit takes. The unit reference is used for display, and the unit ID
 * and hit count decide equality.
 */
using System;

namespace veltatia
{
	[Serializable]
	public class HitAction : Action
	{
		[FullSerializer.fsProperty]
		int hitCount;

		public HitAction ()
		{
		}

		public HitAction (Unit aUnit, int aHitCount)
		{
			unit = aUnit;
			unitID = aUnit.ID;
			hitCount = aHitCount;
		}

		public int HitCount { 
			get { return hitCount;} 
		}

		public override string ToString ()
		{
			// Example: a unit taking 2 hits prints the base text, the unit, then " hits 2".
			return base.ToString () + " " + unit + " hits " + hitCount;
		}

		public override bool EqualsAction (Action otherAction)
		{
			if (base.EqualsAction (otherAction)) {
				HitAction a = (HitAction)otherAction;
				return unitID == a.unitID && hitCount == a.hitCount;
			} else
				return false;
		}
	}
}
