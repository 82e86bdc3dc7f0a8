/*
 * Result of an orchestrator command: Ok means success with FailureKind None, and Fail means
 * failure with the given kind.
 */
namespace AlwaysAwake.App.Core;

public sealed record OrchestratorCommandResult(bool Succeeded, OrchestratorFailureKind FailureKind = OrchestratorFailureKind.None)
{
	public static OrchestratorCommandResult Ok()
	{
		return new OrchestratorCommandResult(true);
	}

	public static OrchestratorCommandResult Fail(OrchestratorFailureKind kind)
	{
		return new OrchestratorCommandResult(false, kind);
	}
}
