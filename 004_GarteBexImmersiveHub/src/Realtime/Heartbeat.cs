/*
 * One hub heartbeat sent to real-time clients.
 */
namespace GarteBex.Immersive.Hub.Realtime;

public class Heartbeat
{
}
