/*
 * Holds the victory state and the winner at the end of a turn, together with the VictoryCheck that
 * was evaluated. Only the first two take part in text output and equality.
 */
using System;

namespace veltatia
{
	/// <summary>
	/// The end of a turn with the game's result so far; VictoryChecked is the check evaluated on
	/// this turn, or null.
	/// </summary>
	[Serializable]
	public class EndTurnAction : Action
	{
		[FullSerializer.fsProperty]
		VictoryType victory;
		[FullSerializer.fsProperty]
		Formation.FactionType winnerFaction;
		[FullSerializer.fsProperty]
		VictoryCheck victoryChecked;

		public EndTurnAction ()
		{
		}

		public EndTurnAction (VictoryType aVictory, Formation.FactionType aWinner, VictoryCheck aVictoryChecked)
		{
			victory = aVictory;
			winnerFaction = aWinner;
			victoryChecked = aVictoryChecked;
		}

		public VictoryType Victory { 
			get { return victory;} 
		}

		public Formation.FactionType WinnerFaction { 
			get { return winnerFaction;} 
		}

		public VictoryCheck VictoryChecked { 
			get { return victoryChecked;} 
		}

		public override string ToString ()
		{
			// The winner is printed through FactionToShortString, not by its enum name.
			return base.ToString () + " " + victory + " " + Formation.FactionToShortString (winnerFaction);
		}

		public override bool EqualsAction (Action otherAction)
		{
			if (base.EqualsAction (otherAction)) {
				EndTurnAction a = (EndTurnAction)otherAction;
				// The victory check is left out of the comparison. Two ends of turn with the same
				// result and winner are therefore equal even when they carry different checks or
				// none.
				return victory == a.victory && winnerFaction == a.winnerFaction;
			} else
				return false;
		}
	}
}
