/*
 * Maps one sticker row of the stickers table, holding its category, remote URL and local path,
 * download state, send statistics and display size. The database assigns StickerId on insert.
 */
#nullable disable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrameNex.Model
{
    [Table("stickers")]
    public class Sticker
    {
        [Key]
        [Column("stickerId")]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int StickerId { get; set; }

        [Column("categoryIcon")]
        public string CategoryIcon { get; set; }

        [Column("categoryName")]
        [MaxLength(100)]
        public string CategoryName { get; set; }

        [Column("stickerCode")]
        [MaxLength(100)]
        public string StickerCode { get; set; }

        [Column("stickerName")]
        [MaxLength(200)]
        public string StickerName { get; set; }

        [Column("stickerUrl")]
        [MaxLength(500)]
        public string StickerUrl { get; set; }

        /// <summary>
        /// The property is named Extension but binds to the column spelled extenshion, so raw
        /// queries and migrations must use that column name.
        /// </summary>
        [Column("extenshion")]
        [MaxLength(20)]
        public string Extension { get; set; }

        [Column("categoryCode")]
        [MaxLength(100)]
        public string CategoryCode { get; set; }

        [Column("stickerPath")]
        [MaxLength(500)]
        public string StickerPath { get; set; }

        [Column("isDownloaded")]
        public bool IsDownloaded { get; set; }

        [Column("isDownloadFailed")]
        public bool IsDownloadFailed { get; set; }

        /// <summary>
        /// StickerData has no MaxLength, unlike StickerUrl and StickerPath, which stop at 500
        /// characters.
        /// </summary>
        [Column("stickerData")]
        public string StickerData { get; set; }

        /// <summary>
        /// SentCount starts at 0, and LastSent is a string of up to 50 characters, so recency
        /// comparisons on it are text comparisons.
        /// </summary>
        [Column("sentCount")]
        public int SentCount { get; set; }

        [Column("lastSent")]
        [MaxLength(50)]
        public string LastSent { get; set; }

        [Column("stickerType")]
        [MaxLength(50)]
        public string StickerType { get; set; }

        /// <summary>
        /// StickerHeight and StickerWidth are int?, so null stays distinct from a size of 0.
        /// </summary>
        [Column("stickerHeight")]
        public int? StickerHeight { get; set; }

        [Column("stickerWidth")]
        public int? StickerWidth { get; set; }

        [Column("stickerLanguage")]
        [MaxLength(50)]
        public string StickerLanguage { get; set; }

        [Column("stickerSequence")]
        public int StickerSequence { get; set; }

        /// <summary>
        /// New Sticker objects get StickerXpack "default", while rows read from the table take the
        /// stored value.
        /// </summary>
        [Column("stickerXpack")]
        [MaxLength(100)]
        public string StickerXpack { get; set; } = "default";
    }
}
