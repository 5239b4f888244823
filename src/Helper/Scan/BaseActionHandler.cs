/*
 * Gives action handlers a case-insensitive set of supported action names and helpers that read
 * typed values from a JSON payload. Each helper returns a default when the property is absent or
 * its JSON kind does not fit.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace BrameNex.Helper.Scan
{
    public abstract class BaseActionHandler
    {
        protected readonly HashSet<string> _supportedActions;

        protected BaseActionHandler(IEnumerable<string> actions)
        {
            _supportedActions = new HashSet<string>(actions, StringComparer.OrdinalIgnoreCase);
        }

        public bool CanHandle(string action) => _supportedActions.Contains(action);

        public IEnumerable<string> SupportedActions => _supportedActions;

        /// <summary>
        /// A missing property or a JSON null gives the default.
        /// </summary>
        protected string GetString(JsonElement data, string property, string defaultValue = "")
        {
            return data.TryGetProperty(property, out var val) ? val.GetString() ?? defaultValue : defaultValue;
        }

        protected int GetInt(JsonElement data, string property, int defaultValue = 0)
        {
            // Only a JSON number counts; a quoted "5" gives the default, unlike GetLong, which
            // parses strings.
            if (data.TryGetProperty(property, out var val))
            {
                if (val.ValueKind == JsonValueKind.Number)
                    return val.GetInt32();

            }
            return defaultValue;
        }

        protected bool GetBool(JsonElement data, string property, bool defaultValue = false)
        {
            // Example: true or 1 gives true, 0 gives false, "TRUE" gives true, "yes" gives false,
            // and an array or null falls back to the default.
            if (!data.TryGetProperty(property, out var val)) return defaultValue;
            var kind = val.ValueKind;
            if (kind == JsonValueKind.True) return true;
            if (kind == JsonValueKind.False) return false;
            if (kind == JsonValueKind.Number) return val.GetInt32() != 0;
            if (kind == JsonValueKind.String) return val.GetString()?.ToLower() == "true";
            return defaultValue;
        }


        protected long GetLong(JsonElement data, string property, long defaultValue = 0)
        {
            if (!data.TryGetProperty(property, out var val))
                return defaultValue;

            // Example: "42" and 42 both give 42, while "abc" gives the default.
            return val.ValueKind switch
            {
                JsonValueKind.String => long.TryParse(val.GetString(), out var parsed)
                                        ? parsed
                                        : defaultValue,

                JsonValueKind.Number => val.GetInt64(),

                _ => defaultValue
            };
        }
    }
}
