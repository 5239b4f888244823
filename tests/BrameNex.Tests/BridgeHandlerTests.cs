using System.Text.Json;
using BrameNex.Helper;
using BrameNex.Helper.Others;
using BrameNex.Helper.Scan;
using BrameNex.Repository;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BrameNex.Tests
{
    /// <summary>The page's side of the bridge: table saves and actions through the form's own Scan, checks by plain SQL.</summary>
    internal static class Bridge
    {
        // Made on a thread of its own: the window's synchronization context must not catch the tests' awaits.
        private static readonly Lazy<global::BrameNex.BrameNex> _form = new(() =>
        {
            global::BrameNex.BrameNex? form = null;
            var thread = new Thread(() => form = new global::BrameNex.BrameNex());
            thread.Start();
            // Join waits for the constructor, so form is assigned before it is returned.
            thread.Join();
            return form!;
        });
        public static Scan Scan => _form.Value._scan;

        public static Task Save(string table, string json) => Scan.HandleTableSaveAsync(table, JsonDocument.Parse(json).RootElement);

        /// <summary>Runs the action and returns the JSON its reply script `name(json);` carries.</summary>
        public static async Task<JsonElement> Act(string action, string json = "{}")
        {
            string script = "";
            await Scan.HandleActionAsync(action, JsonDocument.Parse(json).RootElement, s => { script = s; return Task.CompletedTask; });
            // A reply `f(1);` has length 5 and '(' at 1, so Substring(2, 1) gives "1", with ")"
            // and ";" cut off. If the handler never replies, script stays empty, open is -1 and
            // Substring throws.
            var open = script.IndexOf('(');
            return JsonDocument.Parse(script.Substring(open + 1, script.Length - open - 3)).RootElement;
        }

        public static List<string?> Sql(string sql)
        {
            using var connection = new SqliteConnection("Data Source=" + CreateDbTables.DbPath);
            connection.Open();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            using var reader = cmd.ExecuteReader();
            var rows = new List<string?>();
            while (reader.Read()) rows.Add(reader.IsDBNull(0) ? null : Convert.ToString(reader.GetValue(0)));
            return rows;
        }

        /// <summary>A data URL of `size` bytes (above the inline limit, so the save moves it to an owned media file).</summary>
        public static (byte[] Bytes, string DataUrl) Png(int size)
        {
            var bytes = new byte[size];
            // The size is the seed, so two calls with the same size give the same bytes; the blob
            // test relies on that to rebuild the expected URL.
            new Random(size).NextBytes(bytes);
            return (bytes, "data:image/png;base64," + Convert.ToBase64String(bytes));
        }

        public static Task SaveImageMessage(string created, string dataUrl) => Save("messages",
            $"{{\"conversationId\":\"c-media\",\"created\":\"{created}\",\"type\":\"image\",\"user\":\"u1\",\"imageBlob\":\"{dataUrl}\"}}");
    }

    public class BridgeHandlerTests
    {
        [Theory]
        [InlineData("conversations", "{\"chatId\":\"c-read\",\"isChatFor\":\"u1\",\"chatContainIDs\":\"u1\",\"creator\":\"u1\",\"created\":\"1\",\"updated\":\"1\",\"mutedAt\":\"\",\"chatPinTime\":\"\"}", "GetConversation", "{}", "c-read")]
        [InlineData("messages", "{\"conversationId\":\"c-read\",\"created\":\"1700000000101\",\"content\":\"hi\",\"user\":\"u1\"}",
            "GetMessagesByConversationId", "{\"conversationId\":\"c-read\"}", "1700000000101")]
        [InlineData("friends", "{\"userNumber\":\"f-read\",\"friendOf\":\"u1\"}", "GetFriend", "{}", "f-read")]
        [InlineData("callLogs", "{\"logId\":41,\"caller\":\"caller-read\",\"status\":\"missed\"}", "GetAllCalls", "{}", "caller-read")]
        [InlineData("user", "{\"userNumber\":\"u-read\",\"udid\":\"d\",\"userName\":\"n\",\"password\":\"p\",\"publicKey\":\"k\"}", "getMyUser", "{}", "u-read")]
        public async Task A_read_returns_the_saved_rows(string table, string row, string action, string data, string expected)
        {
            await Bridge.Save(table, row);
            // The value is quoted, so it must appear as a JSON string in the reply.
            Assert.Contains($"\"{expected}\"", (await Bridge.Act(action, data)).GetRawText());
        }

        [Fact]
        public async Task User_reads_serve_the_stored_pin_web_pin_and_screen_lock_fields()
        {
            await Bridge.Save("user", "{\"userNumber\":\"u-pin\",\"udid\":\"d\",\"userName\":\"n\",\"password\":\"p\",\"publicKey\":\"k\",\"digitPin\":\"2468\",\"pinLength\":6}");
            Assert.Equal("u-pin", (await Bridge.Act("getMyUser")).GetProperty("userNumber").GetString());
            Assert.False((await Bridge.Act("getScreenLockState")).GetProperty("isScreenLocked").GetBoolean());

            // The reads below must see these changes, and the earlier false lock state must not be
            // served again.
            await Bridge.Act("isScreenLocked", "{\"userNumber\":\"u-pin\",\"isScreenLocked\":true}");
            await Bridge.Act("updatePinDisabled", "{\"userNumber\":\"u-pin\",\"isDisabled\":true,\"pinTimeDuration\":\"15\"}");

            var pin = await Bridge.Act("getPinScreenData");
            Assert.Equal("2468", pin.GetProperty("digitPin").GetString());
            Assert.Equal(6, pin.GetProperty("pinLength").GetInt32());
            Assert.True((await Bridge.Act("getScreenLockState")).GetProperty("isScreenLocked").GetBoolean());
            var web = await Bridge.Act("getWebPinTime");
            Assert.True(web.GetProperty("webPinDisabled").GetBoolean());
            Assert.Equal("15", web.GetProperty("webPinTime").GetString());
        }

        [Theory]
        [InlineData("friends", "{\"userNumber\":\"f-ins\",\"friendOf\":\"u1\"}", "SaveFriendsToSQLite",
            "{\"friends\":[{\"userNumber\":\"f-ins\",\"friendOf\":\"u1\",\"userName\":\"new\"}]}", "SELECT userName FROM friends WHERE userNumber='f-ins'", "new")]
        [InlineData("messages", "{\"conversationId\":\"c-upd\",\"created\":\"1700000000201\",\"type\":\"call\",\"user\":\"u1\"}", "hideCallLogsInMessages",
            "{\"conversationId\":\"c-upd\",\"type\":\"call\"}", "SELECT isVisibleInCallLogs FROM messages WHERE created='1700000000201'", "0")]
        [InlineData("friends", "{\"userNumber\":\"f-del\",\"friendOf\":\"u1\"}", "DeleteFriendByUserNumber",
            "{\"userNumber\":\"f-del\"}", "SELECT count(*) FROM friends WHERE userNumber='f-del'", "0")]
        [InlineData("messages", "{\"conversationId\":\"c-sp\",\"created\":\"1700000000301\",\"user\":\"u1\"}", "HandleBubbleMessageExpire",
            "{\"id\":\"1700000000301\",\"convoId\":\"c-sp\"}", "SELECT bubbleMessageTtl FROM messages WHERE created='1700000000301'", "-5")]
        [InlineData("messages", "{\"conversationId\":\"c-ed\",\"created\":\"1700000000311\",\"content\":\"old\",\"user\":\"u1\"}", "UpdateExistingMessage",
            "{\"id\":\"1700000000311\",\"conversationId\":\"c-ed\",\"newMsg\":{\"edited\":true,\"content\":\"new\"}}", "SELECT content || edited FROM messages WHERE created='1700000000311'", "new1")]
        public async Task A_write_of_each_handler_kind_changes_the_store(string table, string row, string action, string data, string sql, string expected)
        {
            await Bridge.Save(table, row);
            // The value must differ before the action, so the row save alone cannot make the test
            // pass.
            Assert.NotEqual(expected, Bridge.Sql(sql).Single());
            await Bridge.Act(action, data);
            Assert.Equal(expected, Bridge.Sql(sql).Single());
        }

        [Fact]
        public async Task Identical_in_flight_reads_share_one_query()
        {
            await Bridge.SaveImageMessage("1700000000401", Bridge.Png(1 << 20).DataUrl);
            var data = JsonDocument.Parse("{\"messageId\":1700000000401,\"callbackId\":\"cb1\"}").RootElement;
            var other = JsonDocument.Parse("{\"callbackId\":\"cb2\",\"messageId\":1700000000401}").RootElement;

            // Both queries start before either is awaited. The payloads differ in key order and
            // callbackId, yet they must get the same result instance.
            var first = Bridge.Scan.QueryAsync("FetchBlobInternal", data);
            var second = Bridge.Scan.QueryAsync("FetchBlobInternal", other);
            var shared = await first;
            Assert.StartsWith("data:image/png;base64,", (string)shared!);
            Assert.Same(shared, await second);
            // Once the first read has finished, the same payload runs a new query.
            Assert.NotSame(shared, await Bridge.Scan.QueryAsync("FetchBlobInternal", data));
        }

        [Fact]
        public async Task A_read_after_a_change_outside_the_bridge_serves_the_new_row()
        {
            await Bridge.Save("friends", "{\"userNumber\":\"f-fresh\",\"friendOf\":\"u1\",\"userName\":\"old\"}");
            Assert.Contains("\"old\"", (await Bridge.Act("GetFriend")).GetRawText());
            // The row is changed behind the bridge, so the next read must not serve the row it saw
            // before.
            Bridge.Sql("UPDATE friends SET userName='new' WHERE userNumber='f-fresh'");
            Assert.Contains("\"new\"", (await Bridge.Act("GetFriend")).GetRawText());
        }

        [Theory]
        [InlineData("plain")]
        [InlineData("{bad")]
        public async Task SaveVideos_of_a_plain_or_malformed_string_stores_one_default_video(string videos)
        {
            // The string is neither an array nor valid JSON, yet the action reports true and
            // stores one row.
            Assert.True((await Bridge.Act("SaveVideos", $"{{\"videos\":\"{videos}\"}}")).GetBoolean());
            Assert.Equal(new[] { "1" }, Bridge.Sql("SELECT count(*) FROM videos WHERE MsgCreated=''"));
        }

        [Fact]
        public async Task A_blob_read_by_created_serves_the_new_image_after_the_media_changes()
        {
            var read = "{\"messageId\":1700000000411}";
            await Bridge.SaveImageMessage("1700000000411", Bridge.Png(1000).DataUrl);
            // Png(1000) is rebuilt here, and the fixed seed makes it match the saved URL.
            Assert.Equal(Bridge.Png(1000).DataUrl, (await Bridge.Act("GetBlobFromMessageStore", read)).GetString());
            // The created value stays the same but the image is new, so the read by messageId must
            // follow the change.
            await Bridge.SaveImageMessage("1700000000411", Bridge.Png(1001).DataUrl);
            Assert.Equal(Bridge.Png(1001).DataUrl, (await Bridge.Act("GetBlobFromMessageStore", read)).GetString());
        }

        [Fact]
        public async Task A_second_current_user_replaces_the_first()
        {
            await Bridge.Act("SaveConversationToSQLite", "{\"currentUsers\":[{\"CurrentUserName\":\"ann\"}]}");
            // The second save must replace the current user, not add a second one.
            await Bridge.Act("SaveConversationToSQLite", "{\"currentUsers\":[{\"CurrentUserName\":\"bob\"}]}");
            Assert.Equal("bob", (await Bridge.Act("GetCurrentUser")).GetString());
        }

        [Fact]
        public async Task Unknown_action_replies_null_and_a_failing_getMyUser_its_error()
        {
            // An unknown action still replies, with JSON null.
            Assert.Equal(JsonValueKind.Null, (await Bridge.Act("noSuchAction")).ValueKind);

            await Bridge.Save("user", "{\"userNumber\":\"u-bad\",\"udid\":\"d\",\"userName\":\"n\",\"password\":\"p\",\"publicKey\":\"k\"}");
            // 99,999,999,999 is above Int32.MaxValue (2,147,483,647); the test expects getMyUser
            // to fail on this row.
            Bridge.Sql("UPDATE user SET wrongCount=99999999999 WHERE userNumber='u-bad'");
            // The cache is dropped so the read goes to the store instead of serving a cached user.
            UserCache.Invalidate();
            // The row is removed and the cache dropped even when an assert fails, since every test
            // shares one database and one form.
            try
            {
                var reply = await Bridge.Act("getMyUser");
                Assert.False(reply.GetProperty("Success").GetBoolean());
                Assert.Equal("getMyUser", reply.GetProperty("action").GetString());
                Assert.False(string.IsNullOrEmpty(reply.GetProperty("error").GetString()));
            }
            finally { Bridge.Sql("DELETE FROM user WHERE userNumber='u-bad'"); UserCache.Invalidate(); }
        }

        [Fact]
        public async Task SaveUserTo_saves_the_user_and_the_next_read_serves_it()
        {
            await Bridge.Act("getMyUser"); // fills the cache with the user before
            Assert.True((await Bridge.Act("saveUserTo",
                "{\"userNumber\":\"u-saveto\",\"udid\":\"d\",\"userName\":\"n\",\"password\":\"p\",\"publicKey\":\"k\"}")).GetBoolean());
            Assert.Equal(new[] { "n" }, Bridge.Sql("SELECT userName FROM user WHERE userNumber='u-saveto'"));
            // This must be the saved user, not the one cached by the first read.
            Assert.Equal("u-saveto", (await Bridge.Act("getMyUser")).GetProperty("userNumber").GetString());
        }

        // With no folder picker the save goes to Downloads (Mono reads the home folder at start, so not the test home).
        [Fact]
        public async Task SaveToDownloads_writes_the_media_file_into_Downloads()
        {
            var (bytes, url) = Bridge.Png(3000);
            await Bridge.SaveImageMessage("1700000000501", url);
            // A fresh name means no file already in Downloads can be taken for the result.
            var name = Guid.NewGuid().ToString("N") + ".png";
            var path = (await Bridge.Act("saveToDownloads",
                $"{{\"messageId\":1700000000501,\"created\":\"1700000000501\",\"type\":\"image\",\"fileName\":\"{name}\"}}")).GetString();
            try
            {
                Assert.Equal(Path.Combine(MessageRepository.GetDownloadsFolder(), name), path);
                Assert.Equal(bytes, File.ReadAllBytes(path));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public async Task SaveToDownloads_of_a_remote_video_row_serves_the_native_cache_bytes()
        {
            // The test expects the saved file to hold the bytes put in the native cache below, not
            // anything from the row's URL.
            await Bridge.Act("SaveVideos", "{\"videos\":[{\"msgCreated\":\"1700000000511\",\"content\":\"{\\\"url\\\":\\\"https://example.org/v\\\",\\\"key\\\":\\\"00\\\"}\"}]}");
            Bridge.Sql("UPDATE videos SET MimeType='video/mp4' WHERE MsgCreated='1700000000511'");
            var bytes = Bridge.Png(4000).Bytes;
            NativeVideoStream.Put("1700000000511", bytes, "video/mp4");
            var name = Guid.NewGuid().ToString("N") + ".mp4";
            var path = (await Bridge.Act("saveToDownloads",
                $"{{\"messageId\":1700000000511,\"created\":\"1700000000511\",\"type\":\"video\",\"fileName\":\"{name}\"}}")).GetString();
            try { Assert.Equal(bytes, File.ReadAllBytes(path)); }
            finally { if (path != null) File.Delete(path); }
        }

        [Fact]
        public async Task CancelSave_stops_a_save_in_progress_and_removes_the_partial_file()
        {
            await Bridge.SaveImageMessage("1700000000601", Bridge.Png(1 << 20).DataUrl);
            var progress = 0;
            var name = Guid.NewGuid().ToString("N") + ".png";
            // Each progress script counts and cancels the save. The test expects a null reply, one
            // or two progress calls and no file left behind.
            global::BrameNex.BrameNex.ExecuteOnMainWindow = js => { progress++; InsertActionHandler.CancelSave("1700000000601"); };
            // The hook is set back to null afterwards, so later saves are not cancelled.
            try
            {
                var reply = await Bridge.Act("saveToDownloads",
                    $"{{\"messageId\":1700000000601,\"created\":\"1700000000601\",\"type\":\"image\",\"fileName\":\"{name}\"}}");
                Assert.Equal(JsonValueKind.Null, reply.ValueKind);
                Assert.InRange(progress, 1, 2);
                Assert.False(File.Exists(Path.Combine(MessageRepository.GetDownloadsFolder(), name)));
            }
            finally { global::BrameNex.BrameNex.ExecuteOnMainWindow = null; }
        }
    }
}
