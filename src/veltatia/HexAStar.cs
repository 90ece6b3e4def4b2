using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using veltatia;

namespace veltatia
{
	// Basic AStar implementation where every hex is 'distance' 1 to its neighbors.
	// This class 'wraps' a path in a particular direction.
	[System.Xml.Serialization.XmlInclude(typeof(veltatia.MapAStar))]
	public class HexAStar
	{
		// Core data for algortihm
		// hexes not yet evaluated, but for which we have spotted a possible best cost
		private HashSet<int> openSet;
		// Hexes already evaluated
		private HashSet<int> closedSet;
		// Map of hex to g score (nominally "cost" value); tentative cost to getting from start for this hex
		private SerializableDictionari<int, float> gScores;
		// Map of hex to f score (nominally priority value); estimated cost to getting to goal via this hex.
		private SerializableDictionari<int, float> fScores;
		// Predecessors in the discovered path
		private SerializableDictionari<int, int> cameFrom;

		// The map is obviously external.
		internal Hexgrid hexgrid;  
		// As is starting hex
		internal int startingHex;

		// Maximum cost a path may have; hexes beyond it are not explored.
		internal float maxCost;
		
		/// <summary>
		/// The start hex begins open with g score 0 so the first pass expands it; fScores is filled
		/// per search in FindCostToHex.
		/// </summary>
		public HexAStar(Hexgrid aHexgrid, int aStartHex)
		{
			hexgrid = aHexgrid;
			startingHex = aStartHex;
			openSet = new HashSet<int>();
			closedSet = new HashSet<int>();
			gScores = new SerializableDictionari<int, float>();
			cameFrom = new SerializableDictionari<int, int>();
			maxCost = float.MaxValue;

			openSet.Add(aStartHex);
			gScores.Add(aStartHex, 0);

		}
		
		/// <summary>
		/// With a -1 goal every estimate is 1, so all open hexes tie and the search runs until the
		/// open set is empty, reaching every hex within maxCost.
		/// </summary>
		public float EstimateCostBetweenHexes(int aHex1, int aHex2)
		{
			// -1 means we're going off the edge of the map
			if(aHex1 < 0 || aHex2 < 0)
				return 1;

			return hexgrid.DistanceBetweenHexes(aHex1, aHex2);
		}
		
		/// <summary>
		/// A negative hexside cost marks an impassable side; float.MaxValue then exceeds any finite
		/// maxCost, so the step is dropped.
		/// </summary>
		public virtual float GetStepCost(Hexgrid.Hexside step)
		{	
			float moveCost = hexgrid.CostHexsideMovement(step);
			if(moveCost < 0)
				return float.MaxValue;
			return moveCost;
		}

		// aGoalHex == -1 <=> find cost to all hexes
		// (much more aesthetically pleasing to pass NULL instead of -1, but let's leave Hex0 open for business - or at least, consistency elsewhere)
        public float FindCostToHex(int aGoalHex)
        {
			fScores = new SerializableDictionari<int, float>();
			
			// Populate the priority set with neighbors of start node
			foreach (int hex in openSet)
			{
				float cost;
				cost = gScores[hex] + EstimateCostBetweenHexes(hex, aGoalHex);
				fScores.Add(hex, cost);
			}
			
			while(openSet.Count > 0)
			{
				int currentHex = -1;
				float currCost = float.MaxValue;
				
				// Ties use <=, so the last equal hex in set iteration order wins; with no goal
				// this picks an arbitrary open hex.
				foreach (int hex in openSet)
				{
					float cost = fScores[hex];
					
					if(cost <= currCost)
					{
						currCost = cost;
						currentHex = hex;
					}
				}
				
				// Returns the f score, which equals g here because the estimate from the goal to
				// itself is zero.
				if(currentHex == aGoalHex)
				{	
					return currCost;
				}
				
				openSet.Remove(currentHex);
				closedSet.Add(currentHex);
				
				HashSet<int> neighbors;
				lock (this) { neighbors = new HashSet<int>(hexgrid.HexesWithinRange(currentHex, 1)); }
				foreach (int hex in neighbors)
				{
					if(closedSet.Contains(hex))
						continue;
					
					Hexgrid.Hexside currentSide = new Hexgrid.Hexside(currentHex, hex);
					
					float stepCost = GetStepCost(currentSide);
					if(stepCost == float.MaxValue)
						continue;

					float tentGCost = gScores[currentHex] + stepCost;
					// Steps pushing past maxCost are skipped entirely, so such hexes get no g
					// score or predecessor.
					if(tentGCost > maxCost)
						continue;
					bool isNotInit = openSet.Contains(hex);

					if(!isNotInit || tentGCost < gScores[hex])
					{
						cameFrom[hex] = currentHex;
						
						gScores[hex]	= tentGCost;

						float cheapestCost	= tentGCost + EstimateCostBetweenHexes(hex, aGoalHex);
						fScores[hex]		= cheapestCost;
						
						// Only newly seen hexes are added; an already open hex just has its scores
						// lowered in place.
						if (!isNotInit && cheapestCost <= maxCost) 
						{
							openSet.Add(hex);
						}
					}
				}
			}		
			// 999 is returned when the goal was never reached, including every no-goal run.
			return 999;
        }

		/// <summary>
		/// A stored g score of a hex outside the open set is returned without a further search; the open and closed sets persist
		/// between calls, so a later search continues where the last stopped.
		/// </summary>
		public float GetCostToHex(int aGoalHex)
		{
			float cost = 0;
			if(!openSet.Contains(aGoalHex) && gScores.TryGetValue(aGoalHex, out cost))
				return cost;
			
			//open set was generated and checked earlier, so skip that step
			return FindCostToHex(aGoalHex);
		}

		
		public Hexgrid.Path GetPathToHex(int aGoalHex)
		{
			float cost = GetCostToHex(aGoalHex);
			// Unreachable goals return 999 and have no predecessor, so either marks them as null.
			if (cost > maxCost || (aGoalHex != startingHex && !cameFrom.ContainsKey(aGoalHex)))
				return null;			
			
			List<int> reverseHexes = new List<int>();
			int fromHex = aGoalHex;
			// Walks predecessors back to the start; the goal must have a cameFrom entry or the
			// lookup throws.
			while (fromHex != startingHex)
			{
				fromHex = cameFrom[fromHex];
				reverseHexes.Add(fromHex);
			}

			reverseHexes.Reverse();
			reverseHexes.Add(aGoalHex);
			
			return new Hexgrid.Path(reverseHexes);
		}
		
		public virtual List<int> GetReachableHexes()
		{
			//open and closed sets generated and checked in FindCostToHex

			FindCostToHex(-1);
			List<int> reachableSet = new List<int>();
			foreach (var gScore in gScores)
			{
				// Filtering on maxCost keeps the start hex out and only in-budget hexes in, e.g.
				// maxCost 3 drops a hex with g 4.
				if(gScore.Value <= maxCost && gScore.Key != startingHex)
				{
					reachableSet.Add(gScore.Key);
				}
			}
			return reachableSet;
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder("AStar");
			sb.Append(" #closed = " + closedSet.Count);
			sb.Append(" #open = " + openSet.Count);
			sb.Append(" g={");
			foreach (var item in gScores)
			{
				sb.Append(item.Key + "->" + item.Value + ", ");
			}
			sb.Append("}");
			
			// hack for derived classes
			if(fScores != null)
			{
				sb.Append(" f={");
				foreach (var item in fScores)
				{
					if(!closedSet.Contains(item.Key))
						sb.Append(item.Key + "->" + item.Value + ", ");
				}
				sb.Append("}");
			}
			
			return sb.ToString();
		}
	}
}
