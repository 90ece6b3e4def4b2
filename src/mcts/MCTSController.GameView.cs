using System;

using veltatia;

namespace mcts
{
	public partial class MCTSController
	{
		/// <summary>
		/// Simulated games never wait for anything.
		/// </summary>
		public ControllerReply Yield(GameState state)
		{
			return ControllerReply.Selected;
		}

		public void CombatStarted(Object sender, CombatStartedEventArgs e)
		{
		}

		public void UnitSelectedForHeal(Object sender, UnitSelectedForHealEventArgs e)
		{
		}
	}
}
