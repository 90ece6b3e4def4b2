/*
 * A recorded start of a turn, holding the turn number, the initiative faction, whether a new day
 * begins, an optional approach fire list and the acting faction. The shorter constructor passes a
 * null fire list to the full one. Two turn actions match by turn number and by the approach fires
 * in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace veltatia
{
	[Serializable]
	public class NewTurnAction : Action
	{
		[FullSerializer.fsProperty]
		int turn;
		[FullSerializer.fsProperty]
		Formation.FactionType initiative;
		[FullSerializer.fsProperty]
		bool newDay;
		[FullSerializer.fsProperty]
		List<Map.ApproachFire> approachFires;

		public NewTurnAction ()
		{
		}
		
		public NewTurnAction (int aTurn, bool aDay, List<Map.ApproachFire> anApproachFires, Formation.FactionType anInitiative, Formation.FactionType aFaction)
		{
			turn = aTurn;
			// initiative and faction are separate values: the shorter constructor's initiative and
			// initiatingFaction map onto them in that order.
			initiative = anInitiative;
			newDay = aDay;
			faction = aFaction;
			
			if (anApproachFires == null) {
				approachFires = null;
			} else {
				// The list is copied twice; the stored list is independent of the caller's, and
				// EqualsAction compares its contents in order.
				List<Map.ApproachFire> copyList = new List<Map.ApproachFire> (anApproachFires.ToList ());
				approachFires = new List<Map.ApproachFire> (copyList);
			}
		}
		
		/// <summary>
		/// Same as the full constructor with a null approach fire list, so ApproachFires reads
		/// null.
		/// </summary>
		public NewTurnAction (int aTurn, bool aDay, Formation.FactionType initiative, Formation.FactionType initiatingFaction)
			: this (aTurn, aDay, null, initiative, initiatingFaction)
		{
		}

		public int Turn { 
			get { 
				return turn;
			} 
		}

		public Formation.FactionType Initiative { 
			get {
				return initiative;
			} 
		}
		public bool NewDay { 
			get {
				return newDay;
			} 
		}

		public List<Map.ApproachFire> ApproachFires { 
			get { return approachFires;} 
			set{ approachFires = value;} 
		}
		
		public override string ToString ()
		{
			// Gives the base text and the turn number, plus " new day" when a day starts, for
			// example "... 5 new day".
			string s = base.ToString () + " " + turn;
			if (newDay) {
				s += " new day";
			}
			return s;
		}
		
		/// <summary>
		/// Initiative and newDay are not compared; non-null approach fire lists match when
		/// they hold equal elements in the same order.
		/// </summary>
		public override bool EqualsAction (Action otherAction)
		{
			if (base.EqualsAction (otherAction)) {
				NewTurnAction a = (NewTurnAction)otherAction;
				if (turn != a.turn) {
					return false;
				}
				// A null list on exactly one side fails; both null passes without an element
				// check.
				if (ApproachFires == null && a.ApproachFires != null)
					return false;
				if (ApproachFires != null && a.ApproachFires == null)
					return false;
				if (ApproachFires != null && !ApproachFires.SequenceEqual (a.ApproachFires))
					return false;
				
				return true;
			} else
				return false;
		}
	}
}
