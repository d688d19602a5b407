/*
 * Main application window: it fetches video or playlist information, searches for videos, keeps a
 * queue of download items and draws its own title bar and resize borders. Buttons, key presses and
 * data bindings call the methods below, which turn user input into calls on _downloadManager.
 * Status updates come back through its StatusChanged event and are marshalled to the UI thread.
 * AppSettings.Current holds the theme, output folder and window bounds; it is loaded in the
 * constructor and saved when the theme or folder changes and when the window closes. WindowProc
 * hooks raw window messages so that the borderless window can maximize to the work area and be
 * resized from its edges.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;

namespace YTDDownloader
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Every fetch, search, download, pause, resume and tool refresh goes through this manager,
        /// and its StatusChanged event drives StatusMessage, OverallProgress and IsBusy.
        /// </summary>
        private readonly YouTubeDownloadManager _downloadManager;
        private string _url;
        private bool _hasItems;
        private string _playlistTitle;
        private bool _isBusy;
        private double _overallProgress;

        // Search properties
        private string _searchQuery;
        private bool _hasSearchResults;
        /// <summary>
        /// Taken from the window resources in the constructor and started or stopped together with
        /// the loading overlay.
        /// </summary>
        private Storyboard _loadingAnimation;

        // Window chrome properties
        private bool _canFetch = true;
        /// <summary>
        /// Shown until the first status update replaces it.
        /// </summary>
        private string _statusMessage = "Ready";

        // Search properties continued
        private bool _canSearch = true;
        /// <summary>
        /// Held as text for binding and converted with int.Parse only when a search runs, so a
        /// value that is not a number makes that search fail.
        /// </summary>
        private string _searchCount = "20";

        /// <summary>
        /// Called with flag 0x0002 in WindowProc so that a window lying across monitors resolves to
        /// the nearest one.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        /// <summary>
        /// Fills the MONITORINFO instance passed in; it is a class, so it goes by reference and its
        /// fields can be read after the call.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, MONITORINFO lpmi);

        /// <summary>
        /// A null instance handle with one of the numeric cursor ids in SetResizeCursor loads a
        /// built-in system cursor.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "LoadCursor")]
        private static extern IntPtr LoadCursor(IntPtr hInstance, int lpCursorName);

        /// <summary>
        /// Used while the pointer is over a resize border, so the cursor matches the direction of
        /// resizing.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetCursor")]
        private static extern IntPtr SetCursor(IntPtr hCursor);

        public MainWindow()
        {
            // Must run first, because every named element and resource used below exists only
            // after the XAML has been loaded.
            InitializeComponent();
            _loadingAnimation = (Storyboard)FindResource("LoadingAnimation");
            // Binding the window to itself lets the XAML bind directly to the properties declared
            // below.
            this.DataContext = this;

            // Load settings
            AppSettings.Load();

            lblVersion.Text = " – 2.0";

            // Apply saved theme
            ApplyTheme(AppSettings.Current.Theme);

            // Restore window size and position
            RestoreWindowSettings();

            // Initialize maximize button state
            UpdateMaximizeButton();

            // The manager is created before its event is subscribed and before InitializeYtDlp
            // uses it at the end of the constructor.
            _downloadManager = new YouTubeDownloadManager();
            _downloadManager.StatusChanged += OnDownloadManagerStatusChanged;

            DownloadItems = new ObservableCollection<DownloadItem>();
            SearchResults = new ObservableCollection<SearchResultItem>();
            // Every download item gets its own copy of this list when it is created, so this is
            // the template of format choices.
            AvailableFormats = new ObservableCollection<string>
            {
                "mp4 240p",
                "mp4 360p",
                "mp4 480p",
                "mp4 720p",
                "mp4 1080p",
                "mp4 2160p",
                "mp4 best",
                "mp3 128k",
                "mp3 192k", 
                "mp3 320k",
                "mp3 best"
            };
            // The default format copied into each new item; FormatComboBox_SelectionChanged falls
            // back to the same value.
            SelectedFormat = "mp4 720p";

            // Runs after ApplyTheme, so it only syncs the combo box with the theme that was loaded
            // from settings.
            SetThemeComboBoxSelection(AppSettings.Current.Theme);

            this.KeyDown += MainWindow_KeyDown;
            // Each watermark is refreshed on text and focus changes, because either one decides
            // whether it is visible.
            UrlTextBox.TextChanged += (s, e) => UpdateWatermarkVisibility();
            UrlTextBox.GotFocus += (s, e) => UpdateWatermarkVisibility();
            UrlTextBox.LostFocus += (s, e) => UpdateWatermarkVisibility();
            SearchTextBox.TextChanged += (s, e) => UpdateSearchWatermarkVisibility();
            SearchTextBox.GotFocus += (s, e) => UpdateSearchWatermarkVisibility();
            SearchTextBox.LostFocus += (s, e) => UpdateSearchWatermarkVisibility();

            // Track window state changes
            StateChanged += MainWindow_StateChanged;
            SizeChanged += MainWindow_SizeChanged;
            LocationChanged += MainWindow_LocationChanged;

            Info.Track();

            // InitializeYtDlp returns at its first await, so ClearTempFiles runs while
            // initialization is still pending.
            InitializeYtDlp();
            ClearTempFiles();
        }

        /// <summary>
        /// Deletes only top-level files in the temp folder and leaves subfolders alone.
        /// </summary>
        private void ClearTempFiles()
        {
            try
            {
                // Missing folder means there is nothing to clear, so GetFiles is skipped.
                if (Directory.Exists(AppPaths.TempPath))
                {
                    var files = Directory.GetFiles(AppPaths.TempPath);
                    foreach (var file in files)
                    {
                        // Per-file catch lets one locked file fail alone while the loop still
                        // tries every other file.
                        try
                        {
                            File.Delete(file);
                        }
                        catch
                        {
                            // Ignore errors when deleting temp files
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silently try to clear temp folder, ignore if access denied
            }
        }

        #region Window Chrome Event Handlers

        // Title Bar Events
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is valid only while the left button is held down, so the press state is
            // checked before any action.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                if (e.ClickCount == 2)
                {
                    // A double click on the title bar toggles maximize; MaximizeButton_Click never
                    // reads its event args, so null is passed.
                    MaximizeButton_Click(sender, null);
                }
                else
                {
                    DragMove();
                }
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Flips between Maximized and Normal only; a minimized window goes to Maximized here.
        /// </summary>
        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
            else
            {
                WindowState = WindowState.Maximized;
            }

            // Update maximize button content based on current state
            UpdateMaximizeButton();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Null check covers state changes that arrive before the XAML has created the button.
        /// </summary>
        private void UpdateMaximizeButton()
        {
            if (MaximizeButton != null)
            {
                if (WindowState == WindowState.Maximized)
                {
                    // The glyph and tooltip show the action a click will take, so a maximized
                    // window offers Restore Down.
                    MaximizeButton.Content = "\xE923"; // Restore icon
                    MaximizeButton.ToolTip = "Restore Down";
                }
                else
                {
                    MaximizeButton.Content = "\xE922"; // Maximize icon
                    MaximizeButton.ToolTip = "Maximize";
                }
            }
        }

        /// <summary>
        /// base.OnStateChanged raises StateChanged, so MainWindow_StateChanged runs inside that
        /// call and the same two updates follow here again.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            UpdateMaximizeButton();

            // Save window state
            if (AppSettings.Current != null)
            {
                // Recording the state here lets SaveWindowSettings and the next
                // RestoreWindowSettings reopen the window maximized.
                AppSettings.Current.WindowState = WindowState;
            }
        }

        /// <summary>
        /// Same work as OnStateChanged, kept on the public event that the constructor subscribes.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            UpdateMaximizeButton();
            if (AppSettings.Current != null)
            {
                AppSettings.Current.WindowState = WindowState;
            }
        }

        // Windows API for proper maximized behavior with custom window chrome
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // A window handle exists only from SourceInitialized onward, so the message hook
            // cannot be added earlier.
            IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            System.Windows.Interop.HwndSource.FromHwnd(handle).AddHook(WindowProc);
        }

        /// <summary>
        /// Handles three raw messages for the custom chrome: maximize bounds, border hit testing
        /// and resize cursors. Setting handled to true stops WPF from processing the message
        /// further; all other messages return zero unhandled.
        /// </summary>
        private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case 0x0024: // WM_GETMINMAXINFO
                    {
                        // The native MINMAXINFO is copied into a managed struct, changed, and
                        // written back at the end with StructureToPtr.
                        var mmi = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));

                        // Get the monitor that contains the window
                        IntPtr monitor = MonitorFromWindow(hwnd, 0x0002); // MONITOR_DEFAULTTONEAREST
                        if (monitor != IntPtr.Zero)
                        {
                            var monitorInfo = new MONITORINFO();
                            GetMonitorInfo(monitor, monitorInfo);

                            // Set the maximized size and position to fill the work area
                            RECT rcWorkArea = monitorInfo.rcWork;
                            RECT rcMonitorArea = monitorInfo.rcMonitor;

                            // Positions are relative to the monitor, so the offset is the work
                            // area minus the monitor edge. Example: monitor (0,0)-(1920,1080) with
                            // a 40-pixel bottom taskbar gives work area (0,0)-(1920,1040), so
                            // position (0,0) and maximized size 1920x1040 leave the taskbar
                            // uncovered.
                            mmi.ptMaxPosition.x = Math.Abs(rcWorkArea.left - rcMonitorArea.left);
                            mmi.ptMaxPosition.y = Math.Abs(rcWorkArea.top - rcMonitorArea.top);
                            mmi.ptMaxSize.x = Math.Abs(rcWorkArea.right - rcWorkArea.left);
                            mmi.ptMaxSize.y = Math.Abs(rcWorkArea.bottom - rcWorkArea.top);

                            // Set minimum track size
                            mmi.ptMinTrackSize.x = (int)MinWidth;
                            mmi.ptMinTrackSize.y = (int)MinHeight;
                        }

                        // Written back even when no monitor was found, in which case the copied
                        // values go back unchanged.
                        Marshal.StructureToPtr(mmi, lParam, true);
                        handled = true;
                    }
                    break;

                case 0x0084: // WM_NCHITTEST
                    {
                        // Convert screen coordinates to window coordinates
                        var screenPoint = new System.Drawing.Point(
                            (short)(lParam.ToInt64() & 0xFFFF),
                            (short)((lParam.ToInt64() & 0xFFFF0000) >> 16));

                        var windowPoint = this.PointFromScreen(new Point(screenPoint.X, screenPoint.Y));

                        // Check if point is on border for resizing
                        var hitTest = GetHitTest(windowPoint);
                        if (hitTest != 0)
                        {
                            handled = true;
                            return new IntPtr(hitTest);
                        }
                    }
                    break;

                case 0x0020: // WM_SETCURSOR
                    {
                        // The low 16 bits of wParam are masked off and compared with the resize
                        // codes that GetHitTest can return.
                        int hitTest = wParam.ToInt32() & 0xFFFF;

                        // Set appropriate cursor for resize areas
                        if (hitTest >= 0x0A && hitTest <= 0x11) // Resize borders
                        {
                            SetResizeCursor(hitTest);
                            handled = true;
                            // Returning nonzero with handled set keeps the resize cursor from
                            // being replaced by the default arrow.
                            return new IntPtr(1);
                        }
                    }
                    break;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Classifies a point in window coordinates against an 8-unit band along each edge. Corners
        /// are tested first so that a point near two edges resizes diagonally. Example: in an
        /// 800x600 window, (795, 3) satisfies Y &lt;= 8 and X &gt;= 792, so it returns HTTOPRIGHT
        /// (0x0E).
        /// </summary>
        private int GetHitTest(Point point)
        {
            const int borderSize = 8;
            var bounds = new Rect(0, 0, ActualWidth, ActualHeight);

            // Corner areas
            if (point.Y <= borderSize && point.X <= borderSize)
                return 0x0D; // HTTOPLEFT
            if (point.Y <= borderSize && point.X >= bounds.Width - borderSize)
                return 0x0E; // HTTOPRIGHT
            if (point.Y >= bounds.Height - borderSize && point.X >= bounds.Width - borderSize)
                return 0x11; // HTBOTTOMRIGHT
            if (point.Y >= bounds.Height - borderSize && point.X <= borderSize)
                return 0x10; // HTBOTTOMLEFT

            // Border areas
            if (point.Y <= borderSize)
                return 0x0C; // HTTOP
            if (point.Y >= bounds.Height - borderSize)
                return 0x0F; // HTBOTTOM
            if (point.X <= borderSize)
                return 0x0A; // HTLEFT
            if (point.X >= bounds.Width - borderSize)
                return 0x0B; // HTRIGHT

            // Anything outside the border bands is client area, which hands the click to the
            // normal WPF elements.
            return 1; // HTCLIENT
        }

        private void SetResizeCursor(int hitTest)
        {
            // Codes without a case leave this zero, and the check below then skips SetCursor.
            IntPtr cursor = IntPtr.Zero;

            switch (hitTest)
            {
                case 0x0A: // HTLEFT
                case 0x0B: // HTRIGHT
                    cursor = LoadCursor(IntPtr.Zero, 32644); // IDC_SIZEWE
                    break;
                case 0x0C: // HTTOP
                case 0x0F: // HTBOTTOM
                    cursor = LoadCursor(IntPtr.Zero, 32645); // IDC_SIZENS
                    break;
                case 0x0D: // HTTOPLEFT
                case 0x11: // HTBOTTOMRIGHT
                    cursor = LoadCursor(IntPtr.Zero, 32642); // IDC_SIZENWSE
                    break;
                case 0x0E: // HTTOPRIGHT
                case 0x10: // HTBOTTOMLEFT
                    cursor = LoadCursor(IntPtr.Zero, 32643); // IDC_SIZENESW
                    break;
            }

            if (cursor != IntPtr.Zero)
            {
                SetCursor(cursor);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// The setter raises a change even when the value is the same and always recomputes
        /// CanFetch.
        /// </summary>
        public string Url
        {
            get => _url;
            set
            {
                _url = value;
                OnPropertyChanged(nameof(Url));
                UpdateCanFetch();
            }
        }

        public bool CanFetch
        {
            get => _canFetch;
            set
            {
                _canFetch = value;
                OnPropertyChanged(nameof(CanFetch));
            }
        }

        public bool HasItems
        {
            get => _hasItems;
            set
            {
                _hasItems = value;
                OnPropertyChanged(nameof(HasItems));
            }
        }

        public string PlaylistTitle
        {
            get => _playlistTitle;
            set
            {
                _playlistTitle = value;
                OnPropertyChanged(nameof(PlaylistTitle));
            }
        }

        /// <summary>
        /// Computed, with no setter of its own, so UpdateHasItems raises its change notification by
        /// hand.
        /// </summary>
        public string ItemCountText => $"{DownloadItems.Count} item(s)";

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                OnPropertyChanged(nameof(StatusMessage));
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        public double OverallProgress
        {
            get => _overallProgress;
            set
            {
                _overallProgress = value;
                OnPropertyChanged(nameof(OverallProgress));
            }
        }

        /// <summary>
        /// Each change recomputes CanSearch, which turns the search button and Enter key on or off.
        /// </summary>
        public string SearchQuery
        {
            get => _searchQuery;
            set
            {
                _searchQuery = value;
                OnPropertyChanged(nameof(SearchQuery));
                UpdateCanSearch();
            }
        }

        public bool CanSearch
        {
            get => _canSearch;
            set
            {
                _canSearch = value;
                OnPropertyChanged(nameof(CanSearch));
            }
        }

        public bool HasSearchResults
        {
            get => _hasSearchResults;
            set
            {
                _hasSearchResults = value;
                OnPropertyChanged(nameof(HasSearchResults));
            }
        }

        public string SearchCount
        {
            get => _searchCount;
            set
            {
                _searchCount = value;
                OnPropertyChanged(nameof(SearchCount));
            }
        }

        /// <summary>
        /// The collections are get-only and created once in the constructor; later updates change
        /// their contents, never the instances.
        /// </summary>
        public ObservableCollection<DownloadItem> DownloadItems { get; }
        public ObservableCollection<SearchResultItem> SearchResults { get; }
        public ObservableCollection<string> AvailableFormats { get; }
        public string SelectedFormat { get; set; }
        /// <summary>
        /// Only the last path segment is shown, for example D:\Media\Clips shows Clips. When
        /// settings or the saved folder are null, it falls back to AppPaths.DownloadsPath.
        /// </summary>
        public string CurrentOutputFolder => Path.GetFileName(AppSettings.Current?.OutputFolder ?? AppPaths.DownloadsPath);

        #endregion

        #region Theme Management

        private void ThemeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each combo box item carries its theme name in Tag, and that name is what ApplyTheme
            // and AppSettings store.
            if (ThemeComboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                string selectedTheme = selectedItem.Tag.ToString();
                ApplyTheme(selectedTheme);
                // The choice is saved right away, so it survives even without a normal close.
                AppSettings.Current.Theme = selectedTheme;
                AppSettings.Save();
            }
        }

        private void ApplyTheme(string theme)
        {
            try
            {
                // Remove existing theme dictionaries
                var dictionariesToRemove = Application.Current.Resources.MergedDictionaries
                    .Where(d => d.Source != null &&
                               (d.Source.OriginalString.Contains("LightTheme.xaml") ||
                                d.Source.OriginalString.Contains("DarkTheme.xaml") ||
                                d.Source.OriginalString.Contains("RedTheme.xaml") ||
                                d.Source.OriginalString.Contains("MacTheme.xaml") ||
                                d.Source.OriginalString.Contains("WindowsXPTheme.xaml") ||
                                d.Source.OriginalString.Contains("Windows98Theme.xaml")))
                    .ToList();

                // The removal list was materialized with ToList, because removing while
                // enumerating MergedDictionaries directly would throw.
                foreach (var dict in dictionariesToRemove)
                {
                    Application.Current.Resources.MergedDictionaries.Remove(dict);
                }

                // Add new theme first (so colors are available)
                var themeUri = new Uri($"pack://application:,,,/Themes/{theme}Theme.xaml");
                var resourceDict = new ResourceDictionary { Source = themeUri };
                Application.Current.Resources.MergedDictionaries.Add(resourceDict);

                // Templates will automatically use the updated theme colors
                // No need to recreate templates - DynamicResource in XAML handles the updates
            }
            catch (Exception ex)
            {
                // Fallback to light theme if loading fails
                if (theme != "Light")
                {
                    // The theme != "Light" guard limits the fallback to one level; if Light also
                    // fails, that inner call shows its own warning before this one does.
                    ApplyTheme("Light");
                }
                System.Windows.MessageBox.Show($"Failed to load theme: {ex.Message}", "Theme Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        private void SetThemeComboBoxSelection(string theme)
        {
            // Items are compared by Tag text, so a saved theme that matches no item leaves the
            // selection unchanged.
            foreach (ComboBoxItem item in ThemeComboBox.Items)
            {
                if (item.Tag.ToString() == theme)
                {
                    ThemeComboBox.SelectedItem = item;
                    break;
                }
            }
        }

        #endregion

        #region Tab Navigation

        private void DownloadTab_Click(object sender, RoutedEventArgs e)
        {
            SwitchToDownloadTab();
        }

        private void SearchTab_Click(object sender, RoutedEventArgs e)
        {
            SwitchToSearchTab();
        }

        /// <summary>
        /// Switching tabs only toggles visibility and button styles, so each tab keeps its
        /// contents.
        /// </summary>
        private void SwitchToDownloadTab()
        {
            DownloadsTab.Visibility = Visibility.Visible;
            SearchTab.Visibility = Visibility.Collapsed;

            // Update button styles
            DownloadTabButton.Style = (Style)FindResource("ActiveTabButton");
            SearchTabButton.Style = (Style)FindResource("TabButton");
        }

        private void SwitchToSearchTab()
        {
            DownloadsTab.Visibility = Visibility.Collapsed;
            SearchTab.Visibility = Visibility.Visible;

            // Update button styles
            DownloadTabButton.Style = (Style)FindResource("TabButton");
            SearchTabButton.Style = (Style)FindResource("ActiveTabButton");
        }

        #endregion

        #region Format Selection

        private void FormatComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                // The per-row combo box carries its DownloadItem in Tag, which lets one handler
                // serve every row.
                var item = comboBox.Tag as DownloadItem;
                if (item != null)
                {
                    // A null selection falls back to the same default format used in the
                    // constructor.
                    item.SelectedFormat = comboBox.SelectedItem?.ToString() ?? "mp4 720p";
                }
            }
        }

        #endregion

        #region Input Handling

        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+V only fills the URL box while the Downloads tab is visible; on the Search tab
            // the key goes untouched.
            if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (DownloadsTab.Visibility == Visibility.Visible)
                {
                    PasteUrl();
                }
            }
        }

        private void UrlTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                FetchInfo();
            }
        }

        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SearchVideos();
            }
        }

        private void PasteButton_Click(object sender, RoutedEventArgs e)
        {
            PasteUrl();
        }

        private void FetchButton_Click(object sender, RoutedEventArgs e)
        {
            FetchInfo();
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            SearchVideos();
        }

        private void SearchResult_Click(object sender, RoutedEventArgs e)
        {
            // Search results are handled by the Add to Downloads button
        }

        /// <summary>
        /// Turns a search result into a queued download and switches to the Downloads tab. The
        /// item's Id is checked against the queue, so the same video cannot be added twice from
        /// search.
        /// </summary>
        private void AddToDownloads_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var searchResult = button?.Tag as SearchResultItem;

            if (searchResult != null)
            {
                // Create a new DownloadItem from the SearchResult
                var downloadItem = new DownloadItem
                {
                    Id = searchResult.Id,
                    Title = searchResult.Title,
                    Url = searchResult.Url,
                    Duration = searchResult.Duration,
                    ThumbnailUrl = searchResult.ThumbnailUrl,
                    ThumbnailPath = searchResult.ThumbnailPath,
                    AvailableFormats = new ObservableCollection<string>(AvailableFormats),
                    SelectedFormat = this.SelectedFormat
                };

                // Check if already exists in download list
                if (DownloadItems.Any(x => x.Id == downloadItem.Id))
                {
                    StatusMessage = "Video already in download list";
                    return;
                }

                DownloadItems.Add(downloadItem);
                UpdateHasItems();

                // Switch to downloads tab to show the added item
                SwitchToDownloadTab();

                // Sets the header only when nothing has been fetched yet, so an existing playlist
                // title is kept.
                if (string.IsNullOrEmpty(PlaylistTitle))
                {
                    PlaylistTitle = "Search Results";
                }

                StatusMessage = $"Added '{downloadItem.Title}' to downloads";
            }
        }

        #endregion

        #region Download Management

        private void DownloadAll_Click(object sender, RoutedEventArgs e)
        {
            // Paused items are started again here through StartDownload, not ResumeDownload, and
            // Failed items are left out. Each StartDownload is async void, so all matching
            // downloads start without waiting for one another.
            foreach (var item in DownloadItems.Where(x => x.Status == DownloadStatus.Ready || x.Status == DownloadStatus.Paused))
            {
                StartDownload(item);
            }
        }

        private void PauseAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in DownloadItems.Where(x => x.Status == DownloadStatus.Downloading))
            {
                PauseDownload(item);
            }
        }

        private void ResumeAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in DownloadItems.Where(x => x.Status == DownloadStatus.Paused))
            {
                ResumeDownload(item);
            }
        }

        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            // Only finished items (Completed or Failed) are removed. ToList takes a snapshot
            // first, so removing from DownloadItems does not disturb the enumeration.
            var itemsToRemove = DownloadItems.Where(x => x.Status == DownloadStatus.Completed || x.Status == DownloadStatus.Failed).ToList();
            foreach (var item in itemsToRemove)
            {
                DownloadItems.Remove(item);
            }
            UpdateHasItems();

            if (itemsToRemove.Count > 0)
            {
                StatusMessage = $"Cleared {itemsToRemove.Count} completed/failed item(s)";
            }
            else
            {
                StatusMessage = "No completed or failed items to clear";
            }
        }

        /// <summary>
        /// A single per-row button moves each item along its state cycle. Ready and Failed start a
        /// download, Downloading pauses it, Paused resumes it, and Completed does nothing.
        /// </summary>
        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is DownloadItem item)
            {
                switch (item.Status)
                {
                    case DownloadStatus.Ready:
                    case DownloadStatus.Failed:
                        StartDownload(item);
                        break;
                    case DownloadStatus.Downloading:
                        PauseDownload(item);
                        break;
                    case DownloadStatus.Paused:
                        ResumeDownload(item);
                        break;
                    case DownloadStatus.Completed:
                        // For completed items, just keep the download icon (no action)
                        break;
                }
            }
        }
        #endregion

        #region Settings Management

        private void UpdateYtDlp_Click(object sender, RoutedEventArgs e)
        {
            UpdateYtDlp();
        }

        private void BrowseOutput_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is disposed when the using block ends, and it opens at the folder
            // currently saved in settings.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "Select Download Folder";
                dialog.SelectedPath = AppSettings.Current.OutputFolder;
                dialog.ShowNewFolderButton = true;

                // Cancelling leaves the settings unchanged; on OK, the folder is saved, AppPaths
                // is refreshed and the header label is told to re-read it.
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    AppSettings.Current.OutputFolder = dialog.SelectedPath;
                    AppSettings.Save();
                    StatusMessage = $"Output folder changed to: {dialog.SelectedPath}";

                    AppPaths.RefreshDownloadsPath();
                    OnPropertyChanged(nameof(CurrentOutputFolder));
                }
            }
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var item = button?.Tag as DownloadItem;

            // /select opens Explorer with the finished file highlighted; items with no output file
            // on disk open the downloads folder instead.
            if (item?.OutputPath != null && File.Exists(item.OutputPath))
            {
                Process.Start("explorer.exe", $"/select,\"{item.OutputPath}\"");
            }
            else
            {
                OpenDownloads_Click(sender, e);
            }
        }

        private void OpenDownloads_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var downloadsPath = AppPaths.DownloadsPath;
                Process.Start("explorer.exe", downloadsPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not open downloads folder: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Website_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://app-homepage.example") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not open website: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        #endregion

        #region Private Methods

        private void OnDownloadManagerStatusChanged(object sender, DownloadStatusEventArgs e)
        {
            // Invoke runs the update on the UI thread, which bound properties need when the event
            // comes from another thread. The call blocks the raiser until the update is done.
            Dispatcher.Invoke(() =>
            {
                StatusMessage = e.Message;
                OverallProgress = e.Progress;
                IsBusy = e.IsBusy;
            });
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Save window settings before closing
            SaveWindowSettings();
            // SaveWindowSettings only updates the in-memory settings, so Save must follow for the
            // bounds to reach storage.
            AppSettings.Save();
            base.OnClosing(e);
        }

        private void RestoreWindowSettings()
        {
            var settings = AppSettings.Current;

            // Math.Max keeps a restored size at least as large as the window's minimum.
            Width = Math.Max(settings.WindowWidth, MinWidth);
            Height = Math.Max(settings.WindowHeight, MinHeight);

            // Restore position if valid
            if (!double.IsNaN(settings.WindowLeft) && !double.IsNaN(settings.WindowTop))
            {
                Left = settings.WindowLeft;
                Top = settings.WindowTop;
                // Left and Top are honoured only with manual startup placement.
                WindowStartupLocation = WindowStartupLocation.Manual;
            }

            // Restore state
            WindowState = settings.WindowState;
        }

        private void SaveWindowSettings()
        {
            var settings = AppSettings.Current;

            // Bounds are recorded only in the Normal state, so a maximized window keeps the last
            // normal size and position for its next restore.
            if (WindowState == WindowState.Normal)
            {
                settings.WindowWidth = Width;
                settings.WindowHeight = Height;
                settings.WindowLeft = Left;
                settings.WindowTop = Top;
            }

            settings.WindowState = WindowState;
        }

        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The same Normal-only rule as SaveWindowSettings, applied on every resize so the
            // settings track the window live.
            if (WindowState == WindowState.Normal)
            {
                AppSettings.Current.WindowWidth = Width;
                AppSettings.Current.WindowHeight = Height;
            }
        }

        private void MainWindow_LocationChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Normal)
            {
                AppSettings.Current.WindowLeft = Left;
                AppSettings.Current.WindowTop = Top;
            }
        }

        private void UpdateCanFetch()
        {
            CanFetch = !string.IsNullOrWhiteSpace(Url) && Uri.IsWellFormedUriString(Url, UriKind.Absolute);
        }

        private void UpdateCanSearch()
        {
            CanSearch = !string.IsNullOrWhiteSpace(SearchQuery);
        }

        private void UpdateWatermarkVisibility()
        {
            // The placeholder shows only while the box is empty and unfocused, so it disappears as
            // soon as the user clicks into it.
            WatermarkText.Visibility = string.IsNullOrEmpty(UrlTextBox.Text) && !UrlTextBox.IsFocused ?
                Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateSearchWatermarkVisibility()
        {
            SearchWatermarkText.Visibility = string.IsNullOrEmpty(SearchTextBox.Text) && !SearchTextBox.IsFocused ?
                Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateHasItems()
        {
            HasItems = DownloadItems.Any();
            OnPropertyChanged(nameof(ItemCountText));
        }

        private void UpdateHasSearchResults()
        {
            HasSearchResults = SearchResults.Any();
        }

        private void PasteUrl()
        {
            // Clipboard text that is not an absolute URI is ignored, and the current Url is kept.
            if (Clipboard.ContainsText())
            {
                var text = Clipboard.GetText();
                if (!string.IsNullOrWhiteSpace(text) && Uri.IsWellFormedUriString(text, UriKind.Absolute))
                {
                    // Assigning Url goes through its setter, so CanFetch is recomputed and the
                    // bound text box updates.
                    Url = Clipboard.GetText();
                }
            }
        }

        /// <summary>
        /// Fetches information for the entered URL and appends items to the queue without clearing
        /// it, so repeated fetches add up. CanFetch is turned off for the duration, which blocks a
        /// second fetch from Enter or the button. The finally block turns it back on whatever the
        /// outcome.
        /// </summary>
        private async void FetchInfo()
        {
            if (!CanFetch) return;

            try
            {
                IsBusy = true;
                StatusMessage = "Fetching video information...";
                CanFetch = false;

                var info = await _downloadManager.GetVideoInfoAsync(Url);

                if (info.IsPlaylist)
                {
                    // A playlist becomes one item per entry, and PlaylistTitle falls back to
                    // "Playlist" when none is given.
                    PlaylistTitle = info.PlaylistTitle ?? "Playlist";
                    foreach (var entry in info.Entries)
                    {
                        var downloadItem = new DownloadItem
                        {
                            Id = (entry.Id == "" || entry.Id == null)
                                 ? Guid.NewGuid().ToString()
                                 : entry.Id,
                            Title = (entry.Title == "" || entry.Title == null)
                                    ? "Video download"
                                    : entry.Title,
                            Url = entry.Url,
                            Duration = entry.Duration,
                            ThumbnailUrl = (entry.Thumbnail == "" || entry.Thumbnail == null)
                                            ? "/Assets/default.png"
                                            : entry.Thumbnail,
                            AvailableFormats = new ObservableCollection<string>(AvailableFormats),
                            SelectedFormat = SelectedFormat
                        };

                        DownloadItems.Add(downloadItem);
                        // Not awaited; the thumbnail path is set without delaying the loop.
                        DownloadThumbnailAsync(downloadItem);
                    }
                }
                else
                {
                    PlaylistTitle = "Single Video";
                    var downloadItem = new DownloadItem
                    {
                        Id = (info.Id == "" || info.Id == null)
                                 ? Guid.NewGuid().ToString()
                                 : info.Id,
                        Title = (info.Title == "" || info.Title == null)
                                    ? "Video download"
                                    : info.Title,
                        Url = info.Url,
                        Duration = info.Duration,
                        ThumbnailUrl = (info.Thumbnail == "" || info.Thumbnail == null)
                                            ? "/Assets/default.png"
                                            : info.Thumbnail,
                        AvailableFormats = new ObservableCollection<string>(AvailableFormats),
                        SelectedFormat = SelectedFormat
                    };
                    DownloadItems.Add(downloadItem);
                    DownloadThumbnailAsync(downloadItem);
                }

                UpdateHasItems();
                // The count covers the whole queue, including items from earlier fetches.
                StatusMessage = $"Loaded {DownloadItems.Count} item(s)";
            }
            catch (Exception)
            {
                // Any failure gives the same generic status text and leaves existing items
                // untouched.
                StatusMessage = $"Error fetching video info";
            }
            finally
            {
                IsBusy = false;
                CanFetch = true;
            }
        }

        private async void SearchVideos()
        {
            if (!CanSearch) return;

            try
            {
                IsBusy = true;
                StatusMessage = "Searching YouTube...";
                CanSearch = false;

                // Old results are cleared only after this call succeeds, so a failed search keeps
                // the previous list on screen.
                var results = await _downloadManager.SearchVideosAsync(SearchQuery, int.Parse(SearchCount));

                SearchResults.Clear();
                foreach (var result in results)
                {
                    var searchResult = new SearchResultItem
                    {
                        Id = result.Id,
                        Title = result.Title,
                        Url = result.Url,
                        Duration = result.Duration,
                        ThumbnailUrl = result.Thumbnail,
                        Channel = result.Channel,
                        ViewCount = result.ViewCount,
                        UploadDate = result.UploadDate
                    };
                    SearchResults.Add(searchResult);
                    DownloadSearchThumbnailAsync(searchResult);
                }

                UpdateHasSearchResults();
                StatusMessage = $"Found {SearchResults.Count} video(s)";
            }
            catch (Exception ex)
            {
                string errorMessage = ex.Message;

                // Check for PYI-23000 error and provide user-friendly message
                if (errorMessage.Contains("PYI-23000") || errorMessage.Contains("PKG archive"))
                {
                    errorMessage = "Downloader is corrupted. Click 'Refresh App' to try to fix this issue.";
                }
                // Also check for other common network-related errors
                else if (errorMessage.Contains("HTTP") || errorMessage.Contains("network"))
                {
                    errorMessage = "Network error. Please check your internet connection and try again.";
                }

                MessageBox.Show($"Error searching videos:\n\n{errorMessage}", "Search Error", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusMessage = $"Error searching videos";
            }
            finally
            {
                IsBusy = false;
                CanSearch = true;
            }
        }

        /// <summary>
        /// Nothing inside awaits, so the method completes before returning. It copies the thumbnail
        /// URL into ThumbnailPath on the UI thread, and the bound image loads from that URL.
        /// </summary>
        private async Task DownloadThumbnailAsync(DownloadItem item)
        {
            if (string.IsNullOrEmpty(item.ThumbnailUrl)) return;

            try
            {
                Dispatcher.Invoke(() =>
                {
                    item.ThumbnailPath = item.ThumbnailUrl;
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same copy as DownloadThumbnailAsync, but done on the calling thread without
        /// Dispatcher.Invoke.
        /// </summary>
        private async Task DownloadSearchThumbnailAsync(SearchResultItem item)
        {
            if (string.IsNullOrEmpty(item.ThumbnailUrl)) return;

            try
            {
                item.ThumbnailPath = item.ThumbnailUrl;
            }
            catch
            {
            }
        }

        /// <summary>
        /// async void cannot pass exceptions to its caller, so failures are caught and shown here.
        /// </summary>
        private async void StartDownload(DownloadItem item)
        {
            try
            {
                await _downloadManager.StartDownloadAsync(item);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error starting download: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PauseDownload(DownloadItem item)
        {
            _downloadManager.PauseDownload(item);
        }

        private void ResumeDownload(DownloadItem item)
        {
            _downloadManager.ResumeDownload(item);
        }

        /// <summary>
        /// Runs its three steps in a fixed order, and an exception at any step skips the rest.
        /// Settings load first, then the tool refresh, then the manager's own initialization.
        /// </summary>
        private async void InitializeYtDlp()
        {
            try
            {
                StatusMessage = "Initializing app...";
                IsBusy = true;
                await Info.LoadSettings();
                await _downloadManager.UpdateYtDlpAsync();
                await _downloadManager.InitializeAsync();
                StatusMessage = "App initialized successfully";
                // Raised again so the header shows the output folder as it stands once
                // initialization has finished.
                OnPropertyChanged(nameof(CurrentOutputFolder));
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error initializing app: {ex.Message}";
                MessageBox.Show($"Failed to initialize app:\n\n{ex.Message}\n\nPlease try clicking 'Refresh App' or check your internet connection.",
                    "Initialization Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Runs only the refresh step of initialization; IsBusy is cleared in finally even when it
        /// fails.
        /// </summary>
        private async void UpdateYtDlp()
        {
            try
            {
                IsBusy = true;
                StatusMessage = "Refreshing app...";
                await _downloadManager.UpdateYtDlpAsync();
                StatusMessage = "App refreshed successfully";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error refreshing app: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusMessage = "Error refreshing app";
            }
            finally
            {
                IsBusy = false;
            }
        }

        #endregion

        #region Loading Methods
        // Property changed implementation
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the property name when a setter calls this without an
        /// argument; the setters here pass nameof explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void LoadingOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A click hides the overlay but leaves the storyboard running; only HideLoadingOverlay
            // also stops it.
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }
        public void ShowLoadingOverlay(string mainText, string progressText)
        {
            LoadingText.Text = mainText;
            LoadingProgress.Text = progressText;
            LoadingOverlay.Visibility = Visibility.Visible;
            // The animation starts after the overlay is visible and runs until HideLoadingOverlay
            // stops it.
            _loadingAnimation.Begin();
        }
        public void HideLoadingOverlay()
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
            _loadingAnimation.Stop();
        }

        #endregion

        private void UrlTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null && !string.IsNullOrEmpty(textBox.Text))
            {
                textBox.Text = textBox.Text.Trim();
                // Replacing Text moves the caret, so it is put back at the end of the text.
                textBox.SelectionStart = textBox.Text.Length;
            }
        }

        private void OnPaste(object sender, ExecutedRoutedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                // Only an absolute URI replaces the whole box content and marks the paste handled;
                // other clipboard text is not inserted by this method.
                string clipboardText = Clipboard.GetText();
                if (!string.IsNullOrWhiteSpace(clipboardText) &&
                    Uri.IsWellFormedUriString(clipboardText, UriKind.Absolute))
                {
                    textBox.Text = clipboardText.Trim();
                    textBox.SelectionStart = textBox.Text.Length;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Sequential layout keeps the field order of the native monitor-info structure, which
        /// GetMonitorInfo fills field by field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class MONITORINFO
        {
            /// <summary>
            /// The native call requires cbSize to hold the structure's size before the call, so it
            /// is set by its initializer.
            /// </summary>
            public int cbSize = Marshal.SizeOf(typeof(MONITORINFO));
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        /// <summary>
        /// Field order matches the native structure that WM_GETMINMAXINFO points to; C# structs
        /// default to sequential layout, so PtrToStructure maps it directly.
        /// </summary>
        public struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        public struct POINT
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// Four ints in left, top, right, bottom order match the native rectangle used for the
        /// monitor and work areas.
        /// </summary>
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }
    }
}
