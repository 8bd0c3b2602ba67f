/*
 * Tags a class or struct with a domain name. TypeUtility.GetDomainName reads only the first one
 * applied.
 */
using System;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Components;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
public class UrlDomainMatchAttribute(string name) : Attribute
{
    public string Name { get; set; } = name;
}
