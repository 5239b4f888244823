using BrameNex.Helper.DTO;
using BrameNex.Model;

namespace BrameNex.IRepository
{
	/// <summary>
	/// Storage contract for messages and their media, as MessageController uses it; most calls key
	/// a message by its Created value.
	/// </summary>
	public interface IMessageRepository
	{
		Task SaveMessagesToSQLiteAsync(List<Message> messages);
		Task<List<MessageDto>> GetMessages();
		Task<UnreadMessagesDto> GetUnreadCount(string chatId, string currentUser);
		Task<int> GetUnreadCounts(string chatId, string currentUser);
		Task<Dictionary<string, int>> GetAllUnreadCountsAsync(string currentUser);
		Task<int> GetMessageCount(string chatId);
		Task<int> MarkMessagesAsReadAsync(string chatId, string currentUser);
		Task<object> HandleSeenFromAppAsync(string conversationId, string created);
		Task<IEnumerable<MessageDto>> GetMessagesByConversationIdAsync(string conversationId);
		/// <summary>
		/// Paged overload: limit rows starting after offset rows.
		/// </summary>
		Task<IEnumerable<MessageDto>> GetMessagesByConversationIdAsync(string conversationId, int limit, int offset);
		Task<MessageDto?> GetLastMessageByConversationIdAsync(string chatId);
		Task DeleteParticipantMessagesFromGroupAsync(string user, string chatId);
		Task UpdateMessagesByConversationIdAsync(string conversationId, Message newMessage);
		Task<Message> UpdateMessageReactionsByIdAsync(string createdId, string type, string messageReactions);
		Task<MessageDto> UpdateExistingMessageByIdAsync(string createdId, MessageUpdateModel newMsg, string conversationId);
		Task DeleteMessagesByConversationIdsAsync(string conversationId);
		/// <summary>
		/// created is a long here, while most members take Created as a string.
		/// </summary>
		Task<IEnumerable<MessageDto>> UpdateDeliveredMessageStatusAndReturnAsync(string chatId, long created);
		Task<int> UpdateMessageByIdAsync(Message msg);
		Task<MessageDto> UpdateMessageDeliveryTimeByIdAsync(string id, string deliveryTime, string conversationId);
		Task HandleBubbleMessageExpireAsync(string id, string convoId);
		Task<List<BubbleSweepItemDto>> GetBubbleMessagesForSweepAsync();
		/// <summary>
		/// deletedBy is optional and defaults to null.
		/// </summary>
		Task<bool> DeleteMessageByIdAsync(string id, string? deletedBy = null);
		Task<int> DeleteMessagesByTypesAsync(string conversationId, IReadOnlyCollection<string> types);
		Task<int> UpdateFullMessageAsync(Message message);
		Task<int> UpdateSentMessageStatusAsync(string id);
		Task<int> HideCallLogsInMessagesAsync(string conversationId, string type);
		Task<object?> HideCallBannerSingleMessageAsync(string created);
		Task<MessageDto?> RemoveMessageByIdAsync(string id);
		Task<MessageDto?> MarkMessageAsErasedAsync(string id);
		Task<int> RemoveGroupMessageFromHereByIdAsync(string id);
		Task<int> UpdateMessageByIdsAsync(string id, string content);
		Task<MessageDto> GetMessageByIdAsync(string id);
		/// <summary>
		/// onProgress receives percent, path, received bytes and total bytes, as
		/// InsertActionHandler forwards them. A null targetFolder is allowed, and ct carries
		/// cancellation from cancelSaveToDownloads.
		/// </summary>
		Task<string> SaveMediaToDownloadsAsync(long messageId, string created, string type, string fileName, Action<int, string, long, long>? onProgress, CancellationToken ct, string? targetFolder);
		/// <summary>
		/// video holds the raw bytes. InsertActionHandler decodes them from base64 before calling.
		/// </summary>
		Task<bool> SaveDownloadedVideoAsync(string msgCreated, byte[] video, string mime, string remoteUrl);
		Task<string> GetBlobFromMessageStoreAsync(long messageId);
		Task<string> FetchBlobInternal(long messageId);
		Task<bool> StartBubbleMessageTimerAsync(string id, string convoId, string created);
		Task DeleteMessagesByConversationAndUserAsync(string conversationId, string userId);
		Task<int> GetMessageCountAsync(string conversationId, string otherUserId);
		Task<int> GetMessageCountsAsync(string conversationId, string currentUser);
		Task SaveVideosAsync(IEnumerable<Video> videos);
		Task<string> SaveFileToFolderAsync(string base64File, string fileName, string type);
		Task<VideoDto?> GetVideoByMsgCreatedAsync(string msgCreated);
		Task<string?> GetImageRenderBlobAsync(string messageId);
		Task<(bool Ok, string Error)> ConvertVideoForPlaybackAsync(string msgCreated);
		Task<(bool Ok, string DataUrl, string Error)> RegenerateVideoThumbnailAsync(string msgCreated);
		Task<bool> UpdateVideoAsync(string msgCreated, Video updatedData);
		Task<int> ResetMessageForResendAsync(string chatId, string created);
		Task<string> UpdateGroupMessageDeliveryReportAsync(string created, string report);
		/// <summary>
		/// deletePaths may be null.
		/// </summary>
		Task<bool> MarkViewOnceOpenedAsync(string created, bool byFriend, string[]? deletePaths);
		Task<string> UpdateMessageNotDeliveredStatus(string chatId, string created);
	}
}
