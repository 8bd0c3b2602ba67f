/*
 * Converts raw parameter values into typed values for an OvermindValueType using the invariant
 * culture. It also supplies defaults, parses durations and coordinates, and formats values back to
 * text. Parse and Duration turn any format, overflow or argument failure into a FormatException
 * that names the parameter and the raw value.
 */
using System;
using System.Globalization;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Components;

internal static class BehaviorValue
{
    public static bool IsText(OvermindValueType type) => type is OvermindValueType.Unknow or OvermindValueType.Any or OvermindValueType.String or OvermindValueType.Guid or OvermindValueType.Url;
    public static void ValidateType(OvermindValueType type)
    {
        // Enum.IsDefined rejects numbers cast to the enum that have no named member. Empty,
        // Component and Terminated are named but are still refused.
        if (!Enum.IsDefined(type) || type is OvermindValueType.Empty or OvermindValueType.Component or OvermindValueType.Terminated)
            throw new FormatException($"Type '{type}' non pris en charge par Overmind.");
    }
    public static T EnumValue<T>(string text, string parameter) where T : struct, Enum
    {
        // TryParse also accepts numeric text such as "42", and IsDefined then rejects it unless 42
        // is a defined member.
        if (!Enum.TryParse(text, true, out T result) || !Enum.IsDefined(result))
            throw new FormatException($"{parameter}='{text}' n'est pas une valeur reconnue.");
        return result;
    }
    public static object Parse(object raw, OvermindValueType type, string parameter)
    {
        ValidateType(type);
        try
        {
            // Values that are already typed skip text parsing. A DateTime is only converted to
            // UTC.
            if (type == OvermindValueType.GISVector && raw is GisVector vector) return vector;
            if (type == OvermindValueType.DateTime && raw is DateTime known) return known.ToUniversalTime();
            // A null raw value becomes empty text here. Numeric, Boolean, date and vector types
            // then fail, while text types yield "".
            var text = Convert.ToString(raw, CultureInfo.InvariantCulture);
            return type switch
            {
                OvermindValueType.Integer => int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture),
                OvermindValueType.SmallInteger => byte.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture),
                OvermindValueType.Single => Number(text),
                OvermindValueType.Boolean => bool.Parse(text),
                OvermindValueType.DateTime => DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
                OvermindValueType.GISVector => Vector(text),
                _ => text ?? ""
            };
        }
        catch (Exception exc) when (exc is FormatException or OverflowException or ArgumentException)
        {
            throw new FormatException($"{parameter}='{raw}' invalide pour le type {type}.", exc);
        }
    }
    public static double Number(string text)
    {
        var value = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        if (!double.IsFinite(value)) throw new FormatException("Un nombre fini est obligatoire.");
        return value;
    }
    public static TimeSpan Duration(object raw, string parameter, bool allowZero = false)
    {
        try
        {
            var text = Convert.ToString(raw, CultureInfo.InvariantCulture);
            // A colon selects TimeSpan.Parse, so 00:01:30 is 90 seconds. Otherwise the text counts
            // as seconds, so 1.5 is 15,000,000 ticks.
            var value = raw is TimeSpan span ? span : text.Contains(':') ? TimeSpan.Parse(text, CultureInfo.InvariantCulture) : DurationFromSeconds(text);
            // Negative durations are always refused, and zero passes only when allowZero is set.
            if (value < TimeSpan.Zero || !allowZero && value == TimeSpan.Zero) throw new FormatException("La durée doit être positive.");
            return value;
        }
        catch (Exception exc) when (exc is FormatException or OverflowException or ArgumentException)
        {
            throw new FormatException($"{parameter}='{raw}' invalide : utiliser des secondes ou une durée positive hh:mm:ss.", exc);
        }
    }
    private static TimeSpan DurationFromSeconds(string text)
    {
        var ticks = decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture) * TimeSpan.TicksPerSecond;
        // Decimal keeps the seconds exact, so 0.00000005 gives half a tick and is refused rather
        // than rounded.
        if (ticks != decimal.Truncate(ticks)) throw new FormatException("La précision maximale d'une durée est de 100 ns.");
        return TimeSpan.FromTicks((long)ticks);
    }
    private static GisVector Vector(string text)
    {
        // A semicolon, when present, is the separator. Both 2.35;48.85 and 2.35,48.85 parse as
        // longitude 2.35 and latitude 48.85.
        var parts = text.Split(text.Contains(';') ? ';' : ',');
        if (parts.Length != 2) throw new FormatException("Utiliser longitude,latitude.");
        var longitude = Number(parts[0]);
        var latitude = Number(parts[1]);
        if (longitude < -180 || longitude > 180 || latitude < -90 || latitude > 90)
            throw new FormatException("Coordonnées hors limites.");
        return new GisVector(longitude, latitude);
    }
    public static object Default(OvermindValueType type) => type switch
    {
        OvermindValueType.Integer => 0,
        OvermindValueType.SmallInteger => (byte)0,
        OvermindValueType.Single => 0.0,
        OvermindValueType.Boolean => false,
        OvermindValueType.DateTime => DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc),
        OvermindValueType.GISVector => default(GisVector),
        _ => ""
    };
    /// <summary>
    /// The cases are checked in order, so DateTime and double get their round-trip formats before
    /// the general IFormattable case. A DateTime is written as UTC ISO 8601, and a GisVector in the
    /// semicolon form that Vector reads back.
    /// </summary>
    public static string Format(object value) => value switch
    {
        null => null,
        DateTime date => date.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
        GisVector geographic => geographic.ToString(),
        double number => number.ToString("R", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };
}
