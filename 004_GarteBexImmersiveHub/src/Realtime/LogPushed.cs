/*
 * One log line sent to real-time clients.
 */
namespace GarteBex.Immersive.Hub.Realtime;

public class LogPushed
{
}
