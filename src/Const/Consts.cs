namespace BrameNex.Const
{
    /// <summary>
    /// Shared filenames / data-folder names used across the app.
    /// </summary>
    public static class Consts
    {
        /// <summary>Bundled config file name.</summary>
        public const string AppSetting = "appsetting.json";

        /// <summary>The main SQLite database file.</summary>
        public const string xPalsqlite = "garriTo.sqlite";

        /// <summary>Root data folder name.</summary>
        public const string GarriToApp = "GarriToApp";
    }
}
