/*
 * Declares the controller contract, along with delegate types whose signatures match its queries
 * so that a query can be held as a delegate. Each query receives the state and, for unit or hex
 * choices, the list of offered IDs. It returns its pick through an out parameter and returns a
 * ControllerReply.
 */
using System.Collections.Generic;

namespace veltatia
{
	/// <summary>
	/// Matches the unit queries: available holds unit IDs, and the chosen Unit comes back through
	/// selected.
	/// </summary>
	public delegate ControllerReply SelectUnit (GameState state, List<int> available, out Unit selected);
	/// <summary>
	/// Matches the hex queries: available holds hex indices, and the chosen index comes back
	/// through selected.
	/// </summary>
	public delegate ControllerReply SelectHex (GameState state, List<int> available, out int selected);
	public delegate ControllerReply BinaryChoice (GameState state, out bool choice);
	/// <summary>
	/// Matches Yield, which takes only the state and returns just a reply.
	/// </summary>
	public delegate ControllerReply Yield (GameState state);

	/// <summary>
	/// Answers the game's queries and gives it file access (Game.AttachGameController). On the
	/// game thread a query must never be answered with Invalyd.
	/// </summary>
	public interface IGameController
	{
		/// <summary>
		/// File access goes through the controller, so each host decides where names resolve.
		/// </summary>
		string ReadFileText (string filename);
		void WriteFileText (string filename, string contents);
		ControllerReply Yield (GameState state);
		ControllerReply SelectUnitForMove (GameState state, List<int> available, out Unit selected);
		ControllerReply SelectHexForMove (GameState state, List<int> available, out int selected);
		ControllerReply SelectUnitForBombardment (GameState state, List<int> available, out Unit selected);
		ControllerReply SelectHexForBombardment (GameState state, List<int> available, out int selected);
		ControllerReply SelectUnitForAdvance (GameState state, List<int> available, out Unit selected);
		ControllerReply SelectHexForAdvance (GameState state, List<int> available, out int selected);
		/// <summary>
		/// The only yes-or-no query; the answer is returned through choice.
		/// </summary>
		ControllerReply PlayCombatInitiative (GameState state, out bool choice);
		ControllerReply SelectUnitForAttackerRetreat (GameState state, List<int> available, out Unit selected);
		ControllerReply SelectUnitForOptOutOfCombat (GameState state, List<int> available, out Unit selected);
	}
}
