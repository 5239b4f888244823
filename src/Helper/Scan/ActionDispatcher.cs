/*
 * Routes named actions and table saves to handlers. Actions that the GET handler accepts are
 * coalesced: concurrent calls with the same action and payload (callbackId ignored) get one shared
 * task, kept in a concurrent map until it finishes. Every other action goes to the first handler
 * in the list that accepts it. Afterwards the map is cleared, as it also is after a table save, so
 * callers that arrive after a write never join a read that began before it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace BrameNex.Helper.Scan
{
    public class ActionDispatcher
    {
        /// <summary>
        /// Searched in order, and the first handler whose CanHandle accepts the action runs; the
        /// GET handler is in this list, but its actions are caught before the loop is reached.
        /// </summary>
        private readonly List<IActionHandler> _handlers;
        private readonly ITableHandler _tableHandler;
        private readonly GetActionHandler _getHandler;

        // Request coalescing: identical in-flight GET action reads share one DB task.
        // Cache stays disabled (every read is fresh from DB) — this only DEDUPES,
        // never returns stale data.
        private readonly ConcurrentDictionary<string, Task<object?>> _inflightReads = new();

        public ActionDispatcher(
            GetActionHandler getHandler,
            InsertActionHandler insertHandler,
            UpdateActionHandler updateHandler,
            DeleteActionHandler deleteHandler,
            SpecialActionHandler specialHandler,
            TableSaveHandler tableHandler)
        {
            _getHandler = getHandler;
            _handlers = new List<IActionHandler>
            {
                getHandler,
                insertHandler,
                updateHandler,
                deleteHandler,
                specialHandler
            };
            _tableHandler = tableHandler;
        }

        public Task<object?> DispatchActionAsync(string action, JsonElement data)
        {
            var callbackId = ExtractCallbackId(data);

            // A callbackId makes every request unique, so it's stripped before
            // the key is built.
            if (_getHandler.CanHandle(action))
            {
                var key = BuildDedupKey(action, data);
                // Callers that join an existing entry get the task started for the first caller,
                // so the shared result was produced with that caller's callbackId.
                var read = _inflightReads.GetOrAdd(key, _ => RunAndCleanupAsync(
                    key, _getHandler, action, data, callbackId));
                // A read that completed at once ran its cleanup before GetOrAdd stored it, so its
                // entry is removed here (only if it is still this task).
                if (read.IsCompleted)
                    ((ICollection<KeyValuePair<string, Task<object?>>>)_inflightReads).Remove(new KeyValuePair<string, Task<object?>>(key, read));
                return read;
            }

            return DispatchWriteAndInvalidateAsync(action, data, callbackId);
        }

        /// <summary>
        /// Runs a non-GET action and clears the whole in-flight map in finally, whether the handler
        /// succeeds, throws or no handler matches, so the next read of any key starts a fresh DB
        /// task.
        /// </summary>
        private async Task<object?> DispatchWriteAndInvalidateAsync(
            string action, JsonElement data, string callbackId)
        {
            try
            {
                foreach (var handler in _handlers)
                {
                    if (handler.CanHandle(action))
                    {
                        return await handler.HandleAsync(action, data, callbackId);
                    }
                }

                // An unmatched action only logs and returns null, and the map is still cleared.
                Console.WriteLine("Unknown action: " + action);
                return null;
            }
            finally
            {
                _inflightReads.Clear();
            }
        }

        /// <summary>
        /// Wraps one coalesced read; the finally drops the key once the read completes or faults,
        /// so a later identical request starts a new read instead of receiving the finished task.
        /// </summary>
        private async Task<object?> RunAndCleanupAsync(
            string key, IActionHandler handler, string action, JsonElement data, string callbackId)
        {
            try { return await handler.HandleAsync(action, data, callbackId); }
            finally { _inflightReads.TryRemove(key, out _); }
        }

        public async Task DispatchTableSaveAsync(string tableName, JsonElement data)
        {
            // A blank table name returns before any handler runs or the map is cleared.
            if (string.IsNullOrWhiteSpace(tableName)) return;

            if (_tableHandler.CanHandle(tableName))
            {
                try
                {
                    await _tableHandler.HandleAsync(tableName, data);
                }
                finally
                {
                    _inflightReads.Clear();
                }
            }
            else
            {
                Console.WriteLine("Unknown table: " + tableName);
            }
        }

        internal static string ExtractCallbackId(JsonElement data)
        {
            // Only a string callbackId of an object payload counts; any other gives "".
            return data.ValueKind == JsonValueKind.Object && data.TryGetProperty("callbackId", out var cb)
                && cb.ValueKind == JsonValueKind.String
                ? cb.GetString() ?? ""
                : "";
        }

        /// <summary>
        /// Builds a key that is the same for payloads that differ only in property order or
        /// callbackId. Example: action getX with {"b":2,"callbackId":"c1","a":1} sorts names
        /// ordinally and yields getX|a=1;b=2;. A non-object payload such as [1,2] is kept whole as
        /// getX|[1,2].
        /// </summary>
        private static string BuildDedupKey(string action, JsonElement data)
        {
            if (data.ValueKind != JsonValueKind.Object)
                return action + "|" + data.GetRawText();

            var sb = new StringBuilder(action);
            sb.Append('|');
            foreach (var prop in data.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
            {
                if (prop.NameEquals("callbackId")) continue;
                // Values use their raw JSON text, so nested values compare by how they were
                // written, spacing included.
                sb.Append(prop.Name).Append('=').Append(prop.Value.GetRawText()).Append(';');
            }
            return sb.ToString();
        }
    }
}
