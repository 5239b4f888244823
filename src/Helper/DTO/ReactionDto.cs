/*
 * Holds one reaction record. Only messageId and emoji carry the nullable annotation, and every
 * value is a string, the times included.
 */
namespace BrameNex.Helper.DTO
{
    public class ReactionDto
    {
        public string conversationId { get; set; }
        public string? messageId { get; set; }
        public string sender { get; set; }
        public string receiver { get; set; }
        public string? emoji { get; set; }
        public string messageReactions { get; set; }
        public string created { get; set; }
        public string time { get; set; }
        public string reactionFor { get; set; }
    }
}
