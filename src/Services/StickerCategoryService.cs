using System.Text.Json;
using BrameNex.Model;
using BrameNex.Helper.Scan;

namespace BrameNex.Services
{
    public class StickerCategoryService
    {
        /// <summary>
        /// Accepts one category object or an array of them. Any other kind gives an empty list, and
        /// non-object array items are skipped.
        /// </summary>
        public List<StickerCategory> ParseStickerCategories(JsonElement stickerCategoriesElement) =>
            JsonHelper.Rows(stickerCategoriesElement).Select(CreateStickerCategoryFromJson).ToList();

        private StickerCategory CreateStickerCategoryFromJson(JsonElement item)
        {
            return new StickerCategory
            {
                CategoryId = JsonHelper.GetInt(item, "categoryId"),
                CategoryIcon = JsonHelper.GetString(item, "categoryIcon"),
                CategoryName = JsonHelper.GetString(item, "categoryName"),
                CategoryCode = JsonHelper.GetString(item, "categoryCode")
            };
        }
    }
}
