using Microsoft.EntityFrameworkCore;
using BrameNex.Data;
using BrameNex.Helper;
using BrameNex.Helper.DTO;
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Repository
{
    /// <summary>
    /// Per-user settings keyed by name plus owner (SettingFor). Failures are handled unevenly: some
    /// methods rethrow, others return an empty list, null, 0 or false.
    /// </summary>
    public class SettingRepository : ISettingRepository
    {
        private readonly AppDbContextFactory _factory;

        public SettingRepository(AppDbContextFactory factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        /// <summary>
        /// Retrieves all settings from the database.
        /// </summary>
        /// <returns>List of Setting entities</returns>
        public async Task<List<SettingDto>> GetAllSettings()
        {
            // Any query failure here is swallowed and shows up as an empty list, which looks the
            // same as having no settings.
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var settings = await _context.Settings
                    .AsNoTracking()
                    .OrderBy(s => s.SettingName)
                    .ToListAsync();
                
                return settings.Select(MapToDto).ToList();
            }
            catch (Exception)
            {
                return new List<SettingDto>();
            }
        }

        /// <summary>
        /// Retrieves a setting by its name and user.
        /// </summary>
        /// <param name="settingName">Name of the setting to retrieve</param>
        /// <param name="settingFor">User identifier</param>
        /// <returns>Setting entity or null if not found</returns>
        public async Task<SettingDto> GetSettingByNameAsync(string settingName, string settingFor)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var setting = await _context.Settings
                    .AsNoTracking()
                    .FirstOrDefaultAsync(s => s.SettingName == settingName && s.SettingFor == settingFor);
                
                // Returns null when there is no match, even though the declared return type is
                // non-nullable.
                return setting != null ? MapToDto(setting) : null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Retrieves all settings for a specific user.
        /// </summary>
        /// <param name="settingFor">User identifier</param>
        /// <returns>List of Setting entities for the user</returns>
        public async Task<List<SettingDto>> GetSettingsByUserAsync(string settingFor)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var settings = await _context.Settings
                    .AsNoTracking()
                    .Where(s => s.SettingFor == settingFor)
                    .OrderBy(s => s.SettingName)
                    .ToListAsync();
                
                return settings.Select(MapToDto).ToList();
            }
            catch (Exception)
            {
                return new List<SettingDto>();
            }
        }

        /// <summary>
        /// Retrieves a setting by its ID.
        /// </summary>
        /// <param name="id">ID of the setting to retrieve</param>
        /// <returns>Setting entity or null if not found</returns>
        public async Task<SettingDto> GetSettingByIdAsync(int id)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // FindAsync looks up by primary key, so this only works while Id is the entity's
                // key.
                var setting = await _context.Settings.FindAsync(id);
                return setting != null ? MapToDto(setting) : null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Saves a list of settings to the database.
        /// If a setting with the same name and user already exists, it will be updated.
        /// </summary>
        /// <param name="settings">List of settings to save</param>
        public async Task SaveSettingsAsync(List<Setting> settings)
        {
            using var _context = await _factory.CreateContextAsync();
            // Clearing the tracker happens before the empty check, so an empty or null list still
            // costs a context but writes nothing.
            _context.ChangeTracker.Clear();

            if (settings == null || !settings.Any())
                return;

            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // The name list and the owner list are matched separately, so the query can also
                // load rows whose pair never appears in the input. The exact-pair dictionary below
                // sorts this out. For example, input (a,u1) and (b,u2) also loads an existing
                // (a,u2), but it is never looked up.
                var names = settings.Select(s => s.SettingName).Distinct().ToList();
                var owners = settings.Select(s => s.SettingFor).Distinct().ToList();

                var existing = _context.Settings
                    .Where(s => names.Contains(s.SettingName) && owners.Contains(s.SettingFor));

                // ToDictionaryAsync throws if the database holds two rows with the same name and
                // owner. Duplicate pairs inside the input list are both inserted, because the map
                // is built before either one is added.
                var existingMap = await existing.ToDictionaryAsync(s => (s.SettingName, s.SettingFor));

                foreach (var setting in settings)
                {
                    if (existingMap.TryGetValue((setting.SettingName, setting.SettingFor), out var existingSetting))
                    {
                        UpdateSettingProperties(existingSetting, setting);
                        _context.Settings.Update(existingSetting);
                    }
                    else
                    {
                        await _context.Settings.AddAsync(setting);
                    }
                }

                // One SaveChanges inside the transaction means the batch succeeds or fails as a
                // whole. The rollback runs before the exception is rethrown.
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
        /// Saves a single setting to the database.
        /// If a setting with the same name and user already exists, it will be updated.
        /// </summary>
        /// <param name="setting">Setting to save</param>
        public async Task<bool> SaveSettingAsync(Setting setting)
        {
            using var _context = await _factory.CreateContextAsync();
            if (setting == null)
                return false;

            try
            {
                // The lookup and the insert are not in a transaction, so two saves of the same
                // pair at the same time can both take the insert branch.
                var existingSetting = await _context.Settings
                    .FirstOrDefaultAsync(s => s.SettingName == setting.SettingName && 
                                            s.SettingFor == setting.SettingFor);

                if (existingSetting != null)
                {
                    // Update existing setting
                    UpdateSettingProperties(existingSetting, setting);
                    _context.Settings.Update(existingSetting);
                }
                else
                {
                    // Add new setting
                    await _context.Settings.AddAsync(setting);
                }

                // Returns false on any exception, and also when SaveChanges reports zero affected
                // rows.
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Updates a setting's value and date added.
        /// </summary>
        /// <param name="settingName">Name of the setting to update</param>
        /// <param name="settingFor">User identifier</param>
        /// <param name="newValue">New value for the setting</param>
        /// <returns>Number of records affected</returns>
        public async Task<int> UpdateSettingAsync(string settingName, string settingFor, string newValue)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var setting = await _context.Settings
                    .FirstOrDefaultAsync(s => s.SettingName == settingName && 
                                            s.SettingFor == settingFor);

                if (setting == null)
                    return 0;

                setting.SettingValue = newValue;

                // Stored as UTC text in a sortable form, for example "2024-01-31 09:05:00". This
                // overwrites DateAdded on every value change.
                setting.DateAdded = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

                _context.Settings.Update(setting);
                // Returns the affected row count, normally 1, and 0 both when there is no such
                // setting and when an error occurs.
                return await _context.SaveChangesAsync();
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Updates a setting by its ID.
        /// </summary>
        /// <param name="id">ID of the setting to update</param>
        /// <param name="updatedSetting">Updated setting data</param>
        /// <returns>True if update was successful, false otherwise</returns>
        public async Task<bool> UpdateSettingByIdAsync(int id, Setting updatedSetting)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var existingSetting = await _context.Settings.FindAsync(id);
                if (existingSetting == null)
                    return false;

                // Fields left null in updatedSetting keep their current values, so a property can
                // never be cleared to null through this method. A null updatedSetting throws
                // inside the try block and comes back as false.
                UpdateSettingProperties(existingSetting, updatedSetting);
                _context.Settings.Update(existingSetting);
                
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes a setting by its name and user.
        /// </summary>
        /// <param name="settingName">Name of the setting to delete</param>
        /// <param name="settingFor">User identifier</param>
        /// <returns>True if deletion was successful, false otherwise</returns>
        public async Task<bool> DeleteSettingAsync(string settingName, string settingFor)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var setting = await _context.Settings
                    .FirstOrDefaultAsync(s => s.SettingName == settingName && 
                                            s.SettingFor == settingFor);
                if (setting == null)
                    return false;

                _context.Settings.Remove(setting);
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes a setting by its ID.
        /// </summary>
        /// <param name="id">ID of the setting to delete</param>
        /// <returns>True if deletion was successful, false otherwise</returns>
        public async Task<bool> DeleteSettingByIdAsync(int id)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var setting = await _context.Settings.FindAsync(id);
                if (setting == null)
                    return false;

                _context.Settings.Remove(setting);
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes all settings for a specific user.
        /// </summary>
        /// <param name="settingFor">User identifier</param>
        public async Task DeleteAllSettingsForUserAsync(string settingFor)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var settings = await _context.Settings
                    .Where(s => s.SettingFor == settingFor)
                    .ToListAsync();
                
                // SaveChanges is skipped when the user has no settings. Errors are not swallowed
                // here; they reach the caller.
                if (settings.Any())
                {
                    _context.Settings.RemoveRange(settings);
                    await _context.SaveChangesAsync();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns null for a null entity; the list callers only pass rows the query has already
        /// loaded.
        /// </summary>
        private static SettingDto? MapToDto(Setting? s)
        {
            if (s == null) return null;
            return new SettingDto
            {
                id = s.Id,
                settingName = s.SettingName,
                settingValue = s.SettingValue,
                settingFor = s.SettingFor,
                settingValueType = s.SettingValueType,
                dateAdded = s.DateAdded
            };
        }

        /// <summary>
        /// Updates the properties of an existing setting with values from an updated setting.
        /// </summary>
        /// <param name="existing">Existing setting to update</param>
        /// <param name="updated">Updated setting values</param>
        private static void UpdateSettingProperties(Setting existing, Setting updated)
        {
            // Every field uses the null-coalescing rule: null means keep the current value.
            // Changing SettingName or SettingFor moves the row to another lookup key.
            existing.SettingName = updated.SettingName ?? existing.SettingName;
            existing.SettingValue = updated.SettingValue ?? existing.SettingValue;
            existing.SettingFor = updated.SettingFor ?? existing.SettingFor;
            existing.SettingValueType = updated.SettingValueType ?? existing.SettingValueType;
            existing.DateAdded = updated.DateAdded ?? existing.DateAdded;
        }
    }
}
