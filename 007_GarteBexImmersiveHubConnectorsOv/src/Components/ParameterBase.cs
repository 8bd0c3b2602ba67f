/*
 * Base for one path parameter: it keeps the decoded text of the value and writes it onto a
 * behavior.
 */
namespace GarteBex.Immersive.Hub.Connectors.Overmind.Components;

public abstract class ParameterBase(string value)
{
    public string Value { get; set; } = value;

    public abstract void ApplyToBehavior(BehaviorBase behavior);
}
