using BrameNex.Helper;
using System.Text.Json;
using Xunit;

namespace BrameNex.Tests
{
    /// <summary>The page's table saves through the form's Scan, read back from the SQLite file.</summary>
    public class DataLayerTests
    {
        // Each row is saved with {0} = first (the conversation without its optional columns), then again with {0} = second: one row holding second must remain.
        [Theory]
        [InlineData("settings", "{{\"settingName\":\"theme\",\"settingFor\":\"u1\",\"settingValue\":\"{0}\"}}", "SELECT settingValue FROM settings WHERE settingName='theme'", "dark", "light")]
        [InlineData("user", "{{\"userNumber\":\"u-dl\",\"udid\":\"d\",\"userName\":\"{0}\",\"password\":\"p\",\"publicKey\":\"k\"}}", "SELECT userName FROM user WHERE userNumber='u-dl'", "ann", "bob")]
        [InlineData("userDevices", "{{\"id\":3,\"deviceUdid\":\"dev-1\",\"deviceName\":\"{0}\"}}", "SELECT deviceName FROM userDevices WHERE deviceUdid='dev-1'", "pc", "laptop")]
        [InlineData("conversations", "{{\"chatId\":\"c-dl\",\"isChatFor\":\"u1\",\"updated\":\"1\",\"groupName\":\"{0}\"}}", "SELECT groupName FROM conversations WHERE chatId='c-dl'", "g1", "g2")]
        [InlineData("messages", "{{\"conversationId\":\"c-dl\",\"created\":\"1700000000001\",\"user\":\"u1\",\"content\":\"{0}\"}}", "SELECT content FROM messages WHERE created='1700000000001'", "hi", "hey")]
        [InlineData("callLogs", "{{\"logId\":7,\"caller\":\"u2\",\"status\":\"{0}\"}}", "SELECT status FROM callLogs WHERE logId=7", "missed", "answered")]
        [InlineData("friends", "{{\"userNumber\":\"f-dl\",\"friendOf\":\"u1\",\"userName\":\"{0}\"}}", "SELECT userName FROM friends WHERE userNumber='f-dl'", "cy", "dee")]
        [InlineData("groupNote", "[{{\"id\":5,\"groupId\":\"g-dl\",\"content\":\"{0}\"}}]", "SELECT content FROM groupNotes WHERE groupId='g-dl'", "n1", "n2")]
        [InlineData("stickerCategory", "{{\"categoryCode\":\"cat-dl\",\"categoryName\":\"{0}\"}}", "SELECT categoryName FROM stickerCategories WHERE categoryCode='cat-dl'", "fun", "sad")]
        [InlineData("sticker", "{{\"stickerCode\":\"st-dl\",\"categoryCode\":\"cat-dl\",\"stickerName\":\"{0}\"}}", "SELECT stickerName FROM stickers WHERE stickerCode='st-dl'", "cat", "dog")]
        [InlineData("wallpaper", "{{\"id\":9,\"chatId\":\"c-dl\",\"isWallpaperFor\":\"u1\",\"fileName\":\"{0}\"}}", "SELECT fileName FROM wallpapers WHERE chatId='c-dl'", "a.png", "b.png")]
        [InlineData("currentUser", "{{\"CurrentUserName\":\"{0}\"}}", "SELECT currentUser FROM currentUsers", "ann", "bob")]
        [InlineData("versionIfo", "{{\"version\":{0}}}", "SELECT version FROM versionInfo", "12", "12")]
        [InlineData("dailyLimit", "{{\"userNumber\":\"u-dl\",\"limitType\":\"chat\",\"date\":\"2024-01-01\",\"maxLimit\":{0}}}", "SELECT maxLimit FROM dailyLimits WHERE userNumber='u-dl'", "10", "20")]
        [InlineData("groupKeys", "[{{\"created\":\"k-dl\",\"groupId\":\"g-dl\",\"secretKey\":\"{0}\"}}]", "SELECT secretKey FROM groupKeys WHERE groupId='g-dl'", "s1", "s2")]
        [InlineData("messageDeliveryReports", "[{{\"messageId\":\"m1\",\"chatId\":\"c-dl\",\"userNumber\":\"u2\",\"status\":\"seen\",\"dateAdded\":\"{0}\"}}]",
            "SELECT dateAdded FROM messageDeliveryReports WHERE messageId='m1'", "1", "2")]
        public async Task A_table_row_is_saved_and_a_second_save_updates_it(string table, string row, string sql, string first, string second)
        {
            // The first save inserts a row and the second save with the same key must update it. A
            // one-item result shows that no duplicate row was added. For versionIfo the value is
            // also the key, so both saves use 12.
            await Bridge.Save(table, string.Format(row, first));
            Assert.Equal(new[] { first }, Bridge.Sql(sql));
            await Bridge.Save(table, string.Format(row, second));
            Assert.Equal(new[] { second }, Bridge.Sql(sql));
        }

        [Theory]
        [InlineData("dailyLimit", "[null,3,\"x\",{\"userNumber\":\"u-odd\",\"limitType\":\"chat\",\"date\":\"2024-01-02\",\"maxLimit\":5}]", "SELECT maxLimit FROM dailyLimits WHERE userNumber='u-odd'", "5")]
        [InlineData("friends", "[7,{\"userNumber\":\"f-odd\",\"friendOf\":\"u1\",\"userName\":\"odd\"}]", "SELECT userName FROM friends WHERE userNumber='f-odd'", "odd")]
        [InlineData("messages", "{\"conversationId\":\"c-odd\",\"created\":\"1700000000801\",\"user\":\"u1\",\"duration\":12.5}", "SELECT duration FROM messages WHERE created='1700000000801'", "12.5")]
        public async Task A_payload_with_a_non_object_item_or_a_fractional_duration_still_saves_its_rows(string table, string json, string sql, string expected)
        {
            // Non-object items in an array (null, 3, "x", 7) are skipped without failing the rest
            // of the batch. A fractional duration is stored as given, 12.5.
            await Bridge.Save(table, json);
            Assert.Equal(new[] { expected }, Bridge.Sql(sql));
        }

        [Fact]
        public async Task A_conversation_save_updates_only_its_user_row_and_an_unmute_lifts_only_an_expired_mute()
        {
            // A conversation row is keyed by chatId together with isChatFor, so the u2 update
            // changes g2 to g3 and leaves u1's g1 row alone.
            await Bridge.Save("conversations", "[{\"chatId\":\"c-two\",\"isChatFor\":\"u1\",\"updated\":\"1\",\"groupName\":\"g1\"},{\"chatId\":\"c-two\",\"isChatFor\":\"u2\",\"updated\":\"1\",\"groupName\":\"g2\"}]");
            await Bridge.Save("conversations", "{\"chatId\":\"c-two\",\"isChatFor\":\"u2\",\"updated\":\"2\",\"groupName\":\"g3\"}");
            Assert.Equal(new[] { "u1g1", "u2g3" }, Bridge.Sql("SELECT isChatFor || groupName FROM conversations WHERE chatId='c-two' ORDER BY isChatFor"));

            // mutedAt is one hour ago. A 60000 ms (1 minute) mute has therefore expired and a
            // 7200000 ms (2 hour) mute has not. The unmute clears only the first, to "0 0", while
            // the live mute keeps 1 and its duration.
            var hourAgo = DateTimeOffset.UtcNow.AddHours(-1).ToUnixTimeMilliseconds();
            foreach (var (chatId, duration) in new[] { ("c-expired", 60000), ("c-muted", 7200000) })
            {
                await Bridge.Save("conversations", $"{{\"chatId\":\"{chatId}\",\"isChatFor\":\"u1\",\"updated\":\"1\",\"isMuted\":true,\"mutedAt\":\"{hourAgo}\",\"mutedDuration\":{duration}}}");
                await Bridge.Save("conversations", $"{{\"chatId\":\"{chatId}\",\"isChatFor\":\"u1\",\"updated\":\"2\",\"isMuted\":false,\"mutedDuration\":0}}");
            }
            Assert.Equal(new[] { "c-expired 0 0", "c-muted 1 7200000" },
                Bridge.Sql("SELECT chatId || ' ' || isMuted || ' ' || mutedDuration FROM conversations WHERE chatId IN ('c-expired','c-muted') ORDER BY chatId"));
        }

        [Fact]
        public async Task A_batch_repeating_a_new_key_stores_one_row()
        {
            // When a batch repeats a key that is not stored yet, it must produce one row. For
            // conversations the later item wins, giving updated 2.
            await Bridge.Save("versionIfo", "[{\"version\":21},{\"version\":21}]");
            await Bridge.Save("conversations", "[{\"chatId\":\"c-dup\",\"isChatFor\":\"u1\",\"updated\":\"1\"},{\"chatId\":\"c-dup\",\"isChatFor\":\"u1\",\"updated\":\"2\"}]");
            Assert.Equal(new[] { "1" }, Bridge.Sql("SELECT count(*) FROM versionInfo WHERE version=21"));
            Assert.Equal(new[] { "2" }, Bridge.Sql("SELECT updated FROM conversations WHERE chatId='c-dup'"));
        }

        [Fact]
        public async Task A_catalogue_refresh_keeps_a_stickers_download_path_and_use()
        {
            // A catalogue save that lacks local fields must not wipe the stored path, the download
            // flag, sentCount or lastSent. Only the name changes, from a to b.
            await Bridge.Save("sticker", "{\"stickerCode\":\"st-loc\",\"stickerName\":\"a\",\"stickerPath\":\"/s/a.webp\",\"isDownloaded\":true,\"sentCount\":3,\"lastSent\":\"5\"}");
            await Bridge.Save("sticker", "{\"stickerCode\":\"st-loc\",\"stickerName\":\"b\"}");
            Assert.Equal(new[] { "b /s/a.webp 1 3 5" },
                Bridge.Sql("SELECT stickerName || ' ' || stickerPath || ' ' || isDownloaded || ' ' || sentCount || ' ' || lastSent FROM stickers WHERE stickerCode='st-loc'"));
        }

        [Fact]
        public async Task DeleteParticipantMessages_removes_that_users_messages_and_the_conversation()
        {
            await Bridge.Save("conversations", "{\"chatId\":\"c-grp\",\"isChatFor\":\"u1\",\"updated\":\"1\",\"users\":\"u1,u2\"}");
            await Bridge.Save("messages", "[{\"conversationId\":\"c-grp\",\"created\":\"1700000000701\",\"user\":\"u1\"},{\"conversationId\":\"c-grp\",\"created\":\"1700000000702\",\"user\":\"u2\"}]");
            // Removing u2 deletes u2's messages and also the conversation row, while u1's message
            // stays.
            await Bridge.Act("deleteParticipantMessages", "{\"user\":\"u2\",\"chatId\":\"c-grp\"}");
            Assert.Equal(new[] { "u1" }, Bridge.Sql("SELECT user FROM messages WHERE conversationId='c-grp'"));
            Assert.Equal(new[] { "0" }, Bridge.Sql("SELECT count(*) FROM conversations WHERE chatId='c-grp'"));
        }

        [Theory]
        [InlineData("ClearAllTables")]
        [InlineData("wipeUserData")]
        public async Task Clear_and_wipe_empty_every_table_and_wipe_deletes_owned_media(string action)
        {
            await Bridge.Save("friends", "{\"userNumber\":\"f-clear\",\"friendOf\":\"u1\"}");
            // This saves an image message so that an owned media file exists under Images before
            // the clear.
            await Bridge.SaveImageMessage("1700000000901", Bridge.Png(2000).DataUrl);
            await Bridge.Save("user", "{\"userNumber\":\"u-wipe\",\"udid\":\"d\",\"userName\":\"n\",\"password\":\"p\",\"publicKey\":\"k\"}");
            // The user row is confirmed to exist first, so the later null from getMyUser shows
            // that the clear removed it.
            Assert.Equal("u-wipe", (await Bridge.Act("getMyUser")).GetProperty("userNumber").GetString());
            var images = Path.Combine(MediaBlobStore.MediaRoot, "Images");
            Assert.NotEmpty(Directory.GetFiles(images));

            var reply = await Bridge.Act(action);

            // Tables are listed from sqlite_master so that every table is checked, including
            // garritoWallpapers.
            var tables = Bridge.Sql("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'");
            Assert.Contains("garritoWallpapers", tables);
            Assert.All(tables, t => Assert.Equal("0", Bridge.Sql($"SELECT count(*) FROM \"{t}\"").Single()));
            Assert.Equal(JsonValueKind.Null, (await Bridge.Act("getMyUser")).ValueKind);
            // ClearAllTables replies with a plain true. wipeUserData replies with an object whose
            // tablesCleared equals the table count, and it also deletes the media files.
            if (action == "ClearAllTables")
                Assert.True(reply.GetBoolean());
            else
            {
                Assert.True(reply.GetProperty("success").GetBoolean());
                Assert.Equal(tables.Count, reply.GetProperty("tablesCleared").GetInt32());
                Assert.Empty(Directory.GetFiles(images));
            }
        }
    }
}
