using System.Text.Json;
using BrameNex.Controllers;
using BrameNex.Helper.DTO;
using BrameNex.Helper.Others;

namespace BrameNex.Helper.Scan;

/// <summary>
/// The read actions. Each name is its controller method's name without "Async" (the message count
/// by other user keeps it, beside GetMessageCount); arguments are read from data by the parameter
/// names. The own-user reads are served from UserCache.
/// </summary>
public class GetActionHandler(
    UserController users,
    ConversationController conversations,
    MessageController messages,
    FriendController friends,
    CallLogController callLogs,
    ReactionController reactions,
    GarritoWallpaperController garritoWallpapers,
    GroupController groups,
    StickerController stickers,
    StickerCategoryController stickerCategories,
    UserDeviceController userDevices,
    CurrentUserController currentUsers,
    DailyLimitController dailyLimits,
    MessageDeliveryReportController deliveryReports) : BaseActionHandler(Actions), IActionHandler
{
    /// <summary>
    /// Every name here needs an arm in the switch. A listed name without one reaches the default
    /// arm and throws NotSupportedException. Names match case-sensitively, so
    /// "getMessagesByConversationIdPaginated" and "GetMessageCountAsync" must be sent exactly as
    /// written.
    /// </summary>
    private static readonly string[] Actions =
    [
        "getMyUser", "getPinScreenData", "getWebPinTime", "getScreenLockState",
        "GetConversation", "GetConversationsPaginated", "GetConvoPushIdByConvoId",
        "GetLockedConversations", "GetGroupConversations",
        "GetAllCalls", "GetMissedCalls", "GetCallLogById",
        "GetFriend", "GetFriendsByUserNumber", "GetContacts",
        "GetReactionsByMessageId", "GetReactionCandidates",
        "GetWallpapers", "GetSelectedWallpapers",
        "GetGroupKeys", "GetGroupKeysByGroupId",
        "GetStickers", "GetStickersPack", "GetStickerCat",
        "GetUserDevice", "GetCurrentUser", "GetDailyLimit", "GetReportsByMessageIds",
        "GetMessages", "GetUnreadCount", "GetUnreadCounts", "GetAllUnreadCounts", "GetMessageCount",
        "GetMessagesByConversationId", "getMessagesByConversationIdPaginated",
        "GetLastMessageByConversationId", "GetMessageById", "GetBubbleMessagesForSweep",
        "GetBlobFromMessageStore", "FetchBlobInternal", "GetMessageCountAsync", "GetMessageCounts",
        "GetVideoByMsgCreated", "GetImageRenderBlob",
    ];

    public async Task<object?> HandleAsync(string action, JsonElement data, string? callbackId)
    {
        // An unknown action throws instead of returning null. The four own-user reads return null
        // when there is no user row. Their projections take key names from the DTO members, so
        // renaming a DTO field renames the key the page receives.
        return action switch
        {
            "getMyUser" => await MyUserAsync(),
            "getPinScreenData" => await MyUserAsync() is { } pin
                ? new { pin.digitPin, pin.decoyPin, pin.pinLength, pin.isPinChanged, pin.isReversePinEnabled, pin.isDecoyPinEnabled,
                        pin.isReversePinTriggered, pin.stealthWipeout, pin.wrongCount, pin.wrongCountTime }
                : null,
            "getWebPinTime" => await MyUserAsync() is { } web
                ? new { web.webPinTime, web.webPinDisabled, web.webPinDisabledTime }
                : null,
            "getScreenLockState" => await MyUserAsync() is { } screen ? new { screen.isScreenLocked } : null,
            "GetConversation" => await conversations.GetConversation(),
            "GetConversationsPaginated" => await conversations.GetConversationsPaginatedAsync(GetInt(data, "offset"), GetInt(data, "limit")),
            "GetConvoPushIdByConvoId" => await conversations.GetConvoPushIdByConvoIdAsync(GetString(data, "conversationId")),
            "GetLockedConversations" => await conversations.GetLockedConversationsAsync(GetString(data, "currentUser")),
            "GetGroupConversations" => await conversations.GetGroupConversationsAsync(),
            "GetAllCalls" => await callLogs.GetAllCallsAsync(),
            "GetMissedCalls" => await callLogs.GetMissedCallsAsync(),
            "GetCallLogById" => await callLogs.GetCallLogByIdAsync(GetString(data, "callId")),
            "GetFriend" => await friends.GetFriend(),
            "GetFriendsByUserNumber" => await friends.GetFriendsByUserNumber(GetString(data, "userNumber")),
            "GetContacts" => await friends.GetContactsAsync(GetString(data, "currentUser")),
            "GetReactionsByMessageId" => await reactions.GetReactionsByMessageIdAsync(
                GetString(data, "messageId"), GetString(data, "conversationId"), GetString(data, "reactionFor")),
            "GetReactionCandidates" => await reactions.GetReactionCandidatesAsync(
                GetString(data, "conversationId"), GetString(data, "excludeSender"), JsonHelper.GetValue<double>(data, "sinceTime")),
            "GetWallpapers" => await garritoWallpapers.GetWallpapersAsync(),
            "GetSelectedWallpapers" => await garritoWallpapers.GetSelectedWallpapersAsync(),
            "GetGroupKeys" => await groups.GetGroupKeysAsync(),
            "GetGroupKeysByGroupId" => await groups.GetGroupKeysByGroupIdAsync(GetString(data, "groupId")),
            "GetStickers" => await stickers.GetStickers(),
            "GetStickersPack" => await stickers.GetStickersPack(),
            "GetStickerCat" => await stickerCategories.GetStickerCat(),
            "GetUserDevice" => await userDevices.GetUserDevice(),
            "GetCurrentUser" => await currentUsers.GetCurrentUser(),
            "GetDailyLimit" => await DailyLimitAsync(data),
            "GetReportsByMessageIds" => await deliveryReports.GetReportsByMessageIdsAsync(MessageDeliveryReportDto.ReadIds(data, "messageIds")),
            "GetMessages" => await messages.GetMessages(),
            "GetUnreadCount" => await messages.GetUnreadCount(GetString(data, "chatId"), GetString(data, "currentUser")),
            "GetUnreadCounts" => await messages.GetUnreadCounts(GetString(data, "chatId"), GetString(data, "currentUser")),
            "GetAllUnreadCounts" => await messages.GetAllUnreadCountsAsync(GetString(data, "currentUser")),
            "GetMessageCount" => await messages.GetMessageCount(GetString(data, "chatId")),
            "GetMessagesByConversationId" => await messages.GetMessagesByConversationIdAsync(GetString(data, "conversationId")),
            "getMessagesByConversationIdPaginated" => await messages.getMessagesByConversationIdPaginated(
                GetString(data, "conversationId"), GetInt(data, "offset")),
            "GetLastMessageByConversationId" => await messages.GetLastMessageByConversationIdAsync(GetString(data, "chatId")),
            "GetMessageById" => await messages.GetMessageByIdAsync(GetString(data, "id")),
            "GetBubbleMessagesForSweep" => await messages.GetBubbleMessagesForSweepAsync(),
            "GetBlobFromMessageStore" => await messages.GetBlobFromMessageStoreAsync(GetLong(data, "messageId")),
            "FetchBlobInternal" => await messages.FetchBlobInternal(GetLong(data, "messageId")),
            "GetMessageCountAsync" => await messages.GetMessageCountAsync(GetString(data, "conversationId"), GetString(data, "otherUserId")),
            "GetMessageCounts" => await messages.GetMessageCountsAsync(GetString(data, "conversationId"), GetString(data, "currentUser")),
            "GetVideoByMsgCreated" => await messages.GetVideoByMsgCreatedAsync(GetString(data, "msgCreated")),
            "GetImageRenderBlob" => await messages.GetImageRenderBlobAsync(GetString(data, "messageId")),
            _ => throw new NotSupportedException($"Action {action} not supported")
        };
    }

    /// <summary>
    /// All four own-user reads share this cache, so they see the row cached before a user write
    /// until Invalidate runs. The lambda is created on every call but runs only when nothing is
    /// cached.
    /// </summary>
    private Task<UserDto?> MyUserAsync() => UserCache.GetAsync(async () => await users.GetUser());

    private async Task<object> DailyLimitAsync(JsonElement data)
    {
        // An empty limitType is passed to the controller as null.
        var limitType = GetString(data, "limitType");
        var (chatCountLimit, callCountLimit) = await dailyLimits.GetDailyLimitAsync(
            GetString(data, "userNumber"), limitType.Length > 0 ? limitType : null);
        // The property names become the keys the page reads: chatCountLimit and callCountLimit.
        return new { chatCountLimit, callCountLimit };
    }
}
