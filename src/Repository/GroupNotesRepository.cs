/*
 * Replaces stored group notes by Id inside one transaction. Each non-null note whose Id already
 * has a row has that row deleted, and then every non-null note is inserted again, so a save works
 * as an upsert that overwrites all columns. Each call creates its own context from the shared
 * factory. Any failure rolls back the whole batch and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrameNex.IRepository;
using BrameNex.Model;
using BrameNex.Helper;
using Microsoft.EntityFrameworkCore;
using BrameNex.Data;

namespace BrameNex.Repository
{
    public class GroupNotesRepository : IGroupNotesRepository
    {
        private readonly AppDbContextFactory _factory;

        public GroupNotesRepository(AppDbContextFactory factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public async Task SaveGroupNotesToSQLiteAsync(List<GroupNote> groupNotes)
        {
            if (groupNotes == null || groupNotes.Count == 0) return;

            // Null entries are dropped; if none remain, no context or transaction is opened.
            var validNotes = groupNotes.Where(n => n != null).ToList();
            if (validNotes.Count == 0) return;

            using var _context = await _factory.CreateContextAsync();
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // Id で直接検索する。
                var ids = validNotes.Select(n => n.Id).ToList();
                var existingNotes = (await _context.GroupNotes
                    .Where(n => ids.Contains(n.Id))
                    .ToListAsync()) ?? new List<GroupNote>();

                if (existingNotes.Count > 0)
                {
                    // The removals and the later adds are written by the single SaveChangesAsync
                    // inside the transaction, so either both take effect or neither does.
                    _context.GroupNotes.RemoveRange(existingNotes);
                }

                // null フィールド保護
                foreach (var note in validNotes)
                {
                    // GroupId and Content are stored as empty strings rather than null.
                    note.GroupId ??= string.Empty;
                    note.Content ??= string.Empty;
                }

                await _context.GroupNotes.AddRangeAsync(validNotes);
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            catch
            {
                // Rolling back before the rethrow means no partial delete survives a failed
                // insert.
                await transaction.RollbackAsync();
                throw;
            }
        }
    }
}
