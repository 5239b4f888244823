/*
 * Carries a few video-related message fields. msgCreated is a string, and isVideoDownloaded
 * defaults to false.
 */
using BrameNex.Services;

namespace BrameNex.Helper.DTO
{
    public class VideoDto
    {
        public int id { get; set; }
        public string msgCreated { get; set; }
        public string content { get; set; }
        public bool isVideoDownloaded { get; set; }
        public string videoFilePath { get; set; }
    }
}
