/*
 * Turns a wallpaper API payload into Wallpaper objects. A single object maps to one wallpaper, an
 * array maps item by item, and any other kind, including a string, gives an empty list. Each field
 * is read by a lenient helper that converts between JSON kinds and falls back to a default when a
 * property is missing or unreadable.
 */
using System.Text.Json;
using BrameNex.Model;

namespace BrameNex.Services
{
    /// <summary>
    /// Wallpaper parsing for Get Wallpapers Async API.
    /// </summary>
    public class WallpaperService
    {
        /// <summary>
        /// Parse wallpapers from API JSON element (array or single object).
        /// </summary>
        public List<Wallpaper> ParseWallpapers(JsonElement wallpapersElement)
        {
            var wallpapers = new List<Wallpaper>();
            IEnumerable<JsonElement> wallpaperElements = wallpapersElement.ValueKind switch
            {
                JsonValueKind.Object => new[] { wallpapersElement },
                JsonValueKind.Array => wallpapersElement.EnumerateArray(),
                _ => Array.Empty<JsonElement>()
            };

            foreach (var item in wallpaperElements)
            {
                wallpapers.Add(CreateWallpaperFromJson(item));
            }

            return wallpapers;
        }

        /// <summary>
        /// DateAdded, FileName, MetaData and ChatId stay null when their property is missing or
        /// null, while IsWallpaperFor becomes "" and Opacity defaults to 1.0.
        /// </summary>
        private Wallpaper CreateWallpaperFromJson(JsonElement item)
        {
            var wallpaper = new Wallpaper();
            wallpaper.Id = GetInt(item, "id", 0);
            wallpaper.DateAdded = GetString(item, "dateAdded");
            wallpaper.FileName = GetString(item, "fileName");
            wallpaper.MetaData = GetString(item, "metaData");
            wallpaper.ChatId = GetString(item, "chatId");
            wallpaper.IsWallpaperFor = GetString(item, "isWallpaperFor") ?? "";
            wallpaper.IsGlobal = GetBool(item, "isGlobal", false);
            wallpaper.Opacity = GetFloat(item, "opacity", 1.0f);
            return wallpaper;
        }

        /// <summary>
        /// Tries each name in order and converts the first present, non-null value to text. When
        /// none is found the result is null, not "" as in the video parser.
        /// </summary>
        private static string? GetString(JsonElement element, params string[] propertyNames)
        {
            foreach (var name in propertyNames)
            {
                if (element.TryGetProperty(name, out var prop) && prop.ValueKind != JsonValueKind.Null && prop.ValueKind != JsonValueKind.Undefined)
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
        /// Integers come from numbers that fit an int or from numeric strings; 3.5 or "abc" give
        /// the default.
        /// </summary>
        private static int GetInt(JsonElement element, string propertyName, int defaultValue = 0)
        {
            if (!element.TryGetProperty(propertyName, out var prop))
                return defaultValue;
            return prop.ValueKind switch
            {
                JsonValueKind.Number => prop.TryGetInt32(out var i) ? i : defaultValue,
                JsonValueKind.String => int.TryParse(prop.GetString(), out var s) ? s : defaultValue,
                _ => defaultValue
            };
        }

        /// <summary>
        /// A number counts as true only when it is exactly 1, so 2 reads as false; JSON null and
        /// other kinds use the default.
        /// </summary>
        private static bool GetBool(JsonElement element, string propertyName, bool defaultValue = false)
        {
            if (!element.TryGetProperty(propertyName, out var prop))
                return defaultValue;
            return prop.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => prop.TryGetInt32(out var i) && i == 1,
                JsonValueKind.String => IsTrueString(prop.GetString()),
                _ => defaultValue
            };
        }

        /// <summary>
        /// Numbers are read as float, falling back to reading a double and narrowing it. Strings
        /// are parsed with the invariant culture, so "0.5" gives 0.5 on any machine. "0,5" fails
        /// because thousands separators are not allowed and gives the default, which for opacity is
        /// 1.0.
        /// </summary>
        private static float GetFloat(JsonElement element, string propertyName, float defaultValue = 0)
        {
            if (!element.TryGetProperty(propertyName, out var prop))
                return defaultValue;
            if (prop.ValueKind == JsonValueKind.Null || prop.ValueKind == JsonValueKind.Undefined)
                return defaultValue;
            return prop.ValueKind switch
            {
                JsonValueKind.Number => prop.TryGetSingle(out var f) ? f : prop.TryGetDouble(out var d) ? (float)d : defaultValue,
                JsonValueKind.String => float.TryParse(prop.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : defaultValue,
                _ => defaultValue
            };
        }

        /// <summary>
        /// Only "1", "true" or "yes" in any casing are true; everything else, including "0" and
        /// padded text, is false.
        /// </summary>
        private static bool IsTrueString(string? value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }
    }
}
