namespace veltatia
{
	/// <summary>The pending query of the phase; Invalyd until a phase sets one.</summary>
	public enum QueryType
	{
		Invalyd,
		SelectUnitForMove,
		SelectHexForMove,
		SelectUnitForBombardment,
		SelectHexForBombardment,
		SelectUnitForAdvance,
		SelectHexForAdvance,
		PlayCombatInitiative,
		SelectUnitForAttackerRetreat,
		SelectUnitForOptOutOfCombat
	}

	public enum PhaseType
	{
		Invalyd,
		CombatInitiative,
		Movement,
		Bombardment,
		AttackerRetreat,
		OptionalCombat,
		Advance
	}

	public enum CombatRoundType
	{
		First,
		Second
	}

	public enum CombatStageType
	{
		Invalyd,
		PerformAttacks,
		ResolveHits,
		PerformRetreats
	}

	public enum RetreatType
	{
		Voluntary,
		Involuntary,
		FromFriendly
	}

	/// <summary>Parsed by name from the scenario's victory conditions.</summary>
	public enum VictoryType
	{
		Invalyd,
		StillInProgress,
		NoVictory,
		Draw,
		VictoryPoints,
		Complex
	}

	public enum HourType
	{
		Day,
		Night
	}

	public enum AttackType
	{
		DirectFire,
		Bombardment
	}

	/// <summary>Online matches sort by this order (SSMatch.CompareTo).</summary>
	public enum MatchCategory
	{
		GameLeft,
		GameOver,
		Invalyd,
		Invitation,
		YourTurn,
		OtherPlayerTurn,
		Automatching,
		Unknown
	}
}
