/*
 * A recorded change from one phase to another, storing both phases. ToString shows them as
 * old>new, and EqualsAction requires both phases to match.
 */
using System;

namespace veltatia
{
	[Serializable]
	public class PhaseChangeAction : Action
	{
		[FullSerializer.fsProperty]
		PhaseType oldPhase;
		[FullSerializer.fsProperty]
		PhaseType newPhase;

		public PhaseChangeAction ()
		{
		}

		public PhaseChangeAction (PhaseType anOldPhase, PhaseType aNewPhase)
		{
			oldPhase = anOldPhase;
			newPhase = aNewPhase;
		}
		
		public PhaseType OldPhase { 
			get { return oldPhase;}
		}
		
		public PhaseType NewPhase { 
			get { return newPhase;}
		}

		public override string ToString ()
		{
			// Prints the base text followed by the old and new phase joined with ">".
			return base.ToString () + " " + oldPhase + ">" + newPhase;
		}
		
		public override bool EqualsAction (Action otherAction)
		{
			if (base.EqualsAction (otherAction)) {
				PhaseChangeAction a = (PhaseChangeAction)otherAction;
				if (oldPhase != a.oldPhase)
					return false;
				if (newPhase != a.newPhase)
					return false;
				return true;
			} else
				return false;
		}
	}
}
