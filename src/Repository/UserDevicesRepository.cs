/*
 * Reads and writes stored user device records through Entity Framework Core, handing callers
 * UserDeviceDto copies for reads and taking UserDevice entities for writes. Each public method
 * asks the shared factory for its own context, does one query or one save, and disposes the
 * context when it returns, so no tracked state carries over between calls. Upserts match an
 * incoming device to a stored row by the pair of DeviceUdid and DeviceFor, then merge fields
 * through UpdateUserDeviceProperties. Most methods turn failures into null, empty lists, false or
 * 0, while a few rethrow.
 */
using Microsoft.EntityFrameworkCore;
using BrameNex.Data;
using BrameNex.Helper.DTO;
using BrameNex.IRepository;
using BrameNex.Model;
using BrameNex.Helper;

namespace BrameNex.Repository
{
    public class UserDevicesRepository : IUserDevicesRepository
    {
        /// <summary>
        /// The only state the repository holds; every method draws a fresh context from it.
        /// </summary>
        private readonly AppDbContextFactory _factory;
        public UserDevicesRepository(AppDbContextFactory factory)
        {
            // Rejecting a null factory here means every later CreateContextAsync call has a
            // factory to use.
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public async Task<UserDeviceDto?> GetUserDevice()
        {
            // The using declaration disposes the context when the method returns, whichever branch
            // returns.
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // Ordering by Id descending returns the row with the highest Id, e.g. Id 7 over Id
                // 3, not the one with the latest DateAdded.
                var device = await _context.UserDevices
                    .AsNoTracking()
                    .OrderByDescending(d => d.Id)
                    .FirstOrDefaultAsync();

                return device != null ? MapToDto(device) : null;
            }
            catch (Exception)
            {
                // An empty table and a failed query both give null, so callers cannot tell them
                // apart.
                return null;
            }
        }

        public async Task<List<UserDeviceDto>> GetAllUserDevices()
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var devices = await _context.UserDevices
                    .AsNoTracking()
                    .OrderByDescending(d => d.DateAdded)
                    .ToListAsync();
                return devices.Select(MapToDto).ToList();
            }
            catch (Exception)
            {
                return new List<UserDeviceDto>();
            }
        }

        public async Task<UserDeviceDto?> GetUserDeviceByIdAsync(int id)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // FindAsync looks up the key without AsNoTracking, but the context is disposed at
                // return, so the tracked entity is only ever seen as a mapped DTO.
                var device = await _context.UserDevices.FindAsync(id);
                return device != null ? MapToDto(device) : null;
            }
            catch (Exception)
            {
                // Unlike the list readers, lookup failures here reach the caller instead of
                // becoming null.
                throw;
            }
        }

        public async Task<UserDeviceDto?> GetUserDeviceByUdidAsync(string deviceUdid)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // Only the first row with this DeviceUdid is returned, whatever its DeviceFor,
                // even if several owners share the UDID.
                var device = await _context.UserDevices
                    .AsNoTracking()
                    .FirstOrDefaultAsync(d => d.DeviceUdid == deviceUdid);
                return device != null ? MapToDto(device) : null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<List<UserDeviceDto>> GetUserDevicesByUserAsync(string deviceFor)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var devices = await _context.UserDevices
                    .AsNoTracking()
                    .Where(d => d.DeviceFor == deviceFor)
                    .OrderByDescending(d => d.DateAdded)
                    .ToListAsync();
                return devices.Select(MapToDto).ToList();
            }
            catch (Exception)
            {
                return new List<UserDeviceDto>();
            }
        }

        public async Task<UserDeviceDto?> GetPrimaryDeviceAsync(string deviceFor)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // If several rows for one DeviceFor have IsPrimary set, whichever the query
                // returns first is used.
                var device = await _context.UserDevices
                    .AsNoTracking()
                    .FirstOrDefaultAsync(d => d.DeviceFor == deviceFor && d.IsPrimary == true);
                return device != null ? MapToDto(device) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task SaveUserDevicesToSQLiteAsync(List<UserDevice> devices)
        {
            using var _context = await _factory.CreateContextAsync();
            // Clearing the tracker before any query means only entities loaded or added in this
            // call can be saved.
            _context.ChangeTracker.Clear();

            // A null or empty list returns before a transaction is opened, so nothing is written.
            if (devices == null || !devices.Any())
                return;

            // The transaction makes the batch all-or-nothing: any failing insert or update rolls
            // back every change in the list.
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                var udids = devices.Select(d => d.DeviceUdid).ToList();
                var deviceFors = devices.Select(d => d.DeviceFor).Distinct().ToList();

                // This one query covers the whole batch, but it filters UDIDs and owners
                // separately. For input pairs (u1, x) and (u2, y) it may also load a stored (u1,
                // y). The exact-pair lookup below ignores such extra rows.
                var existing = await _context.UserDevices
                    .Where(d => udids.Contains(d.DeviceUdid) && deviceFors.Contains(d.DeviceFor))
                    .ToListAsync();

                // ToDictionary throws if two loaded rows share a (DeviceUdid, DeviceFor) pair, and
                // the catch then rolls back the batch.
                var existingMap = existing.ToDictionary(d => (d.DeviceUdid, d.DeviceFor));

                foreach (var device in devices)
                {
                    // A matching pair updates the stored row in place, keeping its Id, and any
                    // other pair is inserted as a new row.
                    if (existingMap.TryGetValue((device.DeviceUdid, device.DeviceFor), out var existingDevice))
                    {
                        UpdateUserDeviceProperties(existingDevice, device);
                        _context.UserDevices.Update(existingDevice);
                    }
                    else
                    {
                        await _context.UserDevices.AddAsync(device);
                    }
                }

                // All updates and inserts go to the database in one SaveChanges call, and Commit
                // runs only after it succeeds.
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            catch (Exception)
            {
                await transaction.RollbackAsync();
                // The exception is rethrown after rollback, so batch failures reach the caller,
                // unlike the single-device save.
                throw;
            }
        }

        public async Task<bool> SaveUserDeviceAsync(UserDevice device)
        {
            using var _context = await _factory.CreateContextAsync();
            _context.ChangeTracker.Clear();

            // A null device gives false, the same result as a failed save.
            if (device == null)
                return false;

            try
            {
                // Same upsert key as the batch save: the stored row must match both the UDID and
                // the owner.
                var existing = await _context.UserDevices
                    .FirstOrDefaultAsync(d => d.DeviceUdid == device.DeviceUdid && d.DeviceFor == device.DeviceFor);

                if (existing != null)
                {
                    UpdateUserDeviceProperties(existing, device);
                    _context.UserDevices.Update(existing);
                }
                else
                {
                    await _context.UserDevices.AddAsync(device);
                }

                // Update marks every property as modified, so a matched row is written even if no
                // value changed, and the call returns true.
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<int> UpdateUserDeviceAsync(int id, UserDevice updatedDevice)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // Unlike the upserts, this finds the row by primary key, so the incoming
                // DeviceUdid or DeviceFor may overwrite the stored ones.
                var device = await _context.UserDevices.FindAsync(id);
                if (device == null)
                    return 0;

                UpdateUserDeviceProperties(device, updatedDevice);
                _context.UserDevices.Update(device);

                // Returns the number of rows written, normally 1. A missing id or any exception
                // gives 0.
                return await _context.SaveChangesAsync();
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public async Task<bool> UpdateDeviceTokenAsync(string deviceUdid, string newToken)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // Matches on UDID alone, so only the first row found is changed when the UDID
                // appears under several owners.
                var device = await _context.UserDevices
                    .FirstOrDefaultAsync(d => d.DeviceUdid == deviceUdid);

                if (device == null)
                    return false;

                device.DeviceToken = newToken;
                // The UTC time is written in a fixed-width format, e.g. 2-digit months and 24-hour
                // time, so the strings sort in time order.
                device.DateUpdated = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> UpdateLoginTimeAsync(int id, string loginTime)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var device = await _context.UserDevices.FindAsync(id);
                if (device == null)
                    return false;

                // The login time is stored exactly as the caller passes it, with no format check,
                // while DateUpdated gets the current UTC time.
                device.LoginTime = loginTime;
                device.DateUpdated = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> DeleteUserDeviceAsync(int id)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var device = await _context.UserDevices.FindAsync(id);
                if (device == null)
                    return false;

                // Remove needs the tracked entity loaded by FindAsync. A missing id returns false
                // without touching the database.
                _context.UserDevices.Remove(device);
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> DeleteUserDeviceByUdidAsync(string deviceUdid)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                // Only the first row with this UDID is deleted, and other owners' rows with the
                // same UDID are kept.
                var device = await _context.UserDevices
                    .FirstOrDefaultAsync(d => d.DeviceUdid == deviceUdid);

                if (device == null)
                    return false;

                _context.UserDevices.Remove(device);
                return await _context.SaveChangesAsync() > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task DeleteAllUserDevicesForUserAsync(string deviceFor)
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var devices = await _context.UserDevices
                    .Where(d => d.DeviceFor == deviceFor)
                    .ToListAsync();

                // With no matching rows, SaveChanges is skipped. Failures are rethrown instead of
                // being reported by a return value.
                if (devices.Any())
                {
                    _context.UserDevices.RemoveRange(devices);
                    await _context.SaveChangesAsync();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Copies every column, including PublicKey and SharedSecretKey, into the DTO's lower-case
        /// fields.
        /// </summary>
        private static UserDeviceDto? MapToDto(UserDevice d) =>
            d == null ? null : new UserDeviceDto
            {
                id = d.Id,
                deviceName = d.DeviceName,
                deviceModal = d.DeviceModal,
                deviceUdid = d.DeviceUdid,
                deviceToken = d.DeviceToken,
                deviceChannel = d.DeviceChannel,
                deviceFor = d.DeviceFor,
                osVersion = d.OsVersion,
                loginTime = d.LoginTime,
                publicKey = d.PublicKey,
                isPrimary = d.IsPrimary,
                dateAdded = d.DateAdded,
                dateUpdated = d.DateUpdated,
                sharedSecretKey = d.SharedSecretKey
            };

        /// <summary>
        /// Merges an incoming device into a stored one. A null incoming string keeps the stored
        /// value, so callers can send partial updates.
        /// </summary>
        private static void UpdateUserDeviceProperties(UserDevice existing, UserDevice updated)
        {
            existing.DeviceName = updated.DeviceName ?? existing.DeviceName;
            existing.DeviceModal = updated.DeviceModal ?? existing.DeviceModal;
            existing.DeviceUdid = updated.DeviceUdid ?? existing.DeviceUdid;
            existing.DeviceToken = updated.DeviceToken ?? existing.DeviceToken;
            existing.DeviceChannel = updated.DeviceChannel ?? existing.DeviceChannel;
            existing.DeviceFor = updated.DeviceFor ?? existing.DeviceFor;
            existing.OsVersion = updated.OsVersion ?? existing.OsVersion;
            existing.LoginTime = updated.LoginTime ?? existing.LoginTime;
            existing.PublicKey = updated.PublicKey ?? existing.PublicKey;
            existing.DateAdded = updated.DateAdded ?? existing.DateAdded;
            existing.DateUpdated = updated.DateUpdated ?? existing.DateUpdated;
            existing.SharedSecretKey = updated.SharedSecretKey ?? existing.SharedSecretKey;
            // IsPrimary has no null fallback, so the incoming value always replaces the stored
            // one, including false.
            existing.IsPrimary = updated.IsPrimary;
        }
    }
}
