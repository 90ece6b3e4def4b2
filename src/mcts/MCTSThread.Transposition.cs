using System;
using System.Text;

using veltatia;

namespace mcts
{
	public partial class MCTSThread
	{
		/// <summary>
		/// A key that is equal for states that offer the same decision: turn, phase, query,
		/// active faction, selected unit, markers left in the cup, and each unit's hex, strength
		/// and demoralizations.
		/// </summary>
		internal string GetTranspositionTableKey(GameState state)
		{
			Unit selected = state.PhaseSelectedUnit();
			StringBuilder key = new StringBuilder();
			key.Append(state.Turn).Append('|').Append(state.Phase.Phase).Append('|').Append(state.Phase.Query)
				.Append('|').Append(state.ActiveFaction).Append('|').Append(selected == null ? -1 : selected.ID)
				.Append('|').Append(state.Markers.RemainingMarkerCount);
			foreach (Unit unit in state.Units)
			{
				key.Append('|').Append(unit.CurrentHex).Append(',').Append(unit.Strength).Append(',').Append(unit.Demoralizations);
			}
			return key.ToString();
		}
	}
}
