/*
 * Outcome of one registration through the tester's hub: whether a connector took the path, a
 * message for the log, and the connector's own response when one answered.
 */
using GarteBex.Immersive.Hub.Handles;

namespace ConnectorTester;

public sealed class HandleRegistrationResult
{
    public bool IsSuccessful { get; init; }

    public string Message { get; init; } = string.Empty;

    public HandleRegistrationResponse? ConnectorResponse { get; init; }
}
