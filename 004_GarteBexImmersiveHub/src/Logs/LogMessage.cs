/*
 * One log entry: its text, severity, origin and the UTC time it was made. The three factories
 * build an Information, Warning or Error message for a given origin.
 */
namespace GarteBex.Immersive.Hub.Logs;

public class LogMessage
{
    public string Text { get; set; } = string.Empty;

    public LogMessageType Severity { get; set; }

    public LogOrigin Origin { get; set; } = LogOrigin.Hub();

    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;

    public static LogMessage Info(string text, LogOrigin origin) => Create(text, LogMessageType.Information, origin);

    public static LogMessage Warn(string text, LogOrigin origin) => Create(text, LogMessageType.Warning, origin);

    public static LogMessage Error(string text, LogOrigin origin) => Create(text, LogMessageType.Error, origin);

    private static LogMessage Create(string text, LogMessageType severity, LogOrigin origin) =>
        new() { Text = text, Severity = severity, Origin = origin };
}
