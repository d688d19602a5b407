/*
 * Exercises YouTubeDownloadManager against the yt-dlp program at TestSetup.StandIn and a JSON
 * library of four videos and one playlist in a temporary folder. ManagerWithLibrary writes that
 * library, points Info at it through TestSetup.UseInfo, and only then creates and initialises the
 * manager, since InitializeAsync uses Info's paths. The tests cover the ffmpeg download at start,
 * search formatting, video and playlist lookup, and three failures: a refused URL, an unknown
 * format, and a missing yt-dlp with an unreadable feed.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace YTDDownloader.Tests
{
    public class DownloadManagerTests
    {
        /// <summary>
        /// Builds one library entry: upload_date is written as yyyyMMdd, each thumbnail keeps its
        /// height so the chosen one can be checked, and file names the video's file, its id plus
        /// ".bin".
        /// </summary>
        private static JObject Video(string id, string title, string uploader, int duration, long views, DateTime uploaded, params (string url, int height)[] thumbnails)
        {
            var list = new JArray();
            foreach (var (url, height) in thumbnails)
                list.Add(new JObject { ["url"] = url, ["height"] = height });
            return new JObject
            {
                ["id"] = id, ["title"] = title, ["uploader"] = uploader, ["duration"] = duration,
                ["view_count"] = views, ["upload_date"] = uploaded.ToString("yyyyMMdd"),
                ["thumbnails"] = list, ["file"] = id + ".bin"
            };
        }

        // A small library for the stand-in, info.json pointing the program at it, and the manager
        // initialised as MainWindow does.
        private static async Task<YouTubeDownloadManager> ManagerWithLibrary()
        {
            var library = TestSetup.NewFolder();
            var videos = new JArray
            {
                Video("cat1", "Funny Cat Compilation", "Cat Channel", 125, 1500, DateTime.Today.AddDays(-10),
                    ("https://img/cat1-90.jpg", 90), ("https://img/cat1-720.jpg", 720), ("https://img/cat1-480.jpg", 480)),
                Video("cat2", "Cat Documentary", "Nature", 3725, 2_500_000, DateTime.Today.AddDays(-400),
                    ("https://img/cat2-120.jpg", 120), ("https://img/cat2-240.jpg", 240)),
                Video("dog1", "Dog Tricks", "Dog Channel", 60, 10, DateTime.Today),
                Video("cat3", "Another CAT video", "Cat Channel", 30, 5, DateTime.Today)
            };
            // Every video gets a 1000-byte file under its file name.
            foreach (var video in videos)
                File.WriteAllBytes(Path.Combine(library, (string)video["file"]), new byte[1000]);
            // The playlist lists cat2 before cat1, the reverse of library order, so the lookup
            // test can show that entries keep playlist order.
            var playlists = new JArray { new JObject { ["id"] = "PLcats", ["title"] = "All the cats", ["entries"] = new JArray("cat2", "cat1") } };
            File.WriteAllText(Path.Combine(library, "library.json"), new JObject { ["videos"] = videos, ["playlists"] = playlists }.ToString());
            // The environment variable is process-wide, so each call replaces the library folder
            // of the test before it.
            Environment.SetEnvironmentVariable("YTDLP_STUB_LIBRARY", library);

            // The ffmpeg that the start downloads, a file of the test's own.
            File.WriteAllBytes(Path.Combine(library, "ffmpeg-build"), FFmpegBytes);
            // FFmpegPath names a file not yet in the fresh folder, and FFmpegURL is a file URI to
            // ffmpeg-build, so initialisation must fetch ffmpeg from local disk. YTDLPXML is
            // absent, so it keeps its earlier value.
            await TestSetup.UseInfo(new JObject
            {
                ["YTDLP"] = TestSetup.StandIn, ["FFmpegPath"] = Path.Combine(library, "ffmpeg"),
                ["FFmpegURL"] = new Uri(Path.Combine(library, "ffmpeg-build")).AbsoluteUri
            });
            var manager = new YouTubeDownloadManager();
            await manager.InitializeAsync();
            return manager;
        }

        /// <summary>
        /// Arbitrary bytes, compared byte for byte with the file at Info.FFmpegPath.
        /// </summary>
        private static readonly byte[] FFmpegBytes = { 0x4D, 0x5A, 1, 2, 3, 4, 5 };

        [Fact]
        public async Task Initialize_WithoutFFmpeg_DownloadsItFromFFmpegURL()
        {
            await ManagerWithLibrary();

            Assert.Equal(FFmpegBytes, File.ReadAllBytes(Info.FFmpegPath));
        }

        [Fact]
        public async Task Search_ReturnsMatchingVideosFormatted()
        {
            var manager = await ManagerWithLibrary();

            // With "cat" and a limit of 2, dog1 never matches and only two results come back:
            // cat1, then cat2, in library order.
            var results = await manager.SearchVideosAsync("cat", 2);

            Assert.Equal(2, results.Count);
            var first = results[0];
            Assert.Equal("Funny Cat Compilation", first.Title);
            Assert.Equal("https://www.youtube.com/watch?v=cat1", first.Url);
            Assert.Equal("Cat Channel", first.Channel);
            // 125 seconds is 2×60+5, so 2:05. Later 3725 is 3600+2×60+5, so 1:02:05: hours appear
            // only when there are any.
            Assert.Equal("2:05", first.Duration);
            // 1500 views become 1.5K, and 2,500,000 later become 2.5M.
            Assert.Equal("1.5K views", first.ViewCount);
            // Ten days ago is 1 whole week (10/7), and cat2's 400 days is 1 year (400/365). The
            // plural stays even for one.
            Assert.Equal("1 weeks ago", first.UploadDate);
            // Of heights 90, 720 and 480, the 720 one wins, so the tallest is taken rather than
            // the last; cat2 gives 240.
            Assert.Equal("https://img/cat1-720.jpg", first.Thumbnail);

            var second = results[1];
            Assert.Equal("Cat Documentary", second.Title);
            Assert.Equal("1:02:05", second.Duration);
            Assert.Equal("2.5M views", second.ViewCount);
            Assert.Equal("1 years ago", second.UploadDate);
            Assert.Equal("https://img/cat2-240.jpg", second.Thumbnail);
        }

        [Fact]
        public async Task GetVideoInfo_ReadsAVideoAndAPlaylist()
        {
            var manager = await ManagerWithLibrary();

            var video = await manager.GetVideoInfoAsync("https://www.youtube.com/watch?v=cat2");
            Assert.False(video.IsPlaylist);
            Assert.Equal("cat2", video.Id);
            Assert.Equal("Cat Documentary", video.Title);
            Assert.Equal("https://www.youtube.com/watch?v=cat2", video.Url);
            Assert.Equal("1:02:05", video.Duration);
            Assert.Equal("https://img/cat2-240.jpg", video.Thumbnail);

            // Entries come back in playlist order, each with a watch URL rebuilt from its id and a
            // formatted duration.
            var playlist = await manager.GetVideoInfoAsync("https://www.youtube.com/playlist?list=PLcats");
            Assert.True(playlist.IsPlaylist);
            Assert.Equal("All the cats", playlist.PlaylistTitle);
            Assert.Equal(new[] { "cat2", "cat1" }, playlist.Entries.ConvertAll(e => e.Id));
            Assert.Equal("https://www.youtube.com/watch?v=cat1", playlist.Entries[1].Url);
            Assert.Equal("2:05", playlist.Entries[1].Duration);
        }

        [Fact]
        public async Task GetVideoInfo_OfARefusedUrl_ThrowsTheStandInsMessage()
        {
            var manager = await ManagerWithLibrary();

            // No video has the id gone, and the exception message must contain yt-dlp's error line
            // for it.
            var error = await Assert.ThrowsAsync<Exception>(() => manager.GetVideoInfoAsync("https://www.youtube.com/watch?v=gone"));
            Assert.Contains("ERROR: [youtube] gone: Video unavailable", error.Message);
        }

        [Fact]
        public async Task StartDownload_WithAnUnknownFormat_FailsTheItem()
        {
            var manager = await ManagerWithLibrary();
            var item = new DownloadItem { Id = "cat1", Title = "Funny Cat Compilation", Url = "https://www.youtube.com/watch?v=cat1", SelectedFormat = "flac best" };

            // The call throws with this exact message and also marks the item Failed.
            var error = await Assert.ThrowsAsync<Exception>(() => manager.StartDownloadAsync(item));
            Assert.Equal("Invalid format configuration: flac best", error.Message);
            Assert.Equal(DownloadStatus.Failed, item.Status);
        }

        [Fact]
        public async Task Initialize_WithoutYtDlpAndAnUnreadableFeed_Throws()
        {
            // The folder is empty, so there is no yt-dlp and no feed.txt behind YTDLPXML to read.
            var folder = TestSetup.NewFolder();
            await TestSetup.UseInfo(new JObject
            {
                ["YTDLP"] = Path.Combine(folder, "yt-dlp"),
                ["FFmpegPath"] = Path.Combine(folder, "ffmpeg"),
                ["YTDLPXML"] = new Uri(Path.Combine(folder, "feed.txt")).AbsoluteUri,
                ["FFmpegURL"] = new Uri(Path.Combine(folder, "ffmpeg.exe")).AbsoluteUri
            });

            var error = await Assert.ThrowsAsync<Exception>(() => new YouTubeDownloadManager().InitializeAsync());
            Assert.StartsWith("Failed to initialize yt-dlp", error.Message);
        }
    }
}
