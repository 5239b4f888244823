using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BrameNex.Tests
{
    /// <summary>
    /// Points %AppData% (under Mono: XDG_CONFIG_HOME) and the home folder at a fresh temp folder
    /// before any test touches the program, so the SQLite store, media and settings files are the
    /// tests' own.
    /// </summary>
    internal static class TestHome
    {
        public static string Root { get; private set; } = "";

        [ModuleInitializer]
        internal static void Init()
        {
            Root = Path.Combine(Path.GetTempPath(), "brameNex-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            Environment.SetEnvironmentVariable("HOME", Root);
        }
    }
}
