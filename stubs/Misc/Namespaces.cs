// Stand-in for the small outside namespaces the code imports: Hydra.PBEM (ErrorCode), and the import-only MPLobbyServer and ChainedLogic.
namespace Hydra.PBEM
{
	public enum ErrorCode { NoError = 0 }
}

namespace MPLobbyServer
{
	// Placeholder: nothing is used from this namespace, it only has to exist for `using`.
	public static class Placeholder { }
}

namespace ChainedLogic
{
	// Placeholder: nothing is used from this namespace, it only has to exist for `using`.
	public static class Placeholder { }
}
