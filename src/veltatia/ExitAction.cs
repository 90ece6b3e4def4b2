using System;

namespace veltatia
{
	/// <summary>
	/// A unit leaving the map through an exit hex; recorded after its move (a suffix action).
	/// </summary>
	[Serializable]
	public class ExitAction : Action
	{
		public ExitAction ()
		{
		}

		public ExitAction (Unit aUnit)
		{
			unit = aUnit;
			unitID = aUnit.ID;
			faction = aUnit.Formation.Faction;
		}

		public override string ToString ()
		{
			return base.ToString () + " " + unit;
		}

		public override bool EqualsAction (Action otherAction)
		{
			return base.EqualsAction (otherAction) && unitID == otherAction.UnitID;
		}
	}
}
