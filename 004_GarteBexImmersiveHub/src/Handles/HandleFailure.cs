/*
 * One failure recorded on a handle.
 */
namespace GarteBex.Immersive.Hub.Handles;

public class HandleFailure
{
}
