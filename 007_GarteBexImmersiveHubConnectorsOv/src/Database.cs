/*
 * Holds the stored definitions (raw path strings, metronome periods and variables) that
 * DatabaseJson reads and writes as JSON. The lists start empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using GarteBex.Immersive.Hub.Connectors.Overmind.Components;

namespace GarteBex.Immersive.Hub.Connectors.Overmind;

public class Database
{
    public List<string> Paths { get; set; } = new List<string>();

    public List<Metronome> Metronomes { get; set; } = new List<Metronome>();
    public List<Variable> Variables { get; set; } = new List<Variable>();
}

[DataContract]
public class Metronome
{
    [DataMember]
    public TimeSpan Span { get; set; }
    [DataMember]
    public string Name { get; set; }
}

public class Variable
{
}
