/*
 * A recorded shatter of a unit in a given hex, together with any approach fires tied to it. The
 * action is always created with the Neutral faction rather than the unit's. EqualsAction matches
 * on unit ID, hex, and the approach fires compared element by element in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace veltatia
{
	[Serializable]
	public class ShatterAction : Action
	{
		[FullSerializer.fsProperty]
		List<Map.ApproachFire> approachFires; //the automatic approach fires which can happen before moving into a hex
		/// <summary>
		/// Marked with fsProperty, like approachFires, so it is included in
		/// FullSerializer output and restored when the object is deserialized.
		/// </summary>
		[FullSerializer.fsProperty]
		int hex;
		
		public ShatterAction ()
		{
		}
		
		public ShatterAction (Unit aUnit, int aHex, List<Map.ApproachFire> aRelevantApproachFires)
		{
			unit = aUnit;
			unitID = aUnit.ID;
			// The faction is always Neutral here, whatever side the unit is on.
			faction = Formation.FactionType.Neutral;
			hex = aHex;
			// A null or empty list is stored as null; a non-empty one is copied so the caller's
			// list can change without affecting this action.
			if (aRelevantApproachFires != null && aRelevantApproachFires.Count > 0) {
				approachFires = new List<Map.ApproachFire> (aRelevantApproachFires);
			}
		}
		
		public List<Map.ApproachFire> ApproachFires { 
			get { return approachFires;} 
			set{ approachFires = value;} 
		}
		
		public int Hex { 
			get { return hex;} 
		}
		
		public override void DebugLog ()
		{
			base.DebugLog ();
			if (approachFires != null) {
				for (int i = 0; i < approachFires.Count; i++) {
					// Each approach fire is written on its own indented console line after the
					// base log output.
					Console.WriteLine ("    " + approachFires [i]);
				}
			}
		}

		public override string ToString ()
		{
			// Shows the unit and the hex number, as "... unit in 42" for hex 42.
			return base.ToString () + " " + unit + " in " + hex;
		}

		public override bool EqualsAction (Action otherAction)
		{
			if (base.EqualsAction (otherAction)) {
				ShatterAction a = (ShatterAction)otherAction;
				if (unitID != a.unitID) {
					return false;
				}
				if (Hex != a.Hex) {
					return false;
				}
				// Same reference or both null passes; if exactly one side is null, or the elements
				// differ in value or order, the actions do not match.
				if (ApproachFires != a.ApproachFires && (ApproachFires == null || a.ApproachFires == null || !ApproachFires.SequenceEqual (a.ApproachFires))) {
					return false;
				}
				return true;
			} else
				return false;
		}
	}
}
