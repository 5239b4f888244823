/*
 * Fronts the conversation repository, adding a short-lived in-memory cache for the two list reads
 * and clearing it after each write method. The cache is static, so every controller instance in
 * the process shares it. Dedupe keys a read by a string and reuses its task for one second,
 * dropping the entry if the task fails. Writes first await the repository, then clear the cache,
 * either directly or through Invalidated, which returns the write's result after clearing. Reads
 * by id, push id, locked or group conversations skip the cache and always reach the repository.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrameNex.Helper.DTO;
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Controllers
{
    public class ConversationController
    {
        private readonly IConversationRepository conversationRepo;
        /// <summary>
        /// Within this window a repeat request for the same key shares the first caller's task
        /// instead of querying again.
        /// </summary>
        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(1);
        /// <summary>
        /// The value keeps the task as an untyped Task so lists of any result type can live in one
        /// dictionary; keys look like "convo:all" or "convo:page:0:20".
        /// </summary>
        private static readonly ConcurrentDictionary<string, (DateTime Expires, Task Task)> _cache = new();

        private static async Task<T> Dedupe<T>(string key, Func<Task<T>> factory)
        {
            var now = DateTime.UtcNow;
            // A hit needs an unexpired entry whose task is a Task<T>. For example, a read at time
            // t stores an expiry of t plus one second: a repeat at t plus 0.4s awaits the same
            // task, while one at t plus 1.2s calls the repository again.
            if (_cache.TryGetValue(key, out var cached) && cached.Expires > now && cached.Task is Task<T> typed)
                return await typed;
            var task = factory();
            // The task is stored before it is awaited, so callers arriving while the query is
            // still running await that same pending task.
            _cache[key] = (now.Add(CacheTtl), task);
            // On failure the entry is removed so later callers in the window don't get the faulted
            // task; the bare throw rethrows with the original stack.
            try { return await task; }
            catch { _cache.TryRemove(key, out _); throw; }
        }

        public static void InvalidateConvoCache()
        {
            // Keys gives a snapshot, so entries can be removed one by one while iterating without
            // the enumeration failing.
            foreach (var k in _cache.Keys) _cache.TryRemove(k, out _);
        }
        /// <summary>
        /// Lets expression-bodied writes clear the cache and still hand back the repository's
        /// value.
        /// </summary>
        private static T Invalidated<T>(T result) { InvalidateConvoCache(); return result; }
        public ConversationController(IConversationRepository conversationRepo) { this.conversationRepo = conversationRepo; }
        public async Task SaveConversationToSQLiteAsync(List<Conversation> conversations)
        {
            await conversationRepo.SaveConversationToSQLiteAsync(conversations);
            InvalidateConvoCache();
        }
        public Task<List<ConversationDto>> GetConversation()
            => Dedupe("convo:all", () => conversationRepo.GetConversations());
        /// <summary>
        /// Each offset and limit pair is cached on its own, e.g. offset 20 and limit 20 use
        /// "convo:page:20:20"; invalidation drops every page at once.
        /// </summary>
        public Task<List<ConversationDto>> GetConversationsPaginatedAsync(int offset, int limit)
            => Dedupe($"convo:page:{offset}:{limit}",
                      () => conversationRepo.GetConversationsPaginatedAsync(offset, limit));

        public async Task<ConversationDto> GetConversationByIdAsync(string chatId)
            => await conversationRepo.GetConversationByIdAsync(chatId);

        public async Task<string> GetConvoPushIdByConvoIdAsync(string conversationId)
            => await conversationRepo.GetConvoPushIdByConvoIdAsync(conversationId);

        // Each write below clears the cache after the change, as the saves do, so a list read
        // straight after it goes back to the repository.
        public async Task<int> UpdateConversationPushIdAsync(string conversationId, string pushId)
          => Invalidated(await conversationRepo.UpdateConversationPushIdAsync(conversationId, pushId));

        public async Task DeleteConversationByChatIdAsync(string chatId)
        {
            await conversationRepo.DeleteConversationByChatIdAsync(chatId);
            InvalidateConvoCache();
        }

        public async Task<Conversation> DeleteConversationByIdAsync(int id)
            => Invalidated(await conversationRepo.DeleteConversationByIdAsync(id));
        public async Task<Conversation> UpdateConversationByChatIdAsync(string chatId, string updatedTime)
          => Invalidated(await conversationRepo.UpdateConversationByChatIdAsync(chatId, updatedTime));
        public async Task<bool> MuteConversationByChatIdAsync(string chatId)
          => Invalidated(await conversationRepo.MuteConversationByChatIdAsync(chatId));

        public async Task<bool> UnmuteConversationByChatIdAsync(string chatId)
          => Invalidated(await conversationRepo.UnmuteConversationByChatIdAsync(chatId));

        public async Task<int> UpdateConversationDisappearingTimerByChatIdAsync(string chatId, int timer)
        {
            return Invalidated(await conversationRepo.UpdateConversationDisappearingTimerByChatIdAsync(chatId, timer));
        }

        public async Task UpdateConversationInSQLiteAsync(List<Conversation> conversations)
        {
            await conversationRepo.UpdateConversationInSQLiteAsync(conversations);
            InvalidateConvoCache();
        }

        public async Task UpdateConversationAsync(string ChatId, Conversation conversations)
        {
            await conversationRepo.UpdateConversationAsync(ChatId, conversations);
            InvalidateConvoCache();
        }

        public async Task<List<ConversationDto>> GetLockedConversationsAsync(string currentUser)
            => await conversationRepo.GetLockedConversationsAsync(currentUser);

        public async Task<int> UpdateIsPinnedAsync(string chatId, bool isPinned)
        {
            return Invalidated(await conversationRepo.UpdateIsPinnedAsync(chatId, isPinned));
        }

        public async Task<int> ClearBackgroundWebAsync(string chatId)
        {
            var r = await conversationRepo.ClearBackgroundWebAsync(chatId);
            InvalidateConvoCache();
            return r;
        }
        public async Task UpdateGroupThemeKeyByChatId(string ChatId, string conversations)
        {
            await conversationRepo.UpdateGroupThemeKeyByChatId(ChatId, conversations);
            InvalidateConvoCache();
        }

        public async Task<List<ConversationDto>> GetGroupConversationsAsync()
        { return await conversationRepo.GetGroupConversationsAsync(); }

    }
}
