using System;

namespace veltatia
{
	/// <summary>
	/// A bombarding unit chosen (BombardingSpace -1) or its target hex chosen; the bombardment
	/// is rolled when the phase's transient actions are executed.
	/// </summary>
	[Serializable]
	public class BombardmentChoiceAction : TransientAction
	{
		[FullSerializer.fsProperty]
		int bombardingSpace;

		public BombardmentChoiceAction ()
		{
		}

		public BombardmentChoiceAction (Unit aBombarder, int aBombardingSpace)
		{
			unit = aBombarder;
			unitID = aBombarder.ID;
			faction = aBombarder.Formation.Faction;
			bombardingSpace = aBombardingSpace;
		}

		public int BombardingSpace { 
			get { return bombardingSpace;} 
		}

		public override string ToString ()
		{
			return base.ToString () + " " + unit + " at " + bombardingSpace;
		}

		public override bool EqualsAction (Action otherAction)
		{
			if (base.EqualsAction (otherAction)) {
				BombardmentChoiceAction a = (BombardmentChoiceAction)otherAction;
				return unitID == a.unitID && bombardingSpace == a.bombardingSpace;
			} else
				return false;
		}
	}
}
