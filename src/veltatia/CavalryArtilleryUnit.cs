using static veltatia.Hexgrid;
using System;
using System.Collections.Generic;


namespace veltatia
{
	[Serializable]
	public class CavalryArtilleryUnit : Unit
	{
		public CavalryArtilleryUnit ()
		{
		}
		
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
			if (!sides.Contains (type) && types.Contains (hexgrid.GetHexType (step.Hex2))) {
				return false;
			}
			//have to stop in empty enemy hex when moving.  Only zoc is done at Move level.  Enemy units are blocked, not zoc for them.
			//for retreats, can move but not advances.  Use RetreatTo code
			if (!isAdvance) {
				// Any enemy unit exerting zone of control into the target blocks a non-advance
				// step.
				foreach (var unit in map.UnitsExertingZOC(step.Hex2)) {
					if (Formation.Faction != unit.Formation.Faction) {
						return false;
					}
				}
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
			// Uses the "CavArtillery" rule values, separate from plain artillery.
			points += demoralizations * Rules.Instance.GetDMValue ("CavArtillery");
			points += (StartingStrength - strength) * Rules.Instance.GetStrengthLossValue ("CavArtillery");
			return points;
		}

		public override float shatterVictoryPoints ()
		{
			float points = 0;
			points += demoralizations * Rules.Instance.GetShatterDMValue ("CavArtillery");
			points += (StartingStrength - strength) * Rules.Instance.GetStrengthLossValue ("CavArtillery");
			return points;
		}
	}
}
