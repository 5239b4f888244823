/*
 * Contract covering two related lists, single stickers and sticker packs, each saved as entities
 * and read back as DTOs.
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
	public interface IStickerRepository
	{
		Task SaveStickerToSQLiteAsync(List<Sticker> stickers);
		Task<List<StickerDto>> GetStickers();
		Task SaveStickerpackToSQLiteAsync(List<StickerPack> stickerPacks);
		Task<List<StickerPackDto>> GetStickersPack();
	}
}
