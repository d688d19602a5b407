using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

// Info is static and every test points it at its own info.json, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YTDDownloader.Tests
{
    internal static class TestSetup
    {
        /// <summary>
        /// The yt-dlp expected in the test output folder; ".exe" only on Windows.
        /// </summary>
        public static string StandIn => Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "yt-dlp.exe" : "yt-dlp");

        public static string NewFolder()
        {
            // A GUID name keeps each test's folder apart; none is deleted afterwards.
            var folder = Path.Combine(Path.GetTempPath(), "ytd-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // Writes info.json beside the program, as a run on this machine does, and lets Info read it.
        public static async Task UseInfo(JObject info)
        {
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "info.json"), info.ToString());
            // LoadSettings must run after the write so it reads this test's values.
            await Info.LoadSettings();
        }
    }
}
