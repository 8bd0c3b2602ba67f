/*
 * A batch of handle state changes sent to real-time clients.
 */
namespace GarteBex.Immersive.Hub.Realtime;

public class HandleBatch
{
}
