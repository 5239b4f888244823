/*
 * Stores and reads group keys identified by their Created value, which FindAsync treats as the
 * primary key. Each method opens its own context from the factory and disposes it in finally. A
 * save deduplicates its input and then updates or inserts by Created. Reads swallow any exception
 * and return an empty list, while saves and deletes let exceptions propagate. Reads use
 * AsNoTracking, so the returned entities are detached from the context.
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
    public class GroupRepository : IGroupRepository
    {
        private readonly AppDbContextFactory _factory;

        public GroupRepository(AppDbContextFactory factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public async Task SaveGroupKeysAsync(List<GroupKey> groupKeys)
        {
            // Null or empty input returns before any context is created.
            if (groupKeys == null || groupKeys.Count == 0) return;

            var context = await _factory.CreateContextAsync();
            try
            {
                // 同一 Created の重複を、SecretKey 非空優先で 1 件だけに絞る
                // （入力に同 Created / 異 SecretKey が混在すると Create/Update の判定を
                //  行ごとに行って不必要な Update が走るのを防ぐ）
                var validKeys = groupKeys
                    .Where(gk => gk != null && !string.IsNullOrEmpty(gk.Created))
                    .GroupBy(gk => gk.Created)
                    .Select(g => g.LastOrDefault(x => !string.IsNullOrEmpty(x.SecretKey)) ?? g.Last())
                    .ToList();

                // Example: two inputs with Created "a", the first with SecretKey "k1" and the
                // second empty, leave only the first; if neither has a key, the later one is kept.
                // Entries with null or empty Created are dropped, so the list can end up empty.
                if (validKeys.Count == 0) return;

                // 一括で存在チェック
                var createdIds = validKeys.Select(gk => gk.Created).Distinct().ToList();
                // The matching rows are loaded, with tracking, in one query and indexed by
                // Created, so each input needs only a dictionary lookup.
                var existingMap = await context.GroupKeys
                    .Where(g => createdIds.Contains(g.Created))
                    .ToDictionaryAsync(g => g.Created);

                foreach (var gk in validKeys)
                {
                    if (existingMap.TryGetValue(gk.Created, out var existing))
                    {
                        // The stored row is overwritten in place. A null incoming GroupId or
                        // SecretKey becomes an empty string, so it clears the stored value rather
                        // than keeping it.
                        existing.GroupId = gk.GroupId ?? string.Empty;
                        existing.SecretKey = gk.SecretKey ?? string.Empty;
                        // Update marks every column of the tracked row as modified.
                        context.GroupKeys.Update(existing);
                    }
                    else
                    {
                        gk.GroupId ??= string.Empty;
                        gk.SecretKey ??= string.Empty;
                        await context.GroupKeys.AddAsync(gk);

                        // 同一バッチ内で同じ Created が再出現した場合に Update 側へ進むよう
                        // Map に追記しておく（2 行 INSERT での PK 違反を防ぐ）
                        existingMap[gk.Created] = gk;
                    }
                }

                // All adds and updates are sent in one SaveChangesAsync call, which EF Core wraps
                // in its own transaction by default.
                await context.SaveChangesAsync();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                context?.Dispose();
            }
        }

        public async Task<List<GroupKey>> GetGroupKeysAsync()
        {
            var context = await _factory.CreateContextAsync();
            try
            {
                // Any error, including a failed query, yields an empty list, so a caller cannot
                // tell a failure from a table with no keys.
                return await context.GroupKeys.AsNoTracking().ToListAsync() ?? new List<GroupKey>();
            }
            catch (Exception)
            {
                return new List<GroupKey>();
            }
            finally
            {
                context?.Dispose();
            }
        }

        /// <summary>
        /// 指定した GroupId に紐づく GroupKeys を取得
        /// </summary>
        public async Task<List<GroupKey>> GetGroupKeysByGroupIdAsync(string groupId)
        {
            // A null or empty groupId returns an empty list without touching the database.
            if (string.IsNullOrEmpty(groupId)) return new List<GroupKey>();

            var context = await _factory.CreateContextAsync();
            try
            {
                var list = await context.GroupKeys.AsNoTracking()
                                              .Where(g => g.GroupId == groupId)
                                              .ToListAsync();
                return list ?? new List<GroupKey>();
            }
            catch (Exception)
            {
                return new List<GroupKey>();
            }
            finally
            {
                context?.Dispose();
            }
        }

        public async Task DeleteGroupKeyByCreatedAsync(string created)
        {
            if (string.IsNullOrEmpty(created)) return;

            var context = await _factory.CreateContextAsync();
            try
            {
                // FindAsync looks up the row by primary key; if no row matches, nothing is removed
                // or saved.
                var entity = await context.GroupKeys.FindAsync(created);
                if (entity != null)
                {
                    context.GroupKeys.Remove(entity);
                    await context.SaveChangesAsync();
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                context?.Dispose();
            }
        }

        /// <summary>
        /// GroupId に紐づく GroupKey をすべて削除
        /// </summary>
        public async Task DeleteGroupKeysByGroupIdAsync(string groupId)
        {
            if (string.IsNullOrEmpty(groupId)) return;

            var context = await _factory.CreateContextAsync();
            try
            {
                // Rows are loaded with tracking so that RemoveRange can delete them; nothing is
                // saved when no row matches.
                var entries = await context.GroupKeys.Where(g => g.GroupId == groupId).ToListAsync();
                if (entries != null && entries.Count > 0)
                {
                    context.GroupKeys.RemoveRange(entries);
                    await context.SaveChangesAsync();
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                context?.Dispose();
            }
        }
    }
}
