using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using BrameNex.Const;
using BrameNex.Helper;
using BrameNex.Helper.Others;

namespace BrameNex
{
    public partial class BrameNex
    {
        private const string DeviceTokenName = "deviceToken";
        private static readonly object _deviceTokenLock = new();

        /// <summary>Read once, when the form is made: AppEnvironment.SignalRHubUrl unless the bundled settings file names another.</summary>
        private readonly string _hubUrl = ReadHubUrl();
        private readonly SemaphoreSlim _hubGate = new(1, 1);
        private HubConnection? _hubConnection;

        private static string ReadHubUrl()
        {
            try
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Consts.AppSetting);
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (doc.RootElement.TryGetProperty("SignalRHubUrl", out var url) && url.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(url.GetString()))
                    return url.GetString()!;
            }
            catch (Exception ex) { AppDebugLogger.Write("WARN", "SignalR", $"{Consts.AppSetting} nahi padhi: {ex.Message}"); }
            return AppEnvironment.SignalRHubUrl;
        }

        /// <summary>
        /// The first hub connection is made here, once the message loop runs: an await before
        /// Application.Run would never resume.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _ = ReconnectSignalRAsync("app start");
        }

        /// <summary>
        /// Stops and disposes the current hub connection, then connects again with the stored user's
        /// auth token as the bearer token and this install's device token in the query. With no
        /// stored token no connection is made. Failures are logged, never thrown.
        /// </summary>
        internal async Task ReconnectSignalRAsync(string reason)
        {
            try
            {
                await _hubGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    AppDebugLogger.Write("INFO", "SignalR", $"reconnect: {reason}");
                    var old = _hubConnection;
                    _hubConnection = null;
                    if (old != null)
                    {
                        try { await old.StopAsync().ConfigureAwait(false); await old.DisposeAsync().ConfigureAwait(false); }
                        catch (Exception ex) { AppDebugLogger.Write("WARN", "SignalR", $"purana connection band nahi hua: {ex.Message}"); }
                    }

                    var authToken = (await _users.GetUser().ConfigureAwait(false))?.authToken;
                    if (string.IsNullOrEmpty(authToken))
                    {
                        AppDebugLogger.Write("WARN", "SignalR", "DB me auth token nahi — connect nahi kiya");
                        return;
                    }
                    var url = _hubUrl + (_hubUrl.Contains("?") ? "&" : "?") + "deviceToken=" + Uri.EscapeDataString(GetOrCreateDeviceToken());
                    _hubConnection = new HubConnectionBuilder()
                        .WithUrl(url, o => o.AccessTokenProvider = () => Task.FromResult<string?>(authToken))
                        .Build();
                    await _hubConnection.StartAsync().ConfigureAwait(false);
                    AppDebugLogger.Write("INFO", "SignalR", "connected");
                }
                finally { _hubGate.Release(); }
            }
            catch (Exception ex)
            {
                AppDebugLogger.Write("ERROR", "SignalR", $"reconnect fail ({reason}): {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>This install's device token, kept in SecureTokenStore; made when none is stored.</summary>
        internal static string GetOrCreateDeviceToken()
        {
            lock (_deviceTokenLock)
            {
                var token = SecureTokenStore.Get(DeviceTokenName);
                if (string.IsNullOrEmpty(token))
                {
                    token = Guid.NewGuid().ToString("N");
                    SecureTokenStore.Set(DeviceTokenName, token);
                }
                return token!;
            }
        }

        /// <summary>
        /// Sign-out: gives this install a new device token (SecureTokenStore, and the user row's udid
        /// while a row is left), then registers it with the hub by rebuilding the connection.
        /// </summary>
        internal async Task RotateDeviceTokenAndReRegisterAsync()
        {
            try
            {
                // Sign-out clears the secure store right after starting this; the new token is
                // stored after that.
                await Task.Yield();
                var token = Guid.NewGuid().ToString("N");
                lock (_deviceTokenLock) SecureTokenStore.Set(DeviceTokenName, token);
                bool inRow = await _users.UpdateUdidInUserTableAsync(token).ConfigureAwait(false);
                AppDebugLogger.Write("INFO", "DeviceToken", $"naya device token (user row: {inRow})");
            }
            catch (Exception ex)
            {
                AppDebugLogger.Write("ERROR", "DeviceToken", $"rotate fail: {ex.GetType().Name}: {ex.Message}");
            }
            await ReconnectSignalRAsync("device token rotated").ConfigureAwait(false);
        }

        /// <summary>
        /// .NET 9's Control.InvokeAsync call shape on net48: runs the method on the UI thread and
        /// completes when the task it returns does.
        /// </summary>
        public Task InvokeAsync(Func<Task> method)
        {
            if (!InvokeRequired) return method();
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            BeginInvoke(new Action(async () =>
            {
                try { await method(); done.SetResult(true); }
                catch (Exception ex) { done.SetException(ex); }
            }));
            return done.Task;
        }
    }
}
