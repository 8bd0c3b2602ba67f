/*
 * Names the path parameter a class handles. BehaviorBase matches path keys to this name, ignoring
 * case, through TypeUtility.GetParameterName.
 */
using System;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Components;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
public class UrlParameterAttribute(string name, bool isMandatoryIdentifier = false) : Attribute
{
    public string Name { get; set; } = name;
    public bool IsMandatoryIdentifier { get; set; } = isMandatoryIdentifier;
}
