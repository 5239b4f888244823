using System.Collections.Concurrent;
using System.Text.Json;
using BrameNex.Controllers;
using BrameNex.Helper.DTO;
using BrameNex.Helper.Others;
using BrameNex.Model;
using BrameNex.Services;

namespace BrameNex.Helper.Scan;

/// <summary>
/// The write actions no other handler takes: the own-user save, the save to Downloads that
/// cancelSaveToDownloads stops, and the save/add methods of the controllers. Names follow the
/// controller methods without "Async"; arguments are read from data by the parameter names.
/// </summary>
public class InsertActionHandler(
    UserController users,
    MessageController messages,
    FriendController friends,
    ReactionController reactions,
    GarritoWallpaperController garritoWallpapers,
    DailyLimitController dailyLimits,
    StickerController stickers,
    CurrentUserController currentUsers) : BaseActionHandler(Actions), IActionHandler
{
    /// <summary>
    /// Each name here must have a case in HandleAsync's switch; a listed name without one reaches
    /// the default branch and throws NotSupportedException.
    /// </summary>
    private static readonly string[] Actions =
    [
        "saveUserTo", "saveToDownloads",
        "AddOrUpdateReaction", "SaveWallpapers", "SaveSelectedWallpaper", "InsertDailyLimitToSQLite",
        "SaveFriendsToSQLite", "SaveStickpackToSQLite", "SaveConversationToSQLite",
        "SaveVideos", "SaveDownloadedVideo", "SaveFileToFolder", "SaveImageToFolder", "UpdateMessageDeliveryTimeById",
    ];

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON names bind to the PascalCase properties of
    /// ReactionDto and StickerPack.
    /// </summary>
    private static readonly JsonSerializerOptions RowOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>One source per save in progress, keyed by the message's created value.</summary>
    private static readonly ConcurrentDictionary<string, CancellationTokenSource> _saves = new();

    /// <summary>
    /// An unknown or already finished created value does nothing. Cancelling only signals the token
    /// that SaveToDownloadsAsync passed to the save.
    /// </summary>
    public static void CancelSave(string created)
    {
        if (_saves.TryGetValue(created, out var cts)) cts.Cancel();
    }

    public async Task<object?> HandleAsync(string action, JsonElement data, string? callbackId)
    {
        switch (action)
        {
            case "saveUserTo":
                await users.SaveUsersToSQLiteAsync(new UserService().ParseUsers(data));
                // Runs only after the save completes, so a save that throws leaves the cache as it
                // was.
                UserCache.Invalidate();
                return true;
            case "saveToDownloads":
                return await SaveToDownloadsAsync(data);
            case "AddOrUpdateReaction":
                return await reactions.AddOrUpdateReactionAsync(Row<ReactionDto>(data, "reaction"));
            case "SaveWallpapers":
                return await garritoWallpapers.SaveWallpapersAsync(Arg(data, "array"));
            case "SaveSelectedWallpaper":
                return await garritoWallpapers.SaveSelectedWallpaperAsync(Arg(data, "wallpaper"));
            case "InsertDailyLimitToSQLite":
                await dailyLimits.InsertDailyLimitToSQLiteAsync(new DailyLimitService().ParseDailyLimits(Arg(data, "callLogs")));
                return true;
            case "SaveFriendsToSQLite":
                await friends.SaveFriendsToSQLiteAsync(new FriendService().ParseFriends(Arg(data, "friends")));
                return true;
            case "SaveStickpackToSQLite":
                // A missing "stickers" property or a JSON null becomes an empty list.
                await stickers.SaveStickpackToSQLiteAsync(Row<List<StickerPack>>(data, "stickers") ?? []);
                return true;
            case "SaveConversationToSQLite":
                await currentUsers.SaveConversationToSQLiteAsync(new CurrentUserService().ParseCurrentUsers(Arg(data, "currentUsers")));
                return true;
            case "SaveVideos":
                await messages.SaveVideosAsync(new VideoService().ParseVideos(Arg(data, "videos")));
                return true;
            case "SaveDownloadedVideo":
                // A "video" value that is not valid base64 throws FormatException to the caller
                // before anything is saved.
                return await messages.SaveDownloadedVideoAsync(GetString(data, "msgCreated"),
                    Convert.FromBase64String(GetString(data, "video")), GetString(data, "mime"), GetString(data, "remoteUrl"));
            case "SaveFileToFolder":
            // Both names write through SaveImageToFolderAsync.
            case "SaveImageToFolder":
                return await messages.SaveImageToFolderAsync(GetString(data, "base64Image"), GetString(data, "fileName"), GetString(data, "type"));
            case "UpdateMessageDeliveryTimeById":
                return await messages.UpdateMessageDeliveryTimeByIdAsync(GetString(data, "id"), GetString(data, "deliveryTime"), GetString(data, "conversationId"));
            default:
                throw new NotSupportedException($"Action {action} not supported");
        }
    }

    /// <summary>
    /// Asks for the folder (one choice per batch), then saves the message's media there with its
    /// progress forwarded to the page; cancelSaveToDownloads stops it.
    /// </summary>
    private async Task<object?> SaveToDownloadsAsync(JsonElement data)
    {
        var created = GetString(data, "created");
        // batchCount defaults to 1 when absent.
        var folder = await DownloadFolderPicker.PickAsync(GetString(data, "batchId"), GetInt(data, "batchCount", 1));
        // With no folder chosen, nothing is registered or saved and the page gets null.
        if (folder == null) return null;
        using var cts = new CancellationTokenSource();
        // Registered before the save starts, so CancelSave can reach it while the save runs.
        _saves[created] = cts;
        try
        {
            // Progress values are JSON-serialized into the script, so they arrive as an escaped
            // object literal. The script does nothing if the page has no forwarder, and progress
            // is dropped when ExecuteOnMainWindow is null.
            return await messages.SaveMediaToDownloadsAsync(GetLong(data, "messageId"), created, GetString(data, "type"), GetString(data, "fileName"),
                (percent, path, received, total) => global::BrameNex.BrameNex.ExecuteOnMainWindow?.Invoke(
                    "window.__garritoForwardEvent && window.__garritoForwardEvent('garritoSaveToDownloadsProgress', "
                    + JsonSerializer.Serialize(new { created, percent, path, received, total }) + ")"),
                cts.Token, folder);
        }
        finally
        {
            // Runs on success, failure and cancellation. The using then disposes the source, so
            // the map never holds a disposed source.
            _saves.TryRemove(created, out _);
        }
    }

    /// <summary>
    /// A missing property yields a default JsonElement with ValueKind Undefined, and the parser
    /// receives that.
    /// </summary>
    private static JsonElement Arg(JsonElement data, string name) =>
        data.TryGetProperty(name, out var value) ? value : default;

    /// <summary>
    /// A missing property yields default(T), which is null for the list and DTO types used here.
    /// </summary>
    private static T? Row<T>(JsonElement data, string name) =>
        data.TryGetProperty(name, out var value) ? JsonSerializer.Deserialize<T>(value.GetRawText(), RowOptions) : default;
}
