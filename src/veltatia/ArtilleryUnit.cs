using static veltatia.Hexgrid;
using System;
using System.Collections.Generic;


namespace veltatia
{
	[Serializable]
	public class ArtilleryUnit : Unit
	{
		public ArtilleryUnit ()
		{
		}

		/// <summary>
		/// Runs the base checks first; the terrain, zone-of-control and escarpment rules below only
		/// add restrictions.
		/// </summary>
		public override bool IsMoveStepLegal (GameState aState, Map map, Hexgrid hexgrid, Hexside step, int startHex, bool isAdvance)
		{
			if (!base.IsMoveStepLegal (aState, map, hexgrid, step, startHex, isAdvance)) {
				return false;
			}
			
			//artillery cannot enter marsh, rough, or cross an escarpment without trail or road
			List<HexType> types = new List<HexType> ();
			types.Add (HexType.Rough);
			types.Add (HexType.Town);
			types.Add (HexType.Marsh);

			List<HexsideType> sides = new List<HexsideType> ();
			sides.Add (HexsideType.Trail);
			sides.Add (HexsideType.Road);
			HexsideType type = hexgrid.GetHexside (step);
			// Rough, town and marsh hexes are blocked unless entered across a trail or road
			// hexside.
			if (!sides.Contains (type) && types.Contains (hexgrid.GetHexType (step.Hex2))) {
				return false;
			}
			//have to stop in empty enemy hex.  Only zoc is done at Move level.  Enemy units are blocked, not zoc for them.
			
			if (!isAdvance && map.FactionExertsZOC (Formation.EnemyFaction, step.Hex2)) {
				return false;
			}
			
			// An escarpment blocks the step unless it is along a road or trail.
			if (!sides.Contains (type) && hexgrid.GetHexSlope (step) == Hexgrid.HexsideSlope.Escarpment) {
				return false;
			}
			return true;
		}

		public override float activeVictoryPoints ()
		{
			float points = 0;
			// Example: 2 demoralizations and 3 strength lost give 2*DM + 3*loss using the
			// "Artillery" rule values.
			points += demoralizations * Rules.Instance.GetDMValue ("Artillery");
			points += (StartingStrength - strength) * Rules.Instance.GetStrengthLossValue ("Artillery");
			return points;
		}

		public override float shatterVictoryPoints ()
		{
			float points = 0;
			// Same as active points but demoralizations use the shatter DM value.
			points += demoralizations * Rules.Instance.GetShatterDMValue ("Artillery");
			points += (StartingStrength - strength) * Rules.Instance.GetStrengthLossValue ("Artillery");
			return points;
		}
	}
}
