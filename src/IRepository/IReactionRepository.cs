/*
 * Contract for message reactions as ReactionDto rows, addressed by message id and conversation id;
 * deletes narrow from a whole conversation, to one message, to one sender's reaction for a given
 * reactionFor value.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BrameNex.Helper.DTO;

namespace BrameNex.IRepository
{
	public interface IReactionRepository
	{
		Task<bool> AddOrUpdateReactionAsync(ReactionDto reaction);
		Task<List<ReactionDto>> GetReactionsByMessageIdAsync(string messageId, string conversationId, string reactionFor);
		Task<List<ReactionDto>> GetReactionCandidatesAsync(string conversationId, string excludeSender, double sinceTime);
		Task<bool> DeleteReactionAsync(string messageId, string conversationId, string sender, string reactionFor);
		Task<bool> DeleteReactionsByMessageIdAsync(string messageId, string conversationId);
		Task<bool> DeleteReactionsByConversationIdAsync(string conversationId);
	}
}
