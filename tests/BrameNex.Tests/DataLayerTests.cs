using BrameNex.Helper;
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
        [InlineData("versionIfo", "{{\"version\":{0}}}", "SELECT version FROM versionInfo", "12", "12")]
        [InlineData("dailyLimit", "{{\"userNumber\":\"u-dl\",\"limitType\":\"chat\",\"date\":\"2024-01-01\",\"maxLimit\":{0}}}", "SELECT maxLimit FROM dailyLimits WHERE userNumber='u-dl'", "10", "20")]
        [InlineData("groupKeys", "[{{\"created\":\"k-dl\",\"groupId\":\"g-dl\",\"secretKey\":\"{0}\"}}]", "SELECT secretKey FROM groupKeys WHERE groupId='g-dl'", "s1", "s2")]
        [InlineData("messageDeliveryReports", "[{{\"messageId\":\"m1\",\"chatId\":\"c-dl\",\"userNumber\":\"u2\",\"status\":\"seen\",\"dateAdded\":\"{0}\"}}]",
            "SELECT dateAdded FROM messageDeliveryReports WHERE messageId='m1'", "1", "2")]
        public async Task A_table_row_is_saved_and_a_second_save_updates_it(string table, string row, string sql, string first, string second)
        {
            await Bridge.Save(table, string.Format(row, first));
            Assert.Equal(new[] { first }, Bridge.Sql(sql));
            await Bridge.Save(table, string.Format(row, second));
            Assert.Equal(new[] { second }, Bridge.Sql(sql));
        }

        [Theory]
        [InlineData("ClearAllTables")]
        [InlineData("wipeUserData")]
        public async Task Clear_and_wipe_empty_every_table_and_wipe_deletes_owned_media(string action)
        {
            await Bridge.Save("friends", "{\"userNumber\":\"f-clear\",\"friendOf\":\"u1\"}");
            await Bridge.SaveImageMessage("1700000000901", Bridge.Png(2000).DataUrl);
            var images = Path.Combine(MediaBlobStore.MediaRoot, "Images");
            Assert.NotEmpty(Directory.GetFiles(images));

            var reply = await Bridge.Act(action);

            var tables = Bridge.Sql("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'");
            Assert.Contains("garritoWallpapers", tables);
            Assert.All(tables, t => Assert.Equal("0", Bridge.Sql($"SELECT count(*) FROM \"{t}\"").Single()));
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
