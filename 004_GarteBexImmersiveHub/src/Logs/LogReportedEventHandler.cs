/*
 * Delegate signature for log report events, with an untyped sender.
 */
namespace GarteBex.Immersive.Hub.Logs;

public delegate void LogReportedEventHandler(object sender, LogReportedEventArgs lrea);
