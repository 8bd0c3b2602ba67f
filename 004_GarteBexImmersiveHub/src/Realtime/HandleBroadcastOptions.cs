/*
 * How handle changes are broadcast to real-time clients.
 */
namespace GarteBex.Immersive.Hub.Realtime;

public class HandleBroadcastOptions
{
}
