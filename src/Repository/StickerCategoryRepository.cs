/*
 * Reads and writes sticker categories through Entity Framework Core, opening a fresh context from
 * the factory inside every public method and disposing it when the method ends. Reads return DTOs
 * built by MapToDto once the rows are loaded. Writes find existing rows by primary key or by
 * CategoryCode, and merge incoming values through UpdateStickerCategoryProperties. Failures are
 * handled differently per method: list reads return an empty list, single saves, updates and
 * deletes return false or 0, and lookups, the bulk save and delete-all rethrow.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using BrameNex.Data;
using BrameNex.Helper;
using BrameNex.Helper.DTO;
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Repository
{
    public class StickerCategoryRepository : IStickerCategoryRepository
    {
        /// <summary>
        /// Only the factory is kept, so no tracked entities or context state carry over between
        /// calls.
        /// </summary>
        private readonly AppDbContextFactory _factory;

        public StickerCategoryRepository(AppDbContextFactory factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public async Task<List<StickerCategoryDto>> GetStickerCat()
        {
            // Sorting runs in the database and mapping runs in memory after ToListAsync, so
            // MapToDto is never translated into SQL. Any exception yields an empty list, which
            // callers cannot tell apart from having no categories.
            using var _context = await _factory.CreateContextAsync();
            try
            {
                return (await _context.StickerCategories
                    .AsNoTracking()
                    .OrderBy(s => s.CategoryName)
                    .ToListAsync())
                    .Select(MapToDto)
                    .ToList();
            }
            catch (Exception)
            {
                return new List<StickerCategoryDto>();
            }
        }

        public async Task<StickerCategoryDto?> GetStickerCategoryByIdAsync(int categoryId)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // FindAsync looks for a tracked entity before querying by key; with a fresh
                // context it always reaches the database.
                var category = await _context.StickerCategories.FindAsync(categoryId);
                return category != null ? MapToDto(category) : null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<StickerCategoryDto?> GetStickerCategoryByCodeAsync(string categoryCode)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // Without an ordering, if several rows share a code, which one comes back is not
                // specified.
                var category = await _context.StickerCategories
                    .AsNoTracking()
                    .FirstOrDefaultAsync(s => s.CategoryCode == categoryCode);
                return category != null ? MapToDto(category) : null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<List<StickerCategoryDto>?> GetStickerCategoriesByNameAsync(string categoryName)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // Substring match on the name, sorted by name; failures return an empty list
                // rather than null, despite the nullable return type.
                return (await _context.StickerCategories
                    .AsNoTracking()
                    .Where(s => s.CategoryName.Contains(categoryName))
                    .OrderBy(s => s.CategoryName)
                    .ToListAsync())
                    .Select(MapToDto)
                    .ToList();
            }
            catch (Exception)
            {
                return new List<StickerCategoryDto>();
            }
        }

        public async Task SaveStickerCategoryToSQLiteAsync(List<StickerCategory> stickerCategories)
        {
            using var _context = await _factory.CreateContextAsync();
            // The null or empty check comes after the context is created, so an empty call still
            // opens and disposes one.
            _context.ChangeTracker.Clear();

            if (stickerCategories == null || !stickerCategories.Any())
                return;

            // The lookup and every insert or update share one transaction, so either the whole
            // batch is stored or none of it is.
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // One query loads all matching stored rows keyed by code. If two stored rows share
                // a code, ToDictionaryAsync throws, and the catch rolls back and rethrows.
                var categoryCodes = stickerCategories.Select(c => c.CategoryCode).ToList();

                var existingMap = await _context.StickerCategories
                    .Where(s => categoryCodes.Contains(s.CategoryCode))
                    .ToDictionaryAsync(s => s.CategoryCode);

                // Duplicate codes in the input behave differently. Two inputs with a new code "A"
                // are both added as new rows, while two inputs matching a stored "A" update that
                // same entity, so the last one's values win.
                foreach (var category in stickerCategories)
                {
                    // The stored entity is tracked here, because the query had no AsNoTracking, so
                    // the merged values are written on save.
                    if (existingMap.TryGetValue(category.CategoryCode, out var existing))
                    {
                        UpdateStickerCategoryProperties(existing, category);
                        _context.StickerCategories.Update(existing);
                    }
                    else
                    {
                        await _context.StickerCategories.AddAsync(category);
                    }
                }

                // A single SaveChanges writes the batch, and then the transaction commits.
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            catch (Exception)
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        public async Task<bool> SaveStickerCategoryAsync(StickerCategory category)
        {
            using var _context = await _factory.CreateContextAsync();
            if (category == null) return false;
            try
            {
                // This upsert by code runs without an explicit transaction, and any exception
                // becomes false.
                var existing = await _context.StickerCategories.FirstOrDefaultAsync(s => s.CategoryCode == category.CategoryCode);
                if (existing != null)
                {
                    UpdateStickerCategoryProperties(existing, category);
                    _context.StickerCategories.Update(existing);
                }
                else
                {
                    await _context.StickerCategories.AddAsync(category);
                }
                // The result is true when at least one row was written.
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<int> UpdateStickerCategoryAsync(int categoryId, StickerCategory updatedCategory)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // The method returns the affected row count: 0 when the id is missing or on any
                // exception.
                var existing = await _context.StickerCategories.FindAsync(categoryId);
                if (existing == null)
                    return 0;

                // The merge can also change CategoryCode, because the row is found by id.
                UpdateStickerCategoryProperties(existing, updatedCategory);
                _context.StickerCategories.Update(existing);
                return await _context.SaveChangesAsync();
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public async Task<bool> UpdateStickerCategoryByCodeAsync(string categoryCode, StickerCategory updatedCategory)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // The row is found by the old code, but a non-null code in updatedCategory renames
                // it.
                var existing = await _context.StickerCategories.FirstOrDefaultAsync(s => s.CategoryCode == categoryCode);
                if (existing == null)
                    return false;

                UpdateStickerCategoryProperties(existing, updatedCategory);
                _context.StickerCategories.Update(existing);
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> DeleteStickerCategoryAsync(int categoryId)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // Deleting by key returns false both when nothing matches and when saving fails.
                var existing = await _context.StickerCategories.FindAsync(categoryId);
                if (existing == null)
                    return false;

                _context.StickerCategories.Remove(existing);
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> DeleteStickerCategoryByCodeAsync(string categoryCode)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // Deleting by code removes only the first matching row.
                var existing = await _context.StickerCategories.FirstOrDefaultAsync(s => s.CategoryCode == categoryCode);
                if (existing == null)
                    return false;

                _context.StickerCategories.Remove(existing);
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task DeleteAllStickerCategoriesAsync()
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // All rows are loaded before removal, and SaveChanges is skipped when the table is
                // already empty. Exceptions reach the caller.
                var allCategories = await _context.StickerCategories.ToListAsync();
                if (allCategories.Any())
                {
                    _context.StickerCategories.RemoveRange(allCategories);
                    await _context.SaveChangesAsync();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Copies the key, icon, name and code into the DTO's lower-case properties, and returns
        /// null for a null entity.
        /// </summary>
        private static StickerCategoryDto MapToDto(StickerCategory s)
        {
            if (s == null) return null;

            return new StickerCategoryDto
            {
                categoryId = s.CategoryId,
                categoryIcon = s.CategoryIcon,
                categoryName = s.CategoryName,
                categoryCode = s.CategoryCode
            };
        }

        /// <summary>
        /// Null fields in updated leave the stored value unchanged, while empty strings do
        /// overwrite it. For example, updated {Icon = "x", Name = null} sets Icon to "x" and keeps
        /// the old Name. CategoryId is never copied, so the key stays the same.
        /// </summary>
        private static void UpdateStickerCategoryProperties(StickerCategory existing, StickerCategory updated)
        {
            existing.CategoryIcon = updated.CategoryIcon ?? existing.CategoryIcon;
            existing.CategoryName = updated.CategoryName ?? existing.CategoryName;
            existing.CategoryCode = updated.CategoryCode ?? existing.CategoryCode;
        }
    }
}
