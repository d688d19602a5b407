/*
 * Checks Info.LoadSettings and two static file-name helpers of YouTubeDownloadManager without
 * running yt-dlp.
 */
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace YTDDownloader.Tests
{
    public class InfoAndFileNameTests
    {
        [Fact]
        public async Task LoadSettings_TakesTheValuesOfInfoJson()
        {
            // All four keys are set, so every Info property must take the file's value.
            await TestSetup.UseInfo(new JObject
            {
                ["YTDLP"] = "/opt/tools/yt-dlp",
                ["FFmpegPath"] = "/opt/tools/ffmpeg",
                ["YTDLPXML"] = "http://localhost:8080/feed.txt",
                ["FFmpegURL"] = "http://localhost:8080/ffmpeg.exe"
            });

            Assert.Equal("/opt/tools/yt-dlp", Info.YTDLP);
            Assert.Equal("/opt/tools/ffmpeg", Info.FFmpegPath);
            Assert.Equal("http://localhost:8080/feed.txt", Info.YTDLPXML);
            Assert.Equal("http://localhost:8080/ffmpeg.exe", Info.FFmpegURL);
        }

        [Fact]
        public void SafeFileName_RemovesReplacesAndCuts()
        {
            // '?', '&', ':' and the parentheses are dropped, '/' becomes '_', and the trailing
            // dots end as one '_'. The spaces around '&' both stay. 150 characters are cut to 100.
            Assert.Equal("What Cats  Dogs 1_2 live_", YouTubeDownloadManager.SafeFileName("What? Cats & Dogs: 1/2 (live)..."));
            Assert.Equal(new string('a', 100), YouTubeDownloadManager.SafeFileName(new string('a', 150)));
        }

        [Fact]
        public void GetNextFileName_NumbersNamesThatExist()
        {
            var folder = TestSetup.NewFolder();
            var name = Path.Combine(folder, "clip.mp4");
            // A free name comes back unchanged. Once it exists, a bracketed number goes before the
            // extension and rises until a name is free.
            Assert.Equal(name, YouTubeDownloadManager.GetNextFileName(name));

            File.WriteAllText(name, "");
            Assert.Equal(Path.Combine(folder, "clip(1).mp4"), YouTubeDownloadManager.GetNextFileName(name));

            File.WriteAllText(Path.Combine(folder, "clip(1).mp4"), "");
            Assert.Equal(Path.Combine(folder, "clip(2).mp4"), YouTubeDownloadManager.GetNextFileName(name));
        }
    }
}
