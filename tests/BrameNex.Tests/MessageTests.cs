using System.Diagnostics;
using System.Text.Json;
using BrameNex.Controllers;
using BrameNex.Helper;
using BrameNex.Model;
using BrameNex.Repository;
using BrameNex.Services;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace BrameNex.Tests
{
    public class MessageTests
    {
        private static readonly AppDbContextFactory Factory = new(new CreateDbTables());
        private readonly MessageController _messages = new(new MessageRepository(Factory));

        /// <summary>
        /// extra is appended after content as it is, so it must begin with a comma. It may repeat a
        /// key written earlier, such as user.
        /// </summary>
        private static string Msg(string conv, string created, string extra = "")
            => $"{{\"conversationId\":\"{conv}\",\"created\":\"{created}\",\"user\":\"bob\",\"type\":\"text\",\"content\":\"hi {created}\"{extra}}}";

        /// <summary>The "messages" table save TableSaveHandler does: ParseMessages, then the controller's save.</summary>
        private async Task SaveAsync(params string[] messages)
        {
            using var doc = JsonDocument.Parse("[" + string.Join(",", messages) + "]");
            // Saving goes through ParseMessages as the table save does, so the parsing rules are
            // tested along with the storage.
            await _messages.SaveMessagesToSQLiteAsync(new MessageService().ParseMessages(doc.RootElement));
        }

        private static async Task<Message> RowAsync(string created)
        {
            await using var ctx = await Factory.CreateContextAsync();
            return await ctx.Messages.AsNoTracking().SingleAsync(m => m.Created == created);
        }

        [Fact]
        public async Task Messages_table_save_stores_rows_and_a_second_save_merges()
        {
            // messageDeliveryReport is a JSON string. A second save of 1001 replaces the content
            // but merges the reports, so ann and cy are both kept.
            await SaveAsync(Msg("save", "1001", ",\"messageDeliveryReport\":\"{\\\"ann\\\":\\\"seen\\\"}\""), Msg("save", "1002"));
            await SaveAsync(Msg("save", "1001", ",\"content\":\"edited\",\"messageDeliveryReport\":\"{\\\"cy\\\":\\\"delivered\\\"}\""));

            Assert.Equal(2, await _messages.GetMessageCount("save"));
            var row = await RowAsync("1001");
            Assert.Equal("edited", row.Content);
            Assert.Equal("{\"ann\":\"seen\",\"cy\":\"delivered\"}", row.MessageDeliveryReport);
        }

        [Fact]
        public async Task Reads_by_conversation_page_back_from_the_newest()
        {
            // This saves 25 messages, created 2000 to 2024.
            await SaveAsync(Enumerable.Range(0, 25).Select(i => Msg("page", (2000 + i).ToString())).ToArray());

            Assert.Equal(25, (await _messages.GetMessagesByConversationIdAsync("page")).Count());
            // Offset 0 returns the newest 20 (2005 to 2024) and offset 20 returns the remaining 5
            // (2000 to 2004), each in ascending order.
            var first = (await _messages.getMessagesByConversationIdPaginated("page", 0)).Select(m => m.created).ToList();
            var second = (await _messages.getMessagesByConversationIdPaginated("page", 20)).Select(m => m.created).ToList();
            Assert.Equal(Enumerable.Range(2005, 20).Select(i => i.ToString()), first);
            Assert.Equal(Enumerable.Range(2000, 5).Select(i => i.ToString()), second);
            Assert.Equal("2024", (await _messages.GetLastMessageByConversationIdAsync("page")).created);
        }

        [Fact]
        public async Task Unread_counts_follow_seen_from_app_and_mark_as_read()
        {
            await SaveAsync(Msg("unread", "3001"), Msg("unread", "3002"), Msg("unread", "3003", ",\"isBubbleMsgSeen\":true"),
                Msg("unread", "3004", ",\"user\":\"me\",\"isMine\":true"));

            // Only 3001 and 3002 count as unread, because 3003 is a seen bubble and 3004 is mine.
            Assert.Equal(2, await _messages.GetUnreadCounts("unread", "me"));
            Assert.Equal(2, (await _messages.GetUnreadCount("unread", "me")).Length);
            // Seen-from-app on 3001 leaves 1 unread. Mark-as-read then updates that last row, and
            // the conversation drops out of the counts map.
            await _messages.HandleSeenFromAppAsync("unread", "3001");
            Assert.Equal(1, (await _messages.GetAllUnreadCountsAsync("me"))["unread"]);
            Assert.Equal(1, await _messages.MarkMessagesAsReadAsync("unread", "me"));
            Assert.False((await _messages.GetAllUnreadCountsAsync("me")).ContainsKey("unread"));
        }

        [Fact]
        public async Task Delivered_sent_and_not_delivered_statuses_are_stored()
        {
            await SaveAsync(new[] { "4001", "4002", "4003" }.Select(c => Msg("status", c, ",\"isMine\":true")).ToArray());

            // Delivering up to 4002 marks 4001 and 4002 but leaves 4003 alone.
            var delivered = (await _messages.UpdateDeliveredMessageStatusAndReturnAsync("status", 4002)).Select(m => m.created);
            Assert.Equal(new[] { "4001", "4002" }, delivered.OrderBy(c => c));
            Assert.Equal(1, await _messages.UpdateSentMessageStatusAsync("4003"));
            Assert.True((await RowAsync("4003")).IsMsgSent);
            // The not-delivered update returns the string "true". It clears the sent flag and
            // marks the media delivery as failed.
            Assert.Equal("true", await _messages.UpdateMessageNotDeliveredStatus("status", "4003"));
            var failed = await RowAsync("4003");
            Assert.True(failed.IsMsgSent == false && failed.IsMediaDeliveryFailed && failed.IsMessageDelivered != true);
        }

        [Fact]
        public async Task Reaction_update_replaces_the_reactions()
        {
            await SaveAsync(Msg("react", "5001", ",\"reactions\":\"[]\""));
            await _messages.UpdateMessageReactionsByIdAsync("5001", "text", "[{\"u\":\"bob\",\"r\":\"+1\"}]");
            Assert.Equal("[{\"u\":\"bob\",\"r\":\"+1\"}]", (await _messages.GetMessageByIdAsync("5001")).reactions);
        }

        [Fact]
        public async Task View_once_open_by_the_friend_is_stored_once()
        {
            // The duration "7" must end up in RecDuration when the friend opens the view-once
            // message.
            await SaveAsync(Msg("once", "6001", ",\"duration\":\"7\""));
            Assert.True(await _messages.MarkViewOnceOpenedAsync("6001", true, null));
            var row = await RowAsync("6001");
            Assert.True(row.IsMediaOpenFriend == true && row.PlayStatus == true);
            Assert.Equal("7", row.RecDuration);
        }

        [Fact]
        public async Task Bubble_timer_starts_and_the_bubble_expires()
        {
            await SaveAsync(Msg("bubble", "7001", ",\"messageType\":\"bubble\",\"duration\":\"10\""));
            // Starting the timer sets the TTL to 0, which makes the bubble eligible for the sweep.
            // Expiry then marks it closed with a TTL of -5.
            Assert.True(await _messages.StartBubbleMessageTimerAsync("7001", "bubble", "7001"));
            Assert.Equal(0, (await RowAsync("7001")).BubbleMessageTtl);
            Assert.Contains(await _messages.GetBubbleMessagesForSweepAsync(), b => b.created == "7001");

            await _messages.HandleBubbleMessageExpireAsync("7001", "bubble");
            var row = await RowAsync("7001");
            Assert.True(row.IsMediaClosed == true && row.BubbleMessageTtl == -5);
        }

        [Fact]
        public async Task Delete_by_id_and_by_conversation()
        {
            await SaveAsync(Msg("del", "8001"), Msg("del", "8002"), Msg("del", "8003"));
            Assert.True(await _messages.DeleteMessageByIdAsync("8001"));
            Assert.Equal(2, await _messages.GetMessageCount("del"));
            await _messages.DeleteMessagesByConversationIdsAsync("del");
            Assert.Equal(0, await _messages.GetMessageCount("del"));
        }

        [Fact]
        public async Task Saved_media_is_encrypted_read_back_and_removed_with_its_message()
        {
            // These are 300 bytes, because (byte)i wraps after 255.
            var png = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            var path = await _messages.SaveImageToFolderAsync("data:image/png;base64," + Convert.ToBase64String(png), "pic.png", "image");
            Assert.Equal("/media/Images/pic.png", path);
            var file = Path.Combine(MediaBlobStore.MediaRoot, "Images", "pic.png");
            // The stored file differs from the input, so the media is not stored as plain bytes.
            Assert.NotEqual(png, File.ReadAllBytes(file));

            await SaveAsync(Msg("media", "9001", $",\"type\":\"image\",\"imageBlob\":\"{path}\""));
            var id = (await RowAsync("9001")).Id;
            // Reading the blob back must give the original bytes as a data URL, and the copy saved
            // to downloads must match them too.
            Assert.Equal("data:image/png;base64," + Convert.ToBase64String(png), await _messages.GetBlobFromMessageStoreAsync(id));
            var saved = await _messages.SaveMediaToDownloadsAsync(id, "9001", "image", "pic.png", targetFolder: TestHome.Root);
            Assert.Equal(png, File.ReadAllBytes(saved));

            await _messages.DeleteMessagesByConversationIdsAsync("media");
            Assert.Equal(0, await _messages.GetMessageCount("media"));
            // Deleting the conversation also removes the message's media file.
            Assert.False(File.Exists(file));
        }

        [Fact]
        public async Task Video_is_converted_to_mp4_and_its_thumbnail_stored_encrypted()
        {
            var video = Path.Combine(TestHome.Root, "clip.avi");
            // ffmpeg must be on PATH. It writes a 1 s, 64x48 MPEG-4 AVI to convert.
            using (var p = Process.Start(new ProcessStartInfo("ffmpeg",
                $"-y -loglevel error -f lavfi -i testsrc=size=64x48:rate=10 -t 1 -c:v mpeg4 \"{video}\"") { UseShellExecute = false })!)
                p.WaitForExit();
            await _messages.SaveVideosAsync(new[] { new Video { MsgCreated = "9101", Content = "data:video/x-msvideo;base64," + Convert.ToBase64String(File.ReadAllBytes(video)) } });
            await SaveAsync(Msg("video", "9101", ",\"type\":\"video\""));

            var thumb = await _messages.RegenerateVideoThumbnailAsync("9101");
            Assert.True(thumb.ok, thumb.previewPath);
            var row = await RowAsync("9101");
            Assert.Equal("/media/Thumbnails/thumb_9101.jpg", row.ImageBlob);
            Assert.Equal(thumb.thumbPath, await _messages.GetBlobFromMessageStoreAsync(row.Id));

            var converted = await _messages.ConvertVideoForPlaybackAsync("9101");
            Assert.True(converted.ok, converted.playbackPath);
            var mp4 = Convert.FromBase64String((await _messages.GetVideoByMsgCreatedAsync("9101")).content.Split(',')[1]);
            // An MP4 file carries "ftyp" at byte offset 4.
            Assert.Equal("ftyp", System.Text.Encoding.ASCII.GetString(mp4, 4, 4));
        }

        [Fact]
        public void Aes_gcm_decrypts_known_vectors_and_rejects_a_bad_tag()
        {
            static byte[] Hex(string h) => Enumerable.Range(0, h.Length / 2).Select(i => Convert.ToByte(h.Substring(i * 2, 2), 16)).ToArray();
            var key = Hex("feffe9928665731c6d6a8f9467308308");
            var nist = Hex("42831ec2217774244b7221b784d0d49ce3aa212f2c02a4e035c17e2329aca12e21d514b25466931c7d8f6a5aac84aa051ba30b396a0aac973d58e091473f59854d5c2af327cd64a62cf35abd2ba6fab4");
            // A 12-byte IV and a 16-byte IV go down different decrypt paths, so both are checked
            // against fixed expected output.
            Assert.Equal(Hex("d9313225f88406e5a55909c5aff5269a86a7a9531534f7da2e4c303d8a318a721c3c0c95956809532fcf0e2449a6b525b16aedf5aa0de657ba637b391aafd255"),
                AesGcmAnyIv.Decrypt(key, Hex("cafebabefacedbaddecaf888"), nist));
            var iv16 = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
            Assert.Equal("sixteen-byte iv path, 37 bytes long!", System.Text.Encoding.ASCII.GetString(AesGcmAnyIv.Decrypt(key, iv16,
                Hex("396b6cceec711cb4cb60894604ba1b7642e3364438724945101cbe8cf6f1df3ae1c5819974cb7b584959bd9898a7580c52c18b46"))));

            // Flipping a bit in the last byte breaks the tag, and Decrypt must then return null
            // instead of throwing.
            nist[nist.Length - 1] ^= 1;
            Assert.Null(AesGcmAnyIv.Decrypt(key, Hex("cafebabefacedbaddecaf888"), nist));
        }
    }
}
