/*
 * Records an objective hex passing to a new owner, which is stored in the inherited faction field.
 * No unit is set, so equality rests on the base check, the hex and the new owner.
 */
using System;

namespace veltatia
{
	/// <summary>
	/// An objective hex changing hands; Faction is the new owner.
	/// </summary>
	[Serializable]
	public class ChangeOwnershipAction : Action
	{
		[FullSerializer.fsProperty]
		int hex;

		public ChangeOwnershipAction ()
		{
		}

		public ChangeOwnershipAction (int aHex, Formation.FactionType aNewOwner)
		{
			hex = aHex;
			faction = aNewOwner;
		}

		public int Hex { 
			get { return hex;} 
		}

		public override string ToString ()
		{
			return base.ToString () + " " + hex;
		}

		public override bool EqualsAction (Action otherAction)
		{
			if (base.EqualsAction (otherAction)) {
				ChangeOwnershipAction a = (ChangeOwnershipAction)otherAction;
				// Faction is compared as well, because the new owner is all that tells apart two
				// changes of the same hex.
				return hex == a.hex && faction == a.faction;
			} else
				return false;
		}
	}
}
