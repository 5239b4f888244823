/*
 * Carries a message edit with fewer fields than MessageDto. id, conversationId and content start
 * as empty strings unless null is assigned, and edited is an int, not a bool.
 */
using BrameNex.Services;

namespace BrameNex.Helper.DTO
{
    public class MessageUpdateModel
    {
        public string id { get; set; } = "";
        public string conversationId { get; set; } = "";
        public int edited { get; set; } = 0;
        public string content { get; set; } = "";
        public string created { get; set; }
        public string messageType { get; set; }
        public string user { get; set; }
        public string type { get; set; }
        public bool isMine { get; set; }
    }
}
