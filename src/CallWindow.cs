using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using BrameNex.Const;

namespace BrameNex
{
    /// <summary>
    /// Frameless call window: the CallTitleBar on top and the app's page below it. The call data the
    /// window is opened with is posted to its page as a web message once the page has loaded.
    /// </summary>
    public sealed class CallWindow : Form
    {
        /// <summary>Runs a script in the live call window's page; cleared when that window closes.</summary>
        public static Action<string>? ExecuteOnCallWindow;

        private readonly WebView2 _webView;
        private JsonElement? _callData;
        private bool _pageLoaded;

        internal CallTitleBar TitleBar { get; }

        /// <summary>Made ahead of a call and kept hidden until RevealForCall.</summary>
        public bool IsHiddenPrewarm { get; private set; }
        public bool IsRecycling { get; private set; }
        public bool RingingMode { get; private set; }

        public CallWindow(bool hiddenPrewarm = false)
        {
            IsHiddenPrewarm = hiddenPrewarm;
            TitleBar = new CallTitleBar();
            TitleBar.SetTitle(AppEnvironment.DisplayName);
            _webView = new WebView2 { Name = "call", Dock = DockStyle.Fill };
            SuspendLayout();
            // The fill control is added first so that the top-docked bar is laid out before it.
            Controls.Add(_webView);
            Controls.Add(TitleBar);
            FormBorderStyle = FormBorderStyle.None;
            ClientSize = new System.Drawing.Size(960, 640);
            StartPosition = FormStartPosition.CenterScreen;
            Text = AppEnvironment.DisplayName;
            if (hiddenPrewarm) { Opacity = 0; }
            Load += async (_, _) => await InitializeWebViewAsync();
            FormClosed += (_, _) =>
            {
                if (ExecuteOnCallWindow == (Action<string>)ExecuteJs) { ExecuteOnCallWindow = null; }
            };
            ResumeLayout(false);
        }

        private async Task InitializeWebViewAsync()
        {
            await _webView.EnsureCoreWebView2Async();
            _webView.CoreWebView2!.NavigationCompleted += (_, _) => { _pageLoaded = true; PostCallData(); };
            Helper.DevToolsGate.Attach(_webView.CoreWebView2, "call");
            Helper.DevToolsGate.HookShortcutKeys(_webView);
            _webView.CoreWebView2.Navigate(AppEnvironment.ReactAppPath);
        }

        /// <summary>Runs a script in this window's page.</summary>
        public void ExecuteJs(string js) => BeginInvoke(new Action(() => _ = _webView.ExecuteScriptAsync(js)));

        /// <summary>
        /// Shows the window for a call with its data; a page that has already loaded (prewarmed or
        /// reused window) gets the data at once, otherwise when its navigation completes.
        /// </summary>
        public void ShowCall(JsonElement? callData)
        {
            _callData = callData;
            ExecuteOnCallWindow = ExecuteJs;
            if (_pageLoaded) { PostCallData(); }
            RevealForCall("openCallWindow");
        }

        private void PostCallData()
        {
            if (_callData.HasValue) { _webView.CoreWebView2!.PostWebMessageAsJson(_callData.Value.GetRawText()); }
        }

        /// <summary>Makes a hidden or transparent window visible for the call.</summary>
        public void RevealForCall(string reason)
        {
            global::BrameNex.Helper.AppDebugLogger.Write("INFO", "CallOpen",
                $"RevealForCall({reason}) prewarm={IsHiddenPrewarm} visible={Visible} opacity={Opacity}");
            IsHiddenPrewarm = false;
            Opacity = 1.0;
            Show();
        }
    }
}
