using UnityEngine;

namespace veltatia.orders
{
	/// <summary>
	/// Base of the screens that show a game state against a victory check; subclasses fill their
	/// labels in InitWithGameState.
	/// </summary>
	public abstract class VictoryConditions : MonoBehaviour
	{
		public GameState state;
		public VictoryCheck victoryCheck;

		/// <summary>
		/// Uses the next victory check from the current turn on, as the victory bar does.
		/// </summary>
		public void SetGameState(GameState aState)
		{
			SetGameState(aState, null);
		}

		public void SetGameState(GameState aState, VictoryCheck aVictoryCheck)
		{
			state = aState;
			victoryCheck = aVictoryCheck;
			for (int turn = state.Turn; victoryCheck == null && turn <= state.Scenario.EndingTurn; turn++)
				victoryCheck = state.Scenario.VictoryCheckOnTurn(turn);
			if (victoryCheck == null)
				victoryCheck = new VictoryCheck(state.Turn, 0, 0);
			InitWithGameState();
		}

		internal abstract void InitWithGameState();

		/// <summary>
		/// Sets the text of every TextMeshPro child with the given object name.
		/// </summary>
		protected void SetLabel(string labelName, string text)
		{
			foreach (TMPro.TextMeshPro label in GetComponentsInChildren<TMPro.TextMeshPro>(true))
			{
				if (label.gameObject.name == labelName)
					label.text = text;
			}
		}

		/// <summary>
		/// A side's victory points are counted from the other side's losses.
		/// </summary>
		protected string VictoryPointsText()
		{
			return "USA " + state.EvaluateVictoryPoints(Formation.FactionType.CSA) + " VP, CSA " + state.EvaluateVictoryPoints(Formation.FactionType.USA) + " VP";
		}
	}
}
