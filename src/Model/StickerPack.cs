/*
 * Maps one row of the stickerPacks table, giving a pack its code, name, icon and file extension
 * under a category code, with Id assigned by the database.
 */
#nullable disable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrameNex.Model
{
    [Table("stickerPacks")]
    public class StickerPack
    {
        [Key]
        [Column("id")]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        [Column("categoryCode")]
        [MaxLength(100)]
        public string CategoryCode { get; set; }

        [Column("extension")]
        [MaxLength(20)]
        public string Extension { get; set; }

        [Column("packCode")]
        [MaxLength(100)]
        public string PackCode { get; set; }

        [Column("packIcon")]
        public string PackIcon { get; set; }

        [Column("packName")]
        [MaxLength(200)]
        public string PackName { get; set; }

        /// <summary>
        /// PackSequence is a non-nullable int that starts at 0, so packs that are never given a
        /// sequence all share 0.
        /// </summary>
        [Column("packSequence")]
        public int PackSequence { get; set; }
    }
}
