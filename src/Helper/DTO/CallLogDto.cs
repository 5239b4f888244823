/*
 * Carries one call-log entry with integer log and call ids, participant numbers, names and images,
 * and a status, with dates and the log target kept as strings.
 */
namespace BrameNex.Helper.DTO
{
    public class CallLogDto
    {
        public int logId { get; set; }
        public string? callContainIDs { get; set; }
        public string? caller { get; set; }
        public string? callerName { get; set; }
        public string? callerProfileImage { get; set; }
        public string? dateAdded { get; set; }
        public int callId { get; set; }
        public bool? isAudioCall { get; set; }
        public string? isLogFor { get; set; }
        /// <summary>
        /// isAudioCall and isLogSeen are nullable, so a missing value stays null instead of reading
        /// as false.
        /// </summary>
        public bool? isLogSeen { get; set; }
        public string? receiver { get; set; }
        public string? receiverName { get; set; }
        public string? status { get; set; }
    }
}
