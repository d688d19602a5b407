/*
 * Confirms that the program's WPF resources hold the compiled page of every theme and the default
 * image.
 */
using System.Collections;
using System.Linq;
using System.Resources;
using Xunit;

namespace YTDDownloader.Tests
{
    public class ThemeResourceTests
    {
        [Fact]
        public void Program_HoldsEveryThemeOfTheThemeBox_AndThePlaceholder()
        {
            var program = typeof(YouTubeDownloadManager).Assembly;
            // WPF stores compiled XAML as lowercase .baml entries in YTDDownloader.g.resources, so
            // theme names are lowercased.
            using var reader = new ResourceReader(program.GetManifestResourceStream("YTDDownloader.g.resources"));
            var names = reader.Cast<DictionaryEntry>().Select(e => (string)e.Key).ToList();

            foreach (var theme in new[] { "Light", "Dark", "Red", "Mac", "WindowsXP", "Windows98" })
                Assert.Contains($"themes/{theme.ToLowerInvariant()}theme.baml", names);
            Assert.Contains("assets/default.png", names);
        }
    }
}
