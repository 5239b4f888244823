using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using BrameNex.Const;
using BrameNex.Controllers;
using BrameNex.Helper;
using BrameNex.IRepository;
using BrameNex.Repository;

namespace BrameNex
{
    public partial class BrameNex : Form
    {
        /// <summary>Runs a script in the main page; set once the web view is ready.</summary>
        public static Action<string>? ExecuteOnMainWindow;

        private WebView2 webView = null!;
        private readonly IUserRepository _userRepository;

        public BrameNex()
        {
            InitializeComponent();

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
            var messages = new MessageController(new MessageRepository(factory));
            var deliveryReports = new MessageDeliveryReportController(new MessageDeliveryReportRepository(factory));
            var reactions = new ReactionController(new ReactionRepository(factory));
            var settings = new SettingController(new SettingRepository(factory));
            var stickerCategories = new StickerCategoryController(new StickerCategoryRepository(factory));
            var stickers = new StickerController(new StickerRepository(factory));
            var users = new UserController(_userRepository);
            var userDevices = new UserDeviceController(new UserDevicesRepository(factory));
            var versionInfos = new VersionInfoController(new VersionInfoRepository(factory));
            var wallpapers = new WallpaperController(new WallpaperRepository(factory));
        }

        private void InitializeComponent()
        {
            webView = new WebView2 { Name = "main", Dock = DockStyle.Fill };
            SuspendLayout();
            Controls.Add(webView);
            ClientSize = new System.Drawing.Size(1200, 800);
            Text = AppEnvironment.DisplayName;
            Load += async (_, _) => await InitializeWebViewAsync();
            ResumeLayout(false);
        }

        private async Task InitializeWebViewAsync()
        {
            await webView.EnsureCoreWebView2Async();
            ExecuteOnMainWindow = js => BeginInvoke(new Action(() => _ = webView.ExecuteScriptAsync(js)));
            NavigateToApp();
        }

        private void NavigateToApp() => webView.CoreWebView2!.Navigate(AppEnvironment.ReactAppPath);
    }
}
