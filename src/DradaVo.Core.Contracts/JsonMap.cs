using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DradaVo.Core.Contracts;

/// <summary>
/// JSON objects as plain maps: strings, numbers (always double), booleans, nested maps and lists.
/// Parse gives null for malformed JSON or a root that is not an object; the typed readers give
/// null for a missing key or a value of another type.
/// </summary>
public static class JsonMap
{
    public static IReadOnlyDictionary<string, object?>? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return ToMap(doc.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static IReadOnlyDictionary<string, object?>? Parse(ReadOnlyMemory<byte> utf8)
    {
        try
        {
            using var doc = JsonDocument.Parse(utf8);
            return ToMap(doc.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static string Serialize(IReadOnlyDictionary<string, object?> map) => JsonSerializer.Serialize(map);

    public static string? String(IReadOnlyDictionary<string, object?>? map, string key) => Get(map, key) as string;

    /// <summary>
    /// Maps built in memory may hold ints; parsed ones hold doubles. Both read as double.
    /// </summary>
    public static double? Number(IReadOnlyDictionary<string, object?>? map, string key) => Get(map, key) switch
    {
        double d => d,
        int i => i,
        long l => l,
        _ => null,
    };

    public static IReadOnlyDictionary<string, object?>? Map(IReadOnlyDictionary<string, object?>? map, string key)
        => Get(map, key) as IReadOnlyDictionary<string, object?>;

    private static object? Get(IReadOnlyDictionary<string, object?>? map, string key)
        => map is not null && map.TryGetValue(key, out var value) ? value : null;

    private static IReadOnlyDictionary<string, object?>? ToMap(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object) return null;
        var map = new Dictionary<string, object?>(StringComparer.Ordinal);
        // A repeated property name keeps its last value.
        foreach (var property in element.EnumerateObject()) map[property.Name] = Value(property.Value);
        return map;
    }

    private static object? Value(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Object => ToMap(element),
        JsonValueKind.Array => element.EnumerateArray().Select(Value).ToList(),
        _ => null,
    };
}
