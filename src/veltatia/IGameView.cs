/*
 * Lists every game event a view receives. Each member takes the sender and a dedicated EventArgs
 * type, so an implementation can be attached method by method. The events span scenario and turn
 * flow, unit and space selection, movement, combat stages and results, ownership changes, victory
 * checks, and debug output.
 */
namespace veltatia
{
	/// <summary>
	/// Receives the game's events (Game.AttachGameView); a view must always be attached.
	/// </summary>
	public interface IGameView
	{
		/// <summary>
		/// Every member has the (object sender, EventArgs) shape. A view that ignores an event must
		/// still supply an empty method for it, because the interface requires every member.
		/// </summary>
		void CombatEnded (object sender, CombatEndedEventArgs e);
		void ScenarioLoaded (object sender, ScenarioLoadedEventArgs e);
		void TurnStarted (object sender, TurnStartedEventArgs e);
		void DayStarted (object sender, DayStartedEventArgs e);
		void MarkerPulled (object sender, MarkerPulledEventArgs e);
		void ActiveFactionChanged (object sender, ActiveFactionChangedEventArgs e);
		void EngagementSelected (object sender, EngagementSelectedEventArgs e);
		void UnitSelectedForMovement (object sender, UnitSelectedForMovementEventArgs e);
		void UnitSelectedForRally (object sender, UnitSelectedForRallyEventArgs e);
		void UnitSelectedForHeal (object sender, UnitSelectedForHealEventArgs e);
		void SpaceSelectedForMovement (object sender, SpaceSelectedForMovementEventArgs e);
		/// <summary>
		/// Approach fire has its own event, separate from UnitAttacked, just as ApproachFireAction
		/// is a separate record.
		/// </summary>
		void UnitApproachFired (object sender, UnitApproachFiredEventArgs e);
		void UnitAttacked (object sender, UnitAttackedEventArgs e);
		void UnitMoved (object sender, UnitMovedEventArgs e);
		void UnitRetreated (object sender, UnitRetreatedEventArgs e);
		void UnitSelectedForAttackerRetreat (object sender, UnitSelectedForAttackerRetreatEventArgs e);
		void UnitSelectedForAttackerOptOut (object sender, UnitSelectedForAttackerOptOutEventArgs e);
		void OwnershipChanged (object sender, OwnershipChangedEventArgs e);
		void CombatStageChanged (object sender, CombatStageChangedEventArgs e);
		void UnitSelectedForAdvance (object sender, UnitSelectedForAdvanceEventArgs e);
		void SpaceSelectedForAdvance (object sender, SpaceSelectedForAdvanceEventArgs e);
		void UnitAdvanced (object sender, UnitAdvancedEventArgs e);
		/// <summary>
		/// Bombardment is reported through three separate events: the unit chosen, the space chosen
		/// and the result.
		/// </summary>
		void UnitSelectedForBombardment (object sender, UnitSelectedForBombardmentEventArgs e);
		void SpaceSelectedForBombardment (object sender, SpaceSelectedForBombardmentEventArgs e);
		void UnitBombarded (object sender, UnitBombardedEventArgs e);
		/// <summary>
		/// The consequences of combat arrive as separate events for hits, demoralization, losses
		/// and shattering, which match the separate Hit, Demoralize and ConvertToLoss actions.
		/// </summary>
		void UnitHit (object sender, UnitHitEventArgs e);
		void UnitDemoralized (object sender, UnitDemoralizedEventArgs e);
		void UnitLosses (object sender, UnitLossesEventArgs e);
		void UnitShattered (object sender, UnitShatteredEventArgs e);
		void PhaseChanged (object sender, PhaseChangedEventArgs e);
		void Resync (object sender, ResyncEventArgs e);
		void UnitRallied (object sender, UnitRalliedEventArgs e);
		void GameOver (object sender, GameOverEventArgs e);
		void UndoEnterMove (object sender, UndoEnterMoveEventArgs e);
		/// <summary>
		/// The two debug members carry screenshot and log requests. A view with nothing to do for
		/// them can leave them empty, as the command-line view does.
		/// </summary>
		void DebugTakeScreenShot (object sender, DebugScreenShotArgs e);
		void AsyncTurn (object sender, GameAsyncEventArgs e);
		void VictoryChecked (object sender, VictoryCheckedEventArgs e);
		void ReadOut (object sender, ReadOutEventArgs e);
		void DebugLog (object sender, DebugLogEventArgs e);
		void CombatStarted (object sender, CombatStartedEventArgs e);
	}
}
