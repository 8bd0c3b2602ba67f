namespace GarteBex.Immersive.Hub.Connectors;

/// <summary>
/// Defines metadata information about a connector type.
/// </summary>
public class ConnectorMetadataAttribute : Attribute
{
    /// <summary>
    /// Provides the default human-readable name associated with this instance.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the default description to be used when no explicit value is provided.
    /// </summary>
    public string DefaultDescription { get; set; }

    /// <summary>
    /// This is just a direct info
    /// </summary>
    public string UsedProtocol { get; set; }

    /// <summary>
    /// Gets or sets the file name of the icon associated with this instance.
    /// </summary>
    public string IconFileName { get; set; }
}
