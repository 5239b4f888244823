using System.Collections.Generic;
using System.Threading.Tasks;
using BrameNex.Helper.DTO;
using BrameNex.Model;

namespace BrameNex.IRepository
{
	/// <summary>
	/// Storage contract for wallpaper rows; save only, separate from the garrito wallpaper
	/// contract.
	/// </summary>
	public interface IWallpaperRepository
	{
		Task SaveWallpaperToSQLiteAsync(List<Wallpaper> wallpapers);
	}
}
