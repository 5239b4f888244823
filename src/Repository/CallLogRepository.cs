/*
 * Stores call logs in a database through Entity Framework Core and reads them back as CallLogDto
 * objects. Every method opens its own context from the factory and disposes it before returning,
 * so calls share no tracked state and need no particular order. Saving replaces rows by LogId
 * inside a transaction and rethrows on failure. The read and delete methods catch every exception
 * and report it as an empty list, null or false. Lookups and single deletes take the call id as a
 * string and match it against the integer CallId.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrameNex.Data;
using BrameNex.Helper;
using BrameNex.Helper.DTO;
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Repository
{
    public class CallLogRepository : ICallLogRepository
    {
        private readonly AppDbContextFactory _factory;

        public CallLogRepository(AppDbContextFactory factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        /// <summary>
        /// Upserts by LogId: rows whose LogId is in the input are deleted, then the whole input is
        /// inserted in one SaveChanges, so an existing log is overwritten rather than merged. For
        /// example, saving logs 5 and 7 when only 5 is stored removes the old 5 and inserts both. A
        /// null or empty input returns without opening a context.
        /// </summary>
        public async Task SavecallLogToSQLiteAsync(IEnumerable<CallLog> callLogs)
        {
            if (callLogs == null) return;

            // Materialised once so the input is enumerated a single time for the count, the id
            // list and the insert.
            var list = callLogs.ToList();
            if (list.Count == 0) return;

            await using var _context = await _factory.CreateContextAsync();
            // The transaction ties the delete to the insert, so if SaveChanges fails neither the
            // removal nor the new rows remain.
            await using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                var ids = list.Select(c => c.LogId).ToList();
                var existing = await _context.CallLogs.Where(c => ids.Contains(c.LogId)).ToListAsync();
                if (existing.Count > 0)
                    _context.CallLogs.RemoveRange(existing);

                await _context.CallLogs.AddRangeAsync(list);
                await _context.SaveChangesAsync();

                await transaction.CommitAsync();
            }
            catch
            {
                // Unlike the other methods, a failed save is rolled back and the exception reaches
                // the caller.
                await transaction.RollbackAsync();
                throw;
            }
        }
        public async Task<IEnumerable<CallLogDto>> GetAllCallsAsync()
        {
            await using var _context = await _factory.CreateContextAsync();
            try
            {
                return await _context.CallLogs
                    .AsNoTracking()
                    .Select(c => MapToDto(c))
                    .ToListAsync();
            }
            catch
            {
                // Any database error yields an empty sequence, which callers cannot tell apart
                // from an empty table.
                return Array.Empty<CallLogDto>();
            }
        }

        public async Task<IEnumerable<CallLogDto>> GetMissedCallsAsync()
        {
            await using var _context = await _factory.CreateContextAsync();
            try
            {
                return await _context.CallLogs
                    .AsNoTracking()
                    .Where(c => c.Status == "missed")
                    .Select(c => MapToDto(c))
                    .ToListAsync();
            }
            catch
            {
                return Array.Empty<CallLogDto>();
            }
        }

        public async Task<bool> DeleteCallLogAsync(string callId)
        {
            // A callId that is not an integer string, such as "abc", returns false before any
            // context is created.
            if (!int.TryParse(callId, out var id))
                return false;
            await using var _context = await _factory.CreateContextAsync();
            try
            {
                // ExecuteDeleteAsync deletes directly without loading entities; the result is true
                // only when at least one row was removed, so an unknown id gives false.
                return await _context.CallLogs.Where(c => c.CallId == id).ExecuteDeleteAsync() > 0;
            }
            catch
            {
                return false;
            }
        }

        public async Task<CallLogDto?> GetCallLogByIdAsync(string callId)
        {
            if (!int.TryParse(callId, out var id))
                return null;
            await using var _context = await _factory.CreateContextAsync();
            try
            {
                var call = await _context.CallLogs.AsNoTracking().FirstOrDefaultAsync(c => c.CallId == id);
                if (call == null) return null;
                return MapToDto(call);
            }
            catch
            {
                return null;
            }
        }

        public async Task<bool> DeleteAllCallLogsAsync()
        {
            await using var _context = await _factory.CreateContextAsync();
            try
            {
                // The affected row count is ignored, so this returns true even when the table was
                // already empty.
                await _context.CallLogs.ExecuteDeleteAsync();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> DeleteAllMissedCallLogsAsync()
        {
            await using var _context = await _factory.CreateContextAsync();
            try
            {
                // Only rows whose Status is exactly "missed" are removed, and removing none still
                // returns true.
                await _context.CallLogs.Where(c => c.Status == "missed").ExecuteDeleteAsync();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies each entity field one to one onto the DTO; a null entity maps to null.
        /// </summary>
        private static CallLogDto? MapToDto(CallLog? c)
        {
            if (c == null) return null;
            return new CallLogDto
            {
                logId = c.LogId,
                callContainIDs = c.CallContainIDs,
                caller = c.Caller,
                callerName = c.CallerName,
                callerProfileImage = c.CallerProfileImage,
                dateAdded = c.DateAdded,
                callId = c.CallId,
                isAudioCall = c.IsAudioCall,
                isLogFor = c.IsLogFor,
                isLogSeen = c.IsLogSeen,
                receiver = c.Receiver,
                receiverName = c.ReceiverName,
                status = c.Status
            };
        }

    }
}
