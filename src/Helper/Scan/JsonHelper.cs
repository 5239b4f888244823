/*
 * Reads typed values out of System.Text.Json elements while tolerating loosely typed payloads.
 * Each getter looks a property up, then converts it according to the element's JSON kind, so
 * numbers may arrive as strings, booleans as 1/0 or "true", and objects or arrays as raw text.
 * Missing, null or unreadable values fall back to a default or to null. TryGetProperty needs item
 * to be a JSON object and throws for any other kind, which is why EmptyObject is read in place of
 * non-object rows from Rows. The private ParseBool, IsTrueValue and ParseNullableBool hold the
 * boolean rules shared by the bool getters and GetValue.
 */
using System.Text.Json;

namespace BrameNex.Helper.Scan;

/// <summary>
/// JSON property helpers.
/// </summary>
public static class JsonHelper
{
    /// <summary>
    /// The rows of a table payload: one object, or the objects of an array; any other kind gives
    /// none, and non-object array items are skipped.
    /// </summary>
    public static IEnumerable<JsonElement> Rows(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => new[] { element },
        JsonValueKind.Array => element.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object),
        _ => Array.Empty<JsonElement>()
    };

    /// <summary>An empty object, read in place of a non-object item so every field takes its default.</summary>
    public static readonly JsonElement EmptyObject = JsonDocument.Parse("{}").RootElement;

    /// <summary>
    /// Tries each name in order and returns the first property that is present and not null,
    /// rendered as text. Strings come back as they are, numbers as their raw JSON text (1.50 stays
    /// "1.50"), booleans as "true" or "false", and objects and arrays as raw JSON. A later name is
    /// tried only when the earlier ones are absent or null, and if none match the result is null.
    /// </summary>
    public static string? GetString(JsonElement item, params string[] propertyNames)
    {
        foreach (var name in propertyNames)
        {
            if (item.TryGetProperty(name, out var prop) && prop.ValueKind != JsonValueKind.Null && prop.ValueKind != JsonValueKind.Undefined)
            {
                return prop.ValueKind switch
                {
                    JsonValueKind.String => prop.GetString(),
                    JsonValueKind.Number => prop.GetRawText(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    JsonValueKind.Object or JsonValueKind.Array => prop.GetRawText(),
                    _ => null
                };
            }
        }
        return null;
    }

    /// <summary>
    /// Accepts a JSON number that fits Int32 or a string that int.TryParse accepts. Anything else,
    /// including null, a fraction such as 3.5 or a value beyond Int32 range, yields defaultValue.
    /// </summary>
    public static int GetInt(JsonElement item, string propertyName, int defaultValue = 0)
    {
        if (!item.TryGetProperty(propertyName, out var prop)) return defaultValue;
        return prop.ValueKind switch
        {
            JsonValueKind.Number => prop.TryGetInt32(out var i) ? i : defaultValue,
            JsonValueKind.String => int.TryParse(prop.GetString(), out var s) ? s : defaultValue,
            _ => defaultValue
        };
    }

    /// <summary>
    /// Like GetInt but returns null instead of a default, and also maps JSON true to 1 and false to
    /// 0. For example, "42" gives 42 and 3.5 gives null.
    /// </summary>
    public static int? GetNullableInt(JsonElement item, string propertyName)
    {
        if (!item.TryGetProperty(propertyName, out var prop) || prop.ValueKind == JsonValueKind.Null) return null;
        return prop.ValueKind switch
        {
            JsonValueKind.Number => prop.TryGetInt32(out var i) ? i : null,
            JsonValueKind.String => int.TryParse(prop.GetString(), out var s) ? s : null,
            JsonValueKind.True => 1,
            JsonValueKind.False => 0,
            _ => null
        };
    }

    /// <summary>
    /// Int64 counterpart of GetInt: a number that fits Int64 or a parsable string, otherwise
    /// defaultValue.
    /// </summary>
    public static long GetLong(JsonElement item, string propertyName, long defaultValue = 0)
    {
        if (!item.TryGetProperty(propertyName, out var prop)) return defaultValue;

        return prop.ValueKind switch
        {
            JsonValueKind.Number => prop.TryGetInt64(out var longVal) ? longVal : defaultValue,
            JsonValueKind.String => long.TryParse(prop.GetString(), out var parsed) ? parsed : defaultValue,
            _ => defaultValue
        };
    }

    /// <summary>
    /// Stops at the first name that is present and non-null even when its value can't be read. With
    /// names ("a","b") and {"a":"x","b":5}, "a" fails long.TryParse and the result is null, never
    /// 5. Only absent or null properties pass on to the next name.
    /// </summary>
    public static long? GetNullableLong(JsonElement item, params string[] propertyNames)
    {
        foreach (var name in propertyNames)
        {
            if (!item.TryGetProperty(name, out var prop) || prop.ValueKind == JsonValueKind.Null) continue;

            return prop.ValueKind switch
            {
                JsonValueKind.Number => prop.TryGetInt64(out var longVal) ? longVal : null,
                JsonValueKind.String => long.TryParse(prop.GetString(), out var parsed) ? parsed : null,
                _ => null
            };
        }
        return null;
    }

    /// <summary>
    /// Numbers go through TryGetDecimal and strings through decimal.TryParse, which follows the
    /// current culture's number format. Anything else, or a failed parse, gives defaultValue.
    /// </summary>
    public static decimal GetDecimal(JsonElement item, string propertyName, decimal defaultValue = 0)
    {
        if (!item.TryGetProperty(propertyName, out var prop)) return defaultValue;

        return prop.ValueKind switch
        {
            JsonValueKind.Number => prop.TryGetDecimal(out var dec) ? dec : defaultValue,
            JsonValueKind.String => decimal.TryParse(prop.GetString(), out var parsed) ? parsed : defaultValue,
            _ => defaultValue
        };
    }

    /// <summary>
    /// Returns null for a property that is missing, null, unparsable, or neither a number nor a
    /// string.
    /// </summary>
    public static decimal? GetNullableDecimal(JsonElement item, string propertyName)
    {
        if (!item.TryGetProperty(propertyName, out var prop) || prop.ValueKind == JsonValueKind.Null) return null;

        return prop.ValueKind switch
        {
            JsonValueKind.Number => prop.TryGetDecimal(out var dec) ? dec : null,
            JsonValueKind.String => decimal.TryParse(prop.GetString(), out var parsed) ? parsed : null,
            _ => null
        };
    }

    /// <summary>
    /// Only JSON true, the number 1, or the strings "1", "true" or "yes" (the last two
    /// case-insensitive) give true. JSON false, other numbers such as 2, and other strings give
    /// false. defaultValue is returned only when the property is missing or is null, an object or
    /// an array.
    /// </summary>
    public static bool GetBool(JsonElement item, string propertyName, bool defaultValue = false)
    {
        if (!item.TryGetProperty(propertyName, out var prop)) return defaultValue;

        return prop.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => prop.TryGetInt32(out var n) && n == 1,
            JsonValueKind.String => IsTrueValue(prop.GetString()),
            _ => defaultValue
        };
    }

    /// <summary>
    /// Reads propertyName1 first and falls back to propertyName2 only when the first is absent or
    /// null. A present but unrecognised first value is still parsed: "maybe" gives false rather
    /// than trying the second name. An empty propertyName2 skips the fallback.
    /// </summary>
    public static bool GetBool(JsonElement item, string propertyName1, string propertyName2, bool defaultValue)
    {
        if (item.TryGetProperty(propertyName1, out var prop) && prop.ValueKind != JsonValueKind.Null)
        {
            return ParseBool(prop, defaultValue);
        }

        if (!string.IsNullOrEmpty(propertyName2) && item.TryGetProperty(propertyName2, out var prop2) && prop2.ValueKind != JsonValueKind.Null)
        {
            return ParseBool(prop2, defaultValue);
        }

        return defaultValue;
    }

    /// <summary>
    /// Tri-state read. JSON true/false decide directly, and a number gives true for 1, false for
    /// any other Int32, and null when it doesn't fit Int32. Strings "1"/"true" and "0"/"false"
    /// decide; any other string gives null, including "yes", which GetBool treats as true.
    /// </summary>
    public static bool? GetNullableBool(JsonElement item, string propertyName)
    {
        if (!item.TryGetProperty(propertyName, out var prop) || prop.ValueKind == JsonValueKind.Null) return null;

        return prop.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => prop.TryGetInt32(out var n) ? n == 1 : null,
            JsonValueKind.String => ParseNullableBool(prop.GetString()),
            _ => null
        };
    }

    /// <summary>
    /// Same rules as the single-name GetBool, used by the two-name overload once a non-null
    /// property is found.
    /// </summary>
    private static bool ParseBool(JsonElement prop, bool defaultValue)
    {
        return prop.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => prop.TryGetInt32(out var n) && n == 1,
            JsonValueKind.String => IsTrueValue(prop.GetString()),
            _ => defaultValue
        };
    }

    /// <summary>
    /// True for "1", or for "true" or "yes" ignoring case; null or empty is false.
    /// </summary>
    private static bool IsTrueValue(string? value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }

    private static bool? ParseNullableBool(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        if (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
        if (value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
        return null;
    }

    /// <summary>
    /// Reads through GetString, so any kind is first turned into text, then parsed with
    /// DateTime.TryParse under the current culture. Empty text or an unparsable value gives null.
    /// </summary>
    public static DateTime? GetNullableDateTime(JsonElement item, string propertyName)
    {
        var str = GetString(item, propertyName);
        if (string.IsNullOrEmpty(str)) return null;

        return DateTime.TryParse(str, out var dt) ? dt : null;
    }

    /// <summary>
    /// Same path as GetNullableDateTime, but parses into a DateTimeOffset so an offset in the text
    /// is kept.
    /// </summary>
    public static DateTimeOffset? GetNullableDateTimeOffset(JsonElement item, string propertyName)
    {
        var str = GetString(item, propertyName);
        if (string.IsNullOrEmpty(str)) return null;

        return DateTimeOffset.TryParse(str, out var dt) ? dt : null;
    }

    /// <summary>
    /// Converts by the pair of JSON kind and target type, with Nullable&lt;T&gt; unwrapped so int?
    /// follows the int rules. Pairs with no branch leave value null and return defaultValue, and so
    /// do missing, null or undefined properties.
    /// </summary>
    public static T? GetValue<T>(JsonElement item, string propertyName, T? defaultValue = default)
    {
        if (!item.TryGetProperty(propertyName, out var prop) || prop.ValueKind == JsonValueKind.Null || prop.ValueKind == JsonValueKind.Undefined)
            return defaultValue;

        try
        {
            var targetType = typeof(T);
            var underlyingType = Nullable.GetUnderlyingType(targetType) ?? targetType;

            object? value = null;

            switch (prop.ValueKind)
            {
                case JsonValueKind.String:
                    var str = prop.GetString();
                    // A string that fails to parse into a numeric type gives zero, or default
                    // DateTime, rather than defaultValue: "abc" read as int is 0. Reading as bool
                    // uses IsTrueValue.
                    if (underlyingType == typeof(string)) value = str;
                    else if (underlyingType == typeof(int)) value = int.TryParse(str, out var i) ? i : 0;
                    else if (underlyingType == typeof(long)) value = long.TryParse(str, out var l) ? l : 0L;
                    else if (underlyingType == typeof(decimal)) value = decimal.TryParse(str, out var d) ? d : 0m;
                    else if (underlyingType == typeof(double)) value = double.TryParse(str, out var db) ? db : 0.0;
                    else if (underlyingType == typeof(bool)) value = IsTrueValue(str);
                    else if (underlyingType == typeof(DateTime)) value = DateTime.TryParse(str, out var dt) ? dt : default;
                    break;

                case JsonValueKind.Number:
                    // These getters throw when the number doesn't fit the type, e.g. 3.5 read as
                    // int, and the catch below turns that into defaultValue. A number read as bool
                    // is true only for 1.
                    if (underlyingType == typeof(int)) value = prop.GetInt32();
                    else if (underlyingType == typeof(long)) value = prop.GetInt64();
                    else if (underlyingType == typeof(decimal)) value = prop.GetDecimal();
                    else if (underlyingType == typeof(double)) value = prop.GetDouble();
                    else if (underlyingType == typeof(float)) value = prop.GetSingle();
                    else if (underlyingType == typeof(bool)) value = prop.GetInt32() == 1;
                    else if (underlyingType == typeof(string)) value = prop.GetRawText();
                    break;

                case JsonValueKind.True:
                    if (underlyingType == typeof(bool)) value = true;
                    else if (underlyingType == typeof(int)) value = 1;
                    else if (underlyingType == typeof(string)) value = "true";
                    break;

                case JsonValueKind.False:
                    if (underlyingType == typeof(bool)) value = false;
                    else if (underlyingType == typeof(int)) value = 0;
                    else if (underlyingType == typeof(string)) value = "false";
                    break;

                case JsonValueKind.Object:
                case JsonValueKind.Array:
                    if (underlyingType == typeof(string)) value = prop.GetRawText();
                    break;
            }

            // A null value here means no branch applied. The cast unboxes to T, and for a Nullable
            // target the boxed underlying value converts directly.
            return value != null ? (T)value : defaultValue;
        }
        catch
        {
            // Catches conversion failures from the Get* calls and from the cast. TryGetProperty
            // sits outside the try, so a non-object item still throws.
            return defaultValue;
        }
    }
}
