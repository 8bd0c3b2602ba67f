/*
 * Describes connector settings as class attributes and builds a checked, ordered schema from them.
 * GetSchema throws on the first problem it finds: a type that is not a connector, an empty key, a
 * key repeated regardless of case, or a validation pattern that does not compile. The attributes
 * that pass are sorted by Order, then by display name or key.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace GarteBex.Immersive.Hub.Connectors;

/// <summary>
/// Describes one connector-specific configuration property.
/// Stable attributes allow UI, import, export and diagnostics layers to understand
/// connector configuration without hard-coding each connector.
/// </summary>
[AttributeUsage(
    AttributeTargets.Class,
    AllowMultiple = true,
    Inherited = true)]
public sealed class ConnectorPropertyAttribute
    : Attribute
{
    /// <summary>
    /// Stable settings key.
    /// </summary>
    public ConnectorPropertyAttribute(string key)
    {
        // A null key becomes empty rather than throwing, and GetSchema's empty-key check then
        // rejects it.
        Key = key?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Stable settings key.
    /// </summary>
    public string Key { get; }

    /// <summary>
    /// User-facing label.
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// Detailed explanation.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Example value shown to user.
    /// </summary>
    public string? Example { get; set; }

    /// <summary>
    /// Default value suggested when creating connector.
    /// </summary>
    public string? DefaultValue { get; set; }

    /// <summary>
    /// Whether value is mandatory.
    /// </summary>
    public bool Required { get; set; }

    /// <summary>
    /// Whether value is secret (password/token/certificate path).
    /// </summary>
    public bool IsSecret { get; set; }

    /// <summary>
    /// Optional C# compliant-regex for validation.
    /// </summary>
    public string? ValidationPattern { get; set; }

    /// <summary>
    /// Human-readable validation failure message.
    /// </summary>
    public string? ValidationMessage { get; set; }

    /// <summary>
    /// Suggested UI ordering.
    /// </summary>
    public int Order { get; set; }


    /// <summary>
    /// Gets the configuration properties exposed by a connector type.
    /// </summary>
    public static IReadOnlyList<ConnectorPropertyAttribute> GetSchema(Type connectorType)
    {
        ArgumentNullException.ThrowIfNull(connectorType);

        if (!typeof(IConnector).IsAssignableFrom(connectorType))
        {
            throw new ArgumentException(
                $"Type '{connectorType.FullName}' does not implement {nameof(IConnector)}.",
                nameof(connectorType));
        }

        // inherit: true also collects attributes declared on base classes, so a subclass that
        // repeats a base key fails the duplicate check.
        var properties = connectorType
            .GetCustomAttributes<ConnectorPropertyAttribute>(inherit: true)
            .ToArray();

        var empty = properties.FirstOrDefault(attribute => string.IsNullOrWhiteSpace(attribute.Key));
        if (empty is not null)
        {
            throw new InvalidOperationException(
                $"Connector '{connectorType.FullName}' declares a property with an empty key.");
        }

        // Keys are grouped case-insensitively, so "Host" and "host" count as one key declared
        // twice, and GetSchema throws.
        var duplicateKey = properties
            .GroupBy(
                attribute => attribute.Key.Trim(),
                StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);

        if (duplicateKey is not null)
        {
            throw new InvalidOperationException(
                $"Connector '{connectorType.FullName}' declares property key '{duplicateKey.Key}' more than once.");
        }

        foreach (var property in properties.Where(attribute => !string.IsNullOrWhiteSpace(attribute.ValidationPattern)))
        {
            try
            {
                // The Regex is built only to test that the pattern parses. A parse failure raises
                // ArgumentException, which is rewrapped with the property key.
                _ = new Regex(
                    property.ValidationPattern!,
                    RegexOptions.CultureInvariant);
            }
            catch (ArgumentException exception)
            {
                throw new InvalidOperationException(
                    $"Connector property '{property.Key}' declares an invalid validation pattern.",
                    exception);
            }
        }

        // For example, Order 0 "Port", Order 0 "host" and Order 1 "Address" come out as host,
        // Port, Address, because names are compared ignoring case.
        return properties
            .OrderBy(attribute => attribute.Order)
            .ThenBy(attribute => attribute.DisplayName ?? attribute.Key, StringComparer.OrdinalIgnoreCase)
            .ToList()
            .AsReadOnly();
    }
}
