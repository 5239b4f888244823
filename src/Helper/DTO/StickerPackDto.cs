/*
 * Describes one sticker pack with its own id and a packSequence int that reads 0 when unset. The
 * pack is linked to a category only through the categoryCode string.
 */
using BrameNex.Services;

namespace BrameNex.Helper.DTO
{
    public class StickerPackDto
    {
        public int id { get; set; }
        public string categoryCode { get; set; }
        public string extension { get; set; }
        public string packCode { get; set; }
        public string packIcon { get; set; }
        public string packName { get; set; }
        public int packSequence { get; set; }
    }
}
