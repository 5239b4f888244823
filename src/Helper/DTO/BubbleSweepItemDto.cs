/*
 * Holds one bubble-message record, nearly all as nullable strings with an integer seen flag;
 * created is non-nullable yet starts as null!, so whoever fills it must set it.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations.Schema;


namespace BrameNex.Helper.DTO
{
    public class BubbleSweepItemDto
    {
        public string created { get; set; } = null!;

        public string? conversationId { get; set; }

        public string? user { get; set; }

        public string? duration { get; set; }

        public string? bubbleMessageAddedTime { get; set; }

        public int isBubbleMsgSeen { get; set; }
        public string? type { get; set; }
        public string? metaData { get; set; }

    }
}
