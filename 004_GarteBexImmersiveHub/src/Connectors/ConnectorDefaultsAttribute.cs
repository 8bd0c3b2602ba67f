/*
 * Gives a connector type a default name, description, pattern and connection string. Only one is
 * allowed per class, and subclasses inherit it.
 */
namespace GarteBex.Immersive.Hub.Connectors;

/// <summary>
/// Defines the default naming strategy for connectors of a given type.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
public sealed class ConnectorDefaultsAttribute : Attribute
{
    /// <summary>
    /// Default name used when a connector is instantiated without an explicit name.
    /// </summary>
    public string DefaultName { get; set; }

    public string Description { get; set; }

    public string Pattern { get; set; }

    public string ConnectionString { get; set; }
}
