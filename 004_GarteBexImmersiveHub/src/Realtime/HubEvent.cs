/*
 * One hub operational event sent to real-time clients.
 */
namespace GarteBex.Immersive.Hub.Realtime;

public class HubEvent
{
}
