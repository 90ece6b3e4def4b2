using System;

namespace veltatia
{
	/// <summary>
	/// Places a unit on its entry hex; recorded just before the unit's first move (a prefix
	/// action).
	/// </summary>
	[Serializable]
	public class EnterAction : Action
	{
		[FullSerializer.fsProperty]
		int hex;

		public EnterAction ()
		{
		}

		public EnterAction (Unit aUnit, int aHex)
		{
			unit = aUnit;
			unitID = aUnit.ID;
			faction = aUnit.Formation.Faction;
			hex = aHex;
		}

		public int Hex { 
			get { return hex;} 
		}

		public override string ToString ()
		{
			return base.ToString () + " " + unit + " at " + hex;
		}

		public override bool EqualsAction (Action otherAction)
		{
			if (base.EqualsAction (otherAction)) {
				EnterAction a = (EnterAction)otherAction;
				return unitID == a.unitID && hex == a.hex;
			} else
				return false;
		}
	}
}
