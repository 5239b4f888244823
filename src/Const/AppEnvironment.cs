namespace BrameNex.Const
{
	/// <summary>
	/// Values that differ between builds (update channel, data folders, launch header).
	///
	/// brameNex has exactly ONE variant and ONE update feed, so the Name
	/// below is fixed at "Production".
	///
	/// Changing AppDataFolder or LocalDataFolder STRANDS existing local user data (the SQLite
	/// store + auth token) — users would effectively need a fresh login.
	/// </summary>
	public static class AppEnvironment
	{
		/// <summary>
		/// Used as the final folder segment under AppDataFolder, LocalDataFolder and MediaFolder,
		/// so changing it also strands stored data.
		/// </summary>
		public const string Name = "Production";

		/// <summary>User-facing product name (About dialog etc.).</summary>
		public const string DisplayName = "brameNex";

		/// <summary>%AppData%\{AppDataFolder}\{Name} holds conversation data + media.</summary>
		public const string AppDataFolder = "GarriToApp";

		/// <summary>%LocalAppData%\{LocalDataFolder}\{Name} holds the origin/session store.</summary>
		public const string LocalDataFolder = "brameNex";

		/// <summary>"\{MediaFolder}\{Name}\" inside AppDataFolder — images + update payload files.</summary>
		public const string MediaFolder = "media";

		/// <summary>Process name, used by the Inno Setup installer to close a running instance.</summary>
		public const string ProcessName = "brameNex";

		/// <summary>
		/// Inno Setup AppId. Updates are matched by THIS id — change it and old installs
		/// won't be detected as upgradeable.
		/// </summary>
		public const string InnoAppId = "{F7D3A9B2-4E8C-4F1A-B6D5-2C9E7A3F5B8D}";

		/// <summary>App.UpdateChannel in appsettings.json must equal this; the runner builds the feed URL from it.</summary>
		public const string UpdateChannel = "Windows";

		/// <summary>Installer output filename prefix (Inno Setup OutputBaseFilename).</summary>
		public const string SetupFilePrefix = "BrameNex_Setup";

		/// <summary>
		/// SignalR backend host.
		/// </summary>
		public const string SignalRHubUrl = "https://chathub.example/chatHub";

		/// <summary>
		/// Desktop chat UI loaded by the app.
		/// </summary>
		public const string ReactAppPath = "https://webchat.example/";

		/// <summary>Desktop app never supports the screenshot flag.</summary>
		public const bool AllowScreenshots = false;

		/// <summary>Dev tools are disabled — this variant is a closed build artifact.</summary>
		public const bool DevToolsAllowed = false;

		/// <summary>Per-message console logs (Console.WriteLine) — verbose/debug only.
		/// Leveled logs (Warning+ / uncaught exceptions) log regardless.</summary>
		public const bool LogsEnabled = false;

		/// <summary>
		/// Tray / exe icon (Resources folder).
		/// </summary>
		public const string IconFile = "1025.ico";

		/// <summary>
		/// URL path prefix for the media folder.
		/// </summary>
		public const string MediaPathPrefix = "/media/";

		/// <summary>
		/// MediaPathPrefix as a Windows path fragment.
		/// </summary>
		public const string MediaPathPrefixBackslash = "\\media\\";
	}
}
