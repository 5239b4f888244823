/*
 * Saves wallpaper lists by forwarding them unchanged to the injected repository. This class holds
 * no argument checks, reads or other operations.
 */
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Controllers
{
    public class WallpaperController
    {
        private IWallpaperRepository wallpaperRepo;
        public WallpaperController(IWallpaperRepository wallpaperRepo)
        {
            this.wallpaperRepo = wallpaperRepo;
        }

        public async Task SaveWallpaperToSQLiteAsync(List<Wallpaper> wallpapers)
        {
            await wallpaperRepo.SaveWallpaperToSQLiteAsync(wallpapers);
        }
    }
}
