/*
 * Static helpers that pull typed values out of loosely shaped JSON objects whose property names
 * vary in casing and wording. Each reader takes candidate names, asks TryGet for the first one
 * present, then converts by value kind. When the element is not an object, no name matches or the
 * kind is unexpected, it returns a neutral default such as empty text, 0, false,
 * DateTime.MinValue, null or an empty list instead of throwing.
 */
using System.Text.Json;

namespace Rennofen.WinUI.Models;

public static class ImJsonReader
{
    public static IReadOnlyList<JsonElement> ReadArray(JsonElement element)
    {
        // A bare array is used as is; an object is treated as a wrapper that may hold the array
        // under one of several list names, e.g. {"items":[...]} yields its elements.
        if (element.ValueKind == JsonValueKind.Array)
        {
            return element.EnumerateArray().ToList();
        }

        if (element.ValueKind == JsonValueKind.Object &&
            TryGet(element, out var data, "items", "Items", "list", "List", "records", "Records") &&
            data.ValueKind == JsonValueKind.Array)
        {
            return data.EnumerateArray().ToList();
        }

        return Array.Empty<JsonElement>();
    }

    public static string ReadString(JsonElement element, string fallback = "", params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object || !TryGet(element, out var value, names))
        {
            return fallback;
        }

        // Only the first property found is converted, because TryGet stops at the first name that
        // exists: a JSON null, object or array under that name gives the fallback rather than
        // trying later names.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString()?.Trim() ?? fallback,
            JsonValueKind.Number => value.ToString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => fallback
        };
    }

    public static int ReadInt(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object || !TryGet(element, out var value, names))
        {
            return 0;
        }

        // Numbers that fit Int32 are taken directly; anything else goes through its text, so the
        // string "42" becomes 42 while 3.5 ends as 0.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number
            : int.TryParse(value.ToString(), out number) ? number : 0;
    }

    public static bool ReadBool(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object || !TryGet(element, out var value, names))
        {
            return false;
        }

        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => value.TryGetInt32(out var number) && number != 0,
            JsonValueKind.String => bool.TryParse(value.GetString(), out var flag) && flag,
            _ => false
        };
    }

    public static DateTime ReadDateTime(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object || !TryGet(element, out var value, names))
        {
            return DateTime.MinValue;
        }

        if (value.ValueKind == JsonValueKind.String && DateTime.TryParse(value.GetString(), out var date))
        {
            return date;
        }

        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var epoch))
        {
            // Values above 10^12 are read as Unix milliseconds and smaller ones as seconds:
            // 1700000000 is seconds, 1700000000000 is milliseconds. The result is the UTC clock
            // time with an unspecified kind.
            return epoch > 1_000_000_000_000
                ? DateTimeOffset.FromUnixTimeMilliseconds(epoch).DateTime
                : DateTimeOffset.FromUnixTimeSeconds(epoch).DateTime;
        }

        return DateTime.MinValue;
    }

    public static JsonElement? ReadObject(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object || !TryGet(element, out var value, names))
        {
            return null;
        }

        return value.ValueKind == JsonValueKind.Object ? value : null;
    }

    public static bool TryGetObjectArray(JsonElement element, out IReadOnlyList<JsonElement> values, params string[] names)
    {
        values = Array.Empty<JsonElement>();
        if (element.ValueKind != JsonValueKind.Object || !TryGet(element, out var data, names))
        {
            return false;
        }

        if (data.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        values = data.EnumerateArray().ToList();
        return true;
    }

    /// <summary>
    /// Tries names in the given order and returns the first property found, whatever its value
    /// kind; callers decide whether that kind is usable.
    /// </summary>
    private static bool TryGet(JsonElement element, out JsonElement value, params string[] names)
    {
        foreach (var name in names)
        {
            if (element.TryGetProperty(name, out value))
            {
                return true;
            }
        }

        value = default;
        return false;
    }
}
