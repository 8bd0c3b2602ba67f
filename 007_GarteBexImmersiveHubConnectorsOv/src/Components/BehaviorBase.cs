/*
 * Turns an Overmind path into a configured behavior. The behavior word chooses the concrete class,
 * and each query key is checked against what that class supports. Each value is then passed to the
 * ParameterBase subclass named for its key, which writes it onto the behavior. Reference paths are
 * refused because they carry no definition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarteBex.Immersive.Hub.Connectors.Overmind.Reflexion;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Components;

public abstract class BehaviorBase
{
    public string Name { get; set; }
    public string Context { get; set; }
    public bool IsAutomaticallyManaged { get; set; }
    public DateTime LastModification { get; set; }

    public abstract bool Breath(object value = null);

    public abstract bool Initialize();

    public object Value { set; get; }

    public static BehaviorBase BuildFromPath(string path)
    {
        var overmindPath = OvermindPath.Parse(path);
        if (overmindPath.IsReference)
            throw new FormatException($"'{overmindPath.Name}' est une référence ; enregistrer sa définition avant de l'utiliser.");
        // Parse has already limited the behavior word to Defined, Evolving or Metronome, so the
        // last branch only receives Evolving.
        BehaviorBase result = overmindPath.IsMetronome ? new Behaviors.MetronomeBehavior() :
            overmindPath.Behavior.Equals("Defined", StringComparison.OrdinalIgnoreCase) ? new Behaviors.DefinedBehavior() :
            new Behaviors.EvolvingBehavior();
        if (overmindPath.IsMetronome && !overmindPath.Parameters.ContainsKey("Span"))
            throw new FormatException("Span est obligatoire pour définir un métronome.");
        ApplyParameters(overmindPath, result);
        return result;
    }

    internal static void ApplyQueryToBehavior(Uri uri, BehaviorBase behavior)
    {
        ApplyParameters(OvermindPath.Parse(uri.OriginalString), behavior);
    }

    private static void ApplyParameters(OvermindPath path, BehaviorBase behavior)
    {
        var common = new[] { "Name", "Context", "Type", "InitialValue" };
        var specific = behavior is Behaviors.DefinedBehavior
            ? new[] { "Status", "LastModificationDate" }
            : new[] { "Behavior", "Interval", "Metronome", "Step", "EndValue", "Aggregate", "Statuses", "LastModificationTimeSpan" };
        var supported = new HashSet<string>(
            behavior is Behaviors.MetronomeBehavior ? new[] { "Name", "Span" } : common.Concat(specific),
            StringComparer.OrdinalIgnoreCase);
        var parameterTypes = TypeUtility.GetEnumerableOfType<ParameterBase>().ToArray();
        foreach (var pair in path.Parameters)
        {
            if (!supported.Contains(pair.Key))
                throw new FormatException($"Le paramètre '{pair.Key}' n'est pas pris en charge par {path.Behavior}.");
            // Single needs exactly one ParameterBase subclass whose UrlParameter name matches the
            // key, ignoring case. That class also needs a constructor that takes the string value.
            var type = parameterTypes.Single(t => string.Equals(TypeUtility.GetParameterName(t), pair.Key, StringComparison.OrdinalIgnoreCase));
            ((ParameterBase)Activator.CreateInstance(type, pair.Value)).ApplyToBehavior(behavior);
        }
    }

    public static string BuildUniqueIdentifierFromPath(string path, ConnectorSession session)
    {
        return OvermindPath.Parse(path).ReferencePath;
    }
}
