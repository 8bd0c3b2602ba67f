/*
 * Converts a settings property list between Newtonsoft JSON and List<Property>. Its ToObject
 * builder is also what configuration migration uses to rewrite legacy arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarteBex.Immersive.Hub.Configuration;

/// <summary>
/// Reads properties written as an object or as a legacy Key/Value array, and writes them as an object.
/// </summary>
public sealed class PropertyListConverter : JsonConverter<List<Property>>
{
    public override List<Property> ReadJson(JsonReader reader, Type objectType, List<Property> existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        // Duplicate member names within one object fail the read; the later value does not
        // silently win.
        var content = JToken.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
        if (content is JArray legacy) return legacy.ToObject<List<Property>>(serializer);
        if (content is JObject properties)
        {
            // Each member becomes one entry, in document order. {"A":"1","B":null} gives A=1 and
            // B=null, while a number or object value throws.
            return properties.Properties().Select(property => new Property
            {
                Key = property.Name,
                Value = property.Value.Type is JTokenType.String or JTokenType.Null
                    ? property.Value.Value<string>()
                    : throw new JsonSerializationException($"Property '{property.Name}' must contain a string or null.")
            }).ToList();
        }
        // A JSON null reads as an empty list, never as null.
        if (content is null || content.Type == JTokenType.Null) return new List<Property>();
        throw new JsonSerializationException("Properties must be an object or a legacy Key/Value array.");
    }

    /// <summary>
    /// A null list is written as {}.
    /// </summary>
    public override void WriteJson(JsonWriter writer, List<Property> value, JsonSerializer serializer) =>
        ToObject(value ?? new List<Property>()).WriteTo(writer);

    public static JObject ToObject(IEnumerable<Property> properties)
    {
        var result = new JObject();
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in properties)
        {
            // Keys compare case-insensitively, so A and a together throw, as does a null or blank
            // key.
            if (string.IsNullOrWhiteSpace(property.Key) || !keys.Add(property.Key))
                throw new JsonSerializationException("Properties contain an empty or duplicate key.");
            result.Add(property.Key, property.Value is null ? JValue.CreateNull() : new JValue(property.Value));
        }
        return result;
    }
}
