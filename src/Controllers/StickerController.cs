/*
 * Handles two related collections, single stickers and sticker packs. Each has a save that takes
 * model lists and a read that returns DTO lists, and all four calls are forwarded to one injected
 * repository without checks.
 */
using BrameNex.Helper.DTO;
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Controllers
{
    public class StickerController
    {
        private IStickerRepository stickerRepo;

        public StickerController(IStickerRepository stickerRepo)
        {
            this.stickerRepo = stickerRepo;
        }

        public async Task SaveStickerToSQLiteAsync(List<Sticker> stickers)
        {
            await stickerRepo.SaveStickerToSQLiteAsync(stickers);
        }

        public async Task<List<StickerDto>> GetStickers()
        {
            return await stickerRepo.GetStickers();
        }

        /// <summary>
        /// Pack saves go through their own repository method, separate from single-sticker saves.
        /// </summary>
        public async Task SaveStickpackToSQLiteAsync(List<StickerPack> stickers)
        {
            await stickerRepo.SaveStickerpackToSQLiteAsync(stickers);
        }

        public async Task<List<StickerPackDto>> GetStickersPack()
        {
            return await stickerRepo.GetStickersPack();
        }


    }
}
