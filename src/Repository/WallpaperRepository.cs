/*
 * Reads and writes Wallpaper rows, opening a new context from the factory in every method and
 * returning WallpaperDto copies made by MapToDto. A row is either global for an IsWallpaperFor
 * value or tied to a ChatId. The save methods look up an existing row by that pairing and merge
 * into it through UpdateWallpaperProperties, or insert the entity when none is found. Most methods
 * turn exceptions into an empty list, null, 0 or false. The lookups by id or chat, the batch save
 * and the bulk delete rethrow instead. The batch save and SetGlobalWallpaperAsync run in an
 * explicit transaction.
 */
using BrameNex.Data;
using BrameNex.Helper;
using BrameNex.Helper.DTO;
using BrameNex.IRepository;
using BrameNex.Model;
using BrameNex.Services;
using Microsoft.EntityFrameworkCore;

namespace BrameNex.Repository
{
    public class WallpaperRepository : IWallpaperRepository
    {
        private readonly AppDbContextFactory _factory;
        public WallpaperRepository(AppDbContextFactory factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }
        /// <summary>
        /// Returns every wallpaper newest first. On any error it returns an empty list, which
        /// callers cannot tell apart from an empty table.
        /// </summary>
        public async Task<List<WallpaperDto>> GetAllWallpapers()
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // DateAdded is a string; the values written here use the fixed "yyyy-MM-dd
                // HH:mm:ss" format, so text order matches time order for them.
                var wallpapers = await _context.Wallpapers.OrderByDescending(w => w.DateAdded).ToListAsync();
                return wallpapers.Select(MapToDto).ToList();
            }
            catch (Exception)
            {
                return new List<WallpaperDto>();
            }
        }

        /// <summary>
        /// Looks up by primary key; it returns null when no row has the id and lets database errors
        /// reach the caller.
        /// </summary>
        public async Task<WallpaperDto?> GetWallpaperByIdAsync(int id)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var wallpaper = await _context.Wallpapers.FindAsync(id);
                return wallpaper != null ? MapToDto(wallpaper) : null;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Takes the first row with this ChatId without any ordering, so if several rows share a
        /// chat, the query does not decide which one is returned.
        /// </summary>
        public async Task<WallpaperDto?> GetWallpaperByChatIdAsync(string chatId)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var wallpaper = await _context.Wallpapers.FirstOrDefaultAsync(w => w.ChatId == chatId);
                return wallpaper != null ? MapToDto(wallpaper) : null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Lists global and chat rows alike for one IsWallpaperFor value, newest first, or an empty
        /// list on error.
        /// </summary>
        public async Task<List<WallpaperDto>> GetWallpapersByUserAsync(string isWallpaperFor)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var wallpapers = await _context.Wallpapers
                    .Where(w => w.IsWallpaperFor == isWallpaperFor)
                    .OrderByDescending(w => w.DateAdded)
                    .ToListAsync();
                return wallpapers.Select(MapToDto).ToList();
            }
            catch (Exception)
            {
                return new List<WallpaperDto>();
            }
        }

        /// <summary>
        /// Returns global rows for every IsWallpaperFor value, not just one user's.
        /// </summary>
        public async Task<List<WallpaperDto>> GetGlobalWallpapersAsync()
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var wallpapers = await _context.Wallpapers
                    .Where(w => w.IsGlobal)
                    .OrderByDescending(w => w.DateAdded)
                    .ToListAsync();
                return wallpapers.Select(MapToDto).ToList();
            }
            catch (Exception)
            {
                return new List<WallpaperDto>();
            }
        }

        /// <summary>
        /// Null here means either no global row for this value or a failed query.
        /// </summary>
        public async Task<WallpaperDto?> GetGlobalWallpaperForUserAsync(string isWallpaperFor)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var wallpaper = await _context.Wallpapers
                    .FirstOrDefaultAsync(w => w.IsGlobal && w.IsWallpaperFor == isWallpaperFor);
                return wallpaper != null ? MapToDto(wallpaper) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// A failed query also yields false, the same as no row for the chat.
        /// </summary>
        public async Task<bool> WallpaperExistsForChatAsync(string chatId)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                return await _context.Wallpapers.AnyAsync(w => w.ChatId == chatId);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Batch upsert. Each item is matched by its IsWallpaperFor value together with either the
        /// global flag or its ChatId, and one save and commit writes the whole list. Any failure
        /// rolls back and rethrows.
        /// </summary>
        public async Task SaveWallpaperToSQLiteAsync(List<Wallpaper> wallpapers)
        {
            using var _context = await _factory.CreateContextAsync();
            _context.ChangeTracker.Clear();
            if (wallpapers == null || !wallpapers.Any()) return;

            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // Each lookup queries the database rather than pending changes, so an item does
                // not find an earlier item of this list that is only marked for insertion.
                foreach (var wallpaper in wallpapers)
                {
                    // Check if wallpaper exists based on type
                    Wallpaper? existing = null;

                    if (wallpaper.IsGlobal)
                    {
                        existing = await _context.Wallpapers
                            .FirstOrDefaultAsync(w => w.IsGlobal && w.IsWallpaperFor == wallpaper.IsWallpaperFor);
                    }
                    else if (!string.IsNullOrEmpty(wallpaper.ChatId))
                    {
                        existing = await _context.Wallpapers
                            .FirstOrDefaultAsync(w => w.ChatId == wallpaper.ChatId && w.IsWallpaperFor == wallpaper.IsWallpaperFor);
                    }

                    if (existing != null)
                    {
                        // Update existing wallpaper
                        UpdateWallpaperProperties(existing, wallpaper);
                        // Update marks every column of the row as modified, so the save writes all
                        // merged values, not just changed ones.
                        _context.Wallpapers.Update(existing);
                    }
                    else
                    {
                        // Add new wallpaper
                        await _context.Wallpapers.AddAsync(wallpaper);
                    }
                }

                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            catch (Exception)
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Single-item upsert with the same matching rules as the batch save but no explicit
        /// transaction. It returns false for null input, on any exception, or when the save writes
        /// no rows.
        /// </summary>
        public async Task<bool> SaveWallpaperAsync(Wallpaper wallpaper)
        {
            using var _context = await _factory.CreateContextAsync();
            _context.ChangeTracker.Clear();
            if (wallpaper == null) return false;

            try
            {
                Wallpaper? existing = null;

                if (wallpaper.IsGlobal)
                {
                    existing = await _context.Wallpapers
                        .FirstOrDefaultAsync(w => w.IsGlobal && w.IsWallpaperFor == wallpaper.IsWallpaperFor);
                }
                else if (!string.IsNullOrEmpty(wallpaper.ChatId))
                {
                    existing = await _context.Wallpapers
                        .FirstOrDefaultAsync(w => w.ChatId == wallpaper.ChatId && w.IsWallpaperFor == wallpaper.IsWallpaperFor);
                }

                if (existing != null)
                {
                    // Update existing wallpaper
                    UpdateWallpaperProperties(existing, wallpaper);
                    _context.Wallpapers.Update(existing);
                }
                else
                {
                    // Add new wallpaper
                    await _context.Wallpapers.AddAsync(wallpaper);
                }

                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Merges the given values into the row with this id and returns the count of rows written.
        /// It returns 0 when the id is missing or the save throws.
        /// </summary>
        public async Task<int> UpdateWallpaperAsync(int id, Wallpaper updatedWallpaper)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var existing = await _context.Wallpapers.FindAsync(id);
                if (existing == null) return 0;

                // Null strings in updatedWallpaper keep the stored values, but IsGlobal and
                // Opacity are always overwritten.
                UpdateWallpaperProperties(existing, updatedWallpaper);
                _context.Wallpapers.Update(existing);
                return await _context.SaveChangesAsync();
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// The entity from FindAsync is tracked, so assigning Opacity is enough for
        /// SaveChangesAsync to pick up the change without calling Update.
        /// </summary>
        public async Task<bool> UpdateWallpaperOpacityAsync(int id, float opacity)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var wallpaper = await _context.Wallpapers.FindAsync(id);
                if (wallpaper == null) return false;

                wallpaper.Opacity = opacity;
                // True only when at least one row was written; a missing id or an exception gives
                // false.
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Edits only an existing chat row and never inserts one. It also refreshes DateAdded with
        /// the current UTC time in the sortable text format.
        /// </summary>
        public async Task<bool> UpdateWallpaperForChatAsync(string chatId, string fileName, float opacity)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var wallpaper = await _context.Wallpapers.FirstOrDefaultAsync(w => w.ChatId == chatId);
                if (wallpaper == null) return false;

                wallpaper.FileName = fileName;
                wallpaper.Opacity = opacity;
                wallpaper.DateAdded = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Upserts the single global row for an IsWallpaperFor value inside a transaction. It
        /// returns true after commit, and returns false after rolling back on any error.
        /// </summary>
        public async Task<bool> SetGlobalWallpaperAsync(string isWallpaperFor, string fileName, float opacity)
        {
            using var _context = await _factory.CreateContextAsync();
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                var existing = await _context.Wallpapers
                    .FirstOrDefaultAsync(w => w.IsGlobal && w.IsWallpaperFor == isWallpaperFor);

                if (existing != null)
                {
                    existing.FileName = fileName;
                    existing.Opacity = opacity;
                    existing.DateAdded = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                }
                else
                {
                    // A new global row gets no ChatId. Its IsGlobal flag makes the global lookups
                    // here find it.
                    var newGlobal = new Wallpaper
                    {
                        FileName = fileName,
                        IsGlobal = true,
                        IsWallpaperFor = isWallpaperFor,
                        Opacity = opacity,
                        DateAdded = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                    };
                    await _context.Wallpapers.AddAsync(newGlobal);
                }
                
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
                return true;
            }
            catch (Exception)
            {
                await transaction.RollbackAsync();
                return false;
            }
        }
        /// <summary>
        /// Removes the row with this id. It returns false if the id is missing, on error, or when
        /// nothing was deleted.
        /// </summary>
        public async Task<bool> DeleteWallpaperAsync(int id)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var wallpaper = await _context.Wallpapers.FindAsync(id);
                if (wallpaper == null) return false;

                _context.Wallpapers.Remove(wallpaper);
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Removes only the first row found for the chat; any other rows sharing that ChatId stay.
        /// </summary>
        public async Task<bool> DeleteWallpaperForChatAsync(string chatId)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var wallpaper = await _context.Wallpapers.FirstOrDefaultAsync(w => w.ChatId == chatId);
                if (wallpaper == null) return false;

                _context.Wallpapers.Remove(wallpaper);
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes the global row for this IsWallpaperFor value, or returns false when there is
        /// none or an error occurs.
        /// </summary>
        public async Task<bool> DeleteGlobalWallpaperAsync(string isWallpaperFor)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var wallpaper = await _context.Wallpapers
                    .FirstOrDefaultAsync(w => w.IsGlobal && w.IsWallpaperFor == isWallpaperFor);
                if (wallpaper == null) return false;

                _context.Wallpapers.Remove(wallpaper);
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes every row for this IsWallpaperFor value, both global and chat rows. No save is
        /// issued when none exist, and errors propagate to the caller.
        /// </summary>
        public async Task DeleteAllWallpapersForUserAsync(string isWallpaperFor)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var wallpapers = await _context.Wallpapers
                    .Where(w => w.IsWallpaperFor == isWallpaperFor)
                    .ToListAsync();
                if (wallpapers.Any())
                {
                    _context.Wallpapers.RemoveRange(wallpapers);
                    await _context.SaveChangesAsync();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        // Helper methods
        private static WallpaperDto? MapToDto(Wallpaper w) => w == null ? null : new WallpaperDto
        {
            id = w.Id,
            dateAdded = w.DateAdded,
            fileName = w.FileName,
            isGlobal = w.IsGlobal,
            metaData = w.MetaData,
            chatId = w.ChatId,
            isWallpaperFor = w.IsWallpaperFor,
            opacity = w.Opacity
        };

        /// <summary>
        /// Merges updated into existing. Each string field keeps its stored value when the incoming
        /// one is null, and Id is never touched. Example: incoming FileName null and Opacity 0
        /// keeps the old file name but sets opacity to 0.
        /// </summary>
        private static void UpdateWallpaperProperties(Wallpaper existing, Wallpaper updated)
        {
            existing.DateAdded = updated.DateAdded ?? existing.DateAdded;
            existing.FileName = updated.FileName ?? existing.FileName;
            existing.MetaData = updated.MetaData ?? existing.MetaData;
            existing.ChatId = updated.ChatId ?? existing.ChatId;
            existing.IsWallpaperFor = updated.IsWallpaperFor ?? existing.IsWallpaperFor;
            // IsGlobal is copied unconditionally, so an update can turn a global row into a chat
            // row or back.
            existing.IsGlobal = updated.IsGlobal;
            existing.Opacity = updated.Opacity;
        }
    }
}
