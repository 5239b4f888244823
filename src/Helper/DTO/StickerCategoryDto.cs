/*
 * Describes one sticker category. A property named categoryCode also appears on StickerDto and
 * StickerPackDto.
 */
using BrameNex.Services;

namespace BrameNex.Helper.DTO
{
    public class StickerCategoryDto
    {
        public int categoryId { get; set; }
        public string categoryIcon { get; set; }
        public string categoryName { get; set; }
        public string categoryCode { get; set; }
    }
}
