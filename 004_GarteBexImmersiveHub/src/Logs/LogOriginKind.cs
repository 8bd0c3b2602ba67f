/*
 * Sources a log message is attributed to: the hub, a connector or a session.
 */
namespace GarteBex.Immersive.Hub.Logs;

/// <summary>The origin of a log message.</summary>
public enum LogOriginKind
{
    Hub,
    Connector,
    Session
}
