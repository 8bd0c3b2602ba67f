/*
 * A change of a handle that a session registered for.
 */
namespace GarteBex.Immersive.Hub.Handles;

public class RegisteredHandleChange
{
}
