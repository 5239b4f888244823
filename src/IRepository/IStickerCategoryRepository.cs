/*
 * Contract that saves StickerCategory entities and reads them back as StickerCategoryDto values
 * through GetStickerCat.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using BrameNex.Helper.DTO;
using BrameNex.Model;

namespace BrameNex.IRepository
{
	public interface IStickerCategoryRepository
	{
		Task SaveStickerCategoryToSQLiteAsync(List<StickerCategory> stickerCategories);
		Task<List<StickerCategoryDto>> GetStickerCat();
	}
}
