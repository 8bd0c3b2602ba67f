/*
 * Finds, by reflection, the concrete subclasses of a base type inside the assembly that declares
 * it, and can create an instance of each. It also reads the UrlDomainMatch and UrlParameter
 * attributes on those classes. BehaviorBase uses it to map each path parameter key to the
 * ParameterBase subclass that handles it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GarteBex.Immersive.Hub.Connectors.Overmind.Components;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Reflexion;

public class TypeUtility
{
	/// <summary>
	/// Only types strictly derived from T are returned. T itself, abstract classes and types from
	/// other assemblies are skipped, and the list is empty when nothing matches.
	/// </summary>
	public static IEnumerable<Type> GetEnumerableOfType<T>() where T : class
	{
		var objects = new List<Type>();
		foreach (var item in Assembly.GetAssembly(typeof(T)).GetTypes().Where(myType => myType.IsClass && !myType.IsAbstract && myType.IsSubclassOf(typeof(T))))
		{
			objects.Add(item);
		}
		return objects;
	}

	public static IEnumerable<T> GetEnumerableOfInstanciedType<T>(params object[] constructorArgs) where T : class
	{
		var objects = new List<T>();
		foreach (var item in Assembly.GetAssembly(typeof(T)).GetTypes()
			.Where(myType => myType.IsClass && !myType.IsAbstract && myType.IsSubclassOf(typeof(T))))
		{
			// Every matching subclass needs a public constructor that accepts constructorArgs,
			// otherwise Activator.CreateInstance throws MissingMethodException.
			objects.Add((T)Activator.CreateInstance(item, constructorArgs));
		}

		// List.Sort uses the default comparer, so when two or more instances are created they must
		// implement IComparable, or Sort throws InvalidOperationException.
		objects.Sort();
		return objects;
	}

    public static string GetDomainName<T>()
    {
        return GetDomainName(typeof(T));
    }

    public static string GetDomainName(Type type)
    {
        // Inherited attributes are included. When several are applied, only the first returned is
        // used, and null means the type has no domain.
        var attr = type.GetCustomAttributes(typeof(UrlDomainMatchAttribute), true).FirstOrDefault() as UrlDomainMatchAttribute;
        if (attr != null)
        {
            return attr.Name;
        }

        return null;
    }

	public static bool IsForParameter<T>(string parameterName)
	{
		return IsForParameter(typeof(T), parameterName);
	}

	public static bool IsForParameter(Type type, string parameterName)
	{
		// The name comparison here is ordinal and case-sensitive, unlike the case-insensitive
		// lookup in BehaviorBase.ApplyParameters.
		var parameterAttr = type.GetCustomAttributes(typeof(UrlParameterAttribute), true)
			.Where(a => (a as UrlParameterAttribute).Name == parameterName)
			.FirstOrDefault() as UrlParameterAttribute;
		return parameterAttr != null;
	}

    public static string GetParameterName(Type type)
    {
        var attr = type.GetCustomAttributes(typeof(UrlParameterAttribute), true).FirstOrDefault() as UrlParameterAttribute;
        if (attr != null)
        {
            return attr.Name;
        }

        return null;
    }

    public static UrlParameterAttribute GetParameter(Type type)
    {
        return type.GetCustomAttributes(typeof(UrlParameterAttribute), true).FirstOrDefault() as UrlParameterAttribute;
    }
}
