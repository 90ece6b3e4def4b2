/*
 * A recorded move of one unit along a Path, optionally with the approach fires that go with it;
 * RetreatAction and AdvanceAction are registered for XML serialization as subclasses. The
 * constructor captures the unit, its ID and its faction, and EqualsAction compares two moves by
 * unit ID, path and approach fires. The action reports itself as undoable by the player.
 */
using System;
using System.Collections.Generic;
using static veltatia.Hexgrid;

namespace veltatia
{
	[Serializable]
	[System.Xml.Serialization.XmlInclude(typeof (AdvanceAction))]
	[System.Xml.Serialization.XmlInclude(typeof (RetreatAction))]
	public class MoveAction : Action
	{
		[FullSerializer.fsProperty]
		List<Map.ApproachFire> approachFires; //the automatic approach fires which can happen before moving into a hex
		[FullSerializer.fsProperty]
		Path path; //the path of the move - currently an MP exhausting must be a single hex.  But the difference in advance/retreat rules makes it easiest use a path still.
		
		public MoveAction ()
		{
		}
		
		public MoveAction (Unit aUnit, Path aPath, List<Map.ApproachFire> aRelevantApproachFires)
		{
			unit = aUnit;
			unitID = aUnit.ID;
			faction = aUnit.Formation.Faction;
			path = aPath;
			// A null or empty list is stored as null, and a non-empty one is copied, so later
			// changes to the caller's list do not affect this action.
			if (aRelevantApproachFires != null && aRelevantApproachFires.Count > 0) {
				approachFires = new List<Map.ApproachFire> (aRelevantApproachFires);
			}
		}

		public List<Map.ApproachFire> ApproachFires { 
			get { return approachFires;} 
			set{ approachFires = value;} 
		}
		
		public Path Path { 
			get { return path;} 
			set{ path = value;} 
		}
	
		public override void DebugLog ()
		{
			base.DebugLog ();
			if (approachFires != null) {
				for (int i = 0; i < approachFires.Count; i++) {
					// Each approach fire goes on its own indented console line after the base
					// action's log output.
					Console.WriteLine ("    " + approachFires [i]);
				}
			}
		}
		
		public override bool IsUndoableByPlayer ()
		{
			return true;	
		}
		
		public override string ToString ()
		{
			return base.ToString () + " " + unit + " " + path;
		}
		
		public override bool EqualsAction (Action otherAction)
		{
			if (base.EqualsAction (otherAction)) {
				// The cast throws InvalidCastException if the base comparison passes for an action
				// that is not a MoveAction.
				MoveAction a = (MoveAction)otherAction;
				if (unitID != a.unitID) {
					return false;
				}
				if (Path != a.Path) {
					return false;
				}
				// The lists pass when they are the same reference or both null; otherwise both
				// must be non-null with equal counts and object.Equals true at each index, so [a,
				// b] against [b, a] fails.
				if (ApproachFires != a.ApproachFires) {
					if (ApproachFires == null || a.ApproachFires == null || ApproachFires.Count != a.ApproachFires.Count) {
						return false;
					}
					for (int i = 0; i < ApproachFires.Count; i++) {
						if (!object.Equals (ApproachFires [i], a.ApproachFires [i])) {
							return false;
						}
					}
				}
				return true;
			} else
				return false;
		}
	}
}
