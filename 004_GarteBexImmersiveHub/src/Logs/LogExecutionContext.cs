/*
 * Name of the component that is logging, held per asynchronous flow: a value set before an await
 * is still seen after it, and other flows do not see it.
 */
namespace GarteBex.Immersive.Hub.Logs;

public static class LogExecutionContext
{
    private static readonly AsyncLocal<string?> CallerName = new();

    public static string? LogCallerNameReference
    {
        get => CallerName.Value;
        set => CallerName.Value = value;
    }
}
