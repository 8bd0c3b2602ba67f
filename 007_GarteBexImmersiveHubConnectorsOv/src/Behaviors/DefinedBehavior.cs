/*
 * A value set by hand. Initialize checks the type, parses InitialValue or falls back to the type
 * default, and stamps the modification time. Breath parses each new value by the same rules and
 * replaces Value.
 */
using System;
using GarteBex.Immersive.Hub.Connectors.Overmind.Components;
using GarteBex.Immersive.Hub.Handles;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Behaviors;

[UrlDomainMatch("Defined")]
public class DefinedBehavior : BehaviorBase
{
    public HandleStatus Status { get; set; } = HandleStatus.Good;

    public OvermindValueType ValueType { get; set; }

    public object InitialValue { get; set; }
    public DateTime LastModificationDate { get; set; }

    public override bool Initialize()
    {
        BehaviorValue.ValidateType(ValueType);
        // InitialValue is replaced by its parsed form, so a later Initialize parses a value that
        // is already typed.
        Value = InitialValue = InitialValue == null ? BehaviorValue.Default(ValueType) : BehaviorValue.Parse(InitialValue, ValueType, "InitialValue");
        LastModification = LastModificationDate == default? DateTime.UtcNow: LastModificationDate.ToUniversalTime();
        IsAutomaticallyManaged = false;
        return true;
    }

    public override bool Breath(object newValue = null)
    {
        // Parse throws before Value changes, so a rejected value keeps the old one. A null value
        // counts as empty text.
        var value = BehaviorValue.Parse(newValue, ValueType, "Value");
        Value = value;
        LastModification = DateTime.UtcNow;

        return true;
    }
}
