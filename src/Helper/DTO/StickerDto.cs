/*
 * Describes one sticker and repeats its category's icon, name and code on every record.
 */
using BrameNex.Services;

namespace BrameNex.Helper.DTO
{
    public class StickerDto
    {
        public string categoryIcon { get; set; }

        public string categoryName { get; set; }

        public string stickerCode { get; set; }

        public string stickerName { get; set; }

        public string stickerUrl { get; set; }

        public string extenshion { get; set; }

        public string categoryCode { get; set; }

        public string stickerType { get; set; }

        /// <summary>
        /// Height and width are nullable, so a sticker may carry no size. stickerSequence is a
        /// plain int and reads 0 when not set.
        /// </summary>
        public int? stickerHeight { get; set; }

        public int? stickerWidth { get; set; }

        public string stickerLanguage { get; set; }

        public int stickerSequence { get; set; }
        public string stickerXpack { get; set; }
    }
}
