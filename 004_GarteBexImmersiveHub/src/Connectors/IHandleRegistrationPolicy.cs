/*
 * Decides, per path, whether a handle should be registered again.
 */
namespace GarteBex.Immersive.Hub.Connectors;

public interface IHandleRegistrationPolicy
{
    bool ShouldRegisterAgain(string path);
}
