/*
 * Passes log messages through a DistinctLogGate so a message repeated for one context key reaches
 * the hub only when the gate lets it through. The connector and hub variants first stamp the
 * message origin and then call TryLogDistinct. TryLogDistinct hands the gate a local callback that
 * emits a copy with the tagged text through IHubContext.AddStateMessage.
 */
using GarteBex.Immersive.Hub.Connectors;
using GarteBex.Immersive.Hub.Logs;

namespace GarteBex.Immersive.Hub.Extensions;

public static class DistinctLogGateExtensions
{
    extension(DistinctLogGate gate)
    {
        public bool TryLogDistinct(IHubContext hub, string contextKey, LogMessage logMessage, object? data = null)
        {
            return gate.TryLog(contextKey, logMessage, data, messageEmitAction);
            void messageEmitAction(int suppressed, bool isReminder)
            {
                // With 3 held-back duplicates the suffix is " (suppressed 3 duplicates)". With
                // none but a reminder it is " (reminder)", and otherwise nothing is added.
                var suffix = suppressed > 0 ? $" (suppressed {suppressed} duplicates)" : isReminder ? " (reminder)" : string.Empty;
                // The suffix goes on a copy, so the caller's LogMessage, which may be passed again
                // or already be stored by the hub, keeps its own text.
                hub.AddStateMessage(new LogMessage { Text = logMessage.Text + suffix, Severity = logMessage.Severity, Origin = logMessage.Origin, TimestampUtc = logMessage.TimestampUtc }, data);
            }
        }

        public bool TryLogConnectorDistinct(IConnector connector, string contextKey, LogMessage logMessage,
            object? data = null)
        {
            // Ensure origin is present for nicer logs
            logMessage.Origin = LogOrigin.Connector(connector);
            return gate.TryLogDistinct(connector.Context, contextKey, logMessage, data);
        }

        public bool TryLogHubDistinct(IHubContext hub, LogMessage logMessage, object? data = null, string hubKey = "HubEngine")
        {
            logMessage.Origin = LogOrigin.Hub();
            return gate.TryLogDistinct(hub, hubKey, logMessage, data);
        }
    }
}
