/*
 * Maps one row of the stickerCategories table: a database-assigned CategoryId plus an icon, a name
 * and a code, with the last two capped at 100 characters.
 */
#nullable disable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrameNex.Model
{
    [Table("stickerCategories")]
    public class StickerCategory
    {
        [Key]
        [Column("categoryId")]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int CategoryId { get; set; }

        [Column("categoryIcon")]
        public string CategoryIcon { get; set; }

        [Column("categoryName")]
        [MaxLength(100)]
        public string CategoryName { get; set; }

        [Column("categoryCode")]
        [MaxLength(100)]
        public string CategoryCode { get; set; }
    }
}
