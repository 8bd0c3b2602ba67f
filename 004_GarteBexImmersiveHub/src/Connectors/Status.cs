/*
 * Lifecycle and error states a connector can report, from disconnected through reconnecting to
 * failed.
 */
namespace GarteBex.Immersive.Hub.Connectors;

/// <summary>
/// Status of a connector
/// </summary>
public enum Status
{
    Disconnected,
    Disconnecting,
    Connecting,
    Connected,
    ReconnectingAfterError,
    Reconnecting,
    Reconnected,
    ReconnectError,
    ConnectError,
    DisconnectedWithCommunicationError,
    WorkingError,
    Failed,
}
