/*
 * Sets InitialSnapshot on a registration response through reflection. This happens only when that
 * public instance property exists, is writable and has the type HandleSnapshot?, and otherwise
 * nothing happens. The property is looked up once, when the class is first used.
 */
using System.Reflection;
using GarteBex.Immersive.Hub.Handles;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Components;

internal static class RegistrationCompatibility
{
    private static readonly PropertyInfo InitialSnapshot =
        typeof(HandleRegistrationResponse).GetProperty("InitialSnapshot", BindingFlags.Public | BindingFlags.Instance);

    public static void SetInitialSnapshotIfSupported(HandleRegistrationResponse response, HandleSnapshot snapshot)
    {
        if (InitialSnapshot?.PropertyType == typeof(HandleSnapshot?) && InitialSnapshot.SetMethod is not null)
            InitialSnapshot.SetValue(response, snapshot);
    }
}
