/*
 * Turns daily-limit JSON into DailyLimit models: each row from JsonHelper.Rows is mapped by
 * CreateDailyLimitFromJson with local readers that accept JSON numbers or numeric strings and fall
 * back to null or a default instead of throwing.
 */
using System.Text.Json;
using BrameNex.Model;
using BrameNex.Helper.Scan;

namespace BrameNex.Services
{
    /// <summary>
    /// These helpers call TryGetProperty without checking the kind first. That method throws
    /// InvalidOperationException on a non-object, so only JSON objects are passed in.
    /// </summary>
    public class DailyLimitService
    {
        public List<DailyLimit> ParseDailyLimits(JsonElement dailyLimitsElement)
        {
            // A lone object is a single entry, any other kind gives an empty list, and non-object
            // array elements are skipped.
            var list = new List<DailyLimit>();
            foreach (var item in JsonHelper.Rows(dailyLimitsElement))
            {
                list.Add(CreateDailyLimitFromJson(item));
            }

            return list;
        }

        /// <summary>
        /// LimitType is read from limitType first and from the capitalised LimitType only when the
        /// first key is missing or null; MaxLimit and CurrentLimit stay null when absent so they
        /// are not confused with a limit of 0.
        /// </summary>
        private DailyLimit CreateDailyLimitFromJson(JsonElement item)
        {
            return new DailyLimit
            {
                LimitId = GetInt(item, "limitId", 0),
                UserNumber = GetString(item, "userNumber"),
                LimitType = GetString(item, "limitType", "LimitType"),
                Date = GetString(item, "date"),
                MaxLimit = GetNullableInt(item, "maxLimit"),
                CurrentLimit = GetNullableInt(item, "currentLimit")
            };
        }

        /// <summary>
        /// Returns the first listed key that is present and not JSON null, as text: numbers as
        /// written, booleans as "true" or "false", objects and arrays as raw JSON; null when none
        /// match.
        /// </summary>
        private static string? GetString(JsonElement element, params string[] propertyNames)
        {
            foreach (string propertyName in propertyNames)
            {
                if (element.TryGetProperty(propertyName, out var value) &&
                    value.ValueKind != JsonValueKind.Null &&
                    value.ValueKind != JsonValueKind.Undefined)
                {
                    return value.ValueKind switch
                    {
                        JsonValueKind.String => value.GetString(),
                        JsonValueKind.Number => value.GetRawText(),
                        JsonValueKind.True => "true",
                        JsonValueKind.False => "false",
                        JsonValueKind.Object or JsonValueKind.Array => value.GetRawText(),
                        _ => null
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// A JSON null, a fraction, a number beyond Int32 or a non-integer string gives
        /// defaultValue; "7" and 7 both give 7.
        /// </summary>
        private static int GetInt(JsonElement element, string propertyName, int defaultValue = 0)
        {
            if (!element.TryGetProperty(propertyName, out var value))
            {
                return defaultValue;
            }

            return value.ValueKind switch
            {
                JsonValueKind.Number when value.TryGetInt32(out var intVal) => intVal,
                JsonValueKind.String when int.TryParse(value.GetString(), out var parsed) => parsed,
                _ => defaultValue
            };
        }

        /// <summary>
        /// Like GetInt but returns null for a missing key, JSON null or unreadable value, so a
        /// stored 0 stays distinct from no value.
        /// </summary>
        private static int? GetNullableInt(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var value))
            {
                return null;
            }

            if (value.ValueKind == JsonValueKind.Null || value.ValueKind == JsonValueKind.Undefined)
            {
                return null;
            }

            return value.ValueKind switch
            {
                JsonValueKind.Number when value.TryGetInt32(out var intVal) => intVal,
                JsonValueKind.String when int.TryParse(value.GetString(), out var parsed) => parsed,
                _ => null
            };
        }
    }
}
