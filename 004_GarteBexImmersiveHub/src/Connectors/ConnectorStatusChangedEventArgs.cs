namespace GarteBex.Immersive.Hub.Connectors;

/// <summary>
/// Provides information about a connector status change.
/// Follows standard .NET event model (sender + EventArgs).
/// </summary>
public sealed class ConnectorStatusChangedEventArgs : EventArgs
{
    /// <summary>
    /// Previous status.
    /// </summary>
    public required Status OldStatus { get; init; }

    /// <summary>
    /// New status.
    /// </summary>
    public required Status NewStatus { get; init; }

    /// <summary>
    /// Optional human-readable reason (UI, logs, diagnostics).
    /// </summary>
    public string? Reason { get; init; }

    /// <summary>
    /// Optional exception that triggered Fault status.
    /// </summary>
    public Exception? Exception { get; init; }

    /// <summary>
    ///UTC timestamp of the status change.
    /// </summary>
    public DateTime ChangedAtUtc { get; init; } = DateTime.UtcNow;
}
