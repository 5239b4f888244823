/*
 * Upserts a batch of VersionInfo rows keyed by Version in one transaction on a context made for
 * this call. Matching stored rows are loaded with one query into a map. Each input item then
 * updates its match, or is inserted and added to the map. A single save and commit writes
 * everything, and any failure rolls back and rethrows.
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
    public class VersionInfoRepository : IVersionInfoRepository
    {
        /// <summary>
        /// Each call gets its own context from the factory and disposes it on return, so no tracked
        /// entities carry over between calls.
        /// </summary>
        private readonly AppDbContextFactory _factory;

        public VersionInfoRepository(AppDbContextFactory factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public async Task SaveVersionInfoToSQLiteAsync(List<VersionInfo> versionInfos)
        {
            using var _context = await _factory.CreateContextAsync();
            _context.ChangeTracker.Clear();
            // The context is opened before this guard, so a null or empty list still creates one
            // but starts no transaction and writes nothing.
            if (versionInfos == null || !versionInfos.Any()) return;

            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                var versionValues = versionInfos.Select(v => v.Version).Distinct().ToList();

                // Batch query existing version infos
                var existingVersions = await _context.Versions
                    .Where(v => versionValues.Contains(v.Version))
                    .ToListAsync();

                // Null versions fall under the key int.MinValue. If several loaded rows share a
                // version, only the first one is kept for updating.
                var existingMap = existingVersions
                    .GroupBy(v => v.Version ?? int.MinValue)
                    .ToDictionary(g => g.Key, g => g.First());

                foreach (var versionInfo in versionInfos)
                {
                    // Example: input versions 3, 5, 3 with only 5 stored. The first 3 is added and
                    // mapped, 5 updates its row, and the second 3 finds the pending entity, so one
                    // row for 3 is inserted.
                    if (existingMap.TryGetValue(versionInfo.Version ?? int.MinValue, out var existing))
                    {
                        // Update existing entry
                        UpdateVersionInfoProperties(existing, versionInfo);
                        // A row added earlier in this list stays Added.
                        if (_context.Entry(existing).State != EntityState.Added)
                            _context.Versions.Update(existing);
                    }
                    else
                    {
                        // Create new entry; a repeat of its version later in the list finds it here
                        await _context.Versions.AddAsync(versionInfo);
                        existingMap[versionInfo.Version ?? int.MinValue] = versionInfo;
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
        /// Only Version is copied, and a null incoming Version keeps the stored value.
        /// </summary>
        private static void UpdateVersionInfoProperties(VersionInfo existing, VersionInfo updated)
        {
            existing.Version = updated.Version ?? existing.Version;
        }
    }
}
