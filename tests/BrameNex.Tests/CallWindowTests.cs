using System.Text.Json;
using System.Windows.Forms;
using Xunit;

namespace BrameNex.Tests
{
    /// <summary>The call window as the main form opens it; its stand-in page writes what it receives to standard output.</summary>
    public class CallWindowTests : IDisposable
    {
        private readonly StringWriter _out = new();
        private readonly TextWriter _console = Console.Out;
        private readonly global::BrameNex.BrameNex _main;

        public CallWindowTests()
        {
            // The call window's page writes what it receives to standard output, so capture has to
            // start before the form exists.
            Console.SetOut(_out);
            _main = new global::BrameNex.BrameNex();
        }

        public void Dispose()
        {
            _main._activeCallWindow?.Close();
            _main._prewarmedCallWindow?.Close();
            _main.Dispose();
            Console.SetOut(_console);
        }

        private static JsonElement Call(string id) => JsonDocument.Parse($"{{\"callId\":\"{id}\"}}").RootElement;

        private void PumpUntil(string line)
        {
            // Navigation and posts finish asynchronously on the UI thread. This pumps messages for
            // up to 200 × 10 ms, about 2 s, and then asserts so the failure shows the captured
            // output.
            for (int i = 0; i < 200 && !_out.ToString().Contains(line); i++) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.Contains(line, _out.ToString());
        }

        [Fact]
        public void Open_posts_the_data_once_loaded_and_closing_clears_the_call_window()
        {
            _main.OpenCallWindow(Call("c1"));
            PumpUntil("[call] post-json: {\"callId\":\"c1\"}");
            Assert.Contains("[call] navigate: " + global::BrameNex.Const.AppEnvironment.ReactAppPath, _out.ToString());

            CallWindow.ExecuteOnCallWindow!("window.ping()");
            PumpUntil("[call] script: window.ping()");

            // Closing clears both the static script hook and the form's reference, so later
            // scripts never reach a disposed window.
            _main._activeCallWindow!.Close();
            Assert.Null(CallWindow.ExecuteOnCallWindow);
            Assert.Null(_main._activeCallWindow);
        }

        [Fact]
        public void Prewarmed_window_takes_the_call_and_a_second_open_reuses_it()
        {
            _main.PrewarmCallWindow();
            var prewarmed = _main._prewarmedCallWindow!;
            PumpUntil("[call] navigate:");
            // A prewarmed window stays hidden until a call takes it.
            Assert.False(prewarmed.Visible);

            _main.OpenCallWindow(Call("c1"));
            Assert.Same(prewarmed, _main._activeCallWindow);
            // Taking the call moves the window from the prewarmed slot to the active slot.
            Assert.Null(_main._prewarmedCallWindow);
            Assert.True(prewarmed.Visible && !prewarmed.IsHiddenPrewarm);
            PumpUntil("[call] post-json: {\"callId\":\"c1\"}");

            // A second call while a window is open reuses that window and only posts the new call
            // data.
            _main.OpenCallWindow(Call("c2"));
            Assert.Same(prewarmed, _main._activeCallWindow);
            PumpUntil("[call] post-json: {\"callId\":\"c2\"}");
        }

        [Fact]
        public void Title_bar_colours_follow_ApplyTitleBarTheme()
        {
            _main.OpenCallWindow(Call("c1"));
            var bar = _main._activeCallWindow!.Controls.OfType<CallTitleBar>().Single();
            _main.ApplyTitleBarTheme(true);
            Assert.Equal(System.Drawing.ColorTranslator.FromHtml("#202020").ToArgb(), bar.BackColor.ToArgb());
            _main.ApplyTitleBarTheme(false);
            Assert.Equal(System.Drawing.ColorTranslator.FromHtml("#F3F3F3").ToArgb(), bar.BackColor.ToArgb());
        }
    }
}
