using System.Reflection;
using System.Text;
using System.Text.Json;

namespace BrameNex.Helper.Scan;

/// <summary>
/// Diagnostic log per table: which payload fields arrive filled vs empty (with their JSON types),
/// which of them have no matching model column, and which stored columns are never filled.
/// </summary>
internal static class ScanFieldLog
{
    /// <summary>
    /// Always off; this is purely diagnostic and changes nothing in the payload or the store.
    /// </summary>
    internal static bool Enabled => false;

    internal static void LogIncoming(string table, JsonElement rows, Type modelType)
    {
        // Returns before reading rows, so while Enabled is false a payload that is not an array
        // never throws here.
        if (!Enabled) return;
        try
        {
            var stats = new SortedDictionary<string, (int rows, int filled, SortedSet<string> types)>(StringComparer.Ordinal);
            var total = 0;
            foreach (var row in rows.EnumerateArray())
            {
                // Non-object rows are left out of both the row total and the field counts.
                if (row.ValueKind != JsonValueKind.Object) continue;
                total++;
                foreach (var field in row.EnumerateObject())
                {
                    // The tuple is a value copy, so the updated copy must be written back into the
                    // dictionary or the counts would be lost.
                    if (!stats.TryGetValue(field.Name, out var s)) s = (0, 0, new SortedSet<string>(StringComparer.Ordinal));
                    s.rows++;
                    if (IsFilled(field.Value)) s.filled++;
                    s.types.Add(KindName(field.Value.ValueKind));
                    stats[field.Name] = s;
                }
            }

            var columns = ColumnNames(modelType);
            // Matching ignores case, so "UserId" in the payload matches a UserId property.
            var unmapped = stats.Keys.Where(k => !columns.Contains(k)).ToList();

            var sb = new StringBuilder();
            sb.Append($"PAYLOAD table={table} rows={total} keys={stats.Count} (key=bhari/aayi[type]) | ");
            sb.Append(string.Join(", ", stats.Select(kv =>
                $"{kv.Key}={kv.Value.filled}/{kv.Value.rows}[{string.Join("|", kv.Value.types)}]")));
            // Lists payload keys that match neither a property name nor a [Column] name.
            sb.Append($" || model me column NAHI ({unmapped.Count}): {(unmapped.Count == 0 ? "-" : string.Join(", ", unmapped))}");
            AppDebugLogger.Write("INFO", "ScanFields", sb.ToString());
        }
        catch (Exception ex)
        {
            AppDebugLogger.Write("WARN", "ScanFields", $"PAYLOAD log fail ({table}): {ex.GetType().Name}: {ex.Message}");
        }
    }

    internal static void LogStored<T>(string table, IReadOnlyCollection<T> rows, int expected)
    {
        if (!Enabled) return;
        try
        {
            // Every public property of the model, ordered by name, with the count of rows where it holds a value.
            var props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0)
                .OrderBy(p => p.Name, StringComparer.Ordinal)
                .ToList();
            // Reads every property on every row, so the cost grows as rows times properties.
            var stats = props.Select(p => (name: p.Name,
                    filled: rows.Count(r => IsFilledValue(p.GetValue(r)))))
                .ToList();
            // Columns not filled in any stored row; a false bool or a zero int, long or double
            // counts as empty.
            var empty = stats.Where(c => c.filled == 0).Select(c => c.name).ToList();

            var sb = new StringBuilder();
            sb.Append($"DB table={table} parhi={rows.Count}/{expected} (column=bhari/rows) | ");
            sb.Append(string.Join(", ", stats.Select(c => $"{c.name}={c.filled}/{rows.Count}")));
            sb.Append($" || kisi row me nahi bhara ({empty.Count}): {(empty.Count == 0 ? "-" : string.Join(", ", empty))}");
            AppDebugLogger.Write("INFO", "ScanFields", sb.ToString());
        }
        catch (Exception ex)
        {
            AppDebugLogger.Write("WARN", "ScanFields", $"DB log fail ({table}): {ex.GetType().Name}: {ex.Message}");
        }
    }

    // Empty means: null/undefined, blank string, empty array or empty object.
    // Numbers and booleans always count as filled.
    private static bool IsFilled(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Undefined or JsonValueKind.Null => false,
        JsonValueKind.String => !string.IsNullOrEmpty(v.GetString()),
        JsonValueKind.Array => v.GetArrayLength() > 0,
        JsonValueKind.Object => v.EnumerateObject().Any(),
        _ => true,
    };

    /// <summary>
    /// Decimals, dates and other types always count as filled, even when zero or default.
    /// </summary>
    private static bool IsFilledValue(object? v) => v switch
    {
        null => false,
        string s => s.Length > 0,
        bool b => b,
        int i => i != 0,
        long l => l != 0,
        double d => d != 0.0,
        _ => true,
    };

    private static string KindName(JsonValueKind k) => k switch
    {
        JsonValueKind.String => "str",
        JsonValueKind.Number => "num",
        JsonValueKind.True or JsonValueKind.False => "bool",
        JsonValueKind.Object => "obj",
        JsonValueKind.Array => "arr",
        JsonValueKind.Null => "null",
        _ => k.ToString(),
    };

    // Column names of the model: the C# property name and, when present, the [Column] name.
    private static HashSet<string> ColumnNames(Type modelType)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in modelType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            names.Add(p.Name);
            var col = p.GetCustomAttribute<System.ComponentModel.DataAnnotations.Schema.ColumnAttribute>();
            // Both names are kept, so a payload key matches either spelling.
            if (!string.IsNullOrEmpty(col?.Name)) names.Add(col.Name);
        }
        return names;
    }
}
