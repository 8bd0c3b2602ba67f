/*
 * Describes one configured session: its required name, the type to instantiate, an untyped object
 * model and a string property list.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;

namespace GarteBex.Immersive.Hub.Configuration;

[DebuggerDisplay($"{{{nameof(Name)}}} : ({{{nameof(Type)}}})")]
public class SessionDefinition
{
    #region Properties

    [Required]
    public string Name { get; set; }

    /// <summary>
    /// No constructor fills this list, so it stays null unless JSON supplies it. A JSON null reads
    /// as an empty list.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(PropertyListConverter))]
    public List<Property> Properties { get; set; }

    public object ObjectModel { get; set; }

    /// <summary>
    /// Assembly qualified name of the type to instantiate in the SessionManager. Must implement
    /// GarteBex.Immersive.Hub.Sessions.ISession.
    /// </summary>
    public string Type { get; set; } 

    #endregion Properties
}
