// STAND-IN for the WebView2 control (Microsoft.Web.WebView2.WinForms / .Core). The real control
// needs the Edge WebView2 runtime, which does not exist on Linux/Mono. This plain control keeps
// only the members BrameNex calls, and its "page" is the console:
//   - every line read from standard input is one message the page posts (WebMessageReceived on
//     the UI thread, WebMessageAsJson = the line); only the first web view started reads it;
//   - every script run in the page, script added for each document, message posted to the page
//     and navigation is written to standard output on a line of its own, prefixed with the
//     control's Name;
//   - when standard input ends after one or more messages, the program exits once the messages
//     read have been handled; with no input at all the window stays open.
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }

        public Uri? Source => CoreWebView2?.Source is { Length: > 0 } s ? new Uri(s) : null;

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs>? CoreWebView2InitializationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this);
                CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs());
                ConsolePage.Attach(CoreWebView2);
            }
            return Task.CompletedTask;
        }

        public Task<string> ExecuteScriptAsync(string script) =>
            CoreWebView2?.ExecuteScriptAsync(script) ?? throw new InvalidOperationException("CoreWebView2 is not initialized.");
    }

    /// <summary>Standard input as the page's posted messages, standard output as what the page receives.</summary>
    internal static class ConsolePage
    {
        private static readonly object _out = new();
        private static int _reading;
        private static int _pending;

        internal static void Write(string tag, string kind, string text)
        {
            lock (_out) Console.Out.WriteLine($"[{tag}] {kind}: {text.Replace("\r", "").Replace("\n", "\\n")}");
            Console.Out.Flush();
        }

        internal static void Attach(CoreWebView2 core)
        {
            if (Interlocked.Exchange(ref _reading, 1) == 1) return;
            var reader = new Thread(() => Read(core)) { IsBackground = true, Name = "ConsolePage" };
            reader.Start();
        }

        private static void Read(CoreWebView2 core)
        {
            int count = 0;
            string? line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                count++;
                if (!Deliver(core, line)) return;
            }
            if (count == 0) return;
            // Async handlers and what they queued on the UI thread finish before the exit.
            WaitIdle();
            Thread.Sleep(1000);
            WaitIdle();
            try { core.Owner.BeginInvoke(new Action(Application.Exit)); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Raises the message on the UI thread under a context that counts the async void handlers it
        /// starts, then waits for them, so messages are handled one after another, in order.
        /// </summary>
        internal static bool Deliver(CoreWebView2 core, string line)
        {
            try
            {
                core.Owner.Invoke(new Action(() =>
                {
                    var previous = SynchronizationContext.Current;
                    SynchronizationContext.SetSynchronizationContext(new CountingContext(previous ?? new SynchronizationContext()));
                    try { core.RaiseWebMessage(line); }
                    finally { SynchronizationContext.SetSynchronizationContext(previous); }
                }));
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ObjectDisposedException) { return false; }
            WaitIdle();
            return true;
        }

        private static void WaitIdle()
        {
            while (Volatile.Read(ref _pending) > 0) Thread.Sleep(20);
        }

        private sealed class CountingContext(SynchronizationContext inner) : SynchronizationContext
        {
            public override void OperationStarted() => Interlocked.Increment(ref _pending);
            public override void OperationCompleted() => Interlocked.Decrement(ref _pending);
            public override void Post(SendOrPostCallback d, object? state) => inner.Post(_ => Run(d, state), null);
            public override void Send(SendOrPostCallback d, object? state) => inner.Send(_ => Run(d, state), null);
            public override SynchronizationContext CreateCopy() => this;

            private void Run(SendOrPostCallback d, object? state)
            {
                var previous = Current;
                SetSynchronizationContext(this);
                try { d(state); }
                finally { SetSynchronizationContext(previous); }
            }
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    using Microsoft.Web.WebView2.WinForms;

    public class CoreWebView2
    {
        internal CoreWebView2(WebView2 owner) { Owner = owner; }

        internal WebView2 Owner { get; }
        private string Tag => string.IsNullOrEmpty(Owner.Name) ? "webview" : Owner.Name;

        public CoreWebView2Settings Settings { get; } = new();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public void Navigate(string uri)
        {
            Source = uri;
            ConsolePage.Write(Tag, "navigate", uri);
            // The stand-in page "loads" at once; completion is raised after the caller returns.
            Owner.BeginInvoke(new Action(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true))));
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            ConsolePage.Write(Tag, "script", javaScript);
            return Task.FromResult("null");
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            ConsolePage.Write(Tag, "document-script", javaScript.Trim());
            return Task.FromResult(Guid.NewGuid().ToString("N"));
        }

        public void PostWebMessageAsJson(string webMessageAsJson) => ConsolePage.Write(Tag, "post-json", webMessageAsJson);

        public void PostWebMessageAsString(string webMessageAsString) => ConsolePage.Write(Tag, "post-string", webMessageAsString);

        public void OpenDevToolsWindow() => ConsolePage.Write(Tag, "devtools", Settings.AreDevToolsEnabled ? "open" : "disabled");

        internal void RaiseWebMessage(string json) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2Environment { }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess => true;
    }

    public class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
    {
        public bool IsSuccess { get; } = isSuccess;
    }

    public class CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) : EventArgs
    {
        public string WebMessageAsJson { get; } = webMessageAsJson;
    }
}
