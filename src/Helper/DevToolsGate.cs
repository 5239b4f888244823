/*
 * Keeps the DevTools setting of every attached WebView2 core in line with one server-controlled
 * flag. Attach records a core weakly and applies the current flag; SetServerAllowed changes the
 * flag, logs the change and reapplies it to each core still alive. Keyboard shortcuts open
 * DevTools only while the flag is on.
 */
using Microsoft.Web.WebView2.Core;

namespace BrameNex.Helper
{
    internal static class DevToolsGate
    {
        /// <summary>
        /// Weak references let closed views be collected; dead entries are pruned on each Attach
        /// and SetServerAllowed, and a core already listed is not added twice.
        /// </summary>
        private static readonly System.Collections.Generic.List<System.WeakReference<CoreWebView2>> _cores = new();
        private static volatile bool _serverAllowed;

        internal static bool Allowed => _serverAllowed;

        internal static void Attach(CoreWebView2 core, string tag)
        {
            if (core == null) return;
            lock (_cores)
            {
                _cores.RemoveAll(w => !w.TryGetTarget(out _));
                if (!_cores.Exists(w => w.TryGetTarget(out var c) && c == core))
                    _cores.Add(new System.WeakReference<CoreWebView2>(core));
            }
            Apply(core, tag);
        }

        internal static void SetServerAllowed(bool allowed, string reason)
        {
            // An unchanged value returns early, so repeated reports neither log nor touch the
            // cores.
            if (_serverAllowed == allowed) return;
            _serverAllowed = allowed;
            AppDebugLogger.Write("INFO", "DevToolsGate",
                $"server allow-list = {allowed} ({reason}) → DevTools {(Allowed ? "ON" : "OFF")}");
            // Live cores are copied out under the lock and updated after it is released, which
            // keeps the WebView2 calls outside the lock.
            var live = new System.Collections.Generic.List<CoreWebView2>();
            lock (_cores)
            {
                _cores.RemoveAll(w => !w.TryGetTarget(out _));
                foreach (var w in _cores)
                    if (w.TryGetTarget(out var c)) live.Add(c);
            }
            foreach (var c in live) Apply(c, "server");
        }

        internal static bool TryOpenFromShortcut(System.Windows.Forms.Keys keyData, CoreWebView2 core)
        {
            if (core == null || !Allowed) return false;
            // F12, Ctrl+Shift+I, Ctrl+Shift+J and Ctrl+Shift+C are the only matches; any extra
            // modifier fails the equality test.
            bool match = keyData == System.Windows.Forms.Keys.F12
                || keyData == (System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift | System.Windows.Forms.Keys.I)
                || keyData == (System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift | System.Windows.Forms.Keys.J)
                || keyData == (System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift | System.Windows.Forms.Keys.C);
            if (!match) return false;
            try { core.OpenDevToolsWindow(); return true; }
            catch (System.Exception) { return false; }
        }

        internal static void HookShortcutKeys(Microsoft.Web.WebView2.WinForms.WebView2 view)
        {
            if (view == null) return;
            view.KeyDown += (_, e) =>
            {
                if (TryOpenFromShortcut(e.KeyData, view.CoreWebView2))
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            };
        }

        private static void Apply(CoreWebView2 core, string tag)
        {
            try { core.Settings.AreDevToolsEnabled = Allowed; }
            catch (System.Exception) { }
        }
    }
}
