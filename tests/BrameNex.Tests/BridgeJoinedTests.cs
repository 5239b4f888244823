using System.Windows.Forms;
using Xunit;

namespace BrameNex.Tests
{
    /// <summary>Page messages through the main window's web view, as the stand-in page posts them.</summary>
    public class BridgeJoinedTests : IDisposable
    {
        private readonly StringWriter _out = new();
        private readonly TextWriter _console = Console.Out;
        private readonly global::BrameNex.BrameNex _main;
        private readonly Thread _ui;

        /// <summary>The main window runs its own message loop, as in the program; messages go in as the stand-in page sends them.</summary>
        public BridgeJoinedTests()
        {
            // Output is captured before the window is built, because replies to the page are read
            // back from the "[main] script:" lines it writes.
            Console.SetOut(_out);
            global::BrameNex.BrameNex? main = null;
            using var ready = new ManualResetEventSlim();
            // The form runs on its own thread with its own message loop, so Post can deliver to
            // the web view while the test thread waits for the handled message.
            _ui = new Thread(() =>
            {
                main = new global::BrameNex.BrameNex();
                main.Shown += (_, _) => ready.Set();
                Application.Run(main);
            });
            // WinForms and the web view need a single-threaded apartment, and it must be set
            // before Start.
            _ui.SetApartmentState(ApartmentState.STA);
            _ui.Start();
            // Shown fires only once the message loop is running. The 30 s limit makes a stuck
            // start fail the test instead of hanging it.
            Assert.True(ready.Wait(30000));
            _main = main!;
            // Every test starts signed in as u1, with token "t".
            Post("""{"tableName":"user","data":{"userNumber":"u1","udid":"d","userName":"A","password":"p","publicKey":"k","authToken":"t"}}""");
        }

        public void Dispose()
        {
            // Closing must happen on the UI thread, so it is queued with BeginInvoke. Closing the
            // main form ends Application.Run, which lets the join below return.
            _main.BeginInvoke(new Action(() => { _main._prewarmedCallWindow?.Close(); _main.Close(); }));
            _ui.Join(30000);
            // These static hooks point at the window being closed, so they are cleared before the
            // next test builds a new form.
            global::BrameNex.BrameNex.ExecuteOnMainWindow = null;
            global::BrameNex.Helper.DownloadFolderPicker.ShowOnMainWindow = null;
            Console.SetOut(_console);
        }

        /// <summary>Posts one page message and returns once it has been handled.</summary>
        private void Post(string json) => Assert.True(Microsoft.Web.WebView2.WinForms.ConsolePage.Deliver(_main.webView.CoreWebView2!, json));

        /// <summary>
        /// Finds the first captured call to the callback. An empty string means no reply, which
        /// Replied depends on.
        /// </summary>
        private string Reply(string callbackId) =>
            _out.ToString().Split('\n').FirstOrDefault(l => l.Contains($"[main] script: {callbackId}(")) ?? "";

        private bool Replied(string callbackId) => Reply(callbackId).Length > 0;

        private static string Messages(string chat) =>
            $$$"""{"action":"GetMessagesByConversationId","data":{"conversationId":"{{{chat}}}","callbackId":"cb{{{chat}}}"}}""";

        private static string MessageSave(string chat, string created, string extra) =>
            $$$"""{"tableName":"messages",{{{extra}}}"data":[{"conversationId":"{{{chat}}}","created":"{{{created}}}","content":"m{{{created}}}","user":"u2","type":"text"}]}""";

        [Fact]
        public void A_page_message_reaches_its_reply()
        {
            Post("""{"action":"getMyUser","callbackId":"cbMe"}""");
            Assert.Contains("\"userNumber\":\"u1\"", Reply("cbMe"));
        }

        [Fact]
        public void Signed_out_saves_are_held_until_the_new_login_which_keeps_only_its_own()
        {
            Post("""{"action":"ClearAllTables","data":{}}""");
            Post(MessageSave("h1", "1", "\"owner\":\"u1\","));
            // The held saves are expected to be dropped by this second ClearAllTables, so only
            // saves 2 to 6 reach the checks below.
            Post("""{"action":"ClearAllTables","data":{}}""");          // a new sign-out discards what was held
            Post(MessageSave("h1", "2", "\"owner\":\"u1\","));          // the new login's own
            Post(MessageSave("h1", "3", "\"owner\":\"u9\","));          // another account's
            Post(MessageSave("h1", "4", "\"scan\":true,"));             // no owner, scanned
            Post(MessageSave("h1", "5", ""));                           // no owner, not scanned
            Post(MessageSave("h1", "6", "\"scan\":false,"));            // dropped at once
            // This read is posted while signed out. The later check that cbh1 never replied shows
            // that it did not run.
            Post(Messages("h1"));                                       // reads other than the allowed ones don't run

            // This signs in again as the same u1 with a new token, which releases the held saves.
            Post("""{"tableName":"user","data":{"userNumber":"u1","udid":"d","userName":"A","password":"p","publicKey":"k","authToken":"t2"}}""");
            Post(Messages("h1").Replace("cbh1", "cbAfter"));
            Assert.False(Replied("cbh1"));
            var saved = Reply("cbAfter");
            Assert.Contains("\"created\":\"2\"", saved);
            Assert.Contains("\"created\":\"4\"", saved);
            foreach (var dropped in new[] { "1", "3", "5", "6" }) Assert.DoesNotContain($"\"created\":\"{dropped}\"", saved);
        }

        [Fact]
        public void Signed_out_drops_secure_writes_and_lets_only_the_allowed_reads_pass()
        {
            Post("""{"action":"ClearAllTables","data":{}}""");
            Post("""{"action":"secureSet","data":{"name":"n","value":"v","callbackId":"cbSet"}}""");
            Post("""{"action":"secureDelete","data":{"name":"n","callbackId":"cbDel"}}""");
            Post("""{"action":"GetConversation","data":{"callbackId":"cbConv"}}""");
            Post("""{"action":"getScreenLockState","data":{"callbackId":"cbLock"}}""");
            Post("""{"action":"secureGet","data":{"name":"n","callbackId":"cbGet"}}""");

            // secureGet is an allowed read while signed out, but it answers with a null value.
            Assert.Equal("[main] script: cbGet({\"value\":null});", Reply("cbGet").Trim());
            Assert.Contains("cbLock(null)", Reply("cbLock"));
            Assert.False(Replied("cbSet") || Replied("cbDel") || Replied("cbConv"));
        }
    }
}
