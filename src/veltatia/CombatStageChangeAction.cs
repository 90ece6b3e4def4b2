/*
 * Records combat moving from one stage to another, keeping both the old and the new stage.
 * Equality and text output use both stages.
 */
using System;

namespace veltatia
{
	[Serializable]
	public class CombatStageChangeAction : Action
	{
		[FullSerializer.fsProperty]
		CombatStageType oldStage;
		[FullSerializer.fsProperty]
		CombatStageType newStage;

		public CombatStageChangeAction ()
		{
		}

		public CombatStageChangeAction (CombatStageType anOldStage, CombatStageType aNewStage)
		{
			oldStage = anOldStage;
			newStage = aNewStage;
		}

		public CombatStageType OldStage { 
			get { return oldStage;} 
		}

		public CombatStageType NewStage { 
			get { return newStage;} 
		}

		public override string ToString ()
		{
			// Prints the base text, then for example "PerformAttacks>ResolveHits".
			return base.ToString () + " " + oldStage + ">" + newStage;
		}

		public override bool EqualsAction (Action otherAction)
		{
			if (base.EqualsAction (otherAction)) {
				CombatStageChangeAction a = (CombatStageChangeAction)otherAction;
				// Both stages must match, so a change from A to B and a change from B to A are
				// different actions.
				return oldStage == a.oldStage && newStage == a.newStage;
			} else
				return false;
		}
	}
}
