/*
 * Holds one activity sign. Data contract serialization writes only Name and IsAware, while path,
 * type, behavior, idle span and last update stay in memory.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace GarteBex.Immersive.Hub.Connectors;

[DataContract()]
[DebuggerDisplay("Sign {Name} : {IsAware} since {LastUpdate}")]
public class ActivitySign
{
    [DataMember()]
    public string Name { get; set; }

    [DataMember()]
    public bool IsAware { get; set; }

    [IgnoreDataMember()]
    public string Path { get; set; }

    [IgnoreDataMember()]
    public int MaxAuthorizedIdleSpan { get; set; }

    [IgnoreDataMember()]
    public int Type { get; set; }

    [IgnoreDataMember()]
    public string Behavior { get; set; }

    [IgnoreDataMember()]
    public DateTime LastUpdate { get; set; }
}
