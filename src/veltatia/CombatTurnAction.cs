/*
 * Records a combat turn for a faction, with a flag that tells whether the initiative was used.
 * ToString appends " initiative" only when the flag is set.
 */
using System;

namespace veltatia
{
	/// <summary>
	/// A combat marker pulled for Faction, possibly by playing the combat initiative.
	/// </summary>
	[Serializable]
	public class CombatTurnAction : Action
	{
		[FullSerializer.fsProperty]
		bool invokedInitiative;

		public CombatTurnAction ()
		{
		}

		public CombatTurnAction (Formation.FactionType aCombatFaction, bool anInvokedInitiative)
		{
			faction = aCombatFaction;
			invokedInitiative = anInvokedInitiative;
		}

		public bool InvokedInitiative { 
			get { return invokedInitiative;} 
		}

		public override string ToString ()
		{
			return base.ToString () + (invokedInitiative ? " initiative" : "");
		}

		public override bool EqualsAction (Action otherAction)
		{
			if (base.EqualsAction (otherAction)) {
				CombatTurnAction a = (CombatTurnAction)otherAction;
				// Faction and flag must both match, so the same faction with and without
				// initiative counts as two different actions.
				return faction == a.faction && invokedInitiative == a.invokedInitiative;
			} else
				return false;
		}
	}
}
