/*
 * Pairs a message list with a Length value; nothing here keeps Length equal to Messages.Count.
 */
using System.Collections.Generic;
using BrameNex.Services;

namespace BrameNex.Helper.DTO
{
    public class UnreadMessagesDto
    {
        public int Length { get; set; }
        public List<MessageDto> Messages { get; set; }
    }
}
