/*
 * Stores and reads wallpaper JSON in two tables, opening a short-lived context for each call.
 * Catalog saves write a batch in one transaction and overwrite conflicting rows, while a selected
 * save adds one row and refuses a name already present. Both reads fetch only the JSON text in
 * sticker code order and hand it to ParseAll.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BrameNex.Helper;
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Repository;

/// <summary>
/// SQLite-backed repository for garriTo wallpaper records.
///
/// Two tables are managed:
///   "garritoWallpapers"     — full catalog
///   "selectedWallpapers" — wallpapers the user has explicitly added
///
/// Each row stores the raw JSON object of one wallpaper model.
/// </summary>
public class GarritoWallpaperRepository : IGarritoWallpaperRepository
{
    private readonly AppDbContextFactory _factory;

    public GarritoWallpaperRepository(AppDbContextFactory factory)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    // ── garritoWallpapers (full catalog) ─────────────────────────────────────────

    public async Task<int> SaveWallpapersAsync(
        List<(string Code, string? Name, string Json)> items)
    {
        if (items == null || items.Count == 0) return 0;

        using var context = await _factory.CreateContextAsync();
        // All inserts share one transaction; if any statement throws, the transaction is disposed
        // without a commit and none of the batch is kept.
        await using var tx = await context.Database.BeginTransactionAsync();
        foreach (var (code, name, data) in items)
        {
            // Interpolated values are sent as parameters, and OR REPLACE overwrites any existing
            // row that clashes on a unique constraint.
            await context.Database.ExecuteSqlInterpolatedAsync($@"
                    INSERT OR REPLACE INTO garritoWallpapers (stickerCode, stickerName, data)
                    VALUES ({code}, {name}, {data})");
        }
        await tx.CommitAsync();
        // Returns the number of items passed in, not a count of rows changed.
        return items.Count;
    }

    public async Task<List<JsonElement>> GetWallpapersAsync()
    {
        using var context = await _factory.CreateContextAsync();
        var rows = await context.GarritoWallpapers
            .AsNoTracking()
            .OrderBy(x => x.StickerCode)
            .Select(x => x.Data)
            .ToListAsync();

        return ParseAll(rows);
    }

    public async Task<bool> DeleteAllWallpapersAsync()
    {
        using var context = await _factory.CreateContextAsync();
        await context.Database.ExecuteSqlRawAsync("DELETE FROM garritoWallpapers");
        return true;
    }

    // ── selectedWallpapers (user's list) ──────────────────────────────────────

    public async Task<bool> SaveSelectedWallpaperAsync(string? code, string? name, string json)
    {
        if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(name)) return false;

        using var context = await _factory.CreateContextAsync();

        // Dedup by name
        var exists = await context.SelectedWallpapers
            .AsNoTracking()
            .AnyAsync(x => x.StickerName == name);
        if (exists) return false;

        // OR IGNORE turns a unique constraint clash into zero affected rows, which the method
        // reports as false.
        var affected = await context.Database.ExecuteSqlInterpolatedAsync($@"
                INSERT OR IGNORE INTO selectedWallpapers (stickerCode, stickerName, data)
                VALUES ({code}, {name}, {json})");

        return affected > 0;
    }

    public async Task<List<JsonElement>> GetSelectedWallpapersAsync()
    {
        using var context = await _factory.CreateContextAsync();
        var rows = await context.SelectedWallpapers
            .AsNoTracking()
            .OrderBy(x => x.StickerCode)
            .Select(x => x.Data)
            .ToListAsync();

        return ParseAll(rows);
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static List<JsonElement> ParseAll(List<string> rows)
    {
        // Empty or unparsable rows are skipped, so the result can be shorter than rows: the inputs
        // "{}", "" and "x" give one element.
        var list = new List<JsonElement>(rows.Count);
        foreach (var row in rows)
        {
            if (string.IsNullOrEmpty(row)) continue;
            try
            {
                using var doc = JsonDocument.Parse(row);
                // Clone copies the element out of the document, which is disposed at the end of
                // this block and would leave the element unusable.
                list.Add(doc.RootElement.Clone());
            }
            catch (JsonException) { /* skip corrupt row */ }
        }
        return list;
    }
}
