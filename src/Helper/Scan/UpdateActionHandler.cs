/*
 * Routes update actions, each arriving as a name plus a JSON payload, to the user, friend,
 * conversation and message controllers. HandleAsync matches the name and either calls a private
 * adapter or calls a controller directly. The adapters pull fields out of the payload with empty,
 * zero or false defaults and return the controller's result, or an anonymous object, null or a
 * sentinel when required input is missing. Every call into the user controller is followed by
 * UserCache.Invalidate, and names with no switch arm throw NotSupportedException.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrameNex.Controllers;
using BrameNex.Helper.DTO;
using BrameNex.Helper.Others;
using BrameNex.Model;
using BrameNex.Services;

namespace BrameNex.Helper.Scan;

/// <summary>
/// Passes Actions to the base constructor; the GetString, GetBool and GetInt helpers used
/// throughout are inherited from BaseActionHandler.
/// </summary>
public class UpdateActionHandler : BaseActionHandler, IActionHandler
{
    /// <summary>
    /// Action names this handler registers with the base class; CanHandle ignores case, but the
    /// switch in HandleAsync matches exactly, so each casing variant the page sends must also have
    /// its arm there, or it falls through to NotSupportedException.
    /// </summary>
    private static readonly string[] Actions =
    {
        "updateauthTokenInUserTable", "updateUnreadCount", "updateConversation",
        "UpdateMessageReaction", "UpdateExistingMessage", "updatePinDisabled",
        "UpdateFriendInDb", "UpdateFriendByUserNumber", "UpdateFriendStatusToUnblock",
        "UpdateFriendStatusToBlock", "UpdateConversationByChatId",
        "UpdateDeliveredMessageStatus", "UpdateSentMessage",
        "UpdateConversationDisappearingTimerByChatId", "UpdateMessage", "UpdateMyUser",
        "updateVideosToDB", "MuteConversationByChatId", "UnmuteConversationByChatId",
        "UpdateGroupThemeKeyByChatId", "UpdateSingleChatThemeKeyByChatId",
        "isScreenLocked", "updateWrongPinTime", "updateWrongPinCount",
        "hideCallLogsInMessages", "HideCallLogsInMessages",
        "UpdateMessageNotDeliveredStatus", "HideCallBannerMessage", "HideCallBannerSingleMessage",
        "handleSeenFromApp", "HideCallBannerSingleMessage",
        "markMessageAsErased", "ResetMessageForResend",
        "UpdateGroupMessageDeliveryReport", "MarkViewOnceOpened",
        "convertVideoForPlayback", "regenerateVideoThumbnail",
        "setSecurityFlags",
    };

    /// <summary>
    /// Injected once and shared by every action; apart from these and the static Actions list, the
    /// handler holds no state of its own.
    /// </summary>
    private readonly UserController _users;
    private readonly FriendController _friends;
    private readonly ConversationController _conversations;
    private readonly MessageController _messages;

    public UpdateActionHandler(
        UserController users,
        FriendController friends,
        ConversationController conversations,
        MessageController messages)
        : base(Actions)
    {
        _users = users;
        _friends = friends;
        _conversations = conversations;
        _messages = messages;
    }

    /// <summary>
    /// Awaits the chosen adapter or controller call and returns its result boxed as object?, so
    /// callers receive ints, bools, lists, DTOs or anonymous objects depending on the action.
    /// </summary>
    public async Task<object?> HandleAsync(string action, JsonElement data, string callbackId)
    {
        // C# string switches are case-sensitive. HideCallBannerMessage, hideCallBannerMessage and
        // both casings of HideCallLogsInMessages all go to HideCallBannerMessage, and the two
        // block arms share one method. The not-delivered arm falls back to _chatId when chatId
        // comes back empty, so {"_chatId":"c1"} targets c1. The delivery-report arm reads its
        // fields through JsonHelper.GetString rather than the defaulted GetString.
        return action switch
        {
            "updateauthTokenInUserTable" => await UpdateAuthTokenAsync(data),
            "updateUnreadCount" => await UpdateUnreadCountAsync(data),
            "updateConversation" => await UpdateConversationAsync(data),
            "UpdateGroupThemeKeyByChatId" => await UpdateGroupThemeKeyAsync(data),
            "UpdateSingleChatThemeKeyByChatId" => await UpdateSingleChatThemeKeyAsync(data),
            "UpdateMessageReaction" => await UpdateMessageReactionAsync(data),
            "UpdateExistingMessage" => await UpdateExistingMessageAsync(data),
            "updatePinDisabled" => await UpdatePinDisabledAsync(data),
            "setSecurityFlags" => await SetSecurityFlagsAsync(data),
            "updateWrongPinTime" => await UpdateWrongPinTimeAsync(data),
            "updateWrongPinCount" => await UpdateWrongPinCountAsync(data),
            "isScreenLocked" => await UpdateScreenLockAsync(data),
            "UpdateFriendInDb" => await UpdateFriendInDbAsync(data),
            "UpdateFriendByUserNumber" => await UpdateFriendByUserNumberAsync(data),
            "UpdateFriendStatusToBlock" => await UpdateFriendBlockStatusAsync(data, true),
            "UpdateFriendStatusToUnblock" => await UpdateFriendBlockStatusAsync(data, false),
            "UpdateConversationByChatId" => await UpdateConversationByChatIdAsync(data),
            "UpdateDeliveredMessageStatus" => await UpdateDeliveredStatusAsync(data),
            "UpdateSentMessage" => await _messages.UpdateSentMessageStatusAsync(GetString(data, "id", "")),
            "HideCallBannerMessage" => await HideCallBannerMessage(data),
            "hideCallBannerMessage" => await HideCallBannerMessage(data),
            "HideCallLogsInMessages" or "hideCallLogsInMessages" => await HideCallBannerMessage(data),
            "UpdateConversationDisappearingTimerByChatId" => await UpdateDisappearingTimerAsync(data),
            "UpdateMessage" => await UpdateMessageAsync(data),
            "UpdateMyUser" => await UpdateMyUserAsync(data),
            "updateVideosToDB" => await UpdateVideoAsync(data),
            "convertVideoForPlayback" => await ConvertVideoForPlaybackAsync(data),
            "regenerateVideoThumbnail" => await RegenerateVideoThumbnailAsync(data),
            "HideCallBannerSingleMessage" => await HideCallBannerSingleMessage(data),
            "MuteConversationByChatId" => await _conversations.MuteConversationByChatIdAsync(GetString(data, "chatId", "")),
            "UnmuteConversationByChatId" => await _conversations.UnmuteConversationByChatIdAsync(GetString(data, "chatId", "")),
            "UpdateMessageNotDeliveredStatus" or "updateMessageNotDeliveredStatus" =>
                await _messages.UpdateMessageNotDeliveredStatus(GetString(data, "chatId", "") is { Length: > 0 } cid ? cid : GetString(data, "_chatId", ""), GetString(data, "created", "")),
            "ResetMessageForResend" or "resetMessageForResend" =>
                await _messages.ResetMessageForResendAsync(GetString(data, "chatId", ""), GetString(data, "created", "")),
            "UpdateGroupMessageDeliveryReport" =>
                await _messages.UpdateGroupMessageDeliveryReportAsync(
                    JsonHelper.GetString(data, "created"),
                    JsonHelper.GetString(data, "messageDeliveryReport")),
            "MarkViewOnceOpened" =>
                await _messages.MarkViewOnceOpenedAsync(
                    GetString(data, "created", ""),
                    GetBool(data, "byFriend", false),
                    GetStringArray(data, "deletePaths")),
            "handleSeenFromApp" => await _messages.HandleSeenFromAppAsync(
                GetString(data, "conversationId", ""),
                GetString(data, "created", "")),
            "markMessageAsErased" => await _messages.MarkMessageAsErasedAsync(GetString(data, "id", "")),
            _ => throw new NotSupportedException($"Action {action} not supported"),
        };
    }

    // Helper: extract string array from JSON element
    private static string[] GetStringArray(JsonElement data, string property)
    {
        // Returns an empty array when data is not an object, the property is missing or it is not
        // an array; otherwise it keeps only non-empty string elements, so ["a", 3, "", null] gives
        // ["a"].
        if (data.ValueKind != JsonValueKind.Object ||
            !data.TryGetProperty(property, out var arr) ||
            arr.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        return arr.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString() ?? "").Where(s => s.Length > 0).ToArray();
    }

    /// <summary>
    /// Public, and reached from the HideCallBannerMessage and HideCallLogsInMessages arms; passes
    /// conversationId and type through and returns the controller's int result.
    /// </summary>
    public async Task<int> HideCallBannerMessage(JsonElement data)
    {
        string id = GetString(data, "conversationId", "");
        string type = GetString(data, "type", "");
        return await _messages.HideCallLogsInMessagesAsync(id, type);
    }

    private async Task<object?> HideCallBannerSingleMessage(JsonElement data)
    {
        // The message id is read from msgID, a different key from the id and createdId keys that
        // other actions use.
        string id = GetString(data, "msgID", "");
        return await _messages.HideCallBannerSingleMessageAsync(id);
    }
    private async Task<object?> UpdateAuthTokenAsync(JsonElement data)
    {
        // The token fields sit one level down under data.data; if that wrapper is missing, nothing
        // is written and the cache is left alone. A payload that is not a JSON object makes
        // TryGetProperty throw InvalidOperationException.
        if (!data.TryGetProperty("data", out var payload))
            return null;

        string userNumber = GetString(payload, "userNumber", "");
        string token = GetString(payload, "token", "");
        var result = await _users.UpdateAuthTokenInUserTable(userNumber, token);
        // The cache is invalidated after the write, so the next read reloads the new user row.
        UserCache.Invalidate();
        return result;
    }

    private async Task<object?> UpdateUnreadCountAsync(JsonElement data)
    {
        // A non-object payload returns null before MarkMessagesAsReadAsync runs.
        if (data.ValueKind != JsonValueKind.Object)
            return null;

        string chatId = GetString(data, "chatId", "");
        string currentUser = GetString(data, "currentUser", "");

        return await _messages.MarkMessagesAsReadAsync(chatId, currentUser);
    }

    private async Task<object?> UpdateConversationAsync(JsonElement data)
    {
        string id = GetString(data, "id", "");
        // Without a conversation property, nothing is written and null is returned.
        if (!data.TryGetProperty("conversation", out var convPayload))
            return null;

        /* ── Minimal update: only isPinned was sent. Patch the row's flag in
         *    place and return the new pin state. */
        if (convPayload.TryGetProperty("isPinned", out var pinProp)
            && convPayload.EnumerateObject().Count() == 1)
        {
            // Reached only when isPinned is the sole property, so {"isPinned":true} skips the full
            // parse while {"isPinned":true,"groupName":"x"} goes through it; GetBoolean throws
            // InvalidOperationException unless the value is JSON true or false.
            bool isPinned = pinProp.GetBoolean();
            await _conversations.UpdateIsPinnedAsync(id, isPinned);
            return new { isPinned };
        }

        // Parse using ConversationService (correct flat-JSON mapping)
        var svc = new ConversationService();
        // ParseConversations can yield several rows or none; the id prefix below decides whether
        // all of them or just the first is written.
        var convList = svc.ParseConversations(convPayload);

        // Diagnostic: log what arrived for backgroundWeb and groupThemeKey.
        {
            // Logs whether backgroundWeb was absent, null or present with its text length, never
            // its content, alongside the raw groupThemeKey text.
            string bgInfo = convPayload.TryGetProperty("backgroundWeb", out var bgProp)
                ? (bgProp.ValueKind == JsonValueKind.Null ? "null" : $"HAI ({bgProp.ToString().Length} chars)")
                : "FIELD HI NAHI";
            string gkInfo = convPayload.TryGetProperty("groupThemeKey", out var gkProp)
                ? gkProp.ToString() : "-";
            AppDebugLogger.Write("INFO", "ConvUpdate",
                $"id={id} | parsed={convList.Count} | payload me backgroundWeb={bgInfo} | groupThemeKey={gkInfo}");
        }

        // An empty backgroundWeb string means the wallpaper was removed;
        // clear the column explicitly after the update.
        bool clearBackground = convPayload.TryGetProperty("backgroundWeb", out var bgEl)
            && bgEl.ValueKind == JsonValueKind.String
            && bgEl.GetString() == "";

        // Ids starting with chat_room_ write the whole parsed list in one call and return that
        // list; other ids use only the first parsed conversation.
        if (id.StartsWith("chat_room_"))
        {
            await _conversations.UpdateConversationInSQLiteAsync(convList);
            // Because the clear runs after the write, the column ends up empty whatever the update
            // stored; a null or absent backgroundWeb never triggers it, only the exact empty
            // string.
            if (clearBackground) await _conversations.ClearBackgroundWebAsync(id);
            return convList;
        }

        var conv = convList.FirstOrDefault();
        // If parsing produced nothing, nothing is written and null is returned, so an empty-string
        // background clear is skipped too.
        if (conv == null) return null;

        await _conversations.UpdateConversationAsync(id, conv);
        if (clearBackground) await _conversations.ClearBackgroundWebAsync(id);
        return conv;
    }

    private async Task<object?> UpdateGroupThemeKeyAsync(JsonElement data)
    {
        string chatId = GetString(data, "chatId", "");
        string themeKey = GetString(data, "newGroupThemeKey", "");
        // Both values are required; an empty chatId or theme key returns null and nothing is
        // written.
        if (string.IsNullOrEmpty(chatId) || string.IsNullOrEmpty(themeKey))
            return null;

        await _conversations.UpdateGroupThemeKeyByChatId(chatId, themeKey);
        return new { success = true, chatId, groupThemeKey = themeKey };
    }

    private async Task<object?> UpdateSingleChatThemeKeyAsync(JsonElement data)
    {
        string chatId = GetString(data, "chatId", "");
        string themeKey = GetString(data, "newThemeKey", "");
        if (string.IsNullOrEmpty(chatId) || string.IsNullOrEmpty(themeKey))
            return null;

        // The single-chat theme goes through the same group-theme controller call, and the reply
        // still names the field groupThemeKey; only the incoming key, newThemeKey, differs.
        await _conversations.UpdateGroupThemeKeyByChatId(chatId, themeKey);
        return new { success = true, chatId, groupThemeKey = themeKey };
    }
    private async Task<object?> UpdateMessageReactionAsync(JsonElement data)
    {
        string id = GetString(data, "createdId", "");
        string type = GetString(data, "type", "");
        // The reactions are handed on as an unparsed string, together with createdId and type.
        string reactionsJson = GetString(data, "messageReactions", "");

        return await _messages.UpdateMessageReactionsByIdAsync(id, type, reactionsJson);
    }

    private async Task<object?> UpdateExistingMessageAsync(JsonElement data)
    {
        string id = GetString(data, "id", "");
        string conversationId = GetString(data, "conversationId", "");

        // Without newMsg, or without an edited field inside it, the method returns null and
        // nothing is written.
        if (!data.TryGetProperty("newMsg", out var newMsgPayload))
            return null;

        if (!newMsgPayload.TryGetProperty("edited", out var editedProp))
            return null;

        // Only a JSON 1 or true counts as edited: 0, 2, "1" or false give false, and a non-integer
        // number such as 1.5 makes GetInt32 throw FormatException.
        bool edited = editedProp.ValueKind switch
        {
            JsonValueKind.Number => editedProp.GetInt32() == 1,
            JsonValueKind.True => true,
            _ => false
        };

        // Unedited payloads are dropped, so this action never writes message changes without an
        // edited marker.
        if (!edited)
            return null;

        // The model holds "edited" as a number, so a true passed the check above as 1. This
        // throws JsonException if the rest of newMsg does not match MessageUpdateModel.
        var newMsg = JsonNode.Parse(newMsgPayload.GetRawText())!.AsObject();
        newMsg["edited"] = 1;
        var update = newMsg.Deserialize<MessageUpdateModel>();
        if (update == null)
            return null;

        // The target id and conversationId come from the outer payload, not from newMsg.
        return await _messages.UpdateExistingMessageByIdAsync(id, update, conversationId);
    }

    private async Task<object?> UpdatePinDisabledAsync(JsonElement data)
    {
        string userNumber = GetString(data, "userNumber", "");
        bool isDisabled = GetBool(data, "isDisabled", false);

        // pinTimeDuration is passed on as the raw string read, and the adapter returns true
        // whatever the controller did.
        await _users.UpdatePinDisabledInUserTableAsync(userNumber, isDisabled, GetString(data, "pinTimeDuration", ""));
        UserCache.Invalidate();
        return true;
    }

    /// Updates the security flags (stealthWipeout / isReversePinEnabled /
    /// isDecoyPinEnabled) that are present in the payload.
    private async Task<object?> SetSecurityFlagsAsync(JsonElement data)
    {
        bool ok = await _users.SetSecurityFlagsAsync(
            GetString(data, "userNumber", ""),
            GetOptionalFlag(data, "stealthWipeout"),
            GetOptionalFlag(data, "isReversePinEnabled"),
            GetOptionalFlag(data, "isDecoyPinEnabled"));
        // The cache is invalidated even when ok is false, so the next read reloads after a failed
        // write as well.
        UserCache.Invalidate();
        return new { success = ok };
    }

    /// Present & valid ⇒ true/false; absent/unparseable ⇒ null, so untouched
    /// columns stay untouched. Tolerant to JSON bool/number/string spellings.
    internal static bool? GetOptionalFlag(JsonElement data, string property)
    {
        // TryGetProperty requires data to be an object; a non-object throws
        // InvalidOperationException instead of returning null.
        if (!data.TryGetProperty(property, out var value))
            return null;

        switch (value.ValueKind)
        {
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Number:
                // Integers map by being non-zero, so 2 gives true and 0 gives false; 1.5, or a
                // value beyond the Int32 range, fails TryGetInt32 and gives null.
                return value.TryGetInt32(out int n) ? n != 0 : null;
            case JsonValueKind.String:
                // The text is trimmed and lowercased first, so " TRUE " gives true, while other
                // text such as "yes" gives null.
                string? text = value.GetString()?.Trim().ToLowerInvariant();
                if (text == "true" || text == "1")
                    return true;
                if (text == "false" || text == "0")
                    return false;
                return null;
            default:
                // JSON null, objects and arrays leave the flag unset.
                return null;
        }
    }

    private async Task<object?> UpdateWrongPinCountAsync(JsonElement data)
    {
        // wrongCount defaults to 0 when absent; the write happens before the cache is invalidated,
        // and true is returned regardless.
        await _users.UpdateWrongPinCountAsync(GetString(data, "userNumber", ""), GetInt(data, "wrongCount", 0));
        UserCache.Invalidate();
        return true;
    }

    private async Task<object?> UpdateWrongPinTimeAsync(JsonElement data)
    {
        // time is forwarded as the string received, with no parsing here.
        await _users.UpdateWrongPinTimeAsync(GetString(data, "userNumber", ""), GetString(data, "time", ""));
        UserCache.Invalidate();
        return true;
    }

    private async Task<object?> UpdateScreenLockAsync(JsonElement data)
    {
        // A missing isScreenLocked reads as false, so a payload without it passes false to the
        // controller.
        await _users.UpdateScreenLockStatusAsync(GetString(data, "userNumber", ""), GetBool(data, "isScreenLocked", false));
        UserCache.Invalidate();
        return true;
    }



    private async Task<object?> UpdateFriendInDbAsync(JsonElement data)
    {
        string userNumber = GetString(data, "userNumber", "");
        string newUserName = GetString(data, "newUserName", "");
        // Only newUserName is sent on; no other friend field is touched here.
        return await _friends.UpdateFriendInDbAsync(userNumber, newUserName);
    }

    private async Task<object?> UpdateFriendByUserNumberAsync(JsonElement data)
    {
        string userNumber = GetString(data, "userNumber", "");
        if (!data.TryGetProperty("details", out var detailsPayload))
            return 0;

        return await _friends.UpdateFriendByUserNumberAsync(userNumber, detailsPayload);
    }

    private async Task<object?> UpdateFriendBlockStatusAsync(JsonElement data, bool block)
    {
        string userNumber = GetString(data, "userNumber", "");
        // The block flag picks one of two controller calls, and both take only the user number.
        return block
            ? await _friends.UpdateFriendStatusToBlockAsync(userNumber)
            : await _friends.UpdateFriendStatusToUnblockAsync(userNumber);
    }

    private async Task<object?> UpdateConversationByChatIdAsync(JsonElement data)
    {
        string chatId = GetString(data, "chatId", "");
        string updatedTime = GetString(data, "updatedTime", "");
        // updatedTime is forwarded as text, unparsed.
        return await _conversations.UpdateConversationByChatIdAsync(chatId, updatedTime);
    }

    private async Task<object?> UpdateDeliveredStatusAsync(JsonElement data)
    {
        string chatId = GetString(data, "chatId", "");
        string createdStr = GetString(data, "created", "");
        // A missing or non-numeric created value becomes 0, so "abc" is passed as 0 rather than
        // failing, while "12345" parses to 12345.
        long created = long.TryParse(createdStr, out var c) ? c : 0;

        return await _messages.UpdateDeliveredMessageStatusAndReturnAsync(chatId, created);
    }
    private async Task<object?> UpdateDisappearingTimerAsync(JsonElement data)
    {
        string id = GetString(data, "chatId", "");
        // A missing timer becomes 0 and is still written.
        int timer = GetInt(data, "timer", 0);
        return await _conversations.UpdateConversationDisappearingTimerByChatIdAsync(id, timer);
    }

    private async Task<object?> UpdateMessageAsync(JsonElement data)
    {
        string id = GetString(data, "id", "");
        // content is flattened to text first, because the controller takes a string.
        string content = ExtractContentValue(data);

        return await _messages.UpdateMessageByIdAsync(id, content);
    }

    private string ExtractContentValue(JsonElement data)
    {
        if (!data.TryGetProperty("content", out var contentProp))
            return "";

        // Strings pass unquoted, while numbers and nested JSON keep their raw text (3.10 stays
        // "3.10", and {"a":1} stays as written). Booleans become true or false, and null or a
        // missing field gives an empty string, which is still sent as the new content.
        return contentProp.ValueKind switch
        {
            JsonValueKind.String => contentProp.GetString() ?? "",
            JsonValueKind.Number => contentProp.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Object or JsonValueKind.Array => contentProp.GetRawText(),
            _ => ""
        };
    }

    private async Task<object?> UpdateMyUserAsync(JsonElement data)
    {
        if (!data.TryGetProperty("updatedUser", out var userPayload))
            return null;

        // Parse using service — ParseUsers handles arrays AND single objects
        var userService = new UserService();
        // When nothing parses, the method returns null without touching the cache.
        var userList    = userService.ParseUsers(userPayload);
        if (userList.Count == 0)
            return null;

        // Extract the original raw JSON element for the first user so UpdateMyUserAsync
        // can check which optional fields were actually present in the payload.
        JsonElement? singleUserJson = userPayload.ValueKind == JsonValueKind.Array
            ? (userPayload.GetArrayLength() > 0 ? userPayload[0] : null)
            : userPayload;

        object? result = null;
        // Every parsed user is sent with the same raw JSON (the first array element, or the lone
        // object), and only the last result is returned; the cache is cleared once, after the
        // loop.
        foreach (var user in userList)
            result = await _users.UpdateMyUserAsync(user, singleUserJson);

        UserCache.Invalidate();
        return result;
    }

    private async Task<object?> UpdateVideoAsync(JsonElement data)
    {
        // ParseVideos reads the whole payload, and only the first parsed video is written, keyed
        // by its MsgCreated.
        var svc = new VideoService();
        var videoList = svc.ParseVideos(data);
        // Returns false, not null, when nothing parses.
        if (videoList.Count == 0) return false;
        var video = videoList[0];
        return await _messages.UpdateVideoAsync(video.MsgCreated, video);
    }

    private async Task<object?> ConvertVideoForPlaybackAsync(JsonElement data)
    {
        string created = GetString(data, "msgCreated", "");
        // The controller's tuple is repacked as an object with success and fileName members for
        // the reply.
        var (success, fileName) = await _messages.ConvertVideoForPlaybackAsync(created);
        return new { success, fileName };
    }

    private async Task<object?> RegenerateVideoThumbnailAsync(JsonElement data)
    {
        string created = GetString(data, "msgCreated", "");
        // The three-part tuple is repacked, with the thumbnail and duration returned as the
        // controller produced them.
        var (success, thumbnail, duration) = await _messages.RegenerateVideoThumbnailAsync(created);
        return new { success, thumbnail, duration };
    }
}
