/*
 * A recorded choice of units that will retreat, kept as unit IDs with the choosing faction. The
 * constructor copies each unit's ID, and EqualsAction matches two choices holding the same IDs
 * regardless of order. The choice is undoable by the player, and ToString lists the IDs or " None"
 * when there are none.
 */
using System;
using System.Collections.Generic;

namespace veltatia
{
	[Serializable]
	public class RetreatChoiceAction : TransientAction
	{
		[FullSerializer.fsProperty]
		protected List<int> unitIDs;
		
		public RetreatChoiceAction ()
		{
		}
		
		public RetreatChoiceAction (List<Unit> retreatingUnits, Formation.FactionType faction)
		{
			this.faction = faction;
			unitIDs = new List<int> ();
			// Only IDs are stored; the Unit objects are not kept.
			foreach (var unit in retreatingUnits) {
				unitIDs.Add (unit.ID);
			}
		}

		public List<int> UnitIDs { 
			get { 
				return unitIDs;
			} 
			set {
				unitIDs = value;
			}
		}

		public override bool IsUndoableByPlayer ()
		{
			return true;
		}  
		
		public override string ToString ()
		{
			string s = base.ToString () + ":";
			if (unitIDs.Count == 0) { 
				s += " None";
			} else {
				foreach (var ID in unitIDs) {
					s += " " + ID;
				}
			}
			return s;
		}

		public override bool EqualsAction (Action otherAction)
		{
			if (base.EqualsAction (otherAction)) {
				RetreatChoiceAction a = (RetreatChoiceAction)otherAction;
				
				// Equal counts plus membership of each ID means [2, 7] matches [7, 2].
				if (unitIDs.Count != a.unitIDs.Count) {
					return false;
				}
				foreach (var ID in unitIDs) {
					if (!a.unitIDs.Contains (ID)) {
						return false;
					}
				}
				return true;
			} else
				return false;
		}
	}
}
