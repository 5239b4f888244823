/*
 * Turns a video list payload into Video objects. It accepts a JSON array, a single object, a
 * container object keyed by arbitrary names, or a JSON string holding any of these. ParseVideos
 * parses a string payload once, then maps each array item or whatever ExtractVideoElements finds
 * in an object. CreateVideoFromJson reads each field through lenient helpers that convert between
 * numbers, booleans and strings and fall back to defaults instead of throwing. Text that cannot be
 * read as JSON still yields one Video with default fields rather than an empty list.
 */
using System.Text.Json;
using BrameNex.Model;

namespace BrameNex.Services
{
    /// <summary>
    /// Video parsing for Video List API.
    /// </summary>
    public class VideoService
    {
        /// <summary>
        /// Parse videos from a JSON element (array or object with videoObj).
        /// String payloads (double-stringified) are parsed.
        /// </summary>
        public List<Video> ParseVideos(JsonElement videosElement)
        {
            var videos = new List<Video>();

            // Handle double-stringified payload and direct string from API
            if (videosElement.ValueKind == JsonValueKind.String)
            {
                var str = videosElement.GetString();
                if (!string.IsNullOrWhiteSpace(str))
                {
                    var trimmed = str.TrimStart();
                    // Only text whose first non-whitespace character is { or [ is treated as
                    // embedded JSON; anything else, such as "hello", becomes one default Video.
                    if (trimmed.StartsWith("{") || trimmed.StartsWith("["))
                    {
                        try
                        {
                            using var doc = JsonDocument.Parse(str);
                            // Cloned because the parsed document is disposed when this block ends,
                            // and the element must stay valid for the switch below.
                            videosElement = doc.RootElement.Clone();
                        }
                        catch
                        {
                            // Malformed embedded JSON such as "{broken" is not an error here: it
                            // produces one Video with default fields.
                            videos.Add(CreateVideoFromJson(videosElement));
                            return videos;
                        }
                    }
                    else
                    {
                        videos.Add(CreateVideoFromJson(videosElement));
                        return videos;
                    }
                }
                else
                {
                    // An empty or whitespace-only string also produces one default Video rather
                    // than an empty list.
                    videos.Add(CreateVideoFromJson(videosElement));
                    return videos;
                }
            }

            // Numbers, booleans and null reaching this point give an empty list, unlike the string
            // cases above.
            var videoElements = videosElement.ValueKind switch
            {
                JsonValueKind.Array => videosElement.EnumerateArray(),
                JsonValueKind.Object => ExtractVideoElements(videosElement),
                _ => Array.Empty<JsonElement>()
            };

            foreach (var item in videoElements)
            {
                videos.Add(CreateVideoFromJson(item));
            }

            return videos;
        }

        /// <summary>
        /// Decides which parts of an object are videos. A videoObj property wins and is returned
        /// alone. Otherwise callbackId, status, message and error are ignored in any casing, and if
        /// every remaining property is an object, each is one video:
        /// {"status":"ok","a":{...},"b":{...}} yields two. If any remaining value is not an object,
        /// as in {"id":3,"content":"x"}, or none remain, the object itself is one video.
        /// </summary>
        private IEnumerable<JsonElement> ExtractVideoElements(JsonElement element)
        {
            if (element.TryGetProperty("videoObj", out var videoObj))
            {
                return new[] { videoObj };
            }

            // Check if this object is a container: skip known metadata keys
            var skipKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "callbackId", "status", "message", "error"
            };

            var remainingProperties = element.EnumerateObject()
                .Where(p => !skipKeys.Contains(p.Name))
                .ToList();

            if (remainingProperties.Any() && remainingProperties.All(p => p.Value.ValueKind == JsonValueKind.Object))
            {
                return remainingProperties.Select(p => p.Value);
            }

            return new[] { element };
        }

        private Video CreateVideoFromJson(JsonElement item)
        {
            // A non-object item (a bare or malformed string) maps as an empty object, so every field
            // takes its default. Unwraps one level so both a bare video and a {videoObj: ...}
            // wrapper map the same way.
            if (item.ValueKind != JsonValueKind.Object) item = Helper.Scan.JsonHelper.EmptyObject;
            if (item.TryGetProperty("videoObj", out var videoObj))
            {
                item = videoObj;
            }

            return new Video
            {
                Id = GetInt(item, "id", 0),
                MsgCreated = GetStringFromAny(item, "msgCreated"),
                Content = GetStringFromAny(item, "content"),
                VideoFilePath = GetStringFromAny(item, "videoFilePath"),
                IsVideoDownloaded = GetBool(item, "isVideoDownloaded", false)
            };
        }

        /// <summary>
        /// A missing property or JSON null gives "", a string gives its value, and numbers,
        /// booleans, objects and arrays give their raw JSON text, so 12 becomes "12" and true
        /// becomes "true".
        /// </summary>
        private static string GetStringFromAny(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var prop))
                return "";
            return prop.ValueKind switch
            {
                JsonValueKind.String => prop.GetString() ?? "",
                JsonValueKind.Number => prop.GetRawText(),
                JsonValueKind.True or JsonValueKind.False => prop.GetRawText(),
                JsonValueKind.Object or JsonValueKind.Array => prop.GetRawText(),
                _ => ""
            };
        }

        /// <summary>
        /// A number with a fraction or outside the int range, such as 3.5, falls back to the
        /// default, as does a string like "abc"; "42" parses to 42.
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
        /// Any number other than 1 reads as false, not the default; strings follow IsTrueString,
        /// and null or other kinds give the default.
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
        /// Only "1", "true" or "yes" in any casing are true; "0", "on" or " true" with spaces are
        /// false.
        /// </summary>
        private static bool IsTrueString(string? value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }
    }
}
