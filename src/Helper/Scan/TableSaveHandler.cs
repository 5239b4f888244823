/*
 * Routes scanned table payloads, keyed by table name, into SQLite persistence. A caller asks
 * CanHandle whether a name is supported, then passes the name and its JSON to HandleAsync.
 * HandleAsync wraps a lone object into a one-row array, lowercases the name and picks a branch.
 * Each branch builds a fresh parser service for the rows and, only when at least one row parses,
 * hands the list to the matching injected controller to save. The user branch also compares the
 * stored user number before and after the save and notifies the main window when it changes, and
 * the conversations and friends branches can read saved rows back for field logging.
 */
using System.Text.Json;
using BrameNex.Controllers;
using BrameNex.Helper.DTO;
using BrameNex.Model;
using BrameNex.Services;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;

namespace BrameNex.Helper.Scan
{
    /// <summary>
    /// Instance state is only the injected controllers, set once in the constructor; parser
    /// services are created inside each HandleAsync call instead of being kept in fields.
    /// </summary>
    public class TableSaveHandler : ITableHandler
    {
        /// <summary>
        /// Each controller serves one table branch; for example, _groups is used only by the
        /// groupKeys branch and _currentUsers only by the currentUser branch.
        /// </summary>
        private readonly SettingController _settings;
        private readonly UserController _users;
        private readonly UserDeviceController _userDevices;
        private readonly ConversationController _conversations;
        private readonly MessageController _messages;
        private readonly CallLogController _callLogs;
        private readonly FriendController _friends;
        private readonly GroupNoteController _groupNotes;
        private readonly GroupController _groups;
        private readonly StickerCategoryController _stickerCategories;
        private readonly StickerController _stickers;
        private readonly WallpaperController _wallpapers;
        private readonly VersionInfoController _versionInfos;
        private readonly DailyLimitController _dailyLimits;
        private readonly MessageDeliveryReportController _deliveryReports;
        private readonly CurrentUserController _currentUsers;

        // Kaun si table names handle hoti hain.
        private static readonly HashSet<string> _supportedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "settings", "user",
            "userDevices", "conversations", "messages", "callLogs", "friends",
            "currentUser", "groupNote", "stickerCategory", "sticker", "wallpaper",
            "versionIfo", "dailyLimit", "currentNumber",
            "groupKeys",
            "messageDeliveryReports"
        };

        /// <summary>
        /// The parameter order differs from the field order (groups comes after dailyLimits), so a
        /// positional caller must follow this list, not the field list. No argument is checked for
        /// null; a null controller only fails with an exception when its branch tries to save.
        /// </summary>
        public TableSaveHandler(
            SettingController settings,
            UserController users,
            UserDeviceController userDevices,
            ConversationController conversations,
            MessageController messages,
            CallLogController callLogs,
            FriendController friends,
            GroupNoteController groupNotes,
            StickerCategoryController stickerCategories,
            StickerController stickers,
            WallpaperController wallpapers,
            VersionInfoController versionInfos,
            DailyLimitController dailyLimits,
            GroupController groups,
            MessageDeliveryReportController deliveryReports,
            CurrentUserController currentUsers)
        {
            _settings = settings;
            _users = users;
            _userDevices = userDevices;
            _conversations = conversations;
            _messages = messages;
            _callLogs = callLogs;
            _friends = friends;
            _groupNotes = groupNotes;
            _stickerCategories = stickerCategories;
            _stickers = stickers;
            _wallpapers = wallpapers;
            _versionInfos = versionInfos;
            _dailyLimits = dailyLimits;
            _groups = groups;
            _deliveryReports = deliveryReports;
            _currentUsers = currentUsers;
        }

        /// <summary>
        /// Matching is ordinal and case-insensitive, so "USERDEVICES" and "userDevices" both pass;
        /// HandleAsync then lowercases the name with ToLowerInvariant to reach the same switch
        /// label.
        /// </summary>
        public bool CanHandle(string tableName)
        {
            return _supportedTables.Contains(tableName);
        }

        /// <summary>
        /// An empty parse is not an error: every branch skips its save when nothing parses, and
        /// only the messages branch logs a warning for it. Exceptions from a parser or a controller
        /// save are not caught here and reach the caller; only the previous-user lookup, the window
        /// notification and the read-back probes swallow or log their failures.
        /// </summary>
        public async Task HandleAsync(string tableName, JsonElement data)
        {
            // Data array ho to waisa, object ho to usay single-element array banao.
            var arr = NormalizeToArray(data);
            if (arr.ValueKind != JsonValueKind.Array)
            {
                AppDebugLogger.Write("WARN", "MsgSave", $"HANDLER chhor diya → table='{tableName}' normalize ke baad kind={arr.ValueKind} (array nahi) — kuch save nahi hoga.");
                return;
            }
            // The row count here is the raw element count before parsing, so it may differ from
            // the parsed count a branch logs when the parser rejects rows.
            AppDebugLogger.Write("INFO", "MsgSave", $"HANDLER shuru → table='{tableName}' rows={arr.GetArrayLength()}");

            // Labels are written in lowercase to match the lowered name; for example "callLogs"
            // becomes "calllogs". A name without a label falls to default.
            switch (tableName.ToLowerInvariant())
            {
                case "settings":
                    // Like the other branches, settings are parsed with a service instance made
                    // just for this call, and the save runs only when the parsed list is
                    // non-empty.
                    var settingsList = new SettingService().ParseSettings(arr);
                    AppDebugLogger.Write("INFO", "ScanSave", $"table=settings -> parsed={settingsList.Count}");
                    if (settingsList.Count > 0)
                        await _settings.SaveSettingsToSQLiteAsync(settingsList);
                    break;

                case "user":
                    var userService = new UserService();
                    var usersList = userService.ParseUsers(arr);
                    if (usersList.Count > 0)
                    {
                        // Save se PEHLE purane current user ka number padh lo; agar naya
                        // number uski jagah le raha hai to JS ko event bhejo.
                        string oldNumber = null;
                        // The previous number must be read before the save, since the save would
                        // replace that record. If the lookup throws, the error is swallowed and
                        // oldNumber stays null, so any non-empty new number then counts as a
                        // change.
                        try
                        {
                            var prevDto = await _users.GetUser();
                            oldNumber = prevDto?.userNumber;
                        }
                        catch { }
                        await _users.SaveUsersToSQLiteAsync(usersList);
                        // The cache is invalidated only after the save has completed, so a reader
                        // refilling it gets the newly saved user.
                        global::BrameNex.Helper.Others.UserCache.Invalidate();
                        // Only the first parsed row is compared; for rows with numbers "111" and
                        // "222", only "111" is checked against the old number.
                        var newNumber = usersList[0].UserNumber;
                        // Ordinal comparison: old "0300" and new "0300" send nothing; old null and
                        // new "0300" send the event; an empty or null new number never sends.
                        if (!string.IsNullOrEmpty(newNumber)
                            && !string.Equals(oldNumber, newNumber, StringComparison.Ordinal))
                        {
                            try
                            {
                                // Serializing yields a quoted, escaped JSON string, so 0300
                                // becomes "0300" with the quotes and can sit in the script as a
                                // string literal argument.
                                var numberJson = JsonSerializer.Serialize(newNumber);
                                var execute = BrameNex.ExecuteOnMainWindow;
                                // If no main-window executor is registered, the change is silently
                                // not reported. The window.__garritoForwardEvent && guard makes
                                // the script a no-op when the page has not defined the forwarder.
                                if (execute != null)
                                    execute($"window.__garritoForwardEvent && window.__garritoForwardEvent('garritoUserRecordReplaced', {numberJson})");
                            }
                            catch { }
                        }
                    }
                    break;

                // Reached by the table name userDevices after lowercasing.
                case "userdevices":
                    var userDeviceService = new UserDeviceService();
                    var deviceList = userDeviceService.ParseUserDevices(arr);
                    AppDebugLogger.Write("INFO", "ScanSave", $"table=userDevices -> parsed={deviceList.Count}");
                    if (deviceList.Count > 0)
                        await _userDevices.SaveUserDevicesToSQLiteAsync(deviceList);
                    break;

                case "conversations":
                    // The raw rows and the Conversation model type go to the field logger before
                    // parsing, so the incoming payload is recorded even if the parser drops rows.
                    ScanFieldLog.LogIncoming("conversations", arr, typeof(Model.Conversation));
                    var convService = new ConversationService();
                    var convList = convService.ParseConversations(arr);
                    // Only the first five parsed conversations are described, keeping the log line
                    // short for large batches; the parsed count still covers the whole list.
                    AppDebugLogger.Write("INFO", "ConvSave",
                        $"parsed={convList.Count} | " + string.Join(", ", convList.Take(5)
                            .Select(c => $"chatId={c.ChatId} isChatFor='{c.IsChatFor}' isGroup={c.IsGroup} isDeleted={c.IsDeleted}")));
                    if (convList.Count > 0)
                    {
                        await _conversations.SaveConversationToSQLiteAsync(convList);
                        AppDebugLogger.Write("INFO", "ConvSave", "save call mukammal");
                        // Sirf probe enabled ho to saved rows (distinct ChatIds) dobara padh kar log karo
                        if (ScanFieldLog.Enabled)
                        {
                            try
                            {
                                var storedConvs = new List<ConversationDto>();
                                // Each distinct non-empty ChatId is read back once, so two rows
                                // sharing a ChatId cause one lookup; ids with no stored row return
                                // null and are left out.
                                foreach (var id in convList.Select(c => c.ChatId)
                                    .Where(id => !string.IsNullOrEmpty(id)).Distinct())
                                {
                                    var dto = await _conversations.GetConversationByIdAsync(id);
                                    if (dto != null) storedConvs.Add(dto);
                                }
                                // The stored rows are passed together with the parsed count, e.g.
                                // 3 parsed against 2 found.
                                ScanFieldLog.LogStored("conversations", storedConvs, convList.Count);
                            }
                            catch (Exception probeCEx)
                            {
                                // A read-back failure is only logged; the save has already
                                // finished and is not undone.
                                AppDebugLogger.Write("WARN", "ScanFields", "conversations DB read fail: " + probeCEx.Message);
                            }
                        }
                    }
                    break;

                case "messages":
                    var messageService = new MessageService();
                    var msgList = messageService.ParseMessages(arr);
                    // As with conversations, only the first five parsed messages are described in
                    // the log line.
                    AppDebugLogger.Write("INFO", "MsgSave",
                        $"PARSE hua → {msgList.Count} message(s). " +
                        string.Join(", ", msgList.Take(5)
                            .Select(m => $"[convId='{m.ConversationId}' created='{m.Created}' type='{m.Type}' msgType='{m.MessageType}' isMine={m.IsMine}]")));
                    if (msgList.Count > 0)
                    {
                        await _messages.SaveMessagesToSQLiteAsync(msgList);
                        AppDebugLogger.Write("INFO", "MsgSave", "SAVE call mukammal (koi exception nahi)");
                    }
                    else
                    {
                        AppDebugLogger.Write("WARN", "MsgSave", "PARSE ne 0 message diye — save call hi nahi hui. Payload aayi thi magar khali/na-qabil-e-parse thi.");
                    }
                    break;

                case "calllogs":
                    var callLogService = new CallLogService();
                    var callLogList = callLogService.ParseCallLogs(arr);
                    if (callLogList.Count > 0)
                        await _callLogs.SavecallLogToSQLiteAsync(callLogList);
                    break;

                case "friends":
                    // Same raw-field logging as conversations, here checked against the Friend
                    // model.
                    ScanFieldLog.LogIncoming("friends", arr, typeof(Model.Friend));
                    var friendService = new FriendService();
                    var friendList = friendService.ParseFriends(arr);
                    AppDebugLogger.Write("INFO", "ScanSave", $"table=friends -> parsed={friendList.Count}");
                    if (friendList.Count > 0)
                    {
                        await _friends.SaveFriendsToDB(friendList);
                        // Sirf probe enabled ho to saved rows ke fields log karo
                        if (ScanFieldLog.Enabled)
                        {
                            try
                            {
                                // Numbers from the parsed list form the filter set; null or empty
                                // numbers are dropped so they cannot match stored rows with blank
                                // numbers.
                                var savedNumbers = new HashSet<string>(friendList.Select(f => f.UserNumber).Where(u => !string.IsNullOrEmpty(u)));
                                // All friends are read and then filtered in memory by number, so
                                // the cost of this probe grows with the whole friends table, not
                                // just this batch.
                                var stored = (await _friends.GetFriend()).Where(f => savedNumbers.Contains(f.userNumber)).ToList();
                                ScanFieldLog.LogStored("friends", stored, friendList.Count);
                            }
                            catch (Exception probeEx)
                            {
                                // As with conversations, a probe failure is logged as a warning
                                // and the completed save stands.
                                AppDebugLogger.Write("WARN", "ScanFields", "friends DB read fail: " + probeEx.Message);
                            }
                        }
                    }
                    break;

                // Reached by the table name groupNote after lowercasing.
                case "groupnote":
                    var groupNoteService = new GroupNoteService();
                    var groupNoteList = groupNoteService.ParseGroupNotes(arr);
                    if (groupNoteList.Count > 0)
                        await _groupNotes.SaveGroupNotesToSQLiteAsync(groupNoteList);
                    break;

                case "stickercategory":
                    var stickerCategoryService = new StickerCategoryService();
                    var stickerCategoryList = stickerCategoryService.ParseStickerCategories(arr);
                    if (stickerCategoryList.Count > 0)
                        await _stickerCategories.SaveStickerCategoryToSQLiteAsync(stickerCategoryList);
                    break;

                case "sticker":
                    var stickerService = new StickerService();
                    var stickerList = stickerService.ParseStickers(arr);
                    if (stickerList.Count > 0)
                        await _stickers.SaveStickerToSQLiteAsync(stickerList);
                    break;

                case "wallpaper":
                    var wallpaperService = new WallpaperService();
                    var wallpaperList = wallpaperService.ParseWallpapers(arr);
                    if (wallpaperList.Count > 0)
                        await _wallpapers.SaveWallpaperToSQLiteAsync(wallpaperList);
                    break;

                case "currentuser":
                    var currentUserList = new CurrentUserService().ParseCurrentUsers(arr);
                    if (currentUserList.Count > 0)
                        await _currentUsers.SaveConversationToSQLiteAsync(currentUserList);
                    break;

                // Matches the table name versionIfo from the supported set; the label must keep
                // this spelling to be reached.
                case "versionifo":
                    var versionInfoService = new VersionInfoServices();
                    var versionInfoList = versionInfoService.VersionInfoParsing(arr);
                    if (versionInfoList.Count > 0)
                        await _versionInfos.SaveVersionInfoToSQLiteAsync(versionInfoList);
                    break;

                case "dailylimit":
                    var dailyLimitService = new DailyLimitService();
                    var dailyLimitList = dailyLimitService.ParseDailyLimits(arr);
                    if (dailyLimitList.Count > 0)
                        await _dailyLimits.SaveDailyLimitToSQLiteAsync(dailyLimitList);
                    break;

                // Group-key envelopes
                case "groupkeys":
                    // Group-key rows are parsed by GroupService and saved through the groups
                    // controller.
                    var groupService = new GroupService();
                    var groupKeyList = groupService.ParseGroupKeys(arr);
                    AppDebugLogger.Write("INFO", "ScanSave", $"table=groupKeys -> parsed={groupKeyList.Count}");
                    if (groupKeyList.Count > 0)
                        await _groups.SaveGroupKeysAsync(groupKeyList);
                    break;

                // Per-recipient, per-message delivered/seen/play events
                case "messagedeliveryreports":
                    // Delivery reports are parsed by a static method on the DTO type instead of a
                    // service instance.
                    var reportList = MessageDeliveryReportDto.FromJsonArray(arr);
                    // The save returns a count that is logged beside the parsed count; when
                    // nothing parses the save is skipped and the log reads parsed=0 saved=0.
                    var reportsSaved = reportList.Count > 0 ? await _deliveryReports.SaveReportsAsync(reportList) : 0;
                    AppDebugLogger.Write("INFO", "ScanSave", $"table=messageDeliveryReports -> parsed={reportList.Count} saved={reportsSaved}");
                    break;

                // Reached for any lowered name without a label above; unlike the other branches it
                // writes to the console, not to AppDebugLogger, and saves nothing.
                default:
                    Console.WriteLine("⚠️ Unknown table: " + tableName);
                    break;
            }
        }

        /// <summary>
        /// Array ho to waisa hi lautao; object ho to single-element array me wrap karo.
        /// </summary>
        private JsonElement NormalizeToArray(JsonElement data)
        {
            // An array is returned as is, still backed by the caller's document.
            if (data.ValueKind == JsonValueKind.Array)
                return data;

            // The clone outlives its document, which is disposed here.
            using var doc = JsonDocument.Parse(data.ValueKind == JsonValueKind.Object ? "[" + data.GetRawText() + "]" : "[]"); // undefined/null ka safe fallback
            // For an object such as {"id":1} the text [{"id":1}] is parsed into a one-element
            // array; null, strings, numbers and an uninitialized element become an empty array.
            // Clone gives an element independent of doc, which the using declaration disposes on
            // return, so the result stays valid.
            return doc.RootElement.Clone();
        }
    }
}
