/*
 * Maps one row of the reactions table, in which all nine columns are strings that start as null.
 * The class declares no methods, so linking a reaction to its message by MessageId and
 * ConversationId is left to the code that uses it.
 */
#nullable disable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrameNex.Model
{
    [Table("reactions")]
    public class Reaction
    {
        [Column("messageId")]
        public string MessageId { get; set; }

        [Column("conversationId")]
        public string ConversationId { get; set; }

        [Column("sender")]
        public string Sender { get; set; }

        [Column("reactionFor")]
        public string ReactionFor { get; set; }

        [Column("receiver")]
        public string Receiver { get; set; }

        [Column("emoji")]
        public string Emoji { get; set; }

        [Column("messageReactions")]
        public string MessageReactions { get; set; }

        /// <summary>
        /// Created and Time are stored as text, as on Message, so ordering by them compares
        /// strings.
        /// </summary>
        [Column("created")]
        public string Created { get; set; }

        [Column("time")]
        public string Time { get; set; }
    }
}
