/*
 * Decides whether a connector wants a handle registration repeated for a path. A connector
 * implementing IHandleRegistrationPolicy answers directly. Otherwise reflection looks for a public
 * instance method with that name, one string parameter and a bool return. Any other connector gets
 * false.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace GarteBex.Immersive.Hub.Connectors;

/// <summary>
/// Provides shared handle-registration policy helpers for connectors.
///
/// Connectors expose the policy implicitly through the public
/// ShouldRegisterAgain(string path) method described in the transport contract.
/// No additional API is required.
/// </summary>
public static class HandleRegistrationPolicy
{
    /// <summary>
    /// Resolves whether specified connector wants to receive incoming handle registration again.
    /// </summary>
    public static bool ShouldRegisterAgain(IConnector connector, string path)
    {
        ArgumentNullException.ThrowIfNull(connector);
        if (connector is IHandleRegistrationPolicy interfacePolicy) return interfacePolicy.ShouldRegisterAgain(path);

        // Let the connector define its policy for each handle;
        var method = connector.GetType()
            .GetMethod(
                nameof(IHandleRegistrationPolicy.ShouldRegisterAgain), BindingFlags.Instance | BindingFlags.Public,
                null,
                [typeof(string)], null);

        if (method is not null)
        {
            if (!method.ContainsGenericParameters && method.ReturnType == typeof(bool))
            {
                // The delegate is bound to this connector instance, so the call sees that
                // connector's own state.
                var shouldRegisterAgain = method.CreateDelegate<Func<string, bool>>(connector);
                return shouldRegisterAgain(path);
            }
        }


        // Reached when no matching method exists, or when the method is generic or does not return
        // bool.
        return false;
    }
}
