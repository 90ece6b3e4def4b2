using veltatia;

/// <summary>
/// Score sent with each uploaded turn: side 1 (USA) gets 1 for a USA win, 0 for a CSA win, and its
/// share of the victory points otherwise; side 2 gets the rest.
/// </summary>
public static class TournamentScore
{
	public static bool Resigned;

	public static float GetScoreForSide(GameState state)
	{
		if (state.WinnerFaction == Formation.FactionType.USA)
			return 1f;
		if (state.WinnerFaction == Formation.FactionType.CSA)
			return 0f;
		// A side's victory points are counted from the other side's losses.
		float usa = state.EvaluateVictoryPoints(Formation.FactionType.CSA);
		float csa = state.EvaluateVictoryPoints(Formation.FactionType.USA);
		return usa + csa > 0f ? usa / (usa + csa) : 0.5f;
	}
}
