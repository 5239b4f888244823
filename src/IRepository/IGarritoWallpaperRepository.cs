using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace BrameNex.IRepository
{
	// Per-wallpaper contract (garrito). Each row carries the wallpaper's own stickerCode/stickerName
	// plus its raw JSON payload.
	public interface IGarritoWallpaperRepository
	{
		// Saves each wallpaper (stickerCode, stickerName, raw JSON).
		Task<int> SaveWallpapersAsync(List<(string Code, string? Name, string Json)> items);

		// Returns all stored garrito wallpapers (for the UI picker).
		Task<List<JsonElement>> GetWallpapersAsync();

		// Deletes every stored garrito wallpaper.
		Task<bool> DeleteAllWallpapersAsync();

		// Saves the selected wallpaper, keyed by the wallpaper's own code.
		Task<bool> SaveSelectedWallpaperAsync(string? code, string? name, string json);

		// Returns all selected garrito wallpapers (for the UI picker).
		Task<List<JsonElement>> GetSelectedWallpapersAsync();
	}
}
