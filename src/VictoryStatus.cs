using veltatia;
using veltatia.orders;

/// <summary>
/// Victory status (VS.0) and the victory check after a check turn (VC.0): the check's turn, each
/// condition and the side it currently favours.
/// </summary>
public class VictoryStatus : VictoryConditions
{
	internal override void InitWithGameState()
	{
		SetLabel("Turn", "Turn " + victoryCheck.Turn + " Victory Conditions");
		SetLabel("VictoryPoints", VictoryPointsText());
		string conditions = string.Empty;
		if (victoryCheck.Conditions != null)
		{
			foreach (VictoryCheck.VictoryCondition condition in victoryCheck.Conditions)
				conditions += condition.Faction + ": " + condition.Victory + "\n";
		}
		SetLabel("Conditions", conditions);
		VictoryCheck.VictoryCondition met = victoryCheck.Evaluate(state, false);
		SetLabel("Status", met == null ? "No side meets its conditions" : met.Faction + " meets its conditions");
	}
}
