using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using BrameNex.IRepository;

namespace BrameNex.Controllers;

/// <summary>
/// Controller for the garrito Wallpaper. Receives the already-parsed wallpaper array elements and
/// converts them into stored rows before delegating to IGarritoWallpaperRepository.
/// </summary>
public class GarritoWallpaperController
{
	/// <summary>
	/// Every call forwards to this repository; the constructor guarantees it is never null.
	/// </summary>
	private readonly IGarritoWallpaperRepository _repo;

	public GarritoWallpaperController(IGarritoWallpaperRepository repo)
	{
		// Fails at construction rather than on the first save.
		_repo = repo ?? throw new ArgumentNullException(nameof(repo));
	}

	/// <summary>
	/// Upserts each wallpaper element (keyed by its stickerCode).
	/// </summary>
	public Task<int> SaveWallpapersAsync(JsonElement array)
	{
		// Built in full before the repository call, so one batch goes to storage; an empty list is
		// passed through when nothing qualifies.
		var items = new List<(string Code, string? Name, string Json)>();
		// Any non-array input (object, null, undefined) yields an empty batch rather than an
		// exception.
		if (array.ValueKind == JsonValueKind.Array)
		{
			foreach (var el in array.EnumerateArray())
			{
				var code = Key(el, "stickerCode");
				// Elements without a usable stickerCode are skipped, since the code is the upsert
				// key.
				if (string.IsNullOrEmpty(code)) continue;
				// The whole element is kept as raw JSON so fields this controller does not read
				// survive the round trip.
				items.Add((code, Key(el, "stickerName"), el.GetRawText()));
			}
		}
		return _repo.SaveWallpapersAsync(items);
	}

	/// <summary>
	/// Returns all garrito wallpapers for the UI picker.
	/// </summary>
	public Task<List<JsonElement>> GetWallpapersAsync() => _repo.GetWallpapersAsync();

	/// <summary>
	/// Deletes every stored garrito wallpaper.
	/// </summary>
	public Task<bool> DeleteAllWallpapersAsync() => _repo.DeleteAllWallpapersAsync();

	/// <summary>
	/// Saves the selected wallpaper given the wallpaper element carrying its own stickerCode.
	/// </summary>
	public Task<bool> SaveSelectedWallpaperAsync(JsonElement wallpaper)
	{
		// Non-object input returns false without touching storage.
		if (wallpaper.ValueKind != JsonValueKind.Object) return Task.FromResult(false);
		// Code and name may be null here; unlike the batch save, no element is rejected for a
		// missing code.
		return _repo.SaveSelectedWallpaperAsync(Key(wallpaper, "stickerCode"), Key(wallpaper, "stickerName"), wallpaper.GetRawText());
	}

	/// <summary>
	/// Returns all selected garrito wallpapers for the UI picker.
	/// </summary>
	public Task<List<JsonElement>> GetSelectedWallpapersAsync() => _repo.GetSelectedWallpapersAsync();

	/// <summary>
	/// Reads a property as a string; numbers keep their raw text, e.g. 42 becomes "42". Other
	/// kinds, missing properties and non-objects give null.
	/// </summary>
	private static string? Key(JsonElement el, string name)
	{
		if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v)) return null;
		return v.ValueKind switch { JsonValueKind.String => v.GetString(), JsonValueKind.Number => v.GetRawText(), _ => null };
	}
}
