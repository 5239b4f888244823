/*
 * Stores per-user daily limit rows keyed by user number, limit type and a date string, and each
 * method opens its own context from AppDbContextFactory. SaveDailyLimitsToSQLiteAsync upserts the
 * incoming rows in one transaction: it matches on the key and merges into found rows through
 * UpdateDailyLimitProperties. InsertDailyLimitsToSQLiteAsync also matches on the key, but it
 * merges into the row for today's UTC date instead. GetDailyLimitAsync reads today's current and
 * max values. Dates are compared as the UTC 'yyyy-MM-dd' strings these methods write, so rows
 * stored in any other form will not match.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrameNex.Data;
using BrameNex.Helper;
using BrameNex.IRepository;
using BrameNex.Model;

namespace BrameNex.Repository
{
    public class DailyLimitRepository : IDailyLimitRepository
    {
        private readonly AppDbContextFactory _factory;

        public DailyLimitRepository(AppDbContextFactory factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }
        public async Task SaveDailyLimitsToSQLiteAsync(IEnumerable<DailyLimit> dailyLimits)
        {
            using var _context = await _factory.CreateContextAsync();
            // The check below returns before a transaction is started, so a null or empty input
            // writes nothing.
            _context.ChangeTracker.Clear();
            if (dailyLimits == null || !dailyLimits.Any())
                return;

            // Start transaction
            using IDbContextTransaction transaction = await _context.Database.BeginTransactionAsync();

            try
            {
                // Materialising the list once means the date normalisation below edits the same
                // objects that are later matched and added.
                var limitsList = dailyLimits.ToList();

                // Normalize dates (set to today if null)
                foreach (var dl in limitsList.Where(dl => dl.Date == null))
                {
                    // Missing dates become today's UTC date in the same string form that
                    // GetDailyLimitAsync queries with.
                    dl.Date = DateTime.UtcNow.ToString("yyyy-MM-dd");
                }
                // The distinct user numbers and dates only narrow the query to candidate rows; the
                // exact three-part key is checked in memory afterwards, so a row pairing a user
                // and a date taken from different entries is fetched but never used.
                var userNumbers = limitsList.Select(d => d.UserNumber).Distinct().ToList();
                var dates = limitsList.Select(d => d.Date).Distinct().ToList();
                
                // Detect existing by composite key (UserNumber + LimitType + Date)
                var existingMap = await _context.DailyLimits
                    .Where(d => userNumbers.Contains(d.UserNumber) && dates.Contains(d.Date))
                     .ToDictionaryAsync(d => (d.UserNumber, d.LimitType, d.Date));
                      
                // If two stored rows share a key, ToDictionaryAsync throws and the catch rolls
                // back. Entries found in the map are merged into the tracked row and all others
                // are inserted, so two new entries with the same key are both added.
                foreach (var dl in limitsList)
                {
                    // try to find existing
                    if (existingMap.TryGetValue((dl.UserNumber, dl.LimitType, dl.Date), out var existing))
                    {
                        // update the tracked instance minimal fields
                        if (UpdateDailyLimitProperties(existing, dl))
                        {
                            // The fetched row is already tracked, so Update only marks it
                            // modified; the single SaveChangesAsync below writes it.
                            _context.DailyLimits.Update(existing);
                        }
                    }
                    else
                    {
                        // new insert: just add the incoming detached entity (if its Id==0 EF will insert with new id)
                        await _context.DailyLimits.AddAsync(dl);
                    }
                }

                // All inserts and updates go out in one save and commit together; any exception
                // rolls back the whole batch and is rethrown.
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            catch (Exception)
            {
                // rollback
                await transaction.RollbackAsync();
                throw;
            }
        }


        // Helper method to update entity properties
        private static bool UpdateDailyLimitProperties(DailyLimit existing, DailyLimit updated)
        {
            // Null or empty fields in the update leave the stored value alone. MaxLimit is
            // overwritten, but CurrentLimit is added to the stored amount, with a stored null
            // counting as zero: stored 3 plus incoming 2 gives 5. Re-assigning user number and
            // limit type still reports a change, so any entry with those set leads to an Update.
            bool changed = false;
            if (updated.MaxLimit != null)
            {
                existing.MaxLimit = updated.MaxLimit;
                changed = true;
            }
            if (updated.CurrentLimit != null)
            {
                existing.CurrentLimit = (existing.CurrentLimit ?? 0) + updated.CurrentLimit;
                changed = true;
            }
 
            if (!string.IsNullOrEmpty(updated.UserNumber))
            {
                existing.UserNumber = updated.UserNumber;
                changed = true;
            }
            if (!string.IsNullOrEmpty(updated.LimitType))
            {
                existing.LimitType = updated.LimitType;
                changed = true;
            }
            return changed;
        }

        public async Task InsertDailyLimitsToSQLiteAsync(IEnumerable<DailyLimit> dailyLimits)
        {
            using var _context = await _factory.CreateContextAsync();

            // Clear tracker to avoid stale state
            _context.ChangeTracker.Clear();

            if (dailyLimits == null || !dailyLimits.Any())
                return;
            using IDbContextTransaction transaction = await _context.Database.BeginTransactionAsync();

            try
            {
                // Today is computed once, so every entry in the batch uses the same date even if
                // the call runs across UTC midnight.
                var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
                var limitsList = dailyLimits.ToList();

                // Normalize dates
                foreach (var dl in limitsList.Where(dl => dl.Date == null))
                {
                    dl.Date = today;
                }

                var userNumbers = limitsList.Select(d => d.UserNumber).Distinct().ToList();
                var dates = limitsList.Select(d => d.Date).Distinct().ToList();
                // Today's date is added to the query even when no entry carries it, because
                // matched entries are merged into today's row rather than into the row on their
                // own date.
                if (!dates.Contains(today)) dates.Add(today);

                // Fetch candidates
                var candidates = await _context.DailyLimits
                    .Where(d => userNumbers.Contains(d.UserNumber) && dates.Contains(d.Date))
                    .ToListAsync();

                // Grouping and keeping the first row of each key tolerates duplicate stored keys
                // instead of throwing.
                var existingMap = candidates
                    .GroupBy(d => (d.UserNumber, d.LimitType, d.Date))
                    .ToDictionary(g => g.Key, g => g.First());

                foreach (var dl in limitsList)
                {
                    // check historical date first
                    if (existingMap.TryGetValue((dl.UserNumber, dl.LimitType, dl.Date), out var existingOnDate))
                    {
                        // An entry whose key exists on its own date is folded into today's row for
                        // the same user and limit type; if there is no such row for today, the
                        // entry is not written. Example: an entry dated yesterday with
                        // CurrentLimit 2 leaves today's row, which held 4, at 6.
                        if (existingMap.TryGetValue((dl.UserNumber, dl.LimitType, today), out var todayEntity))
                        {
                            if (UpdateDailyLimitProperties(todayEntity, dl))
                            {
                                _context.DailyLimits.Update(todayEntity);
                            }
                        }
                    }
                    else
                    {
                        // Only entries with no stored row on their own date are inserted, and they
                        // keep their given date.
                        await _context.DailyLimits.AddAsync(dl);
                    }
                }
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            catch (Exception)
            {
                // rollback
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Get CurrentLimit and MaxLimit for a given userNumber (and optional limitType) for today's date.
        /// Returns (null, null) if no record found.
        /// </summary>
        public async Task<(int? CurrentLimit, int? MaxLimit)> GetDailyLimitAsync(string userNumber, string? limitType = null)
        {
            // Blank input returns (null, null) without opening a context.
            if (string.IsNullOrWhiteSpace(userNumber))
                return (null, null);

            using var _context = await _factory.CreateContextAsync();
            try
            {
                // Use date string consistent with how you store Date (UTC normalized 'yyyy-MM-dd')
                var today = DateTime.UtcNow.ToString("yyyy-MM-dd");

                var query = _context.DailyLimits
                    .AsNoTracking()
                    .Where(d => d.UserNumber == userNumber && d.Date == today);

                // Without a limit type, the first of the user's rows for today is returned,
                // whatever its type, since the query sets no order.
                if (!string.IsNullOrEmpty(limitType))
                {
                    query = query.Where(d => d.LimitType == limitType);
                }

                var result = await query
                    .Select(d => new { d.CurrentLimit, d.MaxLimit })
                    .FirstOrDefaultAsync();

                return (result?.CurrentLimit, result?.MaxLimit);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
