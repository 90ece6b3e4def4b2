/// <summary>
/// Result code on the first line of a PBEM server reply; other values are the server's own
/// error numbers (e.g. 8 for a refused registration).
/// </summary>
public enum PBEMError
{
	NoError = 0
}

/// <summary>
/// How a PBEM game came about, parsed by name from the server's CreatedBy field.
/// </summary>
public enum PBEMGameCreatedBy
{
	Challenge,
	Tournament
}

/// <summary>
/// How the board starts its match: a local game, a Hydra match loaded by id, or a new or
/// downloaded PBEM game.
/// </summary>
public enum MatchSetupType
{
	LocalMatch,
	LoadRemoteMatch,
	NewRemoteMatch
}
