using System.Collections.Generic;

namespace veltatia
{
	/// <summary>
	/// One side's decision maker; a controller hands it the queries of its faction. Select*Unit*
	/// queries offer unit IDs, Select*Hex* queries hex indices.
	/// </summary>
	public interface IPlayer
	{
		ControllerReply SelectUnitForMove (GameState state, List<int> available, out Unit selected);
		ControllerReply SelectHexForMove (GameState state, List<int> available, out int selected);
		ControllerReply SelectUnitForBombardment (GameState state, List<int> available, out Unit selected);
		ControllerReply SelectHexForBombardment (GameState state, List<int> available, out int selected);
		ControllerReply SelectUnitForAdvance (GameState state, List<int> available, out Unit selected);
		ControllerReply SelectHexForAdvance (GameState state, List<int> available, out int selected);
		ControllerReply PlayCombatInitiative (GameState state, out bool choice);
		ControllerReply SelectUnitForAttackerRetreat (GameState state, List<int> available, out Unit selected);
		ControllerReply SelectUnitForOptOutOfCombat (GameState state, List<int> available, out Unit selected);
		/// <summary>"Local" for a human, "random", "mcts", ...</summary>
		string PlayerID ();
		/// <summary>"p" human, "a" AI, "r" remote.</summary>
		string PlayerType ();
	}
}
