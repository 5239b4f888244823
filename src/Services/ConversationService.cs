/*
 * Turns conversation JSON into Conversation models. Both public parse methods skip anything that
 * is not a JSON object, map each object through CreateConversationFromJson and log request rooms.
 * The mapping uses small tolerant readers that accept strings, numbers or booleans and fall back
 * to defaults or null instead of throwing. Two values are derived rather than copied: isSpam
 * becomes a one-key JSON object keyed by isChatFor, and the mute flag comes from isMuted or from
 * mutedAt and mutedDuration checked against the current clock.
 */
using System.Text.Json;
using BrameNex.Model;
using BrameNex.Helper;
using BrameNex.Helper.Scan;

namespace BrameNex.Services
{
    public class ConversationService
    {
        /// <summary>
        /// Accepts a JSON array of conversation objects or one bare object, which is treated as a
        /// one-item list. Null or undefined input, and any other kind such as a string or number,
        /// yields an empty list rather than an error.
        /// </summary>
        public List<Conversation> ParseConversations(JsonElement conversationsElement)
        {
            if (conversationsElement.ValueKind == JsonValueKind.Null || conversationsElement.ValueKind == JsonValueKind.Undefined)
            {
                return new List<Conversation>();
            }

            // Wrapping a lone object in a one-element array lets the single loop below handle both
            // shapes, so {"chatId":"a"} and [{"chatId":"a"}] give the same one-item result.
            IEnumerable<JsonElement> conversationElements = conversationsElement.ValueKind switch
            {
                JsonValueKind.Object => new[] { conversationsElement },
                JsonValueKind.Array => conversationsElement.EnumerateArray(),
                _ => Array.Empty<JsonElement>()
            };

            var list = new List<Conversation>();
            foreach (var item in conversationElements)
            {
                // Array entries that are not objects, such as null or a bare string, are dropped
                // so one bad entry does not lose the rest.
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var conversation = CreateConversationFromJson(item);
                if (conversation == null)
                {
                    continue;
                }
                list.Add(conversation);
                // Logging runs only after the conversation is kept, and LogRequestDiag swallows
                // its own errors, so it cannot stop the loop.
                LogRequestDiag(conversation, item);
            }

            return list;
        }

        /// <summary>
        /// Unlike ParseConversations, only an array is accepted here: a bare object, null or any
        /// other kind returns an empty list.
        /// </summary>
        public List<Conversation> ParseConversationDevices(JsonElement conversationsElement)
        {
            var list = new List<Conversation>();
            if (conversationsElement.ValueKind != JsonValueKind.Array)
            {
                return list;
            }

            foreach (var item in conversationsElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var conversation = CreateConversationFromJson(item);
                if (conversation == null)
                {
                    continue;
                }
                list.Add(conversation);
                LogRequestDiag(conversation, item);
            }

            return list;
        }

        /// <summary>
        /// Returns null only when the element is not an object. Some fields try several keys in
        /// order: ChatId uses chatId, then groupId, then an empty string; Updated uses updated,
        /// then lastUpdate; GroupParticipants uses groupParticipants, then chatContainIDs. The next
        /// key is read only when the earlier one is missing or JSON null, so an empty string under
        /// chatId is kept.
        /// </summary>
        private Conversation CreateConversationFromJson(JsonElement item)
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // IsGroup takes isGroup when it reads as a boolean, otherwise true when groupId is
            // non-empty, else null. Integer fields read with GetInt default to 0, while the
            // nullable readers leave a field null when its key is missing or unreadable.
            return new Conversation
            {
                Id = GetInt(item, "id", 0),
                ChatId = GetString(item, "chatId") ?? GetString(item, "groupId") ?? string.Empty,
                IsChatFor = GetString(item, "isChatFor") ?? string.Empty,
                ChatContainIDs = GetString(item, "chatContainIDs"),
                Creator = GetString(item, "creator"),
                IsDeleted = GetStringFromAny(item, "isDeleted"),
                IsFriends = GetStringFromAny(item, "isFriends"),
                IsSpam = NormalizeSpam(
                             GetStringFromAny(item, "isSpam"),
                             GetString(item, "isChatFor")),
                Users = GetString(item, "users"),
                Created = GetString(item, "created"),
                Updated = GetString(item, "updated", "lastUpdate"),
                GroupName = GetString(item, "groupName"),
                GroupDescription = GetString(item, "groupDescription"),
                PublicKey = GetString(item, "publicKey"),
                PrivateKey = GetString(item, "privateKey"),
                ThumbLocalUrl = GetString(item, "thumbLocalUrl"),
                ImageUrl = GetString(item, "imageUrl"),
                GroupImage = GetString(item, "groupImage"),
                SKeyGroupImage = GetString(item, "sKeyGroupImage"),
                SharedKey = GetString(item, "sharedKey"),
                GroupId = GetString(item, "groupId"),
                MessageId = GetString(item, "messageId"),
                RejectedUsers = GetString(item, "rejectedUsers"),
                Admin = GetString(item, "admin"),
                Admins = GetString(item, "admins"),
                LeftUsers = GetString(item, "leftUsers"),
                DeletedUsers = GetString(item, "deletedUsers"),
                MutedAt = GetString(item, "mutedAt"),
                InviteLink = GetString(item, "inviteLink"),
                PendingRequests = GetString(item, "pendingRequests"),
                GroupParticipants = GetString(item, "groupParticipants", "chatContainIDs"),
                RejectedRequests = GetString(item, "rejectedRequests"),
                ChatPinTime = GetString(item, "chatPinTime"),
                PushId = GetString(item, "pushId"),
                VoiceFilter = GetString(item, "voiceFilter"),
                OfflineLockedBy = GetString(item, "offlineLockedBy"),
                Background = GetString(item, "background"),
                BackgroundWeb = GetString(item, "backgroundWeb"),
                ChatColorsDark = GetString(item, "chatColorsDark"),
                ChatColorsLight = GetString(item, "chatColorsLight"),
                ChatColors = GetString(item, "chatColors"),
                Draft = GetString(item, "draft"),
                WhoCanPost = GetString(item, "whoCanPost"),
                InvitedAdmins = GetString(item, "invitedAdmins"),
                RemovedRequests = GetString(item, "removedRequests"),
                GroupThemeKey = GetString(item, "groupThemeKey"),
                IsGroup = GetNullableBool(item, "isGroup") ??
                          (string.IsNullOrEmpty(GetString(item, "groupId")) ? null : (bool?)true),
                IsInFriendsSpam = GetNullableBool(item, "isInFriendsSpam"),
                UpdatedCount = GetNullableInt(item, "updatedCount"),
                BubbleMessageTimer = GetInt(item, "bubbleMessageTimer", 0),
                MutedDuration = GetInt(item, "mutedDuration", 0),
                Count = GetInt(item, "count", 0),
                Font = GetInt(item, "font", 0),
                IsMuted = DeriveIsMuted(item),
                IsPinned = GetBool(item, "isPinned"),
                OfflineLocked = GetNullableBool(item, "offlineLocked"),
                IsPublicGroup = GetBool(item, "isPublicGroup"),
                IsFavorite = GetBool(item, "isFavorite"),
                ChatLockedFor = GetString(item, "chatLockedFor"),
                EnableChatLock = GetString(item, "enableChatLock"),
                BlockUponSsFor = GetString(item, "blockUponSsFor"),
                SsUnblockRequestFor = GetString(item, "ssUnblockRequestFor"),
                MessageCount = GetNullableInt(item, "messageCount")
            };
        }

        /// <summary>
        /// Returns the first listed property that is present and not JSON null, as text: strings as
        /// their value, numbers as written, booleans as "true" or "false", objects and arrays as
        /// raw JSON. For example 12.50 comes back as "12.50" and [1,2] as "[1,2]".
        /// </summary>
        private static string? GetString(JsonElement element, params string[] propertyNames)
        {
            if (element.ValueKind != JsonValueKind.Object || propertyNames == null)
            {
                return null;
            }

            foreach (string propertyName in propertyNames)
            {
                if (!string.IsNullOrEmpty(propertyName) &&
                    element.TryGetProperty(propertyName, out var value) &&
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

        // ─── Diagnostic helper ───────────────────────────────────────────────
        //
        // Logs one line per request conversation: who created it, who it's
        // for, and what the raw isSpam value looks like next to the saved one.
        private static void LogRequestDiag(Conversation conv, JsonElement item)
        {
            // The empty catch keeps any failure in building or writing the log line from escaping
            // into the parse loop.
            try
            {
                // Only conversations whose ChatId begins with "chat_room_" are logged; others, and
                // a null ChatId, return at once.
                if (conv?.ChatId == null || !conv.ChatId.StartsWith("chat_room_")) return;
                AppDebugLogger.Write("INFO", "ReqDiag",
                    $"conv={conv.ChatId} creator='{conv.Creator}' isChatFor='{conv.IsChatFor}' " +
                    $"isSpam raw='{GetStringFromAny(item, "isSpam")}' → saved='{conv.IsSpam}'");
            }
            catch { }
        }

        /// <summary>
        /// Returns a normalized isSpam JSON string of the form {"chatIsForValue": bool}.
        /// Returns the raw value when it cannot be normalized.
        /// </summary>
        private static string NormalizeSpam(string? raw, string? isChatFor)
        {
            // Trimming lets " 1 " count as 1, but the untrimmed raw value is what gets returned
            // whenever normalization is skipped.
            string trimmed = raw?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(isChatFor))
                return raw; // can't normalize without key — return as-is

            bool? parsed = null;
            // Only 1, 0, true and false (the words in any case) are recognised; values such as
            // "yes" or "2" leave parsed null.
            if (trimmed == "1" || trimmed.Equals("true", StringComparison.OrdinalIgnoreCase))
                parsed = true;
            else if (trimmed == "0" || trimmed.Equals("false", StringComparison.OrdinalIgnoreCase))
                parsed = false;

            if (parsed == null)
                return raw; // unknown value — preserve as-is

            // For example raw "1" with isChatFor "u7" becomes the text {"u7":true}, and raw
            // "false" becomes {"u7":false}.
            return System.Text.Json.JsonSerializer.Serialize(
                new Dictionary<string, bool> { { isChatFor, parsed.Value } });
        }

        /// <summary>
        /// Like GetString for a single name, but never returns null: a missing key, JSON null or a
        /// non-object element all give an empty string.
        /// </summary>
        private static string GetStringFromAny(JsonElement element, string propertyName)
        {
            if (element.ValueKind != JsonValueKind.Object || string.IsNullOrEmpty(propertyName))
            {
                return string.Empty;
            }

            if (!element.TryGetProperty(propertyName, out var value))
            {
                return string.Empty;
            }

            return value.ValueKind switch
            {
                JsonValueKind.Undefined or JsonValueKind.Null => string.Empty,
                JsonValueKind.String => value.GetString() ?? string.Empty,
                JsonValueKind.Number => value.GetRawText() ?? string.Empty,
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Object or JsonValueKind.Array => value.GetRawText() ?? string.Empty,
                _ => string.Empty
            };
        }

        /// <summary>
        /// Reads a JSON number that fits in Int32 or a numeric string such as "42". Fractions like
        /// 3.5, values beyond Int32, booleans, null and missing keys give defaultValue.
        /// </summary>
        private static int GetInt(JsonElement element, string propertyName, int defaultValue = 0)
        {
            if (element.ValueKind != JsonValueKind.Object || string.IsNullOrEmpty(propertyName))
            {
                return defaultValue;
            }

            if (!element.TryGetProperty(propertyName, out var value))
            {
                return defaultValue;
            }

            return value.ValueKind switch
            {
                JsonValueKind.Number when value.TryGetInt32(out var intVal) => intVal,
                JsonValueKind.String when int.TryParse(value.GetString() ?? string.Empty, out var parsed) => parsed,
                _ => defaultValue
            };
        }

        /// <summary>
        /// Same parsing as GetInt, but returns null instead of a default, so a stored 0 can be told
        /// apart from an absent or unreadable value.
        /// </summary>
        private static int? GetNullableInt(JsonElement element, string propertyName)
        {
            if (element.ValueKind != JsonValueKind.Object || string.IsNullOrEmpty(propertyName))
            {
                return null;
            }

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
                JsonValueKind.String when int.TryParse(value.GetString() ?? string.Empty, out var parsed) => parsed,
                _ => null
            };
        }

        /// <summary>
        /// An explicit isMuted value wins when present and not null; otherwise the flag is derived
        /// from mutedAt and mutedDuration compared against the current time in Unix milliseconds.
        /// </summary>
        private static bool DeriveIsMuted(JsonElement element)
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (element.TryGetProperty("isMuted", out var isMutedElement) &&
                isMutedElement.ValueKind != JsonValueKind.Null &&
                isMutedElement.ValueKind != JsonValueKind.Undefined)
            {
                // Numbers count as muted when non-zero; strings must pass bool.TryParse, so "True"
                // is muted but "1" or "yes" gives false. Any other kind also gives false without
                // looking at mutedAt.
                return isMutedElement.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Number when isMutedElement.TryGetInt32(out var numeric) => numeric != 0,
                    JsonValueKind.String when bool.TryParse(isMutedElement.GetString(), out var parsed) => parsed,
                    _ => false
                };
            }

            // Both start at 0, so a missing or unparsable field leaves them there; mutedAt accepts
            // a 64-bit number or numeric string, mutedDuration a 32-bit one.
            long mutedAt = 0;
            int mutedDuration = 0;

            if (element.TryGetProperty("mutedAt", out var mutedAtElement))
            {
                if (mutedAtElement.ValueKind == JsonValueKind.String && long.TryParse(mutedAtElement.GetString(), out var mutedAtString))
                {
                    mutedAt = mutedAtString;
                }
                else if (mutedAtElement.ValueKind == JsonValueKind.Number && mutedAtElement.TryGetInt64(out var mutedAtNumber))
                {
                    mutedAt = mutedAtNumber;
                }
            }

            if (element.TryGetProperty("mutedDuration", out var mutedDurationElement))
            {
                if (mutedDurationElement.ValueKind == JsonValueKind.Number && mutedDurationElement.TryGetInt32(out var mutedDurationNumber))
                {
                    mutedDuration = mutedDurationNumber;
                }
                else if (mutedDurationElement.ValueKind == JsonValueKind.String && int.TryParse(mutedDurationElement.GetString(), out var mutedDurationString))
                {
                    mutedDuration = mutedDurationString;
                }
            }

            // A zero or negative mutedAt is treated as not muted, whatever mutedDuration holds.
            if (mutedAt <= 0)
            {
                return false;
            }

            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A duration of 0 is treated as muted with no end. Otherwise, with mutedAt 1000,
            // mutedDuration 500 and now 1400, the sum 1500 is later than now, so muted; once now
            // reaches 1500 it returns false.
            return mutedDuration == 0 || mutedAt + mutedDuration > now;
        }

        /// <summary>
        /// Never returns null: missing keys and unrecognised kinds give defaultValue.
        /// </summary>
        private static bool GetBool(JsonElement element, string propertyName, bool defaultValue = false)
        {
            if (element.ValueKind != JsonValueKind.Object || string.IsNullOrEmpty(propertyName))
            {
                return defaultValue;
            }

            if (!element.TryGetProperty(propertyName, out var value))
            {
                return defaultValue;
            }

            // A number counts as true only when it is exactly 1, so 2 or -1 read as false; strings
            // go through IsTrueString, which also accepts "yes".
            return value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => value.TryGetInt32(out var numeric) && numeric == 1,
                JsonValueKind.String => IsTrueString(value.GetString()),
                _ => defaultValue
            };
        }

        /// <summary>
        /// Three-state read: null when the element is not an object, the key is missing, the value
        /// is JSON null or a string is not recognised, so an unset flag differs from false.
        /// </summary>
        private static bool? GetNullableBool(JsonElement element, string propertyName)
        {
            if (element.ValueKind != JsonValueKind.Object || string.IsNullOrEmpty(propertyName))
            {
                return null;
            }

            if (!element.TryGetProperty(propertyName, out var value))
            {
                return null;
            }

            if (value.ValueKind == JsonValueKind.Null || value.ValueKind == JsonValueKind.Undefined)
            {
                return null;
            }

            // A number other than 1 reads as false, not null, so an isGroup of 0 blocks the
            // groupId fallback in CreateConversationFromJson.
            return value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number when value.TryGetInt32(out var numeric) => numeric == 1,
                JsonValueKind.String => ParseNullableBool(value.GetString()),
                _ => null
            };
        }

        /// <summary>
        /// Case-insensitive match on "true" and "yes" plus the exact text "1"; spaces are not
        /// trimmed, so " true" is false.
        /// </summary>
        private static bool IsTrueString(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                   value.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps "1" or "true" to true and "0" or "false" to false, ignoring case for the words;
        /// anything else, including "yes", gives null.
        /// </summary>
        private static bool? ParseNullableBool(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            if (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return null;
        }
    }
}
