/*
 * Configuration for one activity sign, with the same name, type, path, behavior and idle-span
 * fields ActivitySign holds.
 */
namespace GarteBex.Immersive.Hub.Configuration;

public class ActivitySignDefinition
{
    public string Name { get; set; }
    
    public int Type { get; set; }

    public string Path { get; set; }

    public string Behavior { get; set; }

    public int MaxAuthorizedIdleSpan { get; set; }
}
