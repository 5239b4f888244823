/*
 * Picks the folder that downloads are saved to, either through a dialog delegate the host assigns
 * or, if none is set, the downloads folder. All files sharing a batch id get the first answer for
 * that batch, kept for 30 minutes. A semaphore runs one pick at a time, so later files of a batch
 * wait for the first dialog and then reuse its result. It also remembers the last chosen folder as
 * the dialog start, and keeps a case-insensitive set of full paths of saved files.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrameNex.Helper
{
    public static class DownloadFolderPicker
    {
        public static Func<string, string, Task<string>> ShowOnMainWindow;

        /// <summary>
        /// Later callers of the same batch wait here and then find the stored folder instead of
        /// opening a second dialog.
        /// </summary>
        private static readonly SemaphoreSlim _gate = new(1, 1);
        private static readonly ConcurrentDictionary<string, (string Folder, DateTime At)> _batches = new();
        private static readonly ConcurrentDictionary<string, byte> _savedFiles = new(StringComparer.OrdinalIgnoreCase);
        private static readonly TimeSpan BatchLifetime = TimeSpan.FromMinutes(30);
        private static string _lastFolder;

        public static async Task<string> PickAsync(string batchId, int batchCount)
        {
            await _gate.WaitAsync();
            try
            {
                var now = DateTime.UtcNow;
                // Expired entries are pruned on every call, so a batch stored 31 minutes ago will
                // prompt again.
                foreach (var kv in _batches)
                    if (now - kv.Value.At > BatchLifetime)
                        _batches.TryRemove(kv.Key, out _);

                if (!string.IsNullOrEmpty(batchId) && _batches.TryGetValue(batchId, out var sameBatch))
                    return sameBatch.Folder;

                var downloads = Repository.MessageRepository.GetDownloadsFolder();
                string folder;
                var pick = ShowOnMainWindow;
                if (pick == null)
                {
                    folder = downloads;
                }
                else
                {
                    var start = !string.IsNullOrEmpty(_lastFolder) && Directory.Exists(_lastFolder)
                        ? _lastFolder
                        : downloads;
                    var title = batchCount > 1
                        ? $"Choose a folder to save {batchCount} files"
                        : "Choose a folder to save the file";

                    folder = await pick(title, start);
                    // A cancelled dialog returns null, which leaves the previous start folder in
                    // place.
                    if (folder != null) _lastFolder = folder;
                }

                AppDebugLogger.Write("INFO", "Download", folder == null ? "folder dialog → Cancel" : "folder chuna");

                // A null (cancelled) result is stored too, so the remaining files of that batch
                // also get null without another prompt.
                if (!string.IsNullOrEmpty(batchId)) _batches[batchId] = (folder, now);
                return folder;
            }
            finally
            {
                _gate.Release();
            }
        }

        public static string ShowDialog(IWin32Window owner, string title, string start)
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = title,
                ShowNewFolderButton = true,
                SelectedPath = start
            };
            return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.SelectedPath : null;
        }

        public static void RememberSaved(string path)
        {
            try
            {
                // Errors from GetFullPath on malformed paths are swallowed; the byte value is
                // unused, so the dictionary acts as a set.
                if (!string.IsNullOrEmpty(path)) _savedFiles[Path.GetFullPath(path)] = 0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// The path is not normalized here, so callers must pass a full path to match entries
        /// stored by RememberSaved.
        /// </summary>
        public static bool WasSaved(string fullPath) =>
            !string.IsNullOrEmpty(fullPath) && _savedFiles.ContainsKey(fullPath);
    }
}
