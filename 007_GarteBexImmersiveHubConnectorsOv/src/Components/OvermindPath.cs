using System;
using System.Collections.Generic;
using System.Web;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Components;

public sealed class OvermindPath
{
    public const string Prefix = "Overmind://";

    private OvermindPath(string name, string behavior, Dictionary<string, string> parameters)
    {
        Name = name;
        Behavior = behavior;
        Parameters = parameters;
    }

    public string Name { get; }
    public string Behavior { get; }
    public bool IsReference => Behavior is null;
    public bool IsMetronome => string.Equals(Behavior, "Metronome", StringComparison.OrdinalIgnoreCase);
    public string ReferencePath => Prefix + "Name=" + Uri.EscapeDataString(Name);
    internal Dictionary<string, string> Parameters { get; }

    public static bool IsOvermind(string path) =>
        path?.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) ?? false;

    public static OvermindPath Parse(string path)
    {
        if (!IsOvermind(path)) throw new FormatException($"Le chemin doit commencer par {Prefix}.");
        var body = path[Prefix.Length..];
        if (body.Contains('#')) throw new FormatException("Encoder le caractère # dans les valeurs du chemin (%23).");
        string behavior = null, query = body;
        // A body beginning with Name= is a reference, and all of it is the query. Otherwise the
        // text before ? is the behavior with trailing slashes dropped, so Defined/?Name=A gives
        // Defined.
        if (!body.StartsWith("Name=", StringComparison.OrdinalIgnoreCase))
        {
            var qmark = body.IndexOf('?');
            behavior = (qmark < 0 ? body : body[..qmark]).TrimEnd('/');
            query = qmark < 0 ? "" : body[(qmark + 1)..];
        }
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Empty segments, from && or a trailing &, are skipped.
        foreach (var part in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = part.IndexOf('=');
            // A part without = or with an empty key, such as =5, is refused.
            if (separator <= 0) throw new FormatException($"Paramètre invalide : '{part}'. Utiliser clé=valeur.");
            // UrlDecode turns + into a space and decodes %xx escapes, so keys and values are
            // compared in decoded form.
            var key = HttpUtility.UrlDecode(part[..separator]);
            var value = HttpUtility.UrlDecode(part[(separator + 1)..]);
            // Duplicates are found after decoding and ignoring case, so name=A&Name=B is refused.
            if (!result.TryAdd(key, value)) throw new FormatException($"Le paramètre '{key}' est fourni plusieurs fois.");
        }
        if (!result.TryGetValue("Name", out var name) || string.IsNullOrWhiteSpace(name))
            throw new FormatException("Name est obligatoire : il faut un nom, référence primaire du handle. Exemple : Overmind://Defined?Name=Compteur&Type=Integer.");
        name = name.Trim();
        // The trimmed name is written back so that parameter classes see the same value as Name.
        result["Name"] = name;
        if (behavior is null && result.Count != 1) throw new FormatException("Une référence contient uniquement Name : Overmind://Name=Compteur.");
        if (behavior is not null && !behavior.Equals("Defined", StringComparison.OrdinalIgnoreCase) && !behavior.Equals("Evolving", StringComparison.OrdinalIgnoreCase) && !behavior.Equals("Metronome", StringComparison.OrdinalIgnoreCase))
            throw new FormatException($"Comportement '{behavior}' non pris en charge. Utiliser Defined, Evolving ou Metronome ; pour l'aléatoire, Evolving avec Behavior=Random.");
        if (result.ContainsKey("MaxValue")) throw new FormatException("Le paramètre MaxValue n'est pas pris en charge. Utiliser EndValue.");
        return new OvermindPath(name, behavior, result);
    }
}
