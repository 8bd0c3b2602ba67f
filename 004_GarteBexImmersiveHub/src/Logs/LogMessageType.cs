/*
 * Severity of a log message, with Unknown as the zero default.
 */
namespace GarteBex.Immersive.Hub.Logs;

public enum LogMessageType
{
    Unknown,
    Information,
    Warning,
    Error,
    Critical
}
