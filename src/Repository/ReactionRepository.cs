/*
 * Stores and reads message reactions in the reactions table, opening a fresh context from the
 * factory for every call. Adding a reaction is one SQLite INSERT OR REPLACE statement, so a row
 * that clashes with a unique key of the table is replaced rather than duplicated. Reads map
 * entities to ReactionDto without tracking them. Deletes run as a single set-based statement
 * through ExecuteDeleteAsync, so no rows are loaded first.
 */
using Microsoft.EntityFrameworkCore;
using BrameNex.Model;
using System.Globalization;
using BrameNex.Data;
using BrameNex.Helper;
using ReactionDto = BrameNex.Helper.DTO.ReactionDto;
using BrameNex.IRepository;

namespace BrameNex.Repository
{
    public class ReactionRepository : IReactionRepository
    {
        private readonly AppDbContextFactory _factory;

        public ReactionRepository(AppDbContextFactory factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public async Task<bool> AddOrUpdateReactionAsync(ReactionDto r)
        {
            // The four identifying fields must be present; receiver, emoji, reaction JSON, created
            // and time may be null and are written as they are.
            if (r == null || string.IsNullOrEmpty(r.messageId)
                          || string.IsNullOrEmpty(r.conversationId)
                          || string.IsNullOrEmpty(r.sender)
                          || string.IsNullOrEmpty(r.reactionFor))
                return false;

            using var context = await _factory.CreateContextAsync();
            // ExecuteSqlInterpolatedAsync sends each interpolated value as a parameter, not as SQL
            // text, so quotes inside emoji or JSON need no escaping.
            await context.Database.ExecuteSqlInterpolatedAsync($@"
                INSERT OR REPLACE INTO reactions
                    (messageId, conversationId, sender, reactionFor, receiver, emoji, messageReactions, created, time)
                VALUES
                    ({r.messageId}, {r.conversationId}, {r.sender}, {r.reactionFor}, {r.receiver}, {r.emoji}, {r.messageReactions}, {r.created}, {r.time})");
            // True means the request passed validation and the statement ran, whatever row count
            // it reported.
            return true;
        }

        public async Task<List<ReactionDto>> GetReactionsByMessageIdAsync(string messageId, string conversationId, string reactionFor)
        {
            if (string.IsNullOrEmpty(messageId) || string.IsNullOrEmpty(conversationId))
                return new List<ReactionDto>();

            using var context = await _factory.CreateContextAsync();
            var list = await context.Reactions
                .AsNoTracking()
                .Where(x => x.MessageId == messageId && x.ConversationId == conversationId && x.ReactionFor == reactionFor)
                .ToListAsync();

            return list.Select(MapToDto).ToList();
        }

        /// <summary>
        /// Returns reactions in the chat newer than sinceTime, optionally leaving out one sender's
        /// own.
        /// </summary>
        public async Task<List<ReactionDto>> GetReactionCandidatesAsync(string conversationId, string excludeSender, double sinceTime)
        {
            if (string.IsNullOrEmpty(conversationId))
                return new List<ReactionDto>();

            using var context = await _factory.CreateContextAsync();
            var query = context.Reactions
                .AsNoTracking()
                .Where(x => x.ConversationId == conversationId);

            if (!string.IsNullOrEmpty(excludeSender))
                query = query.Where(x => x.Sender != excludeSender);

            // Time is stored as text, so the time filter runs in memory after loading the whole
            // chat, with Created used when Time is null. A row is dropped only when its time
            // parses and is at most sinceTime. For example, "1500" is kept when sinceTime is 1000,
            // and "abc" is always kept. A blank time counts as 0.
            return (await query.ToListAsync())
                .Where(x => !TryParseJsNumber(x.Time ?? x.Created, out var time) || time > sinceTime)
                .Select(MapToDto)
                .ToList();
        }

        public async Task<bool> DeleteReactionAsync(string messageId, string conversationId, string sender, string reactionFor)
        {
            using var context = await _factory.CreateContextAsync();
            await context.Reactions
                .Where(x => x.MessageId == messageId && x.ConversationId == conversationId && x.Sender == sender && x.ReactionFor == reactionFor)
                .ExecuteDeleteAsync();
            // Returns true even when no row matched.
            return true;
        }

        public async Task<bool> DeleteReactionsByMessageIdAsync(string messageId, string conversationId)
        {
            using var context = await _factory.CreateContextAsync();
            await context.Reactions
                .Where(x => x.MessageId == messageId && x.ConversationId == conversationId)
                .ExecuteDeleteAsync();
            return true;
        }

        public async Task<bool> DeleteReactionsByConversationIdAsync(string conversationId)
        {
            using var context = await _factory.CreateContextAsync();
            await context.Reactions
                .Where(x => x.ConversationId == conversationId)
                .ExecuteDeleteAsync();
            return true;
        }

        /// <summary>
        /// A blank value is treated as a successful parse of 0. Other text parses with the
        /// invariant culture and float style, so "1.5e3" gives 1500, but "1,5" fails.
        /// </summary>
        private static bool TryParseJsNumber(string? value, out double result)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                result = 0;
                return true;
            }
            return double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        private static ReactionDto MapToDto(Reaction x) => new()
        {
            conversationId = x.ConversationId,
            messageId = x.MessageId,
            sender = x.Sender,
            receiver = x.Receiver,
            emoji = x.Emoji,
            messageReactions = x.MessageReactions,
            created = x.Created,
            time = x.Time,
            reactionFor = x.ReactionFor
        };
    }
}
