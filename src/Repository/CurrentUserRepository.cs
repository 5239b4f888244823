/*
 * Keeps a single current-user value in the store, opening a short-lived context from
 * AppDbContextFactory for each call. SaveCurrentUserToSQLiteAsync takes the first incoming entry.
 * It inserts that entry into an empty table, or it replaces the first stored row when the value
 * differs, and it saves only when something changed. GetCurrentUserAsync reads the first row back
 * without tracking and returns its value, or null when the table is empty.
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
    public class CurrentUserRepository : ICurrentUserRepository
    {
        private readonly AppDbContextFactory _factory;

        public CurrentUserRepository(AppDbContextFactory factory)
        {
            // Each call opens its own context from this factory, so the repository keeps no
            // context between calls.
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public async Task SaveCurrentUserToSQLiteAsync(IEnumerable<CurrentUsers> currentUsers)
        {
            if (currentUsers == null) throw new ArgumentNullException(nameof(currentUsers));

            // Only the first element is used and any further entries are ignored; an empty
            // sequence throws before a context is opened.
            var incoming = currentUsers.FirstOrDefault() ?? throw new ArgumentException("currentUsers collection is empty", nameof(currentUsers));

            using var _context = await _factory.CreateContextAsync();
            try
            {
                // The table is treated as holding a single row: whichever row comes back first
                // gets replaced, and a new row is added only when the table is empty.
                var existing = await _context.Set<CurrentUsers>().FirstOrDefaultAsync();
                bool changed = false;

                if (existing == null)
                {
                    await _context.Set<CurrentUsers>().AddAsync(incoming);
                    changed = true;
                }
                else
                {
                    if (existing.CurrentUserValue != incoming.CurrentUserValue)
                    {
                        // The value is the row's key, so the row is replaced rather than edited.
                        _context.Set<CurrentUsers>().Remove(existing);
                        await _context.Set<CurrentUsers>().AddAsync(incoming);
                        changed = true;
                    }
                }

                // When the stored value already equals the incoming one, no save is issued at all.
                if (changed)
                    await _context.SaveChangesAsync();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<string?> GetCurrentUserAsync()
        {
            using var _context = await _factory.CreateContextAsync();
            try
            {
                var user = await _context.Set<CurrentUsers>().AsNoTracking().FirstOrDefaultAsync();
                // An empty table gives a null row, which passes through as a null result.
                return user?.CurrentUserValue;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
