/*
 * Contract for friend records keyed by user number: saving lists of Friend entities, reading
 * FriendDto views, renaming, blocking, unblocking, patching from JSON and deleting.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using BrameNex.Helper.DTO;
using BrameNex.Model;

namespace BrameNex.IRepository
{
	public interface IFriendRepository
	{
		Task SaveFriendsToSQLiteAsync(List<Friend> friends);
		Task<IEnumerable<FriendDto>> GetFriends();
		Task<FriendDto?> GetFriendsByUserNumber(string userNumber);
		/// <summary>
		/// Second save path: unlike SaveFriendsToSQLiteAsync, which returns only a Task, this one
		/// reports the outcome as a bool.
		/// </summary>
		Task<bool> SaveFriendsToDB(List<Friend> friends);
		Task<IEnumerable<FriendDto>> GetContactsAsync(string currentUser);
		Task<bool> UpdateFriendInDbAsync(string userNumber, string newUserName);
		Task<bool> UpdateFriendStatusToBlockAsync(string userNumber);
		Task<bool> UpdateFriendStatusToUnblockAsync(string userNumber);
		Task<int> UpdateFriendByUserNumberAsync(string userNumber, JsonElement details);
		Task<bool> DeleteFriendByUserNumberAsync(string userNumber);
		/// <summary>
		/// Looks up by chat id and returns a MessageDto, or null.
		/// </summary>
		Task<MessageDto?> GetLastMessageByConversationIdAsync(string chatId);
	}
}
