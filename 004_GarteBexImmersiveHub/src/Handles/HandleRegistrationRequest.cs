/*
 * A session's request to follow the handle at Path.
 */
namespace GarteBex.Immersive.Hub.Handles;

public class HandleRegistrationRequest
{
    public string Path { get; set; } = string.Empty;
}
