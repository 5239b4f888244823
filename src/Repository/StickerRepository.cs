/*
 * Reads and writes stickers and sticker packs in a local database through Entity Framework Core,
 * and hands callers DTOs instead of entities. Every method asks the shared factory for its own
 * context and disposes it before returning, so no tracked entity or pending change carries over
 * from one call to the next. The list readers swallow exceptions and return an empty list. The
 * single-item readers, the bulk saves and the category deletes rethrow, and the single-row updates
 * and deletes report failure as false. The two bulk save methods upsert by code inside one
 * transaction with one SaveChangesAsync, so a batch is stored entirely or not at all.
 */
using Microsoft.EntityFrameworkCore;
using BrameNex.Data;
using BrameNex.Helper.DTO;
using BrameNex.IRepository;
using BrameNex.Model;
using BrameNex.Helper;

namespace BrameNex.Repository
{
    public class StickerRepository : IStickerRepository
    {
        /// <summary>
        /// The repository's only state; each method gets a context from it and disposes that
        /// context when the method ends.
        /// </summary>
        private readonly AppDbContextFactory _factory;

        public StickerRepository(AppDbContextFactory factory)
        {
            // A null factory fails here at construction rather than at the first query.
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public async Task<List<StickerDto>?> GetStickers()
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // Stickers that share a StickerSequence are ordered by name, so equal sequences
                // still come back in a fixed order.
                var stickers = await _context.Stickers
                               .AsNoTracking()
                               .OrderBy(s => s.StickerSequence).ThenBy(s => s.StickerName)
                               .ToListAsync();
                return stickers.Select(MapStickerToDto).ToList();
            }
            catch (Exception)
            {
                // An empty list is also the answer for an empty table, so callers cannot tell a
                // database error from having no stickers.
                return new List<StickerDto> { };
            }
        }

        public async Task<StickerDto?> GetStickerByIdAsync(int stickerId)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // The context is new, so FindAsync has nothing tracked to return and queries by
                // primary key. The entity it loads is tracked, but the context is disposed right
                // after mapping.
                var sticker = await _context.Stickers.FindAsync(stickerId);
                return sticker != null ? MapStickerToDto(sticker) : null;
            }
            catch (Exception)
            {
                // Unlike the list readers, errors from single lookups reach the caller.
                throw;
            }
        }

        public async Task<StickerDto?> GetStickerByCodeAsync(string stickerCode)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // There is no ordering, so if several rows share a code, the row returned is
                // whichever the database yields first.
                var sticker = await _context.Stickers
                    .AsNoTracking()
                    .FirstOrDefaultAsync(s => s.StickerCode == stickerCode);
                return sticker != null ? MapStickerToDto(sticker) : null;
            }
            catch (Exception)
            {
                throw;
            }
        }
        public async Task<List<StickerDto>?> GetStickersByCategoryCodeAsync(string categoryCode)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var stickers = await _context.Stickers
                    .AsNoTracking()
                                  .Where(s => s.CategoryCode == categoryCode)
                                  .OrderBy(s => s.StickerSequence)
                                  .ToListAsync();

                return stickers.Select(MapStickerToDto).ToList();
            }
            catch (Exception)
            {
                return new List<StickerDto> { };
            }
        }

        public async Task<List<StickerDto>?> GetDownloadedStickersAsync()
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var stickers = await _context.Stickers
                              .AsNoTracking()
                              .Where(s => s.IsDownloaded)
                              .OrderBy(s => s.StickerSequence)
                              .ToListAsync();
                return stickers.Select(MapStickerToDto).ToList();
            }
            catch (Exception)
            {
                return new List<StickerDto> { };
            }
        }

        /// <summary>
        /// Returns at most limit stickers, most recently sent first.
        /// </summary>
        public async Task<List<StickerDto>?> GetRecentStickersAsync(int limit = 20)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // LastSent is a string, and IncrementStickerUsageAsync writes it in the
                // fixed-width, zero-padded form yyyy-MM-dd HH:mm:ss, so descending string order is
                // also newest-first time order. For example, month 09 sorts below month 10 only
                // because of the padding. Rows with a null or empty LastSent have never been sent
                // and are left out.
                var stickers = await _context.Stickers
                                   .AsNoTracking()
                                   .Where(s => s.LastSent != null && s.LastSent != "")
                                   .OrderByDescending(s => s.LastSent)
                                   .Take(limit)
                                   .ToListAsync();
                return stickers.Select(MapStickerToDto).ToList();
            }
            catch (Exception)
            {
                return new List<StickerDto> { };
            }
        }

        public async Task SaveStickerToSQLiteAsync(List<Sticker> stickers)
        {
            using var _context = await _factory.CreateContextAsync();

            _context.ChangeTracker.Clear();
            // A null or empty batch returns before a transaction is opened, and nothing is
            // written.
            if (stickers == null || !stickers.Any())
                return;

            // Keeps the first object for each StickerCode. Two instances with the same key cannot
            // both be attached, and two new ones would insert the code twice. For example, the
            // input [A(code x), B(code x), C(code y)] becomes [A, C], and B's values are
            // discarded.
            stickers = stickers.GroupBy(s => s.StickerCode)
                               .Select(g => g.First())
                               .ToList();

            // The transaction covers both the key lookup and the save, so the batch is applied as
            // a whole.
            using var transaction = await _context.Database.BeginTransactionAsync();

            try
            {
                // 1. Preload existing keys in ONE query (use AsNoTracking)
                _context.ChangeTracker.Clear();
                var stickerCodes = stickers.Select(s => s.StickerCode).ToList();
                // AsNoTracking is required here. Tracked copies of these rows would clash with the
                // incoming objects that are attached below under the same keys. If two stored rows
                // share a code, ToDictionaryAsync throws and the batch is rolled back. A null
                // StickerCode in the input makes the TryGetValue below throw, which also rolls the
                // batch back.
                var existingMap = await _context.Stickers
                                         .AsNoTracking()
                                         .Where(s => stickerCodes.Contains(s.StickerCode))
                                         .ToDictionaryAsync(s => s.StickerCode, s => s.StickerId);

                // 2. Update IDs & mark entities for update/insert
                foreach (var sticker in stickers)
                {
                    // The existing row's key is copied onto the incoming object, and it is then
                    // attached as Modified. What the incoming data lacks (a null string, no
                    // download, no sends) keeps the stored value, so a catalogue refresh leaves
                    // the local download, path and usage columns as they are.
                    if (existingMap.TryGetValue(sticker.StickerCode, out int id))
                    {
                        // Giving the incoming object the stored key makes the Modified entry
                        // update that existing row instead of inserting a new one.
                        sticker.StickerId = id;
                        var entry = _context.Entry(sticker);
                        entry.State = EntityState.Modified;
                        // Non-null values are always written, including StickerSequence and
                        // IsDownloadFailed. For example, an incoming sticker with a null
                        // StickerPath, IsDownloaded false, SentCount 0 and StickerSequence 5 keeps
                        // the stored path, download flag and count, and its sequence becomes 5.
                        foreach (var p in entry.Properties.Where(p => p.CurrentValue == null)) p.IsModified = false;
                        if (!sticker.IsDownloaded) entry.Property(s => s.IsDownloaded).IsModified = false;
                        // So this path can never set IsDownloaded back to false or SentCount back
                        // to 0. UpdateStickerDownloadStatusAsync can clear the download flag.
                        if (sticker.SentCount == 0) entry.Property(s => s.SentCount).IsModified = false;
                    }
                    else
                    {
                        // Zero is the CLR default for an int key, which EF Core treats as unset
                        // when the key is generated by the store.
                        sticker.StickerId = 0; // new row
                        _context.Entry(sticker).State = EntityState.Added;
                    }
                }

                // 3. Save changes once
                await _context.SaveChangesAsync();

                await transaction.CommitAsync();
            }
            catch (Exception)
            {
                // Rolls back the whole batch, then rethrows so the caller sees the original error.
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Returns false when the sticker is missing, when nothing is saved, or when any exception
        /// occurs.
        /// </summary>
        public async Task<bool> UpdateStickerDownloadStatusAsync(int stickerId, bool isDownloaded, string? stickerPath = null)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var sticker = await _context.Stickers.FindAsync(stickerId);
                if (sticker == null) return false;
                sticker.IsDownloaded = isDownloaded;
                // A null or empty path leaves the stored path as it is, so this method cannot
                // clear a path.
                if (!string.IsNullOrEmpty(stickerPath))
                    sticker.StickerPath = stickerPath;
                // If the new values match the stored ones, EF Core detects no change and saves
                // zero rows. The result is then false even though the sticker exists. For example,
                // passing isDownloaded true with no path for a sticker that is already downloaded
                // returns false.
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> IncrementStickerUsageAsync(int stickerId)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var sticker = await _context.Stickers.FindAsync(stickerId);
                if (sticker == null) return false;
                // This is a read-then-write of the loaded value, done in this context.
                sticker.SentCount++;
                // UTC in this fixed format is what GetRecentStickersAsync depends on to order by
                // string.
                sticker.LastSent = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> DeleteStickerAsync(int stickerId)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // The entity is loaded first because Remove needs a tracked instance. A missing id
                // returns false without a delete.
                var sticker = await _context.Stickers.FindAsync(stickerId);
                if (sticker == null) return false;
                _context.Stickers.Remove(sticker);
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task DeleteStickersByCategoryAsync(string categoryCode)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // ExecuteDeleteAsync sends a single DELETE to the database. No entities are
                // loaded, the change tracker and SaveChangesAsync are not involved, and a category
                // with no stickers is not an error.
                await _context.Stickers
                  .Where(s => s.CategoryCode == categoryCode)
                  .ExecuteDeleteAsync();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<List<StickerPackDto>?> GetStickersPack()
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // Packs are ordered like stickers: by PackSequence, then by name for ties.
                var packs = await _context.StickerPacks
                                    .AsNoTracking()
                                    .OrderBy(p => p.PackSequence).ThenBy(p => p.PackName)
                                    .ToListAsync();
                return packs.Select(MapStickerPackToDto).ToList();
            }
            catch (Exception)
            {
                return new List<StickerPackDto> { };
            }
        }

        public async Task<StickerPackDto?> GetStickerPackByIdAsync(int packId)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var pack = await _context.StickerPacks.FindAsync(packId);
                return pack != null ? MapStickerPackToDto(pack) : null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<StickerPackDto?> GetStickerPackByCodeAsync(string packCode)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var pack = await _context.StickerPacks
                    .AsNoTracking()
                    .FirstOrDefaultAsync(p => p.PackCode == packCode);
                return pack != null ? MapStickerPackToDto(pack) : null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<List<StickerPackDto>?> GetStickerPacksByCategoryAsync(string categoryCode)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var packs = await _context.StickerPacks
                    .AsNoTracking()
                                  .Where(s => s.CategoryCode == categoryCode)
                                  .OrderBy(s => s.PackSequence)
                                  .ToListAsync();

                return packs.Select(MapStickerPackToDto).ToList();
            }
            catch (Exception)
            {
                return new List<StickerPackDto> { };
            }
        }

        /// <summary>
        /// Unlike the sticker save, this method neither removes duplicate codes first nor attaches
        /// the incoming objects for updates. It works on the tracked entities loaded below.
        /// </summary>
        public async Task SaveStickerpackToSQLiteAsync(List<StickerPack> stickerPacks)
        {
            using var _context = await _factory.CreateContextAsync();

            // A null or empty list returns before a transaction is opened.
            if (stickerPacks == null || !stickerPacks.Any())
                return;

            using var transaction = await _context.Database.BeginTransactionAsync();

            try
            {
                // 1. Fetch only codes we actually need first
                var packCodes = stickerPacks.Select(p => p.PackCode).ToList();
                // This query is tracked, so the existing packs are loaded into the context. The
                // incoming values are then copied onto them, and the incoming objects themselves
                // are never attached for updates. A new pack code that appears twice in the input is
                // added once, and its second copy is merged into the first.
                var existingMap = await _context.StickerPacks
                                       .Where(p => packCodes.Contains(p.PackCode))
                                       .ToDictionaryAsync(p => p.PackCode);

                // 2. Update existing, add new
                foreach (var pack in stickerPacks)
                {
                    // If an existing code appears more than once in the input, each copy is
                    // applied in turn to the same tracked pack, so the last copy wins. For
                    // example, incoming sequences 3 then 7 for one stored code leave 7.
                    if (existingMap.TryGetValue(pack.PackCode, out var existing))
                    {
                        // Update properties
                        UpdateStickerPackProperties(existing, pack);
                        // Update marks every property of the tracked pack as modified, not just
                        // the ones that changed; a pack added earlier in this list stays Added.
                        if (_context.Entry(existing).State != EntityState.Added)
                            _context.StickerPacks.Update(existing);
                    }
                    else
                    {
                        // The new pack is also put in the map, so a later copy of the same code is
                        // merged into it instead of being added again.
                        await _context.StickerPacks.AddAsync(pack);
                        existingMap[pack.PackCode] = pack;
                    }
                }

                // 3. Save in one call
                await _context.SaveChangesAsync();

                await transaction.CommitAsync();
            }
            catch (Exception)
            {
                // Any failure, including one in SaveChangesAsync, undoes the whole batch before
                // the error is rethrown.
                await transaction.RollbackAsync();
                throw;
            }
        }

        public async Task<bool> DeleteStickerPackAsync(int packId)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // A missing id returns false. Errors are also reported as false and are not
                // thrown.
                var pack = await _context.StickerPacks.FindAsync(packId);
                if (pack == null) return false;
                _context.StickerPacks.Remove(pack);
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task DeleteStickerPacksByCategoryAsync(string categoryCode)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // Unlike the sticker category delete, this loads the matching packs as tracked
                // entities and deletes them through SaveChangesAsync.
                var packList = await _context.StickerPacks
                                  .Where(p => p.CategoryCode == categoryCode)
                                  .ToListAsync();

                // Skipping the save when nothing matches avoids a needless call, and the method
                // still completes normally.
                if (packList.Any())
                {
                    _context.StickerPacks.RemoveRange(packList);
                    await _context.SaveChangesAsync();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        // ---------- Helpers ----------
        private static StickerDto MapStickerToDto(Sticker s)
        {
            if (s == null)
                return null;

            // Only catalogue fields are copied. The id, path, download, failure and usage columns
            // are not set on the DTO, so even GetDownloadedStickersAsync returns no local path.
            return new StickerDto
            {
                categoryIcon = s.CategoryIcon,
                categoryName = s.CategoryName,
                stickerCode = s.StickerCode,
                stickerName = s.StickerName,
                stickerUrl = s.StickerUrl,
                extenshion = s.Extension,
                categoryCode = s.CategoryCode,
                stickerType = s.StickerType,
                stickerHeight = s.StickerHeight,
                stickerWidth = s.StickerWidth,
                stickerLanguage = s.StickerLanguage,
                stickerSequence = s.StickerSequence,
                stickerXpack = s.StickerXpack
            };
        }

        private static StickerPackDto MapStickerPackToDto(StickerPack p)
        {
            if (p == null)
                return null;

            // Unlike the sticker DTO, the pack DTO carries the database Id.
            return new StickerPackDto
            {
                id = p.Id,
                categoryCode = p.CategoryCode,
                extension = p.Extension,
                packCode = p.PackCode,
                packIcon = p.PackIcon,
                packName = p.PackName,
                packSequence = p.PackSequence
            };
        }

        private static void UpdateStickerProperties(Sticker existing, Sticker updated)
        {
            existing.CategoryIcon = updated.CategoryIcon ?? existing.CategoryIcon;
            existing.CategoryName = updated.CategoryName ?? existing.CategoryName;
            existing.StickerCode = updated.StickerCode ?? existing.StickerCode;
            existing.StickerName = updated.StickerName ?? existing.StickerName;
            existing.StickerUrl = updated.StickerUrl ?? existing.StickerUrl;
            existing.Extension = updated.Extension ?? existing.Extension;
            existing.CategoryCode = updated.CategoryCode ?? existing.CategoryCode;
            existing.StickerPath = updated.StickerPath ?? existing.StickerPath;
            existing.StickerData = updated.StickerData ?? existing.StickerData;
            existing.LastSent = updated.LastSent ?? existing.LastSent;
            existing.StickerType = updated.StickerType ?? existing.StickerType;
            existing.StickerLanguage = updated.StickerLanguage ?? existing.StickerLanguage;
            existing.StickerXpack = updated.StickerXpack ?? existing.StickerXpack;
            existing.StickerHeight = updated.StickerHeight ?? existing.StickerHeight;
            existing.StickerWidth = updated.StickerWidth ?? existing.StickerWidth;
            existing.IsDownloaded = updated.IsDownloaded;
            existing.IsDownloadFailed = updated.IsDownloadFailed;
            existing.SentCount = updated.SentCount;
            existing.StickerSequence = updated.StickerSequence;
        }

        /// <summary>
        /// Merges an incoming pack into a tracked one. A null string keeps the stored value, while
        /// PackSequence is always overwritten, so a pack arriving with sequence 0 is stored with 0.
        /// </summary>
        private static void UpdateStickerPackProperties(StickerPack existing, StickerPack updated)
        {
            existing.CategoryCode = updated.CategoryCode ?? existing.CategoryCode;
            existing.Extension = updated.Extension ?? existing.Extension;
            existing.PackCode = updated.PackCode ?? existing.PackCode;
            existing.PackIcon = updated.PackIcon ?? existing.PackIcon;
            existing.PackName = updated.PackName ?? existing.PackName;
            existing.PackSequence = updated.PackSequence;
        }
    }
}
