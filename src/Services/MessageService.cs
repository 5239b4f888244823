/*
 * Builds Message objects from a JSON payload that is either one message object or an array of
 * them; anything else gives an empty list. CreateMessageFromJson reads each property through a
 * private static getter chosen per field, so loosely typed input becomes strings, nullable or
 * defaulted integers, longs and flags. The text getters differ mainly in what a missing key
 * returns: null, "", "0" or "{}". MetaData is normalised toward JSON text with "{}" as fallback.
 * The boolean helpers follow the same rules as those in FriendService, and the class keeps no
 * state between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using BrameNex.Model;

namespace BrameNex.Services
{
    public class MessageService
    {
        /// <summary>
        /// Returns a new list per call in input order; a top-level object counts as a one-message
        /// list, so {"id":5} yields one Message with Id 5.
        /// </summary>
        public List<Message> ParseMessages(JsonElement messagesElement)
        {
            var messages = new List<Message>();

            IEnumerable<JsonElement> messageElements;
            if (messagesElement.ValueKind == JsonValueKind.Object)
                messageElements = new List<JsonElement> { messagesElement };
            else if (messagesElement.ValueKind == JsonValueKind.Array)
                messageElements = messagesElement.EnumerateArray();
            else
                return messages;

            foreach (var item in messageElements)
            {
                messages.Add(CreateMessageFromJson(item));
            }

            return messages;
        }

        private Message CreateMessageFromJson(JsonElement item)
        {
            var message = new Message();

            // ==== Basic fields ====
            message.Id = GetInt(item, "id");
            // ConversationId falls back to "" when absent or null, while Created, Time, Type and
            // most other text fields below keep null.
            message.ConversationId = GetString(item, "conversationId") ?? "";
            // Content is never null: strings are unwrapped, other values such as 42 or {"a":1}
            // keep their JSON text, and a missing or null key gives "".
            message.Content = GetStringFromAny(item, "content");
            message.BubbleMessageAddedTime = GetString(item, "bubbleMessageAddedTime");
            // Duration keeps a number's raw text, so 12.5 becomes "12.5", and falls back to "0"
            // for a missing key, JSON null or a boolean.
            message.Duration = GetStringFromNumber(item, "duration", "0");
            // A string is unwrapped, an object or array is kept as JSON text, and absence or null
            // gives "".
            message.ImageMetaData = GetStringOrRaw(item, "imageMetaData");
            message.Created = GetString(item, "created");
            message.MessageType = GetString(item, "messageType");
            message.MetaData = SafeNormalizeMetaData(item, "metaData");
            message.Time = GetString(item, "time");
            message.Type = GetString(item, "type");
            message.User = GetString(item, "user");
            // Checks "isMessageFor", then "receiver", then "reciever", taking the first key
            // present with a non-null value.
            message.IsMessageFor = GetString(item, "isMessageFor", "receiver", "reciever");
            message.RemainingDeliveredTo = GetString(item, "remainingDeliveredTo");
            message.MediaHash = GetString(item, "mediaHash");
            message.Reactions = GetString(item, "reactions");
            message.IsRepliedMessageEdited = GetString(item, "isRepliedMessageEdited");
            message.XaveMeta = GetString(item, "xaveMeta");
            message.ImgPath = GetString(item, "imgPath") ?? "";
            message.VideoFilePath = GetString(item, "videoFilePath") ?? "";
            message.VoiceFilePath = GetString(item, "voiceFilePath") ?? "";
            message.FilePath = GetString(item, "filePath") ?? "";

            // ==== Blob fields ====
            message.ImageBlobId = GetStringOrNumber(item, "imageBlobId");
            message.ImageBlobMime = GetString(item, "imageBlobMime");
            message.ImageBlob = GetString(item, "imageBlob") ?? "";
            message.AudioBlob = GetString(item, "audioBlob") ?? "";
            message.AudioBlobId = GetStringOrNumber(item, "audioBlobId");
            message.DocBlob = GetString(item, "docBlob") ?? "";
            message.PdfBlobId = GetStringOrNumber(item, "pdfBlobId");
            message.FileName = GetString(item, "fileName") ?? "";
            message.TranslatedText = GetString(item, "translatedText");
            message.VideoCaption = GetString(item, "videoCaption") ?? "";
            message.ImgCaption = GetString(item, "imgCaption") ?? "";
            message.DocumentCaption = GetString(item, "documentCaption") ?? "";
            message.MessageDeliveryReport = GetString(item, "messageDeliveryReport");
            message.ThumbnailBlob = GetString(item, "thumbnailBlob");
            // Key lookup is case-sensitive, so "GroupId" is tried before "groupId" and wins when
            // both are present.
            message.GroupId = GetString(item, "GroupId", "groupId");

            // ==== Nullable int fields (can be int OR boolean) ====
            message.RenderTime = GetNullableInt(item, "renderTime");
            // IsBubbleTimerFinished and DotBadge, like RenderTime, yield null for a missing key,
            // JSON null, a boolean or text that is not an integer.
            message.IsBubbleTimerFinished = GetNullableInt(item, "isBubbleTimerFinished");
            message.DotBadge = GetNullableInt(item, "dotBadge");



            // ==== Non-nullable int fields ====
            message.MediaProgress = GetInt(item, "mediaProgress", 0);
            // The layout values are rounded to the nearest integer, so 40.7 becomes 41; only JSON
            // numbers are read, so a numeric string gives 0.
            message.MessageHeight = GetIntFromDouble(item, "messageHeight", 0);
            message.MessageWidth = GetIntFromDouble(item, "messageWidth", 0);
            message.MessageFont = GetIntFromDouble(item, "messageFont", 0);

            // ==== Nullable long fields ====
            message.LastDelivered = GetNullableLong(item, "lastDelivered");
            // SentTime and DeliveredTime, like LastDelivered, are read as Int64, so a value such
            // as 5000000000 fits; numeric strings are parsed too, and fractions or overflow give
            // null.
            message.SentTime = GetNullableLong(item, "sentTime");
            message.DeliveredTime = GetNullableLong(item, "deliveredTime");

            message.ImageBlobSavedAt = GetNullableLong(item, "imageBlobSavedAt");



            // ==== Nullable bool fields ====
            message.IsMine = GetNullableBool(item, "isMine");
            // IsMediaUploaded and the flags after it, like IsMine, stay null when the key is
            // absent, JSON null or text other than "1", "0", "true" or "false", so an unknown
            // state is kept apart from false.
            message.IsMediaUploaded = GetNullableBool(item, "isMediaUploaded");
            message.IsBubbleMsgSeen = GetNullableBool(item, "isBubbleMsgSeen");
            message.IsMsgSent = GetNullableBool(item, "isMsgSent");
            message.IsMediaDownloaded = GetNullableBool(item, "isMediaDownloaded");
            message.IsMessageDelivered = GetNullableBool(item, "isMessageDelivered");
            message.IsLastMessageSent = GetNullableBool(item, "isLastMessageSent");
            message.IsLastMessageDelivered = GetNullableBool(item, "isLastMessageDelivered");
            message.ShowDayChangeBanner = GetNullableBool(item, "showDayChangeBanner");
            message.IsShowGroupUserName = GetNullableBool(item, "isShowGroupUserName");
            message.MyOwnSyncMessage = GetNullableBool(item, "myOwnSyncMessage");

            // ==== Regular bool fields (with defaults) ====
            message.IsMsgDeleted = GetBool(item, "isMsgDeleted", false);
            // IsDeleted and the flags after it, like IsMsgDeleted, take the stated default instead
            // of null when absent; a string "yes" counts as true, and any number other than 1 as
            // false.
            message.IsDeleted = GetBool(item, "isDeleted", false);
            message.IsRepliedMessageDeleted = GetBool(item, "isRepliedMessageDeleted", false);
            message.IsRepliedBubbleMessageSeen = GetBool(item, "isRepliedBubbleMessageSeen", false);
            message.IsDecryptionFailed = GetBool(item, "isDecryptionFailed", false);
            message.ForceCalculateMessageHeightFlag = GetBool(item, "forceCalculateMessageHeightFlag", false);
            message.IsMediaUploadingFailed = GetBool(item, "isMediaUploadingFailed", false);
            message.AllowDownload = GetBool(item, "allowDownload", false);
            message.Edited = GetBool(item, "edited", false);
            message.IsMediaDeliveryFailed = GetBool(item, "isMediaDeliveryFailed", false);
            message.IsMediaDownloading = GetBool(item, "isMediaDownloading", false);
            message.IsMediaDecrypted = GetBool(item, "isMediaDecrypted", false);
            message.IsDownloadClicked = GetBool(item, "isDownloadClicked", false);
            // IsMediaAvailable is the only flag in this group whose default is true, so a message
            // without the key is treated as having its media available.
            message.IsMediaAvailable = GetBool(item, "isMediaAvailable", true);
            message.IsMediaDownloadFailed = GetBool(item, "isMediaDownloadFailed", false);
            message.HasLocalImage = GetBool(item, "hasLocalImage", false);
            message.HasLocalAudio = GetBool(item, "hasLocalAudio", false);
            message.HasLocalPdf = GetBool(item, "hasLocalPdf", false);
            message.IsVideoDownloadingAvailable = GetBool(item, "isVideoDownloadingAvailable", false);
            message.IsVideoDownloaded = GetBool(item, "isVideoDownloaded", false);
            message.PhantomMessage = GetBool(item, "phantomMessage", false);
            message.IsFavorite = GetBool(item, "isFavorite", false);
            message.HideCallBannerMessage = GetBool(item, "hideCallBannerMessage", false);
            message.ViewOnceOpened = GetBool(item, "viewOnceOpened", false);
            message.ViewOnceOpenedByFriend = GetBool(item, "viewOnceOpenedByFriend", false);
            message.IsErased = GetBool(item, "isErased", false);

            return message;
        }

        // === SAFE PROPERTY HELPERS ===

        private static string? GetString(JsonElement element, params string[] propertyNames)
        {
            // Same lookup as FriendService.GetString: names are tried in order, the first present
            // non-null value wins, numbers, arrays and objects keep their JSON text, and null
            // means no name matched.
            foreach (var name in propertyNames)
            {
                if (element.TryGetProperty(name, out var prop) &&
                    prop.ValueKind != JsonValueKind.Null &&
                    prop.ValueKind != JsonValueKind.Undefined)
                {
                    return prop.ValueKind switch
                    {
                        JsonValueKind.String => prop.GetString(),
                        JsonValueKind.Number => prop.GetRawText(),
                        JsonValueKind.True => "true",
                        JsonValueKind.False => "false",
                        JsonValueKind.Array or JsonValueKind.Object => prop.GetRawText(),
                        _ => null
                    };
                }
            }
            return null;
        }

        /// <summary>
        /// Differs from GetString by never returning null: a missing, null or undefined value gives
        /// "", while true and false come back as their raw text "true" and "false".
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
                JsonValueKind.Undefined or JsonValueKind.Null => "",
                _ => ""
            };
        }

        /// <summary>
        /// A non-string value is returned as its JSON text, so {"w":100} stays {"w":100} and 3
        /// becomes "3"; a string is returned without quotes.
        /// </summary>
        private static string GetStringOrRaw(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var prop))
                return "";

            if (prop.ValueKind == JsonValueKind.Null || prop.ValueKind == JsonValueKind.Undefined)
                return "";

            return prop.ValueKind == JsonValueKind.String
                ? prop.GetString() ?? ""
                : prop.GetRawText();
        }

        /// <summary>
        /// Only strings and numbers are read; for a boolean, an object or JSON null the caller's
        /// default is returned.
        /// </summary>
        private static string GetStringFromNumber(JsonElement element, string propertyName, string defaultValue)
        {
            if (!element.TryGetProperty(propertyName, out var prop))
                return defaultValue;

            return prop.ValueKind switch
            {
                JsonValueKind.String => prop.GetString() ?? defaultValue,
                JsonValueKind.Number => prop.GetRawText(),
                _ => defaultValue
            };
        }

        /// <summary>
        /// Reads a value that may be a number or a string; a number keeps its raw text, so 123
        /// becomes "123", and a missing or null key gives "".
        /// </summary>
        private static string GetStringOrNumber(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var prop))
                return "";

            if (prop.ValueKind == JsonValueKind.Null || prop.ValueKind == JsonValueKind.Undefined)
                return "";

            return prop.ValueKind == JsonValueKind.Number
                ? prop.GetRawText()
                : (prop.GetString() ?? "");
        }

        /// <summary>
        /// Returns "{}" for a missing or null key, and otherwise JSON text: a non-string value is
        /// copied as raw text, and a string holding JSON is unwrapped.
        /// </summary>
        private static string SafeNormalizeMetaData(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var prop))
                return "{}";

            if (prop.ValueKind == JsonValueKind.Null || prop.ValueKind == JsonValueKind.Undefined)
                return "{}";

            string? raw;
            if (prop.ValueKind == JsonValueKind.String)
            {
                raw = prop.GetString();
                // Whitespace-only text such as "  " is treated like a missing value.
                if (string.IsNullOrWhiteSpace(raw)) return "{}";

                // Check if it's valid JSON already
                if (raw.TrimStart().StartsWith("{"))
                    return raw;

                // Text not starting with "{" is parsed first: "[1,2]" comes back as "[1,2]", while
                // text that is not JSON, such as "abc", makes Deserialize throw and is replaced by
                // "{}".
                try
                {
                    return JsonSerializer.Deserialize<JsonElement>(raw).GetRawText();
                }
                catch { return "{}"; }
            }
            else
            {
                // An object or array value is copied as its raw text, and a number or boolean is
                // kept as well, so 5 becomes "5".
                return prop.GetRawText();
            }
        }

        /// <summary>
        /// Numbers and numeric strings within Int32 are read, so "7" gives 7; 7.5, overflow,
        /// booleans and JSON null give defaultValue.
        /// </summary>
        private static int GetInt(JsonElement element, string propertyName, int defaultValue = 0)
        {
            if (!element.TryGetProperty(propertyName, out var prop))
                return defaultValue;

            return prop.ValueKind switch
            {
                JsonValueKind.String => int.TryParse(prop.GetString(), out var i) ? i : defaultValue,
                JsonValueKind.Number => prop.TryGetInt32(out var i) ? i : defaultValue,
                _ => defaultValue
            };
        }

        /// <summary>
        /// Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4; any
        /// non-number, including a numeric string, returns defaultValue.
        /// </summary>
        private static int GetIntFromDouble(JsonElement element, string propertyName, int defaultValue = 0)
        {
            if (!element.TryGetProperty(propertyName, out var prop))
                return defaultValue;

            return prop.ValueKind == JsonValueKind.Number ? (int)Math.Round(prop.GetDouble()) : defaultValue;
        }

        /// <summary>
        /// Unlike the FriendService version, booleans are not mapped to 1 or 0 here; true, false,
        /// objects and arrays all give null.
        /// </summary>
        private static int? GetNullableInt(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var prop))
                return null;

            if (prop.ValueKind == JsonValueKind.Null || prop.ValueKind == JsonValueKind.Undefined)
                return null;

            return prop.ValueKind switch
            {
                JsonValueKind.String => int.TryParse(prop.GetString(), out var i) ? i : null,
                JsonValueKind.Number => prop.TryGetInt32(out var i) ? i : null,
                _ => null
            };
        }

        /// <summary>
        /// Reads 64-bit values from numbers or numeric strings, so "5000000000" gives 5000000000;
        /// fractions, overflow and other kinds give null.
        /// </summary>
        private static long? GetNullableLong(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var prop))
                return null;

            if (prop.ValueKind == JsonValueKind.Null || prop.ValueKind == JsonValueKind.Undefined)
                return null;

            return prop.ValueKind switch
            {
                JsonValueKind.String => long.TryParse(prop.GetString(), out var l) ? l : null,
                JsonValueKind.Number => prop.TryGetInt64(out var l) ? l : null,
                _ => null
            };
        }

        /// <summary>
        /// Same rules as FriendService.GetBool: true/false, the number 1, or a string accepted by
        /// IsTrueString; JSON null and other kinds return defaultValue.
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
        /// Same rules as FriendService.GetNullableBool: null for a missing key, JSON null,
        /// fractions and unrecognised strings; a number is true only when it equals 1.
        /// </summary>
        private static bool? GetNullableBool(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var prop))
                return null;

            if (prop.ValueKind == JsonValueKind.Null || prop.ValueKind == JsonValueKind.Undefined)
                return null;

            return prop.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => prop.TryGetInt32(out var i) ? i == 1 : null,
                JsonValueKind.String => ParseNullableBool(prop.GetString()),
                _ => null
            };
        }

        /// <summary>
        /// "1" exactly, or "true" or "yes" in any case, is true; all other text, including empty or
        /// null, is false.
        /// </summary>
        private static bool IsTrueString(string? value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true for "1" or "true", false for "0" or "false" (words in any case), and null
        /// for anything else, including "yes".
        /// </summary>
        private static bool? ParseNullableBool(string? value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            if (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return null;
        }

        private void SaveJsonToFile(string jsonData, string fileName = "messages.json")
        {
        }


    }
}
