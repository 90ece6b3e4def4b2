/*
 * Movement rules and victory-point scoring for cavalry. IsMoveStepLegal first requires the base
 * check to pass, then rejects a step into Rough, Town or Marsh hexes unless it crosses a Trail or
 * Road hexside, rejects a non-advance step into a hex where a non-cavalry enemy exerts zone of
 * control, and rejects crossing an escarpment without a trail or road. The two victory-point
 * methods add demoralizations and lost strength, each multiplied by a per-type rate from Rules;
 * they differ only in the demoralization rate used.
 */
using static veltatia.Hexgrid;
using System;
using System.Collections.Generic;
using System.Linq;


namespace veltatia
{
	[Serializable]
	public class CavalryUnit : Unit
	{
		public CavalryUnit ()
		{
		}

		public override bool IsMoveStepLegal (GameState aState, Map map, Hexgrid hexgrid, Hexside step, int startHex, bool isAdvance)
		{
			if (!base.IsMoveStepLegal (aState, map, hexgrid, step, startHex, isAdvance)) {
				return false;
			}
			
			//Cavalry cannot enter marsh, rough, or cross an escarpment without trail or road
			List<HexType> types = new List<HexType> ();
			types.Add (HexType.Rough);
			types.Add (HexType.Town);
			types.Add (HexType.Marsh);

			List<HexsideType> sides = new List<HexsideType> ();
			sides.Add (HexsideType.Trail);
			sides.Add (HexsideType.Road);
			HexsideType type = hexgrid.GetHexside (step);
			// A Trail or Road hexside lifts the terrain ban: stepping into Marsh across a Road is
			// allowed, across any other hexside it is refused.
			if (!sides.Contains (type) && types.Contains (hexgrid.GetHexType (step.Hex2))) {
				return false;
			}
			//have to stop in empty enemy hex
			//but cavalry can advance
			
			if (!isAdvance) {
				var enemyUnits = map.UnitsExertingZOC (step.Hex2);
				// Only enemy units that are not CavalryUnit (or a subclass of it) count, so enemy
				// cavalry zone of control never stops this unit, and friendly units are ignored.
				var enemiesNotCavalry = from enemy in  enemyUnits
					where (enemy as CavalryUnit) == null && Formation.Faction!=enemy.Formation.Faction
					select enemy;
				if (enemiesNotCavalry != null && enemiesNotCavalry.Count () > 0) {
					return false;
				}
			}
			
			// Checked after terrain and zone of control, so any one failing test is enough to
			// refuse the step.
			if (!sides.Contains (type) && hexgrid.GetHexSlope (step) == Hexgrid.HexsideSlope.Escarpment) {
				return false;
			}
			return true;
		}

		public override float activeVictoryPoints ()
		{
			float points = 0;
			// For example, 2 demoralizations and a unit down from 6 to 4 strength scores 2 × the
			// Cavalry demoralization value plus 2 × the Cavalry strength-loss value.
			points += demoralizations * Rules.Instance.GetDMValue ("Cavalry");
			points += (StartingStrength - strength) * Rules.Instance.GetStrengthLossValue ("Cavalry");
			return points;
		}

		public override float shatterVictoryPoints ()
		{
			float points = 0;
			points += demoralizations * Rules.Instance.GetShatterDMValue ("Cavalry");
			points += (StartingStrength - strength) * Rules.Instance.GetStrengthLossValue ("Cavalry");
			return points;
		}
	}
}
