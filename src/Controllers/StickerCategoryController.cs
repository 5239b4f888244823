/*
 * Saves sticker categories and reads them back as DTOs by forwarding each call to the injected
 * repository. The constructor takes the repository as given, and neither method checks arguments
 * or results.
 */
using BrameNex.Helper.DTO;
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Controllers
{
    public class StickerCategoryController
    {
        private IStickerCategoryRepository stickerCategoryRepo;

        public StickerCategoryController(IStickerCategoryRepository stickerCategoryRepo)
        {
            this.stickerCategoryRepo = stickerCategoryRepo;
        }

        public async Task SaveStickerCategoryToSQLiteAsync(List<StickerCategory> stickerCategories)
        {
            await stickerCategoryRepo.SaveStickerCategoryToSQLiteAsync(stickerCategories);
        }

        public async Task<List<StickerCategoryDto>> GetStickerCat()
        {
            return await stickerCategoryRepo.GetStickerCat();
        }


    }
}
