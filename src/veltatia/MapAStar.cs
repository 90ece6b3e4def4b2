using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace veltatia
{
	public class MapAStar : HexAStar
	{
		// External
		// Map is only for 'units on hexes' queries
		private Map map;
		
		// Then we need this for the unit's legality checks... argh!
		private GameState state;

		// Unit moving
		private Unit unit;

		/// <summary>
		/// The budget is the unit's Movement less the cost already spent entering, e.g. 6 minus 2
		/// gives maxCost 4.
		/// </summary>
		public MapAStar(GameState aState, Map aMap, Unit aUnit, int aStartHex, float anEntryCost)
			: base(aMap.Hexgrid, aStartHex)
		{
			state = aState;
			map = aMap;
			unit = aUnit;
			maxCost = aUnit.Movement - anEntryCost;
		}

		// Illegal steps for the moving unit cost float.MaxValue; otherwise the terrain cost applies.
		public override float GetStepCost(Hexgrid.Hexside step)
		{	
			if(state == null)
			{
				UnityEngine.Debug.Log("Nasol moment");
			}
			// Legality is checked against the original start hex, and this check runs before any
			// terrain cost.
			if(!unit.IsMoveStepLegal(state, map, hexgrid, step, startingHex, false))
				return float.MaxValue;
			
			return base.GetStepCost(step);        
		}

		public override List<int> GetReachableHexes()
		{
			List<int> reachableSet = base.GetReachableHexes();
			// Hexes holding a unit can be passed through but are not offered as destinations.
			reachableSet = reachableSet.Where(hex => map.UnitAtHex(hex) == null).ToList();
			return reachableSet;
		}
		
	} // class MapAStar
}
