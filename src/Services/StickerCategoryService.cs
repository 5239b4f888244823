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
        public List<StickerCategory> ParseStickerCategories(JsonElement stickerCategoriesElement)
        {
            IEnumerable<JsonElement> enumerable = stickerCategoriesElement.ValueKind switch
            {
                JsonValueKind.Object => new[] { stickerCategoriesElement },
                JsonValueKind.Array => stickerCategoriesElement.EnumerateArray(),
                _ => Array.Empty<JsonElement>()
            };

            var list = new List<StickerCategory>();
            foreach (var item in enumerable)
            {
                if (item.ValueKind != JsonValueKind.Object)
                    continue;

                list.Add(CreateStickerCategoryFromJson(item));
            }

            return list;
        }

        private StickerCategory CreateStickerCategoryFromJson(JsonElement item)
        {
            var stickerCategory = new StickerCategory
            {
                CategoryId = JsonHelper.GetInt(item, "categoryId"),
                CategoryIcon = JsonHelper.GetString(item, "categoryIcon"),
                CategoryName = JsonHelper.GetString(item, "categoryName"),
                CategoryCode = JsonHelper.GetString(item, "categoryCode")
            };

            return stickerCategory;
        }
    }
}
