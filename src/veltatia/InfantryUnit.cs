/*
 * An infantry unit that keeps the base movement rules and prices its victory points from the rules
 * table under the Infantry key.
 */
using System;

using UnityEngine;

using ChainedLogic;

namespace veltatia
{
	[Serializable]
	public class InfantryUnit : Unit
	{
		public InfantryUnit()
			: base() 
		{
		}

		public override bool IsMoveStepLegal(GameState aState, Map map, Hexgrid hexgrid, Hexgrid.Hexside step, int startHex, bool isAdvance)
		{
			return base.IsMoveStepLegal(aState, map, hexgrid, step, startHex, isAdvance);
		}


        public override float activeVictoryPoints()
        {
            float res = 0;
            
            // Both totals add demoralizations times a per-demoralization value to lost strength
            // times the strength-loss value; only the demoralization value differs between the
            // active and shatter totals.
            res += demoralizations * Rules.Instance.GetDMValue("Infantry");
            res += (StartingStrength - strength)  * Rules.Instance.GetStrengthLossValue("Infantry");
            
            return res;
        }

        public override float shatterVictoryPoints()
        {
            float res = 0;
            
            res += demoralizations * Rules.Instance.GetShatterDMValue("Infantry");
            res += (StartingStrength - strength) * Rules.Instance.GetStrengthLossValue("Infantry");
            
            return res;
        }

	}
}
