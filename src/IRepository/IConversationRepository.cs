/*
 * Contract for conversation storage: writes take Conversation entities or single fields keyed by
 * chat id, while reads return ConversationDto views. Callers choose between a full list, an
 * offset/limit page, locked ones for a given user, group ones, or a single chat.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BrameNex.Helper.DTO;
using BrameNex.Model;

namespace BrameNex.IRepository
{
	public interface IConversationRepository
	{
		Task SaveConversationToSQLiteAsync(List<Conversation> conversations);
		Task<List<ConversationDto>> GetConversations();
		/// <summary>
		/// offset and limit page the list; with 20 per page, the third page would be asked for as
		/// offset 40, limit 20.
		/// </summary>
		Task<List<ConversationDto>> GetConversationsPaginatedAsync(int offset, int limit);
		Task<List<ConversationDto>> GetLockedConversationsAsync(string currentUser);
		Task<ConversationDto?> GetConversationByIdAsync(string chatId);
		Task<string?> GetConvoPushIdByConvoIdAsync(string conversationId);
		Task<int> UpdateConversationPushIdAsync(string conversationId, string pushId);
		Task DeleteConversationByChatIdAsync(string chatId);
		/// <summary>
		/// Keyed by the integer id rather than the chat id string used by the other deletes here,
		/// and returns a Conversation.
		/// </summary>
		Task<Conversation> DeleteConversationByIdAsync(int id);
		Task<Conversation?> UpdateConversationByChatIdAsync(string chatId, string updatedTime);
		Task<bool> MuteConversationByChatIdAsync(string chatId);
		Task<bool> UnmuteConversationByChatIdAsync(string chatId);
		Task<int> UpdateConversationDisappearingTimerByChatIdAsync(string chatId, int timer);
		Task UpdateConversationInSQLiteAsync(List<Conversation> conversations);
		Task<int> UpdateConversationAsync(string chatId, Conversation conversation);
		Task<int> UpdateIsPinnedAsync(string chatId, bool isPinned);
		Task<int> ClearBackgroundWebAsync(string chatId);
		Task UpdateGroupThemeKeyByChatId(string chatId, string newGroupThemeKey);
		Task<List<ConversationDto>> GetGroupConversationsAsync();
	}
}
