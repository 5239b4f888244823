using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using BrameNex.Const;
using BrameNex.Controllers;
using BrameNex.Helper;
using BrameNex.Helper.Scan;
using BrameNex.Helper.Security;
using BrameNex.IRepository;
using BrameNex.Repository;

namespace BrameNex
{
    public partial class BrameNex : Form
    {
        /// <summary>Runs a script in the main page; set once the web view is ready.</summary>
        public static Action<string>? ExecuteOnMainWindow;

        internal WebView2 webView = null!;
        private readonly IUserRepository _userRepository;
        private readonly UserController _users;
        internal readonly Scan _scan;

        /// <summary>Each handler's action names mapped to its kind (first handler wins, as in dispatch).</summary>
        private readonly Dictionary<string, ActionType> _actionLookup = new(StringComparer.OrdinalIgnoreCase);

        public BrameNex()
        {
            InitializeComponent();
            HookCallWindowPrewarm();

            // The bridge's classes, in the order their constructors ask for them.
            var createDbTables = new CreateDbTables();
            var factory = new AppDbContextFactory(createDbTables);
            _userRepository = new UserRepository(factory);
            var conversations = new ConversationController(new ConversationRepository(factory));
            var friends = new FriendController(new FriendRepository(factory));
            var callLogs = new CallLogController(new CallLogRepository(factory));
            var currentUsers = new CurrentUserController(new CurrentUserRepository(factory));
            var dailyLimits = new DailyLimitController(new DailyLimitRepository(factory));
            var garritoWallpapers = new GarritoWallpaperController(new GarritoWallpaperRepository(factory));
            var groups = new GroupController(new GroupRepository(factory));
            var groupNotes = new GroupNoteController(new GroupNotesRepository(factory));
            var deliveryReports = new MessageDeliveryReportController(new MessageDeliveryReportRepository(factory));
            var reactions = new ReactionController(new ReactionRepository(factory));
            var settings = new SettingController(new SettingRepository(factory));
            var stickerCategories = new StickerCategoryController(new StickerCategoryRepository(factory));
            var stickers = new StickerController(new StickerRepository(factory));
            var users = _users = new UserController(_userRepository);
            var userDevices = new UserDeviceController(new UserDevicesRepository(factory));
            var versionInfos = new VersionInfoController(new VersionInfoRepository(factory));
            var wallpapers = new WallpaperController(new WallpaperRepository(factory));
            var messages = new MessageController(new MessageRepository(factory));

            var get = new GetActionHandler(users, conversations, messages, friends, callLogs, reactions, garritoWallpapers,
                groups, stickers, stickerCategories, userDevices, currentUsers, dailyLimits, deliveryReports);
            var insert = new InsertActionHandler(users, messages, friends, reactions, garritoWallpapers, dailyLimits, stickers, currentUsers);
            var update = new UpdateActionHandler(users, friends, conversations, messages);
            var delete = new DeleteActionHandler(conversations, messages, friends, callLogs, createDbTables, groups, reactions, garritoWallpapers);
            var special = new SpecialActionHandler(messages);
            var tableSave = new TableSaveHandler(settings, users, userDevices, conversations, messages, callLogs, friends, groupNotes,
                stickerCategories, stickers, wallpapers, versionInfos, dailyLimits, groups, deliveryReports, currentUsers);
            _scan = new Scan(new ActionDispatcher(get, insert, update, delete, special, tableSave));
            _scan.SetBrameNex(this);

            foreach (var (handler, type) in new (BaseActionHandler, ActionType)[]
                { (get, ActionType.Get), (insert, ActionType.Insert), (update, ActionType.Update), (delete, ActionType.Delete), (special, ActionType.Special) })
                foreach (var name in handler.SupportedActions)
                    if (!_actionLookup.ContainsKey(name)) _actionLookup[name] = type;
        }

        private void InitializeComponent()
        {
            webView = new WebView2 { Name = "main", Dock = DockStyle.Fill };
            SuspendLayout();
            Controls.Add(webView);
            ClientSize = new System.Drawing.Size(1200, 800);
            Text = AppEnvironment.DisplayName;
            Load += async (_, _) => await InitializeWebViewAsync();
            Shown += (_, _) => { _ = Task.Run(NativeCallSounds.Prewarm); MediaBlobStore.StartLegacyEntropySweepOnce(TimeSpan.FromSeconds(10)); };
            FormClosed += (_, _) => { MediaBlobStore.StopLegacyEntropySweep(); NativeCallSounds.StopAll("app band"); };
            ResumeLayout(false);
        }

        private async Task InitializeWebViewAsync()
        {
            await webView.EnsureCoreWebView2Async();
            var core = webView.CoreWebView2!;
            core.WebMessageReceived += async (_, e) => await ProcessWebMessageAsync(e.WebMessageAsJson);
            DevToolsGate.Attach(core, "main");
            DevToolsGate.HookShortcutKeys(webView);
            await core.AddScriptToExecuteOnDocumentCreatedAsync(NativeCallSounds.FlagScript);
            await core.AddScriptToExecuteOnDocumentCreatedAsync(WebStorageKey.InjectScript());
            if (DiagnosticCapture.Enabled()) await core.AddScriptToExecuteOnDocumentCreatedAsync(DiagnosticCapture.ForwarderScript);
            ExecuteOnMainWindow = js => BeginInvoke(new Action(() => _ = webView.ExecuteScriptAsync(js)));
            DownloadFolderPicker.ShowOnMainWindow = (title, start) =>
                Task.FromResult((string)Invoke(new Func<string>(() => DownloadFolderPicker.ShowDialog(this, title, start))));
            NavigateToApp();
        }

        /// <summary>
        /// Runs `callbackId(result)` in the main page, or `action(result)` when the callback id is
        /// blank or not a plain identifier; nothing when neither is one.
        /// </summary>
        public Task SendResponseAsync(object? result, string? callbackId, string action)
        {
            var script = Scan.BuildScript(action, callbackId ?? "", result);
            if (string.IsNullOrEmpty(script)) return Task.CompletedTask;
            return InvokeRequired
                ? (Task)Invoke(new Func<Task>(() => webView.ExecuteScriptAsync(script)))
                : webView.ExecuteScriptAsync(script);
        }

        private void NavigateToApp() => webView.CoreWebView2!.Navigate(AppEnvironment.ReactAppPath);
    }
}
