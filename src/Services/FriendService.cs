/*
 * Turns a JSON payload of friend records into a list of Friend objects. ParseFriends accepts one
 * object or an array and hands each element to CreateFriendFromJson, which fills every property
 * through private static getters. The getters accept loosely typed input. Text fields take any
 * scalar, integer fields take numbers or numeric strings, and flag fields take true/false, 1/0 or
 * words such as "true". An absent key yields null or a per-field default instead of an exception,
 * and the class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using BrameNex.Model;

namespace BrameNex.Services
{
    public class FriendService
    {
        /// <summary>
        /// Returns a new list on each call, in input order; a top-level string, number or null
        /// gives an empty list, and an array of three objects gives three Friends.
        /// </summary>
        public List<Friend> ParseFriends(JsonElement friendsElement)
        {
            var friends = new List<Friend>();

            // Typed as IEnumerable so that a lone object wrapped in a one-item list and an array
            // enumerator both run through the same loop.
            IEnumerable<JsonElement> friendElements;

            // Handle both array and single object
            if (friendsElement.ValueKind == JsonValueKind.Object)
            {
                // Single friend object
                friendElements = new List<JsonElement> { friendsElement };
            }
            else if (friendsElement.ValueKind == JsonValueKind.Array)
            {
                // Array of friends
                friendElements = friendsElement.EnumerateArray();
            }
            else
            {
                // Invalid format, return empty list
                return friends;
            }

            // A non-object item still produces a Friend, with every field at its default.
            foreach (var item in friendElements)
            {
                // JsonElement.TryGetProperty throws InvalidOperationException on a non-object
                // element, so passing JsonHelper.EmptyObject in its place keeps the getters from
                // throwing and keeps one Friend per input item.
                friends.Add(CreateFriendFromJson(item.ValueKind == JsonValueKind.Object ? item : Helper.Scan.JsonHelper.EmptyObject));
            }

            return friends;
        }

        /// <summary>
        /// Expects an element of kind Object; key lookups are case-sensitive, so a key spelled
        /// "FriendId" would not match "friendId" and FriendId would stay 0.
        /// </summary>
        private Friend CreateFriendFromJson(JsonElement item)
        {
            var friend = new Friend();

            // String properties use GetString for safe conversion
            friend.FriendId = GetInt(item, "friendId");
            friend.AllowCalls = GetString(item, "allowCalls");
            friend.AllowMessages = GetString(item, "allowMessages");
            friend.AllowVideoCalls = GetString(item, "allowVideoCalls");
            friend.DeviceToken = GetString(item, "deviceToken");
            friend.ImageUrl = GetString(item, "imageUrl");
            friend.PublicKey = GetString(item, "publicKey");
            friend.ThumbBase64 = GetString(item, "thumbBase64");
            friend.UserAlias = GetString(item, "userAlias");
            friend.UserName = GetString(item, "userName");
            // UserNumber, FriendOf and SecretKey never stay null: an absent or JSON-null key gives
            // "", while the other text fields keep null.
            friend.UserNumber = GetString(item, "userNumber") ?? "";
            friend.WhatsMyName = GetString(item, "whatsMyName");
            friend.FriendOf = GetString(item, "friendOf") ?? "";
            friend.SecretKey = GetString(item, "secretKey") ?? "";
            friend.DateModified = GetString(item, "dateModified");
            friend.ExpiryDate = GetString(item, "expiryDate");
            friend.Color = GetString(item, "color");
            friend.AppVersion = GetString(item, "appVersion");
            friend.Curve = GetString(item, "curve");
            // An absent or null callingMedium becomes "old", so this property is never null.
            friend.CallingMedium = GetString(item, "callingMedium") ?? "old";
            friend.AllowGroupsInvitation = GetString(item, "allowGroupsInvitation");
            friend.AllowVoiceNotes = GetString(item, "allowVoiceNotes");
            // Fields that can be int OR bool in server response
            friend.ImHisFriend = GetNullableBool(item, "imHisFriend");
            friend.IsBlockedByFriend = GetNullableBool(item, "isBlockedByFriend");
            friend.IsBlockedByMe = GetNullableBool(item, "isBlockedByMe");
            friend.IsConnected = GetNullableBool(item, "isConnected");
            friend.IsReversePinEnabled = GetNullableBool(item, "isReversePinEnabled");
            friend.IsInMyContacts = GetNullableBool(item, "isInMyContacts");
            // From here GetBool is used, so an absent or unreadable flag becomes false (or the
            // given default) rather than the null kept by GetNullableBool above.
            friend.IsSubscribed = GetBool(item, "isSubscribed");
            // HideDS and HideX default to true, which also covers a JSON null or an object value;
            // a string such as "no" or "0" still gives false.
            friend.HideDS = GetBool(item, "hideDS", true);
            friend.HideX = GetBool(item, "hideX", true);
            friend.HideSubsStatus = GetBool(item, "hideSubsStatus");
            friend.HideLastSeen = GetBool(item, "hideLastSeen");

            // These fields can be int OR bool in server response, use nullable with safe parse
            friend.BlockUponSsEnabled = GetNullableInt(item, "blockUponSsEnabled");
            friend.SsBlockEnabled = GetNullableInt(item, "ssBlockEnabled");
            friend.IsFavorite = GetNullableInt(item, "isFavorite");

            return friend;
        }

        // === Safe property getters ===

        private static string? GetString(JsonElement element, params string[] propertyNames)
        {
            // Tries each name in order and returns the first one present with a non-null value.
            // Numbers keep their raw text (1.50 stays "1.50"), booleans become "true" or "false",
            // and arrays or objects come back as JSON text, so null means no name matched.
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
            return null; // No valid property found
        }

        /// <summary>
        /// Maps JSON true to 1 and false to 0 and parses numeric strings, so "7" and 7 both give 7;
        /// fractions such as 2.5, values beyond Int32, unparsable text, a missing key and JSON null
        /// give null.
        /// </summary>
        private static int? GetNullableInt(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var prop))
                return null;

            return prop.ValueKind switch
            {
                JsonValueKind.Number => prop.TryGetInt32(out var i) ? i : null,
                JsonValueKind.String => int.TryParse(prop.GetString(), out var i) ? i : null,
                JsonValueKind.True => 1,
                JsonValueKind.False => 0,
                _ => null
            };
        }

        /// <summary>
        /// Falls back to defaultValue for a missing key, a boolean, JSON null, a fraction, an
        /// overflow or a non-numeric string; "15" and 15 both give 15.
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
        /// Only the number 1 counts as true, so 0 or 2 give false, and strings go through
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
        /// Three-way counterpart of GetBool: absence, JSON null, fractions and unrecognised strings
        /// such as "yes" give null, 1 gives true, and any other integer gives false.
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
        /// Accepts "1" exactly and "true" or "yes" in any case; anything else, including "0", " 1"
        /// with a space, or "on", is false.
        /// </summary>
        private static bool IsTrueString(string? value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike IsTrueString it does not accept "yes", and it returns null rather than false for
        /// empty or unrecognised text such as "maybe".
        /// </summary>
        private static bool? ParseNullableBool(string? value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            if (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return null;
        }
    }
}
