/*
 * Records approach fire as an AttackAction that is always in the first combat round; all its data
 * comes from the base.
 */
using System;

namespace veltatia
{
	[Serializable]
	public class ApproachFireAction : AttackAction
	{
		public ApproachFireAction ()
		{
		}

		public ApproachFireAction (Unit anAttacker, Unit aTarget, int aChanceToHit, int aShots, int aHits)
			: base (anAttacker, aTarget, aChanceToHit, aShots, aHits, CombatRoundType.First)
		{
		}
	}
}
