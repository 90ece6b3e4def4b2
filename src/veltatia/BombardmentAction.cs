/*
 * Records a bombardment as an AttackAction that is always in the first combat round, and adds how
 * many demoralizations it caused. ToString and EqualsAction extend the base versions with that
 * count.
 */
using System;

namespace veltatia
{
	[Serializable]
	public class BombardmentAction : AttackAction
	{
		[FullSerializer.fsProperty]
		int demoralizations;

		public BombardmentAction ()
		{
		}

		public BombardmentAction (Unit aBombarder, Unit aTarget, int aChanceToHit, int aShots, int aHits, int aDemoralizations)
			: base (aBombarder, aTarget, aChanceToHit, aShots, aHits, CombatRoundType.First)
		{
			demoralizations = aDemoralizations;
		}

		public int Demoralizations { 
			get { return demoralizations;} 
		}

		public override string ToString ()
		{
			return base.ToString () + " demoralized " + demoralizations;
		}

		public override bool EqualsAction (Action otherAction)
		{
			// Casts only after the base check passes, so two bombardments that match in every
			// attack field still differ when their demoralization counts differ.
			return base.EqualsAction (otherAction) && demoralizations == ((BombardmentAction)otherAction).demoralizations;
		}
	}
}
