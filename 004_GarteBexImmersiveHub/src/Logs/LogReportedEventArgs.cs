/*
 * Arguments of a log report event.
 */
namespace GarteBex.Immersive.Hub.Logs;

public class LogReportedEventArgs : EventArgs
{
}
