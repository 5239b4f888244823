using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BrameNex.Const;
using BrameNex.Controllers;
using BrameNex.Helper;
using BrameNex.Helper.Others;
using BrameNex.Model;
using BrameNex.Repository;
using Xunit;

namespace BrameNex.Tests
{
    public class HubTests
    {
        /// <summary>
        /// This goes up five levels from the test output folder to the repository root, where
        /// stubs/hub is built.
        /// </summary>
        private static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        private static readonly string SettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Consts.AppSetting);
        private readonly UserController _users = new(new UserRepository(new AppDbContextFactory(new CreateDbTables())));

        [Fact]
        public async Task Reconnect_goes_to_the_settings_file_hub_with_the_stored_token()
        {
            using var hub = new StandInHub();
            var form = await NewFormWithUserAsync(hub, "u-recon", "tok-1");
            await Task.Run(() => form.ReconnectSignalRAsync("test"));
            // The second word of the hub's token line is the connection id. It is used below to
            // check that the first connection was dropped.
            var firstId = hub.WaitFor("token=tok-1").Split(' ')[1];

            // The token is changed only in the database, so the reconnect must read the stored
            // token.
            await _users.UpdateAuthTokenInUserTable("u-recon", "tok-2");
            await Task.Run(() => form.ReconnectSignalRAsync("test: new token"));
            hub.WaitFor("token=tok-2");
            hub.WaitFor("disconnected " + firstId);

            hub.Dispose();
            // The hub process is gone here, so the reconnect has to log and return without
            // throwing.
            await Task.Run(() => form.ReconnectSignalRAsync("test: hub gone")); // logs, doesn't throw
        }

        [Fact]
        public async Task Rotation_stores_a_new_device_token_and_registers_it_with_the_hub()
        {
            using var hub = new StandInHub();
            var form = await NewFormWithUserAsync(hub, "u-rotate", "tok-r");
            var before = global::BrameNex.BrameNex.GetOrCreateDeviceToken();

            // Rotation must write the new token to the secure store and to the user row's udid,
            // and register it with the hub together with the auth token.
            await Task.Run(() => form.RotateDeviceTokenAndReRegisterAsync());

            var after = SecureTokenStore.Get("deviceToken");
            Assert.NotEqual(before, after);
            Assert.Equal(after, (await _users.GetUser()).udid);
            hub.WaitFor($"token=tok-r device={after}");
        }

        /// <summary>Points the bundled settings file at the hub (restored afterwards) and stores a user row with the token.</summary>
        private async Task<global::BrameNex.BrameNex> NewFormWithUserAsync(StandInHub hub, string userNumber, string token)
        {
            await _users.SaveUsersToSQLiteAsync(new List<User> { new() { UserNumber = userNumber, Udid = "udid-0", UserName = "t", Password = "p", PublicKey = "k", AuthToken = token } });
            // The constructor reads the settings file. The finally block restores the file even if
            // construction throws, so other tests see the bundled settings.
            var shipped = File.ReadAllText(SettingsPath);
            File.WriteAllText(SettingsPath, $"{{ \"SignalRHubUrl\": \"{hub.Url}\" }}");
            try { return new global::BrameNex.BrameNex(); }
            finally { File.WriteAllText(SettingsPath, shipped); }
        }

        /// <summary>stubs/hub (built by this project) on a free loopback port; its output lines are kept.</summary>
        private sealed class StandInHub : IDisposable
        {
            private readonly Process _process;
            private readonly List<string> _lines = new();
            public string Url { get; }

            public StandInHub()
            {
                // Port 0 lets the OS choose a free loopback port. The listener is stopped right
                // away so the hub can bind to that port.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                Url = $"http://127.0.0.1:{port}/chatHub";
                var dll = Path.Combine(RepoRoot, "stubs/hub/bin/Debug/net10.0/Hub.dll");
                _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:{port}")
                    { UseShellExecute = false, RedirectStandardOutput = true })!;
                // Output lines arrive on another thread, so the list is locked here and also in
                // WaitFor.
                _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
                _process.BeginOutputReadLine();
                // The constructor waits until the hub reports it is listening, so the first
                // connection attempt doesn't start before the hub is ready.
                WaitFor("Now listening on");
            }

            public string WaitFor(string text)
            {
                // This polls every 50 ms for up to 30 s. A timeout reports every line the hub
                // printed.
                for (var sw = Stopwatch.StartNew(); sw.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(50))
                    lock (_lines) { var hit = _lines.FirstOrDefault(l => l.Contains(text)); if (hit != null) return hit; }
                lock (_lines) throw new TimeoutException($"hub never printed '{text}':\n{string.Join("\n", _lines)}");
            }

            public void Dispose()
            {
                // The process can exit between the HasExited check and Kill. The resulting
                // InvalidOperationException is ignored.
                try { if (!_process.HasExited) { _process.Kill(); _process.WaitForExit(5000); } } catch (InvalidOperationException) { }
            }
        }
    }
}
