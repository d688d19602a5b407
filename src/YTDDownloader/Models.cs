/*
 * Declares the downloader's data shapes: a queued download with its status, a search hit, video or
 * playlist details, a command text with its file extension, and the arguments of a status event.
 * The two item classes report changes to bound views through INotifyPropertyChanged, while the
 * other classes are plain holders.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;

namespace YTDDownloader
{
    public enum DownloadStatus
    {
        Ready,
        Downloading,
        Converting,
        Paused,
        Completed,
        Failed
    }

    /// <summary>
    /// Only Title, Duration, Status, ThumbnailPath and SelectedFormat raise PropertyChanged.
    /// Progress, FileSize, Speed, ETA and the other plain properties change without notice, so a
    /// view bound to them is not told when they change.
    /// </summary>
    public class DownloadItem : INotifyPropertyChanged
    {
        private string _title;
        private string _duration;
        private DownloadStatus _status = DownloadStatus.Ready;
        private string _thumbnailPath;
        private string _selectedFormat;

        public string Id { get; set; }
        public string Url { get; set; }
        public int DurationSeconds { get; set; }
        public string ThumbnailUrl { get; set; }
        public ObservableCollection<string> AvailableFormats { get; set; }
        public double Progress { get; set; }
        public string FileSize { get; set; }
        public string Speed { get; set; }
        public string ETA { get; set; }
        public string OutputPath { get; set; }
        public CancellationTokenSource CancellationTokenSource { get; set; }

        public string Title
        {
            get => _title;
            set { _title = value; OnPropertyChanged(nameof(Title)); }
        }

        public string Duration
        {
            get => _duration;
            set { _duration = value; OnPropertyChanged(nameof(Duration)); }
        }

        public DownloadStatus Status
        {
            get => _status;
            set { _status = value; OnPropertyChanged(nameof(Status)); }
        }

        public string ThumbnailPath
        {
            get => _thumbnailPath;
            set { _thumbnailPath = value; OnPropertyChanged(nameof(ThumbnailPath)); }
        }

        public string SelectedFormat
        {
            get => _selectedFormat;
            set { _selectedFormat = value; OnPropertyChanged(nameof(SelectedFormat)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            // Runs on whichever thread sets the property, and the ?. skips the call when no
            // handler is attached.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Only ThumbnailPath raises PropertyChanged here, so it is the one value a bound view picks up
    /// when it is set after the item is shown.
    /// </summary>
    public class SearchResultItem : INotifyPropertyChanged
    {
        private string _thumbnailPath;

        public string Id { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public string Duration { get; set; }
        public string ThumbnailUrl { get; set; }
        public string Channel { get; set; }
        public string ViewCount { get; set; }
        public string UploadDate { get; set; }

        public string ThumbnailPath
        {
            get => _thumbnailPath;
            set { _thumbnailPath = value; OnPropertyChanged(nameof(ThumbnailPath)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class VideoInfo
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public string Duration { get; set; }
        public string Thumbnail { get; set; }
        public string Channel { get; set; }
        public string ViewCount { get; set; }
        public string UploadDate { get; set; }
        public bool IsPlaylist { get; set; }
        public string PlaylistTitle { get; set; }
        /// <summary>
        /// The list is created with the object and has no setter, so it is never null; entries are
        /// added to it, not swapped for another list.
        /// </summary>
        public List<VideoInfo> Entries { get; } = new List<VideoInfo>();
    }

    public class CommandResponse
    {
        public string Command { get; set; }
        public string Extension { get; set; }
        /// <summary>
        /// False for a null or empty Command, whatever Extension holds; for example, Command ""
        /// with Extension "mp4" is not valid.
        /// </summary>
        public bool IsValid => !string.IsNullOrEmpty(Command);
    }

    public class DownloadStatusEventArgs : System.EventArgs
    {
        public string Message { get; set; }
        public double Progress { get; set; }
        public bool IsBusy { get; set; }
    }
}
