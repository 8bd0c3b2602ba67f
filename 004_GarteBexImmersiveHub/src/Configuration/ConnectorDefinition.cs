/*
 * Holds one connector's configuration entry and moves it between stored JSON and a live connector.
 * Newtonsoft binding uses PropertyListConverter for the property list and sends unmatched members
 * to AdditionalSettings. Runtime-only members carry ignore attributes for all three serializers.
 * FromConnector copies a live connector's text settings in, Fill copies settings and activity
 * signs back out, and the two lookups read the property list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using GarteBex.Immersive.Hub.Connectors;
using Newtonsoft.Json.Linq;

namespace GarteBex.Immersive.Hub.Configuration;

[DebuggerDisplay($"{{{nameof(Name)}}} : {{{nameof(ConnectionString)}}} -> {{{nameof(Pattern)}}} ({{{nameof(Type)}}})")]
public class ConnectorDefinition
{
    #region Properties

    [Required]
    public string Name { get; set; }
    public string Description { get; set; }
    [Required]
    public string ConnectionString { get; set; }
    [Required]
    public string Pattern { get; set; }
    /// Assembly-qualified name of the type to use in the connector (must implements GarteBex.Immersive.Hub.Connectors.IConnector.
    public string Type { get; set; }

    /// <summary>
    /// Package requested for this connector.
    /// </summary>
    public ConnectorPackageReference Package { get; set; }

    /// <summary>
    /// Package waiting to replace Package.
    /// </summary>
    public ConnectorPackageReference PendingPackage { get; set; }

    /// <summary>
    /// Hex-encoded SHA-256 of the connector assembly.
    /// </summary>
    public string AssemblySha256 { get; set; }

    /// <summary>
    /// Thumbprint of the publisher certificate of the connector assembly.
    /// </summary>
    public string AssemblyPublisherCertificateThumbprint { get; set; }

    /// <summary>Set while an assembly update waits for a restart.</summary>
    [IgnoreDataMember, Newtonsoft.Json.JsonIgnore, JsonIgnore]
    public bool AssemblyUpdatePendingRestart { get; set; }

    public string LogDefaultRexExp { get; set; }

    public ActivitySignCollectionDefinition ActivitySigns { get; set; }

    /// <summary>
    /// Newtonsoft reads either an object of string values or the older Key/Value array here, and
    /// always writes an object back.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(PropertyListConverter))]
    public List<Property> Properties { get; set; }

    public object ObjectModel { get; set; }

    /// <summary>
    /// Under Newtonsoft, JSON members with no matching property are collected here and written back
    /// on save, so unknown settings survive a round trip; System.Text.Json skips this member.
    /// </summary>
    [Newtonsoft.Json.JsonExtensionData]
    [JsonIgnore]
    public IDictionary<string, JToken> AdditionalSettings { get; set; }

    /// <summary>
    /// The loaded assembly and its stream exist only at run time and are never serialized.
    /// </summary>
    [IgnoreDataMember]
    [Newtonsoft.Json.JsonIgnore]
    [JsonIgnore]
    public Assembly Assembly { get; set; }

    [IgnoreDataMember]
    [Newtonsoft.Json.JsonIgnore]
    [JsonIgnore]
    public Stream Stream { get; set; }

    #endregion Properties

    #region Constructors

    /// <summary>
    /// Starts with a placeholder name and with a non-null sign collection and property list, so the
    /// lookups and Fill work on a fresh instance.
    /// </summary>
    public ConnectorDefinition()
    {
        Name = "default connector definition name";
        ActivitySigns = new ActivitySignCollectionDefinition();
        Properties = new List<Property>();
    }

    #endregion Constructors

    #region Statics

    /// <summary>
    /// Copies only name, description, connection string and pattern; type, packages, properties and
    /// activity signs keep the constructor defaults. A null connector throws
    /// NullReferenceException.
    /// </summary>
    public static ConnectorDefinition FromConnector(IConnector connector)
    {
        return new ConnectorDefinition
        {
            Name = connector.Name,
            Description = connector.Description,
            ConnectionString = connector.ConnectionString,
            Pattern = connector.Pattern,
        };
    }

    #endregion Statics

    #region Instance methods

    /// <summary>
    /// Get Property instance by key name, or null if the key doesn't exist.
    /// </summary>
    /// <param name="key">
    /// The key to search in properties collection.
    /// </param>
    /// <returns>
    /// The found Property instance filled with Key and Value or null if the key doesn't exist.
    /// </returns>
    public Property GetProperty(string key)
    {
        // Ordinal, case-sensitive match; when keys repeat, the first property with that key wins.
        return Properties.FirstOrDefault(p => p.Key.Equals(key));
    }

    /// <summary>
    /// Get value instance by key name, or null if the key doesn't exist.
    /// </summary>
    /// <param name="key">
    /// The key to search in Properties collection.
    /// </param>
    /// <returns>
    /// The found Property value (string) or null if the key doesn't exist.
    /// </returns>
    public string GetPropertyValue(string key)
    {
        // Same match as GetProperty, but the null-conditional gives null both for a missing key
        // and for a stored null value.
        return Properties.FirstOrDefault(p => p.Key == key)?.Value;
    }

    public bool HaveActivitySigns()
    {
        return ActivitySigns != null && ActivitySigns.Signs != null;
    }

    /// <summary>
    /// Fill specified connector with settings defined in this ConnectorDefinition instance.
    /// </summary>
    /// <param name="connector">
    /// The Connector to fill.
    /// </param>
    public void Fill(IConnector connector)
    {
        if (connector == null) throw new ArgumentNullException(nameof(connector));
        connector.Name = Name;
        // Name, connection string and pattern are always overwritten, even with null. A blank or
        // whitespace Description keeps the connector's own description.
        connector.Description = string.IsNullOrWhiteSpace(Description) ? connector.Description : Description;
        connector.ConnectionString = ConnectionString;
        connector.Pattern = Pattern;

        // Without a sign collection, the connector's current signs and evaluation expression are
        // left untouched.
        if (ActivitySigns != null && ActivitySigns.Signs != null)
        {
            // Builds fresh ActivitySign objects, so later edits on the connector do not reach the
            // definition's entries.
            connector.ActivitySigns = ActivitySigns.Signs.Select(asd =>
                    new ActivitySign
                    {
                        Name = asd.Name,
                        MaxAuthorizedIdleSpan = asd.MaxAuthorizedIdleSpan,
                        Path = asd.Path,
                        Type = asd.Type,
                        Behavior = asd.Behavior,
                    })
                .ToList();
            connector.ActivitySignsEvaluationExpression = ActivitySigns.EvaluationExpression;
        }
    }

    #endregion Instance methods
}
