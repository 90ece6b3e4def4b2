using veltatia;
using veltatia.orders;

/// <summary>
/// End-of-game screen (EG.0): the winner, how the game was decided and both sides' points.
/// </summary>
public class EndGame : VictoryConditions
{
	internal override void InitWithGameState()
	{
		string winner = state.WinnerFaction == Formation.FactionType.Neutral ? "Draw" : state.WinnerFaction + " Victory";
		SetLabel("Winner", winner);
		SetLabel("Result", state.Victory.ToString());
		SetLabel("VictoryPoints", VictoryPointsText());
		SetLabel("Turn", "Turn " + state.Turn + " of " + state.Scenario.EndingTurn);
	}
}
