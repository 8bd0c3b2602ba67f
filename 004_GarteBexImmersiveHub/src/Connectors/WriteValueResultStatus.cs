/*
 * Outcome codes for a write request. Unknown is zero, so an unset result reads as having no
 * outcome.
 */
namespace GarteBex.Immersive.Hub.Connectors;

/// <summary>
/// How a write attempt ended.
/// </summary>
public enum WriteValueResultStatus
{
    /// <summary>No outcome recorded.</summary>
    Unknown = 0,

    /// <summary>The Hub failed internally.</summary>
    InternalError,

    /// <summary>No connector serves the path.</summary>
    NoConnectorFound,

    /// <summary>The connector matched but has no such handle.</summary>
    ConnectorFoundButUnknowHandle,

    /// <summary>The write completed.</summary>
    Successfull,

    /// <summary>
    /// A paused outcome, distinct from both success and failure.
    /// </summary>
    Paused,

    /// <summary>The write failed.</summary>
    Failed,
}
