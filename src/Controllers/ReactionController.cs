/*
 * Forwards reaction writes, reads and deletions to the injected repository, returning its tasks
 * directly without awaiting them; a null repository is rejected at construction. Reactions are
 * addressed by message id together with conversation id, and the narrower calls add a sender or a
 * reactionFor value.
 */
using BrameNex.Helper.DTO;
using BrameNex.IRepository;

namespace BrameNex.Controllers
{
    public class ReactionController
    {
        private readonly IReactionRepository _reactionRepo;

        public ReactionController(IReactionRepository reactionRepo)
        {
            _reactionRepo = reactionRepo ?? throw new ArgumentNullException(nameof(reactionRepo));
        }

        public Task<bool> AddOrUpdateReactionAsync(ReactionDto reaction)
        {
            return _reactionRepo.AddOrUpdateReactionAsync(reaction);
        }

        public Task<List<ReactionDto>> GetReactionsByMessageIdAsync(string messageId, string conversationId, string reactionFor)
        {
            return _reactionRepo.GetReactionsByMessageIdAsync(messageId, conversationId, reactionFor);
        }

        /// <summary>
        /// sinceTime is a double forwarded unchanged together with the sender to exclude; the
        /// repository decides how the time value is interpreted.
        /// </summary>
        public Task<List<ReactionDto>> GetReactionCandidatesAsync(string conversationId, string excludeSender, double sinceTime)
        {
            return _reactionRepo.GetReactionCandidatesAsync(conversationId, excludeSender, sinceTime);
        }

        /// <summary>
        /// Removes one sender's reaction. The two calls below widen the delete to a whole message
        /// and then to a whole conversation.
        /// </summary>
        public Task<bool> DeleteReactionAsync(string messageId, string conversationId, string sender, string reactionFor)
        {
            return _reactionRepo.DeleteReactionAsync(messageId, conversationId, sender, reactionFor);
        }

        public Task<bool> DeleteReactionsByMessageIdAsync(string messageId, string conversationId)
        {
            return _reactionRepo.DeleteReactionsByMessageIdAsync(messageId, conversationId);
        }

        public Task<bool> DeleteReactionsByConversationIdAsync(string conversationId)
        {
            return _reactionRepo.DeleteReactionsByConversationIdAsync(conversationId);
        }
    }
}
