/*
 * Describes one wallpaper entry. opacity is a float that reads 0 when unset, and nothing here
 * enforces how isGlobal and chatId combine.
 */
using BrameNex.Services;

namespace BrameNex.Helper.DTO
{
    public class WallpaperDto
    {
        public int id { get; set; }
        public string dateAdded { get; set; }
        public string fileName { get; set; }
        public bool isGlobal { get; set; }
        public string metaData { get; set; }
        public string chatId { get; set; }
        public string isWallpaperFor { get; set; }
        public float opacity { get; set; }
    }
}
