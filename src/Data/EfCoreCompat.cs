using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Query;

namespace Microsoft.EntityFrameworkCore
{
    /// <summary>
    /// The EF Core 5/7 call shapes the repositories use (ChangeTracker.Clear, ExecuteDeleteAsync,
    /// ExecuteUpdateAsync), on EF Core 3.1, the newest that runs on .NET Framework 4.8. The bulk
    /// calls load the matching rows into the query's own context and save them from there.
    /// </summary>
    internal static class EfCoreCompat
    {
        public static void Clear(this ChangeTracker tracker)
        {
            // ToList first, because detaching entries changes the tracked set during enumeration.
            foreach (var entry in tracker.Entries().ToList()) entry.State = EntityState.Detached;
        }

        public static async Task<int> ExecuteDeleteAsync<T>(this IQueryable<T> query) where T : class
        {
            var context = ContextOf(query);
            // Every matching row is loaded, then one SaveChanges deletes them. The count returned
            // is the number of rows loaded.
            var rows = await query.ToListAsync().ConfigureAwait(false);
            context.RemoveRange(rows);
            await context.SaveChangesAsync().ConfigureAwait(false);
            return rows.Count;
        }

        public static async Task<int> ExecuteUpdateAsync<T>(this IQueryable<T> query, Func<SetPropertyCalls<T>, SetPropertyCalls<T>> setters) where T : class
        {
            var context = ContextOf(query);
            // Setters are collected before the query runs and applied to each row in the order
            // they were called.
            var calls = setters(new SetPropertyCalls<T>());
            var rows = await query.ToListAsync().ConfigureAwait(false);
            foreach (var row in rows)
                foreach (var set in calls.Setters) set(row);
            // The count is every matched row, including rows whose values did not change.
            await context.SaveChangesAsync().ConfigureAwait(false);
            return rows.Count;
        }

        private static DbContext ContextOf<T>(IQueryable<T> query)
        {
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            // Relies on EF Core 3.1's private field names. If a field is absent, GetField returns
            // null and the next member access throws.
            var compiler = query.Provider.GetType().GetField("_queryCompiler", Private)!.GetValue(query.Provider);
            var factory = (IQueryContextFactory)compiler.GetType().GetField("_queryContextFactory", Private)!.GetValue(compiler);
            // The new query context carries the DbContext the query came from, so removals and
            // changes are tracked where SaveChanges runs.
            return factory.Create().Context;
        }
    }

    internal sealed class SetPropertyCalls<T>
    {
        internal readonly List<Action<T>> Setters = new();

        public SetPropertyCalls<T> SetProperty<TProperty>(Expression<Func<T, TProperty>> property, TProperty value)
        {
            // Only a direct property access such as x => x.Name works. Any other expression throws
            // InvalidCastException.
            var member = (PropertyInfo)((MemberExpression)property.Body).Member;
            Setters.Add(row => member.SetValue(row, value));
            return this;
        }
    }
}
