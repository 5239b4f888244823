using System.Text.Json;
using BrameNex.Model;
using BrameNex.Helper.Scan;

namespace BrameNex.Services
{
    public class StickerService
    {
        /// <summary>
        /// Accepts one sticker object or an array of them. Any other kind gives an empty list, and
        /// non-object array items are skipped.
        /// </summary>
        public List<Sticker> ParseStickers(JsonElement stickersElement) =>
            JsonHelper.Rows(stickersElement).Select(CreateStickerFromJson).ToList();

        private Sticker CreateStickerFromJson(JsonElement item)
        {
            // Strings stay null when absent so the repository merge keeps stored values. The
            // extension is read from "extenshion", spelled like the column.
            return new Sticker
            {
                StickerId = JsonHelper.GetInt(item, "stickerId"),
                CategoryIcon = JsonHelper.GetString(item, "categoryIcon"),
                CategoryName = JsonHelper.GetString(item, "categoryName"),
                StickerCode = JsonHelper.GetString(item, "stickerCode"),
                StickerName = JsonHelper.GetString(item, "stickerName"),
                StickerUrl = JsonHelper.GetString(item, "stickerUrl"),
                Extension = JsonHelper.GetString(item, "extenshion"),
                CategoryCode = JsonHelper.GetString(item, "categoryCode"),
                StickerPath = JsonHelper.GetString(item, "stickerPath"),
                IsDownloaded = JsonHelper.GetBool(item, "isDownloaded"),
                IsDownloadFailed = JsonHelper.GetBool(item, "isDownloadFailed"),
                StickerData = JsonHelper.GetString(item, "stickerData"),
                SentCount = JsonHelper.GetInt(item, "sentCount"),
                LastSent = JsonHelper.GetString(item, "lastSent"),
                StickerType = JsonHelper.GetString(item, "stickerType"),
                StickerHeight = JsonHelper.GetNullableInt(item, "stickerHeight"),
                StickerWidth = JsonHelper.GetNullableInt(item, "stickerWidth"),
                StickerLanguage = JsonHelper.GetString(item, "stickerLanguage"),
                StickerSequence = JsonHelper.GetInt(item, "stickerSequence"),
                // A sticker without a pack goes to "default", as in the model.
                StickerXpack = JsonHelper.GetString(item, "stickerXpack") ?? "default"
            };
        }
    }
}
