/*
 * A recorded start of a formation's movement turn, storing the formation, taking the faction from
 * it, and noting whether it had units able to move. EqualsAction matches two such actions on
 * faction and that flag only.
 */
using System;

namespace veltatia
{
	[Serializable]
	public class MovementTurnAction : Action
	{
		[FullSerializer.fsProperty]
		protected Formation formation;
		[FullSerializer.fsProperty]
		protected bool hasMoveableUnits;
		
		public MovementTurnAction ()
		{
		}
		
		public MovementTurnAction (Formation aFormation, bool aHasMoveable)
		{
			formation = aFormation;
			faction = aFormation.Faction;
			hasMoveableUnits = aHasMoveable;
		}
	
		public Formation Formation { 
			get { return formation;}
		}
		
		public bool HasMoveableUnits { 
			get { return hasMoveableUnits;}
		}
		
		public override string ToString ()
		{
			return base.ToString () + " " + formation;
		}
		
		public override bool EqualsAction (Action otherAction)
		{
			if (base.EqualsAction (otherAction)) {
				MovementTurnAction a = (MovementTurnAction)otherAction;
				
				// The formation itself is not compared: two formations of the same faction with
				// the same flag count as equal actions.
				if (Faction != a.Faction) {
					return false;
				}
				if (HasMoveableUnits != a.HasMoveableUnits) {
					return false;
				}

				return true;
			} else
				return false;
		}
	}
}
