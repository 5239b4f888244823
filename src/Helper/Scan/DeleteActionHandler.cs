/*
 * Routes named delete requests, each carrying a JSON payload, to injected controllers that remove
 * the matching data, and hands back a result for the caller. HandleAsync first logs the raw
 * payload for the actions that drop whole conversations, groups or all data. It then picks a
 * private helper or a direct controller call through an exact-match switch. Afterwards it requests
 * a database checkpoint unless the action was a full clear or wipe. Depending on the action, the
 * helpers return true, false, the strings "true" or "false", a controller's own result, or a wipe
 * summary object.
 */
using System.Text.Json;
using BrameNex.Controllers;
using BrameNex.Helper.Others;

namespace BrameNex.Helper.Scan;

/// <summary>
/// The static Actions list is passed to the base constructor, so adding a new action means adding
/// its name both there and as a case in the HandleAsync switch.
/// </summary>
public class DeleteActionHandler(
    ConversationController conversations,
    MessageController messages,
    FriendController friends,
    CallLogController callLogs,
    CreateDbTables createDbTables,
    GroupController groups,
    ReactionController reactions,
    GarritoWallpaperController garritoWallpapers) : BaseActionHandler(Actions), IActionHandler
{
    private readonly ConversationController _conversations = conversations;
    private readonly MessageController _messages = messages;
    private readonly FriendController _friends = friends;
    private readonly CallLogController _callLogs = callLogs;
    private readonly CreateDbTables _createDbTables = createDbTables;
    private readonly GroupController _groups = groups;
    private readonly ReactionController _reactions = reactions;
    private readonly GarritoWallpaperController _garritoWallpapers = garritoWallpapers;

    /// <summary>
    /// CanHandle ignores case, but the switch in HandleAsync compares exactly, so each name must be
    /// sent in the case the switch lists.
    /// </summary>
    private static readonly string[] Actions =
    [
        "deleteParticipantMessages",
        "DeleteConversation",
        "DeleteConversationById",
        "DeleteMessagesByConversationIds",
        "DeleteFriendByUserNumber",
        "DeleteCallLog",
        "DeleteMessage",
        "ClearAllTables",
        "eraseMyGroupMessagesFromMyDevices",
        "DeleteAllCallLogs",
        "DeleteAllMissedCallLogs",
        "RemoveMessageByIdAsync",
        "RemoveGroupMessageFromHereByIdAsync",
        "deleteGroupByChatId",
        "wipeUserData",
        "deleteReaction",
        "deleteReactionsByMessageId",
        "deleteReactionsByConversationId",
        "deleteAllGarritoWallpapers",
    ];

    /// <summary>
    /// callbackId is not read in this method. An unknown action throws NotSupportedException, and
    /// so does any failing controller call. In both cases the checkpoint request below is skipped
    /// and nothing is returned.
    /// </summary>
    public async Task<object?> HandleAsync(string action, JsonElement data, string? callbackId)
    {
        // Audit: log conversation-deleting actions with the full payload so
        // it is visible which request triggered the delete.
        if (action is "DeleteConversation" or "DeleteConversationById"
                   or "deleteGroupByChatId" or "DeleteMessagesByConversationIds"
                   or "wipeUserData" or "ClearAllTables")
        {
            // The log line is written before the delete runs, so it exists even when the delete
            // itself throws.
            AppDebugLogger.Write("WARN", "ConvDelete",
                $"action={action} | payload={data.GetRawText()}");
        }

        // Most branches answer with a fixed value, but some pass the controller's result straight
        // through. For example, DeleteConversationById with {"id":5} returns whatever
        // DeleteConversationByIdAsync(5) returns.
        var result = action switch
        {
            "deleteParticipantMessages" => await DeleteParticipantMessagesAsync(data),
            "DeleteConversation" => await DeleteConversationAsync(data),
            "DeleteConversationById" => await DeleteConversationByIdAsync(data),
            "DeleteMessagesByConversationIds" => await DeleteMessagesByConversationAsync(data),
            "DeleteFriendByUserNumber" => await _friends.DeleteFriendByUserNumberAsync(
                GetString(data, "userNumber")),
            "DeleteCallLog" => await _callLogs.DeleteCallLogAsync(GetString(data, "chatId")),
            "DeleteMessage" => await DeleteMessageAsync(data),
            "ClearAllTables" => await ClearAllTablesAsync(),
            "wipeUserData" => await WipeUserDataAsync(),
            "eraseMyGroupMessagesFromMyDevices" => await EraseGroupMessagesAsync(data),
            "DeleteAllCallLogs" => await _callLogs.DeleteAllCallLogsAsync(),
            "DeleteAllMissedCallLogs" => await _callLogs.DeleteAllMissedCallLogsAsync(),
            "RemoveMessageByIdAsync" => await RemoveMessageByIdAsync(data),
            "RemoveGroupMessageFromHereByIdAsync" => await RemoveGroupMessageFromHereByIdAsync(data),
            "deleteGroupByChatId" => await DeleteGroupAsync(data),
            // Reaction deletes, by single reaction, by message or by conversation.
            "deleteReaction" => await _reactions.DeleteReactionAsync(
                JsonHelper.GetString(data, "messageId"),
                JsonHelper.GetString(data, "conversationId"),
                JsonHelper.GetString(data, "sender"),
                JsonHelper.GetString(data, "reactionFor")),
            "deleteReactionsByMessageId" => await _reactions.DeleteReactionsByMessageIdAsync(
                JsonHelper.GetString(data, "messageId"),
                JsonHelper.GetString(data, "conversationId")),
            "deleteReactionsByConversationId" => await _reactions.DeleteReactionsByConversationIdAsync(
                JsonHelper.GetString(data, "conversationId")),
            "deleteAllGarritoWallpapers" => await _garritoWallpapers.DeleteAllWallpapersAsync(),
            _ => throw new NotSupportedException($"Action {action} not supported")
        };

        // ClearAllTables / wipeUserData are excluded from the checkpoint
        // request here.
        if (action is not ("ClearAllTables" or "wipeUserData"))
            CreateDbTables.RequestCheckpointAfterDelete();

        return result;
    }

    private async Task<object?> DeleteParticipantMessagesAsync(JsonElement data)
    {
        var user = GetString(data, "user");
        var chatId = GetString(data, "chatId");
        // A missing or empty user or chatId returns false without calling the controller.
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(chatId))
            return false;

        await _messages.DeleteParticipantMessagesFromGroupAsync(user, chatId);
        return true;
    }

    private async Task<object?> DeleteConversationAsync(JsonElement data)
    {
        // chatId is not checked here, and true is returned once the call completes, whatever it
        // removed.
        await _conversations.DeleteConversationByChatIdAsync(GetString(data, "chatId"));
        return true;
    }

    private async Task<object?> DeleteConversationByIdAsync(JsonElement data)
    {
        // The integer id is read with GetInt, and the controller's return value becomes the
        // action's result.
        var id = GetInt(data, "id");
        return await _conversations.DeleteConversationByIdAsync(id);
    }

    private async Task<object?> DeleteMessagesByConversationAsync(JsonElement data)
    {
        // The single conversationId string from the payload is what gets passed on.
        await _messages.DeleteMessagesByConversationIdsAsync(GetString(data, "conversationId"));
        return true;
    }

    private async Task<object?> DeleteMessageAsync(JsonElement data)
    {
        // A `type` array means only messages of those types are removed
        // from the conversation given by `id`; otherwise a single message
        // is deleted by its id.
        if (data.TryGetProperty("type", out var typesEl) && typesEl.ValueKind == JsonValueKind.Array)
        {
            // Non-string entries are dropped silently, so ["text", 3, "image"] becomes [text,
            // image]. An empty array still takes this path, with an empty list.
            var types = typesEl.EnumerateArray()
                .Where(t => t.ValueKind == JsonValueKind.String)
                .Select(t => t.GetString()!)
                .ToList();
            // In this path "id" names the conversation, not a message. The removed count is only
            // logged, and true is returned even when it is zero.
            var removed = await _messages.DeleteMessagesByTypesAsync(GetString(data, "id"), types);
            AppDebugLogger.Write("INFO", "MsgDelete",
                $"DeleteMessage by type → convo={GetString(data, "id")} types=[{string.Join(",", types)}] removed={removed}");
            return true;
        }

        var id = GetString(data, "id");
        // If isDeletedBy is absent, null is passed to the controller.
        var isDeletedBy = data.TryGetProperty("isDeletedBy", out var v) ? v.GetString() : null;
        await _messages.DeleteMessageByIdAsync(id, isDeletedBy);
        return true;
    }

    private async Task<object?> RemoveMessageByIdAsync(JsonElement data)
    {
        await _messages.RemoveMessageByIdAsync(GetString(data, "id"));
        return true;
    }

    private async Task<object?> RemoveGroupMessageFromHereByIdAsync(JsonElement data)
    {
        var id = GetString(data, "id");
        // An empty or missing id returns false and deletes nothing.
        if (string.IsNullOrEmpty(id)) return false;

        await _messages.RemoveGroupMessageFromHereByIdAsync(id);
        return true;
    }

    private async Task<object?> ClearAllTablesAsync()
    {
        // The user cache and blob cache are cleared only after the table clear completes. If the
        // clear throws, the caches stay as they were.
        await _createDbTables.ClearAllTablesDataAsync();
        UserCache.Invalidate();
        BlobCache.Clear();
        return true;
    }

    /// <summary>
    /// Settings → Advanced → Wipe User Data.
    /// Tells the DB layer to wipe the user-content tables, clears the
    /// in-memory caches and returns a summary of what was cleared.
    /// </summary>
    private async Task<object?> WipeUserDataAsync()
    {
        var wipe = await _createDbTables.WipeUserDataAsync();
        // The cached user, blobs and native video streams are cleared after the wipe returns,
        // whether or not every table was cleared.
        UserCache.Invalidate();
        BlobCache.Clear();
        NativeVideoStream.Clear();
        // success mirrors wipe.Ok, so the caller can tell a partial wipe apart by looking at
        // tablesFailed and filesLeft next to it.
        return new
        {
            success = wipe.Ok,
            tablesCleared = wipe.TablesCleared,
            tablesFailed = wipe.TablesFailed,
            checkpointed = wipe.Checkpointed,
            filesDeleted = wipe.FilesDeleted,
            filesLeft = wipe.FilesLeft,
        };
    }

    private async Task<object?> EraseGroupMessagesAsync(JsonElement data)
    {
        var conversationId = GetString(data, "conversationId");
        var userId = GetString(data, "userId");
        // This helper returns the strings "false" and "true" rather than booleans, so a caller
        // checking its result must compare strings.
        if (string.IsNullOrEmpty(conversationId) || string.IsNullOrEmpty(userId))
            return "false";

        await _messages.DeleteMessagesByConversationAndUserAsync(conversationId, userId);
        return "true";
    }

    private async Task<object?> DeleteGroupAsync(JsonElement data)
    {
        var groupId = GetString(data, "groupId");
        var created = GetString(data, "created");

        // created takes precedence over groupId. With {"groupId":"g1","created":"c9"}, only
        // DeleteGroupKeyByCreatedAsync("c9") runs. When both are empty, nothing is deleted but
        // true is still returned.
        if (!string.IsNullOrEmpty(created))
        {
            await _groups.DeleteGroupKeyByCreatedAsync(created);
        }
        else if (!string.IsNullOrEmpty(groupId))
        {
            await _groups.DeleteGroupKeysByGroupIdAsync(groupId);
        }
        return true;
    }
}
