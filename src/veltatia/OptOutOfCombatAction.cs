/*
 * A recorded choice of units that leave combat, kept as unit IDs with the choosing faction. The
 * constructor copies the ID of each given unit, and EqualsAction matches two choices that hold the
 * same IDs regardless of order. The choice can be undone by the player, and ToString lists the
 * IDs.
 */
using System;
using System.Collections.Generic;

namespace veltatia
{
	[Serializable]
	public class OptOutOfCombatAction : TransientAction
	{
		[FullSerializer.fsProperty]
		protected List<int> unitIDs;
		
		public OptOutOfCombatAction ()
		{
		}
		
		public OptOutOfCombatAction (List<Unit> aUnitList, Formation.FactionType faction)
		{
			this.faction = faction;
			unitIDs = new List<int> ();
			// Only the IDs are kept, so the action does not hold references to the Unit objects;
			// an empty unit list gives an empty ID list.
			foreach (var unit in aUnitList) {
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

		public override bool EqualsAction (Action otherAction)
		{
			if (base.EqualsAction (otherAction)) {
				OptOutOfCombatAction a = (OptOutOfCombatAction)otherAction;
				// Counts must match and each ID must appear in the other list, so order is
				// ignored: [3, 5] matches [5, 3].
				if (unitIDs.Count != a.unitIDs.Count) {
					return false;
				}
				foreach (var ID in unitIDs) {
					if (!a.unitIDs.Contains (ID)) {
						return false;
					}
				}
				return true;
			}
			else return false;
		}
		
		public override bool IsUndoableByPlayer ()
		{
			return true;
		}  
		
		public override string ToString ()
		{
			string s = base.ToString () + ":";
			// An empty list prints " None" after the colon instead of IDs.
			if (unitIDs.Count == 0) { 
				s += " None";
			} else {
				foreach (var ID in unitIDs) {
					s += " " + ID;
				}
			}
			return s;
		}
	}
}
