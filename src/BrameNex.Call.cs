using System.Text.Json;

namespace BrameNex
{
    public partial class BrameNex
    {
        internal CallWindow? _activeCallWindow;
        internal CallWindow? _prewarmedCallWindow;
        /// <summary>Data of the last call opened; restoreCallWindow reopens from it.</summary>
        private JsonElement? _lastCallDataEl;

        /// <summary>A hidden call window is made once the main window is shown, so calls open from a loaded page.</summary>
        private void HookCallWindowPrewarm() => Shown += (_, _) => PrewarmCallWindow();

        internal void PrewarmCallWindow()
        {
            _prewarmedCallWindow = new CallWindow(hiddenPrewarm: true);
            // Shown once at zero opacity so its page loads, then hidden until a call takes it.
            _prewarmedCallWindow.Show();
            _prewarmedCallWindow.Hide();
        }

        /// <summary>
        /// Opens the call window with the call data (UI thread). A usable open window takes the new
        /// data; otherwise the prewarmed window is taken, or a new one made.
        /// </summary>
        internal void OpenCallWindow(JsonElement? callData)
        {
            _lastCallDataEl = callData?.Clone();
            var win = _activeCallWindow;
            if (win == null || win.IsDisposed || win.IsHiddenPrewarm || win.IsRecycling)
            {
                win = _prewarmedCallWindow is { IsDisposed: false } ? _prewarmedCallWindow : new CallWindow();
                _prewarmedCallWindow = null;
                win.FormClosed += (_, _) => { if (_activeCallWindow == win) { _activeCallWindow = null; } };
                _activeCallWindow = win;
            }
            global::BrameNex.Helper.AppDebugLogger.Write("INFO", "CallOpen",
                $"OpenCallWindow hasData={_lastCallDataEl.HasValue} prewarmed={win.IsHiddenPrewarm}");
            win.ShowCall(_lastCallDataEl);
        }

        /// <summary>Recolours the call windows' title bars for light or dark mode.</summary>
        internal void ApplyTitleBarTheme(bool isDark)
        {
            var bar = System.Drawing.ColorTranslator.FromHtml(isDark ? "#202020" : "#F3F3F3");
            var fore = System.Drawing.ColorTranslator.FromHtml(isDark ? "#F3F3F3" : "#1A1A1A");
            foreach (var win in new[] { _activeCallWindow, _prewarmedCallWindow })
            {
                if (win != null && !win.IsDisposed) { win.TitleBar.SetColors(bar, fore); }
            }
        }
    }
}
