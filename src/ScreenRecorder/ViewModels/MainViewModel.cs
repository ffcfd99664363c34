/*
 * Runs the recorder window: it keeps one RecordingSettings object, the device and choice lists,
 * and the strings the window binds to, and drives at most one RecordingEngine at a time. Starting
 * goes ToggleRecordingAsync, then ChooseAreaAsync when needed, then StartAsync, BuildTarget and
 * engine.StartAsync; StopAsync disposes the engine and resets every flag. Command handlers go
 * through Run, which turns an exception into ErrorOccurred, and work finished off the UI thread
 * comes back through OnUi. A 100 ms dispatcher timer feeds elapsed time and meter levels. On the
 * free plan, ApplyPlan and GuardProSettings put Pro-only settings back to free values, keeping the
 * Pro choices in ProStash until an upgrade.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ScreenRecorder.Audio;
using ScreenRecorder.Capture;
using ScreenRecorder.Common;
using ScreenRecorder.Encoding;
using ScreenRecorder.Models;
using ScreenRecorder.Native;
using ScreenRecorder.Recording;
using ScreenRecorder.Services;
using ScreenRecorder.Services.Licensing;
using Rectangle = System.Drawing.Rectangle;

namespace ScreenRecorder.ViewModels
{
    /// <summary>
    /// The recorder page's logic. Holds the user's settings, owns one recording session
    /// at a time, and turns the engine's events into things the window can show.
    /// </summary>
    public sealed class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Fixed width of the monitor map; MapHeight and AreaMapRect scale the monitor and the area
        /// against this width.
        /// </summary>
        public const double MapWidth = 72;

        /// <summary>
        /// Ticks every 100 ms at Background priority, so ticks wait behind input and rendering;
        /// each tick calls UpdateLiveValues, and Dispose stops it.
        /// </summary>
        readonly DispatcherTimer _uiTimer;
        /// <summary>
        /// Meters the audio sources between recordings; StartAsync stops it before creating an
        /// engine, and UpdateLevelMonitor turns it back on once no session exists.
        /// </summary>
        readonly LevelMonitor _levels = new();

        /// <summary>
        /// The current session: assigned just before engine.StartAsync and cleared when a start
        /// fails or in StopAsync's reset; UpdateLiveValues, TogglePause and StopAsync all treat
        /// null as "no session".
        /// </summary>
        RecordingEngine? _engine;
        /// <summary>
        /// Path from FFmpegLocator.Find in WarmUpInBackground; while null, webcam listing is
        /// skipped and UpdateWebcamPreview keeps the preview off.
        /// </summary>
        string? _ffmpeg;

        // --- Choice lists ---
        // Replaced by whatever this machine supports once ffmpeg has been probed.
        List<Choice<EncoderChoice>> _encoders = [new(EncoderChoice.Auto, "Auto")];
        /// <summary>
        /// Each list is replaced as a whole through its property, so Set sees a new reference and
        /// raises the change for the bound controls.
        /// </summary>
        List<DisplayInfo> _displays = [];
        List<AudioDeviceInfo> _playbackDevices = [];
        List<AudioDeviceInfo> _microphones = [];
        List<string> _webcams = [];

        /// <summary>
        /// The Refresh methods null these backing fields before assigning the property, so the
        /// setter sees a change and raises it even when the same item is picked again.
        /// </summary>
        DisplayInfo? _selectedDisplay;
        AudioDeviceInfo? _selectedPlaybackDevice;
        AudioDeviceInfo? _selectedMicrophone;

        /// <summary>
        /// Always begins with the empty-valued "Camera default" entry; _webcamSizesDevice names the
        /// camera the longer list was built for, and is null while only the default entry is
        /// present.
        /// </summary>
        List<Choice<string>> _webcamSizes;
        string? _webcamSizesDevice;
        /// <summary>
        /// Set through SetWindowVisible; UpdateWebcamPreview runs the preview only while this is
        /// true.
        /// </summary>
        bool _windowVisible;

        /// <summary>Opens the area chooser on a display, starting from an existing area if given; null when nothing was chosen.</summary>
        public Func<DisplayInfo, Rectangle?, Rectangle?>? AreaRequested;

        /// <summary>
        /// Everything after Settings is loaded reads it, so the load must come first.
        /// WarmUpInBackground runs near the end, so _ffmpeg is still null when InitialisePlan's
        /// ApplyPlan first calls UpdateWebcamPreview, and that first call sends the empty stop
        /// request.
        /// </summary>
        public MainViewModel()
        {
            License = LicenseService.ForThisApp();

            Preview = new WebcamPreview();
            // An empty value means the camera's own default size; WebcamHeadline and
            // OnWebcamSizesKnown treat an empty WebcamOnlySize the same way.
            _webcamSizes = [new Choice<string>("", "Camera default")];
            _windowVisible = true;

            Settings = SettingsStore.Load();
            // Updates gets a delegate rather than a value, so it reads IsRecording at the moment
            // it asks; the IsRecording setter also calls Updates.RecordingChanged.
            Updates = new UpdateViewModel(UpdateService.ForThisApp(), Settings, () => IsRecording);

            // Only IsBusy disables this command, because the same button starts and stops;
            // ToggleRecordingAsync picks the action from IsRecording.
            RecordCommand = new RelayCommand(
                () => Run(ToggleRecordingAsync),
                () => !IsBusy);

            // Pause and Stop need a running session that is not mid-start or mid-stop; TogglePause
            // is synchronous, so it does not go through Run.
            PauseResumeCommand = new RelayCommand(TogglePause, () => IsRecording && !IsBusy);
            StopCommand = new RelayCommand(() => Run(StopAsync), () => IsRecording && !IsBusy);

            // Choosing an area needs idle and not busy; adjusting also needs an existing area, and
            // clearing needs an area but ignores IsBusy.
            SelectAreaCommand = new RelayCommand(() => Run(() => ChooseAreaAsync(false)), () => IsIdle && !IsBusy);
            AdjustAreaCommand = new RelayCommand(() => Run(() => ChooseAreaAsync(true)), () => IsIdle && !IsBusy && HasArea);
            ClearAreaCommand = new RelayCommand(ClearArea, () => IsIdle && HasArea);

            RefreshDisplaysCommand = new RelayCommand(RefreshDisplays, () => IsIdle);
            RefreshPlaybackCommand = new RelayCommand(() => Run(RefreshPlaybackDevicesAsync), () => IsIdle);
            RefreshMicrophonesCommand = new RelayCommand(() => Run(RefreshMicrophonesAsync), () => IsIdle);
            // Also disabled while a camera listing is running; the IsRefreshingWebcams setter
            // re-raises this command's CanExecute.
            RefreshWebcamsCommand = new RelayCommand(() => Run(RefreshWebcamsAsync), () => IsIdle && !IsRefreshingWebcams);

            // These parameterised commands write straight into Settings; the
            // Settings.PropertyChanged handlers, including GuardProSettings, react to the write
            // from there.
            SetWebcamCornerCommand = new RelayCommand<WebcamPosition>(p => Settings.WebcamPosition = p);
            SetHighlightColorCommand = new RelayCommand<string>(hex => Settings.CursorHighlightColor = hex!);
            SetHighlightStyleCommand = new RelayCommand<CursorHighlightStyle>(s => Settings.CursorHighlightStyle = s);

            // Browse and Settings only raise events for the window to handle; a folder chosen
            // there comes back through ApplyOutputFolder.
            BrowseFolderCommand = new RelayCommand(() => BrowseFolderRequested?.Invoke(), () => IsIdle);
            OpenOutputFolderCommand = new RelayCommand(OpenOutputFolder);
            OpenSettingsCommand = new RelayCommand(() => SettingsRequested?.Invoke(), () => IsIdle);

            // ApplyPlan sets IsLocked on these entries, so the free plan sees every entry but 720p
            // locked.
            Resolutions =
            [
                new(VideoResolution.Native, "Native"),
                new(VideoResolution.P1080, "1080p"),
                new(VideoResolution.P720, "720p"),
            ];

            FrameRates = [new(30, "30 fps"), new(60, "60 fps")];

            // The saved rate is merged in so a stored value outside the standard steps still has
            // an entry and a label.
            Bitrates = BuildBitrateChoices(Settings.VideoBitrateKbps);

            AudioBitrates =
            [
                new(128, "128 kbps"),
                new(160, "160 kbps"),
                new(192, "192 kbps (recommended)"),
                new(256, "256 kbps"),
                new(320, "320 kbps"),
            ];

            // Values are the hex strings stored in Settings.CursorHighlightColor by
            // SetHighlightColorCommand.
            HighlightColors =
            [
                new("#FFD43B", "Yellow"),
                new("#FF6B6B", "Red"),
                new("#4C8DFF", "Blue"),
                new("#3DC98A", "Green"),
                new("#ECEFF4", "White"),
            ];

            // Fills Displays and selects the first monitor, since there is no earlier selection to
            // keep yet.
            RefreshDisplays();

            // Background priority keeps the meter and clock updates behind input and rendering on
            // the dispatcher.
            _uiTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(100) };
            _uiTimer.Tick += (_, _) => UpdateLiveValues();
            _uiTimer.Start();

            // The summary strings read many settings, so any settings change re-raises all of
            // them.
            Settings.PropertyChanged += (_, _) => RaiseSummariesChanged();
            Settings.PropertyChanged += (_, e) =>
            {
                // Only these four audio properties change what the level monitor should listen to;
                // other setting changes leave it running as it is.
                if (e.PropertyName is nameof(RecordingSettings.RecordSystemAudio)
                                   or nameof(RecordingSettings.RecordMicrophone)
                                   or nameof(RecordingSettings.SystemAudioDeviceId)
                                   or nameof(RecordingSettings.MicrophoneDeviceId))
                    UpdateLevelMonitor();
            };

            // Subscribes the preview's size reports and the webcam-related setting handler before
            // any camera is listed.
            InitialiseWebcamOnly();

            // Applies the plan to the loaded settings at once, so a free install never starts with
            // saved Pro choices in force.
            InitialisePlan();

            // UpdateLevelMonitor runs last so the meters start for the saved audio choices.
            WarmUpInBackground();
            UpdateLevelMonitor();
        }

        public UpdateViewModel Updates { get; }

        /// <summary>
        /// Each source is metered only when it is enabled and no session exists or is starting; for
        /// example, during StartAsync IsBusy is true, so both flags come out false. The returned
        /// task is discarded, so the caller does not wait for the monitor to switch.
        /// </summary>
        void UpdateLevelMonitor() =>
            _ = _levels.ApplyAsync(
                Settings.RecordSystemAudio && IsIdle && !IsBusy && _engine is null,
                Settings.SystemAudioDeviceId,
                Settings.RecordMicrophone && IsIdle && !IsBusy && _engine is null,
                Settings.MicrophoneDeviceId);

        /// <summary>The one object the Settings dialog edits.</summary>
        public RecordingSettings Settings { get; }

        // --- ComboBox item sources ---

        public List<ResolutionChoice> Resolutions { get; }
        public List<Choice<int>> FrameRates { get; }
        public List<Choice<int>> Bitrates { get; }
        public List<Choice<int>> AudioBitrates { get; }
        public List<ColorChoice> HighlightColors { get; }

        /// <summary>
        /// Starts with Auto alone; WarmUpInBackground replaces it with what the encoder probe finds
        /// on this machine.
        /// </summary>
        public List<Choice<EncoderChoice>> Encoders { get => _encoders; private set => Set(ref _encoders, value); }
        public List<DisplayInfo> Displays { get => _displays; private set => Set(ref _displays, value); }
        public List<AudioDeviceInfo> PlaybackDevices { get => _playbackDevices; private set => Set(ref _playbackDevices, value); }
        public List<AudioDeviceInfo> Microphones { get => _microphones; private set => Set(ref _microphones, value); }
        public List<string> Webcams { get => _webcams; private set => Set(ref _webcams, value); }

        /// <summary>
        /// The SortedSet keeps the list ascending and drops a saved value that is already a
        /// standard step; zero or negative values are not added. For example, 10000 lands between
        /// 8000 and 12000 as "10 Mbps", and 2500 becomes "2.5 Mbps" through the "0.#" format.
        /// </summary>
        static List<Choice<int>> BuildBitrateChoices(int current)
        {
            var bitrates = new SortedSet<int> { 4000, 6000, 8000, 12000, 16000, 24000, 40000 };
            if (current > 0) bitrates.Add(current);

            return bitrates
                .Select(v => new Choice<int>(v, v % 1000 == 0 ? $"{v / 1000} Mbps" : $"{v / 1000.0:0.#} Mbps"))
                .ToList();
        }

        public DisplayInfo? SelectedDisplay
        {
            get => _selectedDisplay;
            set
            {
                // Set returns false when the value is unchanged, so nothing below runs and no area
                // is cleared.
                if (!Set(ref _selectedDisplay, value)) return;

                // A chosen area has to sit on the selected monitor; when the user
                // switches to another one, the area goes.
                if (value is not null && HasArea && !value.Bounds.Contains(Settings.Region))
                    ClearArea();

                // Raised even when the area is kept, because MapHeight and SelectAreaHint depend
                // on the selected monitor alone.
                RaiseAreaChanged();
            }
        }

        public AudioDeviceInfo? SelectedPlaybackDevice
        {
            get => _selectedPlaybackDevice;
            // A null from the ComboBox is ignored, so the stored device id survives a list reset;
            // a real choice writes its id into Settings, which restarts the level monitor.
            set { if (value is not null && Set(ref _selectedPlaybackDevice, value)) Settings.SystemAudioDeviceId = value.Id; }
        }

        public AudioDeviceInfo? SelectedMicrophone
        {
            get => _selectedMicrophone;
            set { if (value is not null && Set(ref _selectedMicrophone, value)) Settings.MicrophoneDeviceId = value.Id; }
        }

        // --- Capture target ---

        /// <summary>
        /// Whether an area has been chosen for this session. There is no default: the
        /// first time the user records they choose how much to record.
        /// </summary>
        public bool HasArea => Settings.HasRegion;

        /// <summary>
        /// Null when there is no area or no monitors are known; otherwise DisplayInfo.ForRegion
        /// picks the monitor for the area.
        /// </summary>
        DisplayInfo? AreaDisplay => HasArea && Displays.Count > 0 ? DisplayInfo.ForRegion(Settings.Region, Displays) : null;

        /// <summary>Whether the area is an entire monitor rather than part of one.</summary>
        public bool IsWholeDisplay => AreaDisplay is { } display && Settings.Region == display.Bounds;

        /// <summary>
        /// For example, a 1280 by 720 area reads "1280 × 720".
        /// </summary>
        public string AreaSizeText => HasArea ? $"{Settings.Region.Width} × {Settings.Region.Height}" : "No area yet";

        /// <summary>
        /// Shifts the area into the monitor's own coordinates before showing its position: with the
        /// monitor at X 1920 and the area at 2020, 100, the text reads "at 100, 100".
        /// </summary>
        public string AreaDetailText
        {
            get
            {
                if (AreaDisplay is not { } display) return "Press Select area on screen, or just press Record";

                var local = Settings.Region;
                local.Offset(-display.Bounds.X, -display.Bounds.Y);

                return IsWholeDisplay
                    ? $"Whole {display.ShortName} · {AspectText(Settings.Region.Size)}"
                    : $"at {local.X}, {local.Y} on {display.ShortName} · {AspectText(Settings.Region.Size)}";
            }
        }

        /// <summary>The map's height, following the selected monitor's shape within limits.</summary>
        public double MapHeight
        {
            get
            {
                var display = SelectedDisplay;
                if (display is null) return 41;

                // Keeps the monitor's proportions, clamped to 24..60: 1920×1080 gives 72 × 1080 /
                // 1920 = 40.5, 3440×1440 gives about 30.1, and a portrait 1080×1920 would give
                // 128, clamped to 60. With no monitor selected the height is 41.
                return Math.Clamp(MapWidth * display.Bounds.Height / display.Bounds.Width, 24, 60);
            }
        }

        public Rect AreaMapRect
        {
            get
            {
                // Prefers the area's own monitor, so the rectangle is measured against the screen
                // the area is on; with no area the map shows an empty rectangle.
                var display = AreaDisplay ?? SelectedDisplay;
                if (display is null || !HasArea) return new Rect(0, 0, 0, 0);

                // The monitor fills the map; width and height take their own share of it.
                var bounds = display.Bounds;
                // Example: monitor 1920×1080 at 0,0 with map 72 × 40.5 gives 0.0375 on both axes,
                // so the area 960,540,960,540 maps to Rect(36, 20.25, 36, 20.25); the 2-unit
                // minimum keeps a very small area visible.
                double scaleX = MapWidth / bounds.Width;
                double scaleY = MapHeight / bounds.Height;
                var area = Settings.Region;

                return new Rect(
                    (area.X - bounds.X) * scaleX,
                    (area.Y - bounds.Y) * scaleY,
                    Math.Max(2, area.Width * scaleX),
                    Math.Max(2, area.Height * scaleY));
            }
        }

        /// <summary>
        /// Returns empty for a zero or negative size. A ratio matches a named ratio when it is
        /// within 1% of it, first match in list order; 1366×768 is 1.7786, about 0.05% from 16:9,
        /// so it reads "16:9", while 1728×1117 is about 1.547, more than 3% from 3:2 and 16:10, so
        /// it reads "1.55:1".
        /// </summary>
        public static string AspectText(System.Drawing.Size size)
        {
            if (size.Width <= 0 || size.Height <= 0) return "";

            double ratio = (double)size.Width / size.Height;

            // Naming the common ratios reads better than 1728:1117.
            foreach (var (value, name) in new[]
                     {
                         (16.0 / 9, "16:9"), (16.0 / 10, "16:10"), (4.0 / 3, "4:3"),
                         (1.0, "1:1"), (9.0 / 16, "9:16"), (21.0 / 9, "21:9"), (3.0 / 2, "3:2"),
                     })
            {
                if (Math.Abs(ratio - value) / value < 0.01) return name;
            }

            return $"{ratio:0.00}:1";
        }

        /// <summary>
        /// Used by both the area commands and Record; after a valid area is chosen, recording
        /// starts straight away through StartAsync.
        /// </summary>
        async Task ChooseAreaAsync(bool adjust)
        {
            // Adjusting keeps the monitor the area is already on.
            var display = (adjust ? AreaDisplay : null) ?? SelectedDisplay ?? Displays.FirstOrDefault();
            if (display is null || AreaRequested is null)
            {
                ErrorOccurred?.Invoke("No display was found to record.");
                return;
            }

            // Choosing a screen area switches the source back to the screen.
            if (IsWebcamOnly) Settings.Source = RecordingSource.Screen;

            // Marks the chooser open while the synchronous AreaRequested callback runs, so
            // GuardProSettings does not raise UpgradeRequested over it; the finally clears the
            // flag even if the callback throws.
            _overlayOpen = true;
            Rectangle? area;

            try
            {
                // The current region is passed as the starting area only when adjusting an
                // existing one.
                area = AreaRequested(display, adjust && HasArea ? Settings.Region : null);
            }
            finally
            {
                _overlayOpen = false;
            }

            if (area is null) return; // Nothing was chosen.

            // ApplyRegion has already reported the error; StartFailed tells the window that no
            // recording is coming.
            if (!ApplyRegion(area.Value))
            {
                StartFailed?.Invoke();
                return;
            }

            await StartAsync();
        }

        /// <summary>
        /// Sets the area from the screen drawer. Returns false, with the error already
        /// said, when the drag was too small to record.
        /// </summary>
        public bool ApplyRegion(Rectangle region)
        {
            // Encoders want even dimensions, and most refuse anything under a few pixels.
            int width = region.Width & ~1, height = region.Height & ~1;
            // Clearing the lowest bit rounds each side down to even: 1001×17 becomes 1000×16 and
            // is accepted, while a 15-pixel height becomes 14 and is refused.
            if (width < 16 || height < 16)
            {
                ErrorOccurred?.Invoke("That area is too small to record. Choose a larger one.");
                return false;
            }

            // The position is kept as dragged; only width and height are trimmed to the even
            // values.
            Settings.Region = new Rectangle(region.X, region.Y, width, height);

            // Follow the drag onto whichever monitor it started on.
            var display = DisplayInfo.ForRegion(Settings.Region, Displays);
            // Writes the backing field directly so the SelectedDisplay setter's clear-the-area
            // check does not run against the area just applied; the change is raised by hand on
            // the next line.
            if (!ReferenceEquals(display, SelectedDisplay)) _selectedDisplay = display;

            OnPropertyChanged(nameof(SelectedDisplay));
            RaiseAreaChanged();
            return true;
        }

        /// <summary>
        /// Writes an empty rectangle as the region and refreshes everything that reads it.
        /// </summary>
        void ClearArea()
        {
            Settings.Region = Rectangle.Empty;
            RaiseAreaChanged();
        }

        /// <summary>
        /// The list of properties that read Region or the selected monitor; a new property that
        /// depends on either must be added here or the window will show stale values.
        /// </summary>
        void RaiseAreaChanged()
        {
            OnPropertyChanged(nameof(HasArea));
            OnPropertyChanged(nameof(IsWholeDisplay));
            OnPropertyChanged(nameof(AreaSizeText));
            OnPropertyChanged(nameof(AreaDetailText));
            OnPropertyChanged(nameof(MapHeight));
            OnPropertyChanged(nameof(AreaMapRect));
            OnPropertyChanged(nameof(TargetHeadline));
            OnPropertyChanged(nameof(SelectAreaHint));

            AdjustAreaCommand.RaiseCanExecuteChanged();
            ClearAreaCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// For example, with no monitor selected the hint reads "This window hides and the display
        /// lets you choose:".
        /// </summary>
        public string SelectAreaHint => "This window hides and " + (SelectedDisplay?.ShortName ?? "the display") + " lets you choose:";

        // --- Session state ---

        bool _isRecording;
        bool _isPaused;
        bool _isBusy;
        bool _isRefreshingWebcams;
        string _elapsedText = "00:00:00";
        string _statusText = "";
        string _warningText = "";
        double _systemLevel;
        double _microphoneLevel;
        /// <summary>
        /// Filled in after the encoder probe; while empty, an Auto encoder shows as plain "H.264"
        /// in RecordingDetails.
        /// </summary>
        string _autoEncoderName = "";

        public bool IsRecording
        {
            get => _isRecording;
            // A real change refreshes IsIdle and every command's CanExecute, tells Updates, and
            // re-evaluates the webcam preview, which only runs while idle.
            private set { if (!Set(ref _isRecording, value)) return; OnPropertyChanged(nameof(IsIdle)); RaiseCanExecuteChanged(); Updates.RecordingChanged(); UpdateWebcamPreview(); }
        }
        public bool IsIdle => !IsRecording;
        /// <summary>
        /// Also refreshes the button label and StateLabel, which both read the paused flag.
        /// </summary>
        public bool IsPaused { get => _isPaused; private set { if (!Set(ref _isPaused, value)) return; OnPropertyChanged(nameof(PauseResumeLabel)); OnPropertyChanged(nameof(StateLabel)); } }

        /// <summary>A start, stop or refresh that needs controls disabled while it runs.</summary>
        public bool IsBusy { get => _isBusy; private set { if (!Set(ref _isBusy, value)) return; RaiseCanExecuteChanged(); UpdateWebcamPreview(); } }
        /// <summary>
        /// Only the webcam refresh command depends on this flag, so only its CanExecute is
        /// re-raised.
        /// </summary>
        public bool IsRefreshingWebcams { get => _isRefreshingWebcams; private set { if (Set(ref _isRefreshingWebcams, value)) RefreshWebcamsCommand.RaiseCanExecuteChanged(); } }

        public string PauseResumeLabel => IsPaused ? "Resume" : "Pause";
        public string RecordButtonLabel => IsRecording ? "Stop" : "Record";
        /// <summary>
        /// Busy before a session exists reads "Starting"; busy while stopping still counts as
        /// recording, so it keeps reading "Recording" or "Paused" until StopAsync's reset.
        /// </summary>
        public string StateLabel => IsBusy && !IsRecording ? "Starting" : IsRecording ? IsPaused ? "Paused" : "Recording" : "Ready";

        public string ElapsedText { get => _elapsedText; private set => Set(ref _elapsedText, value); }

        /// <summary>
        /// Public setter; every change also refreshes ControlBarDetail, which shows this text when
        /// it is not empty.
        /// </summary>
        public string StatusText { get => _statusText; set { if (Set(ref _statusText, value)) OnPropertyChanged(nameof(ControlBarDetail)); } }
        /// <summary>
        /// HasWarning follows this text, so clearing it to "" hides the warning.
        /// </summary>
        public string WarningText { get => _warningText; private set { if (Set(ref _warningText, value)) OnPropertyChanged(nameof(HasWarning)); } }
        public bool HasWarning => !string.IsNullOrEmpty(WarningText);

        /// <summary>
        /// Shows a short note on the status line for five seconds, then puts back what
        /// was there, unless something else has replaced it in the meantime.
        /// </summary>
        public void ShowNote(string message)
        {
            // Skipped during a start, stop or recording, so a note never covers the progress or
            // recording text.
            if (IsRecording || IsBusy) return;

            string previous = StatusText;
            StatusText = message;

            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            // Each note has its own timer, and it restores the earlier text only if the line still
            // shows this exact message.
            timer.Tick += (_, _) => { timer.Stop(); if (StatusText == message) StatusText = previous; };
            timer.Start();
        }

        public double SystemLevel { get => _systemLevel; private set => Set(ref _systemLevel, value); }
        public double MicrophoneLevel { get => _microphoneLevel; private set => Set(ref _microphoneLevel, value); }

        // --- Summaries for the three cards ---

        public string TargetHeadline
        {
            get
            {
                // Webcam-only mode describes the camera instead of a screen area.
                if (IsWebcamOnly) return WebcamHeadline;

                var display = AreaDisplay;
                if (display is null) return "No area chosen yet — Record asks for one";

                return IsWholeDisplay
                    ? $"Whole {display.ShortName} · {Settings.Region.Width} × {Settings.Region.Height}"
                    : $"Area {Settings.Region.Width} × {Settings.Region.Height} on {display.ShortName}";
            }
        }

        /// <summary>
        /// Status text wins when it is set; otherwise the line shows the settings summary.
        /// </summary>
        public string ControlBarDetail => string.IsNullOrEmpty(StatusText) ? RecordingDetails : StatusText;

        /// <summary>
        /// Joins the active settings with " · ", for example "1080p · 60 fps · H.264 (software) · 8
        /// Mbps · System sound + Mic · Cursor highlight". An Auto encoder shows the probed name in
        /// brackets; a bitrate without an entry falls back to its raw "kbps" value.
        /// </summary>
        public string RecordingDetails
        {
            get
            {
                var parts = new List<string>
                {
                    // A webcam image has no resolution preset, so the camera's own size is used.
                    IsWebcamOnly ? "Camera size" : Resolutions.First(r => r.Value == Settings.Resolution).Label,
                    $"{Settings.FrameRate} fps",
                    Settings.Encoder == EncoderChoice.Auto
                        ? _autoEncoderName.Length > 0 ? "H.264 (" + _autoEncoderName + ")" : "H.264"
                        : Encoders.FirstOrDefault(e => e.Value == Settings.Encoder)?.Label ?? "H.264",
                    Bitrates.FirstOrDefault(b => b.Value == Settings.VideoBitrateKbps)?.Label ?? Settings.VideoBitrateKbps + " kbps",
                };

                var audio = new List<string>();
                if (Settings.RecordSystemAudio) audio.Add("System sound");
                if (Settings.RecordMicrophone) audio.Add("Mic");

                parts.Add(audio.Count == 0 ? "No audio" : string.Join(" + ", audio));

                // Webcam-only returns early, so the screen-only extras below (webcam overlay,
                // cursor, clicks) are not listed for it.
                if (IsWebcamOnly)
                {
                    if (Settings.WebcamMirror) parts.Add("Mirrored");
                    return string.Join(" · ", parts);
                }

                if (Settings.WebcamEnabled) parts.Add("Webcam");
                if (Settings.CursorHighlightEnabled) parts.Add("Cursor highlight");
                if (Settings.HighlightClicks) parts.Add("Click ripple");
                if (!Settings.ShowCursor) parts.Add("No cursor");

                return string.Join(" · ", parts);
            }
        }

        /// <summary>
        /// Built by OutputPathBuilder from the current settings, so it is re-raised with the other
        /// summaries on every settings change.
        /// </summary>
        public string FileNamePreview => OutputPathBuilder.Preview(Settings);

        /// <summary>
        /// Called after any settings change, after the encoder probe, after ApplyPlan and after a
        /// recording ends, because all of these properties read settings or the encoder label.
        /// </summary>
        void RaiseSummariesChanged()
        {
            OnPropertyChanged(nameof(RecordingDetails));
            OnPropertyChanged(nameof(ControlBarDetail));
            OnPropertyChanged(nameof(FileNamePreview));
            OnPropertyChanged(nameof(OutputPathDisplay));
            OnPropertyChanged(nameof(OutputPathFull));
        }

        /// <summary>Reads "Videos\ScreenRecorder\clip.mp4" rather than burning a line on the user's own name.</summary>
        public string OutputPathDisplay
        {
            // When the full path begins with the profile folder (compared ordinally, ignoring
            // case), that prefix and the leading backslash are removed; any other path is shown in
            // full.
            get
            {
                string full = Path.Combine(Settings.OutputFolder, FileNamePreview);
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                return full.StartsWith(home, StringComparison.OrdinalIgnoreCase)
                    ? full[home.Length..].TrimStart('\\')
                    : full;
            }
        }

        public string OutputPathFull => Path.Combine(Settings.OutputFolder, FileNamePreview);

        // --- Commands ---

        public RelayCommand RecordCommand { get; }
        public RelayCommand PauseResumeCommand { get; }
        public RelayCommand StopCommand { get; }
        public RelayCommand SelectAreaCommand { get; }
        public RelayCommand AdjustAreaCommand { get; }
        public RelayCommand ClearAreaCommand { get; }
        public RelayCommand RefreshDisplaysCommand { get; }
        public RelayCommand RefreshPlaybackCommand { get; }
        public RelayCommand RefreshMicrophonesCommand { get; }
        public RelayCommand RefreshWebcamsCommand { get; }
        public RelayCommand<WebcamPosition> SetWebcamCornerCommand { get; }
        public RelayCommand<string> SetHighlightColorCommand { get; }
        public RelayCommand<CursorHighlightStyle> SetHighlightStyleCommand { get; }
        public RelayCommand BrowseFolderCommand { get; }
        public RelayCommand OpenOutputFolderCommand { get; }
        public RelayCommand OpenSettingsCommand { get; }

        public event Action? BrowseFolderRequested;
        public event Action? SettingsRequested;

        // --- Events back to the window ---

        public event Action? PreparingToRecord;
        public event Action? RecordingStarted;
        public event Action? StartFailed;
        public event Action<RecordingSummary>? RecordingFinished;
        public event Action<string>? ErrorOccurred;

        /// <summary>
        /// StateLabel and RecordButtonLabel read the same flags as the commands' CanExecute checks,
        /// so they are refreshed here too.
        /// </summary>
        void RaiseCanExecuteChanged()
        {
            OnPropertyChanged(nameof(StateLabel));
            OnPropertyChanged(nameof(RecordButtonLabel));

            RecordCommand.RaiseCanExecuteChanged();
            PauseResumeCommand.RaiseCanExecuteChanged();
            StopCommand.RaiseCanExecuteChanged();
            SelectAreaCommand.RaiseCanExecuteChanged();
            AdjustAreaCommand.RaiseCanExecuteChanged();
            ClearAreaCommand.RaiseCanExecuteChanged();
            RefreshDisplaysCommand.RaiseCanExecuteChanged();
            RefreshPlaybackCommand.RaiseCanExecuteChanged();
            RefreshMicrophonesCommand.RaiseCanExecuteChanged();
            RefreshWebcamsCommand.RaiseCanExecuteChanged();
            BrowseFolderCommand.RaiseCanExecuteChanged();
            OpenSettingsCommand.RaiseCanExecuteChanged();
        }

        /// <summary>Runs an async command handler with a single catch, so a failure becomes an error box.</summary>
        void Run(Func<Task> action)
        {
            // Awaited inside a local function whose task is discarded, so the caller returns at
            // once and the catch is the only place a failure is handled.
            async Task RunAsync()
            {
                try
                {
                    await action();
                }
                catch (Exception ex)
                {
                    // A failure resets the busy and recording flags on the UI thread and raises
                    // StartFailed, then shows the exception message through ErrorOccurred.
                    OnUi(() =>
                    {
                        StatusText = "";
                        IsBusy = false;
                        IsRecording = false;
                        StartFailed?.Invoke();
                        ErrorOccurred?.Invoke(ex.Message);
                    });
                }
            }

            _ = RunAsync();
        }

        // --- Recording control ---

        Task ToggleRecordingAsync()
        {
            // A second press while recording stops the session.
            if (IsRecording) return StopAsync();

            // No area chosen yet, or the one chosen is on a monitor that has since gone:
            // ask, because there is nothing sensible to record otherwise.
            if (!IsWebcamOnly && (!HasArea || !AreaStillOnScreen())) return ChooseAreaAsync(false);

            // Webcam-only mode needs no area, so it starts directly.
            return StartAsync();
        }

        /// <summary>False when the chosen area's monitor has been unplugged or moved.</summary>
        bool AreaStillOnScreen()
        {
            // Monitors are re-read first so a monitor unplugged since the area was chosen is
            // noticed; an area that no longer fits any monitor is cleared as a side effect.
            RefreshDisplays();
            if (HasArea && Displays.Any(d => d.Bounds.Contains(Settings.Region))) return true;

            ClearArea();
            return false;
        }

        /// <summary>
        /// Order matters: the target is built and the plan applied before the save, the preview and
        /// the level monitor are stopped before an engine exists, and IsRecording is set only after
        /// engine.StartAsync returns.
        /// </summary>
        async Task StartAsync()
        {
            // BuildTarget has already reported why it returned null.
            var target = BuildTarget();
            if (target is null) { StartFailed?.Invoke(); return; }

            // The free plan records with the free settings.
            if (IsFree && UsesPro(Settings)) ApplyPlan();

            // Setting IsBusy disables the commands and hides the preview before any slow step
            // begins.
            IsBusy = true;
            WarningText = "";
            StatusText = "Starting...";
            // Raised before the slow steps so the window can react ahead of capture.
            PreparingToRecord?.Invoke();

            // Saved after the plan has been applied, so the stored settings and the ones the
            // engine is given match.
            SettingsStore.Save(Settings);

            if (IsWebcamOnly)
            {
                StatusText = "Closing the preview...";
                // The preview is stopped and awaited before the engine is created, so the two
                // never run on the camera at once.
                await Preview.StopAsync();
            }

            // Awaited so the level monitor has let go of the audio devices before the engine
            // starts capturing them.
            await _levels.StopAsync();

            var engine = new RecordingEngine(Settings);

            // Engine events go through OnUi so they reach the dispatcher whichever thread raises
            // them.
            engine.Progress += step => OnUi(() => StatusText = step + "...");
            // A fault during start only sets the warning, since IsRecording is still false then;
            // once recording, it also starts a stop through Run.
            engine.Faulted += message => OnUi(() =>
            {
                WarningText = message;
                // A fault ends the recording that is in progress.
                if (IsRecording) Run(StopAsync);
            });
            // Assigned before the start so UpdateLevelMonitor and UpdateLiveValues treat the
            // session as existing while it starts.
            _engine = engine;

            try
            {
                await engine.StartAsync(target);
            }
            catch
            {
                // A failed start drops the engine and turns the level monitor back on, then
                // rethrows so Run resets the flags and shows the error.
                OnUi(() => { _engine = null; IsBusy = false; StatusText = ""; UpdateLevelMonitor(); });
                throw;
            }

            // Success switches the flags on the UI thread and shows any warnings the engine
            // collected while starting, joined by two spaces.
            OnUi(() =>
            {
                IsBusy = false;
                IsRecording = true;
                IsPaused = false;
                StatusText = "Recording · " + engine.CaptureDescription;

                if (engine.Warnings.Count > 0)
                    WarningText = string.Join("  ", engine.Warnings);

                RecordingStarted?.Invoke();
            });
        }

        /// <summary>
        /// Reads the engine's own state rather than IsPaused to decide which way to switch.
        /// </summary>
        void TogglePause()
        {
            var engine = _engine;
            if (engine is null) return;

            if (engine.State == RecordingState.Paused)
            {
                engine.Resume();
                IsPaused = false;
                StatusText = "Recording · " + engine.CaptureDescription;
            }
            else
            {
                engine.Pause();
                IsPaused = true;
                StatusText = "Paused";
            }
        }

        /// <summary>
        /// The finally always disposes the engine and resets the session state, even when
        /// engine.StopAsync throws; that exception then goes on to Run, so the finished or error
        /// callback below is reached only after a normal return.
        /// </summary>
        async Task StopAsync()
        {
            var engine = _engine;
            if (engine is null) return;

            IsBusy = true;
            StatusText = "Finishing the file...";

            RecordingSummary? summary = null;
            try
            {
                summary = await engine.StopAsync();
            }
            finally
            {
                engine.Dispose();

                // Meters are zeroed and the clock reset, then the level monitor is restarted
                // because _engine is now null.
                OnUi(() =>
                {
                    _engine = null;
                    IsRecording = false;
                    IsPaused = false;
                    IsBusy = false;
                    SystemLevel = 0;
                    MicrophoneLevel = 0;
                    ElapsedText = "00:00:00";
                    StatusText = "";

                    RaiseSummariesChanged();
                    UpdateLevelMonitor();
                });
            }

            // Queued after the reset, so the window sees an idle page when the finished event or
            // the error arrives.
            OnUi(() =>
            {
                if (summary is not null) RecordingFinished?.Invoke(summary);
                else ErrorOccurred?.Invoke("The recording stopped before any file was written.");
            });
        }

        /// <summary>
        /// Besides building the target, this writes Settings.CaptureMode for screen recordings;
        /// StartAsync calls it before SettingsStore.Save, so the chosen mode is saved too.
        /// </summary>
        CaptureTarget? BuildTarget()
        {
            if (IsWebcamOnly)
            {
                // Webcam-only mode needs a camera name; the target carries it in DisplayName and
                // has no monitor handle.
                if (string.IsNullOrWhiteSpace(Settings.WebcamDeviceName))
                {
                    ErrorOccurred?.Invoke("No webcam was found. Connect one, then press the refresh button on the webcam card.");
                    return null;
                }

                // A camera is recorded whole.
                return new CaptureTarget { Mode = CaptureMode.FullScreen, DisplayName = Settings.WebcamDeviceName };
            }

            // Screen recording needs an area and at least one known monitor.
            if (!HasArea || Displays.Count == 0)
            {
                ErrorOccurred?.Invoke("Choose an area to record first.");
                return null;
            }

            var region = Settings.Region;
            // The monitor is picked from the area, so the monitor handle and the surface origin
            // come from the screen the area is on.
            var display = DisplayInfo.ForRegion(region, Displays);

            // An area that is exactly one whole monitor is recorded as that monitor.
            if (region == display.Bounds)
            {
                // An area equal to the monitor's bounds is recorded as FullScreen, with no Region
                // set on the target.
                Settings.CaptureMode = CaptureMode.FullScreen;
                return new CaptureTarget
                {
                    Mode = CaptureMode.FullScreen,
                    MonitorHandle = display.Handle,
                    DisplayName = display.ShortName,
                    SurfaceOrigin = display.Bounds.Location,
                };
            }

            // Any other area is recorded as Region, with the monitor's top-left given as
            // SurfaceOrigin.
            Settings.CaptureMode = CaptureMode.Region;
            return new CaptureTarget
            {
                Mode = CaptureMode.Region,
                MonitorHandle = display.Handle,
                DisplayName = display.ShortName,
                Region = region,
                SurfaceOrigin = display.Bounds.Location,
            };
        }

        // --- Output folder from Settings ---

        public void ApplyOutputFolder(string folder) => Settings.OutputFolder = folder;

        // --- Live UI updates (runs on the dispatcher) ---

        void UpdateLiveValues()
        {
            // Each level is the larger of the newest peak and 0.75 times the shown level, so with
            // no new sound 0.8 falls to 0.6, 0.45, then about 0.34, one step every 100 ms.
            var engine = _engine;
            if (engine is null)
            {
                // Between recordings the level monitor feeds the meters.
                SystemLevel = Math.Max(_levels.TakeSystemPeak(), SystemLevel * 0.75);
                MicrophoneLevel = Math.Max(_levels.TakeMicrophonePeak(), MicrophoneLevel * 0.75);
                return;
            }

            // An engine that is still starting exists before IsRecording is true, so the clock and
            // meters wait until the start completes.
            if (!IsRecording) return;

            // The engine's Elapsed value is the clock source here; pausing is handled by the
            // engine.
            ElapsedText = Format(engine.Elapsed);

            if (engine.Audio is { } audio)
            {
                // A classic VU ballistic: jump up, fall back gently, so the bar is readable at this size.
                SystemLevel = Math.Max(audio.SystemPeak, SystemLevel * 0.75);
                MicrophoneLevel = Math.Max(audio.MicrophonePeak, MicrophoneLevel * 0.75);
            }
        }

        /// <summary>
        /// For example, 1 hour 2 minutes 3 seconds formats as "01:02:03".
        /// </summary>
        public static string Format(TimeSpan span) => span.ToString(@"hh\:mm\:ss");

        // --- Device refresh ---

        public void RefreshDisplays()
        {
            // The previous selection is matched by DeviceName across the new list, falling back to
            // the first monitor; an empty list leaves no selection.
            string? previous = SelectedDisplay?.DeviceName;
            Displays = DisplayInfo.All();

            _selectedDisplay = null;                                          // set silently; SelectedDisplay raises change
            SelectedDisplay = Displays.FirstOrDefault(d => d.DeviceName == previous)
                              ?? Displays.FirstOrDefault();
        }

        /// <summary>
        /// The folder is created first so the shell has something to open; UseShellExecute lets a
        /// folder path open in the system's file browser.
        /// </summary>
        void OpenOutputFolder()
        {
            try
            {
                string folder = Settings.OutputFolder;
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke("Could not open the folder: " + ex.Message);
            }
        }

        async Task RefreshPlaybackDevicesAsync()
        {
            // Enumeration runs on the thread pool; the await returns to the caller's context, so
            // the list and selection below are set there.
            var (devices, defaultId) = await Task.Run(() => (AudioDevices.PlaybackDevices(), AudioDevices.DefaultPlaybackId()));

            // Each device is copied with IsDefault set from the default id, so exactly the devices
            // matching that id are marked.
            PlaybackDevices = devices.Select(d => d with { IsDefault = d.Id == defaultId }).ToList();

            _selectedPlaybackDevice = null;

            // Prefers the saved id, then the system default, then the first device; with no
            // devices the result is null, which the setter ignores, so the saved id stays.
            SelectedPlaybackDevice = PlaybackDevices.FirstOrDefault(d => d.Id == Settings.SystemAudioDeviceId)
                                     ?? PlaybackDevices.FirstOrDefault(d => d.IsDefault)
                                     ?? PlaybackDevices.FirstOrDefault();
        }

        async Task RefreshMicrophonesAsync()
        {
            var (devices, defaultId) = await Task.Run(() => (AudioDevices.Microphones(), AudioDevices.DefaultMicrophoneId()));

            Microphones = devices.Select(d => d with { IsDefault = d.Id == defaultId }).ToList();

            _selectedMicrophone = null;

            // Same preference order as for playback: saved id, system default, then first; an
            // empty list keeps the saved id.
            SelectedMicrophone = Microphones.FirstOrDefault(m => m.Id == Settings.MicrophoneDeviceId)
                                 ?? Microphones.FirstOrDefault(m => m.IsDefault)
                                 ?? Microphones.FirstOrDefault();
        }

        /// <summary>
        /// Without ffmpeg there is nothing to list cameras with, so the refresh does nothing.
        /// </summary>
        async Task RefreshWebcamsAsync()
        {
            string? ffmpeg = _ffmpeg;
            if (ffmpeg is null) return;

            IsRefreshingWebcams = true;
            try
            {
                // The finally clears IsRefreshingWebcams even when listing fails, so the refresh
                // command is enabled again.
                ApplyWebcams(await Task.Run(() => WebcamSource.ListDevices(ffmpeg)));
            }
            finally
            {
                IsRefreshingWebcams = false;
            }
        }

        /// <summary>
        /// Keeps the selection when the camera is still there, and picks one when it
        /// should not be blank any more.
        /// </summary>
        void ApplyWebcams(List<string> cameras)
        {
            // The saved camera is kept if it is still listed; otherwise the first listed camera is
            // chosen, or null when none are listed.
            string? selected = Settings.WebcamDeviceName;

            Webcams = cameras;
            Settings.WebcamDeviceName = selected is not null && cameras.Contains(selected)
                ? selected
                : cameras.FirstOrDefault();

            // A webcam-only recording records whatever WebcamDeviceName is by then.
            Settings.Reannounce(nameof(RecordingSettings.WebcamDeviceName));
        }

        // --- Startup ---

        /// <summary>Kicks off the ffmpeg probe and the slower device enumeration off the UI thread.</summary>
        void WarmUpInBackground()
        {
            // Both device refreshes go through Run; each returns to this constructor at its first
            // await, so the enumeration proceeds while startup continues.
            Run(RefreshPlaybackDevicesAsync);
            Run(RefreshMicrophonesAsync);

            // The ffmpeg lookup runs on the calling thread before anything that needs the path.
            _ffmpeg = FFmpegLocator.Find();
            if (_ffmpeg is null)
            {
                // Without ffmpeg, webcam listing and the encoder probe are skipped, so Encoders
                // keeps only Auto and the preview stays off.
                WarningText = "ffmpeg.exe was not found at " + FFmpegLocator.ExpectedPath + ". Recording is unavailable until it is restored.";
                return;
            }

            Run(RefreshWebcamsAsync);
            UpdateWebcamPreview();

            // Copied to a local so the background lambda holds a non-null path.
            string ffmpeg = _ffmpeg;

            // Probing runs on the thread pool and its results are applied through OnUi; its task
            // is discarded, so startup does not wait for it.
            _ = Task.Run(() =>
            {
                var available = EncoderProbe.AvailableChoices(ffmpeg);
                string autoCodec = EncoderProbe.CodecFor(EncoderChoice.Auto, ffmpeg);

                var choices = available
                    .Select(c => new Choice<EncoderChoice>(c, c switch
                    {
                        EncoderChoice.Auto => "Auto",
                        EncoderChoice.Nvenc => "NVENC",
                        EncoderChoice.QuickSync => "Quick Sync",
                        EncoderChoice.Amf => "AMD AMF",
                        _ => "Software",
                    }))
                    .ToList();

                OnUi(() =>
                {
                    // Maps the codec the probe chose for Auto to a short label for
                    // RecordingDetails; any codec not listed shows as "software".
                    _autoEncoderName = autoCodec switch
                    {
                        "h264_nvenc" => "NVENC",
                        "h264_qsv" => "Quick Sync",
                        "h264_amf" => "AMF",
                        _ => "software",
                    };
                    Encoders = choices;

                    // A choice stored for another machine falls back to Auto.
                    if (choices.All(c => c.Value != Settings.Encoder))
                        Settings.Encoder = EncoderChoice.Auto;

                    // Reannounce is called even when the encoder was not changed, after Encoders
                    // has been replaced.
                    Settings.Reannounce(nameof(RecordingSettings.Encoder));
                    RaiseSummariesChanged();
                });
            });
        }

        /// <summary>Runs the action on the UI thread, straight away when already on it or when there is no UI.</summary>
        static void OnUi(Action action)
        {
            // With no application or dispatcher, or when already on the dispatcher thread, the
            // action runs at once.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                action();
                return;
            }

            // Otherwise it is queued and the caller does not wait; StopAsync's reset and its
            // finished callback, queued one after the other, keep that order.
            dispatcher.BeginInvoke(action);
        }

        // --- Cleanup ---

        public void Dispose()
        {
            // Timer, level monitor and preview are shut down and the settings saved; a session
            // still open is disposed directly, without StopAsync.
            _uiTimer.Stop();
            _levels.Dispose();
            Preview.Dispose();
            SettingsStore.Save(Settings);
            _engine?.Dispose();
            _engine = null;
        }

        // --- Upgrading and licensing ---------------------------------------

        /// <summary>Whether this install is Pro.</summary>
        public LicenseService License { get; }

        /// <summary>
        /// Read from License on every access, so ApplyPlan's property changes are enough to refresh
        /// the bindings.
        /// </summary>
        public bool IsPro => License.IsPro;
        public bool IsFree => !IsPro;

        public string PlanText => IsPro ? "Pro" : "Free";

        /// <summary>Asks the window to show the upgrade offer.</summary>
        public event Action? UpgradeRequested;

        /// <summary>
        /// Created on first access and reused afterwards, as are the other lazily built commands
        /// below.
        /// </summary>
        RelayCommand? _upgradeCommand;

        public RelayCommand UpgradeCommand =>
            _upgradeCommand ??= new RelayCommand(() => UpgradeRequested?.Invoke());

        /// <summary>Wired to the licence, and the saved settings are put through the plan.</summary>
        void InitialisePlan()
        {
            // A licence change re-applies the plan on the UI thread, which also restores stashed
            // Pro choices after an upgrade.
            License.Changed += () => OnUi(ApplyPlan);
            // The guard is subscribed before the first ApplyPlan; ApplyPlan raises _applyingPlan
            // so the guard lets its own writes through.
            Settings.PropertyChanged += GuardProSettings;
            ApplyPlan();
        }

        /// <summary>
        /// Asks the licence service once, so an upgrade is picked up by the app that is
        /// already running.
        /// </summary>
        public async Task CheckLicenseAsync()
        {
            // The check runs on the thread pool and any failure is swallowed; a changed licence
            // reaches this page through License.Changed, which re-applies the plan.
            try { await Task.Run(() => License.CheckAtStartupAsync()).ConfigureAwait(false); }
            catch (Exception) { /* the cached answer stays in force */ }
        }

        /// <summary>Whether any of the settings is one only Pro allows.</summary>
        public static bool UsesPro(RecordingSettings s) =>
            s.Resolution != VideoResolution.P720 || s.CursorHighlightEnabled || s.HighlightClicks || s.Source == RecordingSource.Webcam;

        /// <summary>True while the plan itself changes settings, so the guard lets those writes through.</summary>
        bool _applyingPlan;

        /// <summary>Whether the area chooser is open.</summary>
        bool _overlayOpen;

        /// <summary>
        /// Example: a free install set to 1080p with cursor highlight stores (P1080, true, false,
        /// Screen) in ProStash and drops to 720p without highlight; after an upgrade the four
        /// values are restored and ProStash cleared. A free install already on free values is left
        /// untouched.
        /// </summary>
        void ApplyPlan()
        {
            // The writes below would otherwise be caught by GuardProSettings as Pro-only changes.
            _applyingPlan = true;
            try
            {
                if (IsPro)
                {
                    // Puts back the Pro choices the free plan had set aside.
                    if (Settings.ProStash is { } stash)
                    {
                        Settings.Resolution = stash.Resolution;
                        Settings.CursorHighlightEnabled = stash.CursorHighlightEnabled;
                        Settings.HighlightClicks = stash.HighlightClicks;
                        Settings.Source = stash.Source;
                        Settings.ProStash = null;
                    }
                }
                else if (UsesPro(Settings))
                {
                    Settings.ProStash = new ProPreferences(
                        Settings.Resolution, Settings.CursorHighlightEnabled, Settings.HighlightClicks, Settings.Source);
                    Settings.Resolution = VideoResolution.P720;
                    Settings.CursorHighlightEnabled = false;
                    Settings.HighlightClicks = false;
                    Settings.Source = RecordingSource.Screen;
                }
            }
            finally
            {
                _applyingPlan = false;
            }

            // Locks every resolution but 720p on the free plan and unlocks all of them on Pro.
            foreach (var choice in Resolutions)
                choice.IsLocked = IsFree && choice.Value != VideoResolution.P720;

            // Lets the resolution box show the value it now holds.
            Settings.Reannounce(nameof(RecordingSettings.Resolution));

            // Plan-dependent labels and the summaries are refreshed, and the preview is
            // re-evaluated since it runs only on Pro.
            OnPropertyChanged(nameof(IsPro));
            OnPropertyChanged(nameof(IsFree));
            OnPropertyChanged(nameof(PlanText));
            OnPropertyChanged(nameof(LicenseMenuText));
            RaiseSummariesChanged();
            UpdateWebcamPreview();
        }

        public string LicenseMenuText => IsPro ? "License" : "Upgrade to Pro…";

        /// <summary>
        /// On the free plan, puts a Pro-only setting straight back to its free value and
        /// asks for the upgrade offer. The reset runs later on the dispatcher, so the
        /// control that made the change is not changed back from inside its own event.
        /// </summary>
        void GuardProSettings(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Writes made by the plan itself, and every write on Pro, pass without checks.
            if (_applyingPlan || IsPro) return;

            // True when the property just changed now holds a Pro-only value, using the same rules
            // as UsesPro; other properties are never reset.
            bool free = e.PropertyName switch
            {
                nameof(RecordingSettings.Resolution) => Settings.Resolution != VideoResolution.P720,
                nameof(RecordingSettings.CursorHighlightEnabled) => Settings.CursorHighlightEnabled,
                nameof(RecordingSettings.HighlightClicks) => Settings.HighlightClicks,
                nameof(RecordingSettings.Source) => Settings.Source == RecordingSource.Webcam,
                _ => false,
            };
            if (!free) return;

            // Captured for Apply, which may run later than this handler.
            string property = e.PropertyName!;

            // With no UI, or one shutting down, there is nothing to wait for.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // With no dispatcher, or on a dispatcher that is shutting down, the reset runs at
            // once; otherwise it is queued at Input priority.
            if (dispatcher is null || (dispatcher.CheckAccess() && dispatcher.HasShutdownStarted))
                Apply();
            else
                dispatcher.BeginInvoke(new Action(Apply), DispatcherPriority.Input);

            void Apply()
            {
                // Keeps this reset from being judged again by the guard while it writes the free
                // value.
                _applyingPlan = true;
                try
                {
                    // Each case writes back the free value that UsesPro expects for that property.
                    switch (property)
                    {
                        case nameof(RecordingSettings.Resolution): Settings.Resolution = VideoResolution.P720; break;
                        case nameof(RecordingSettings.CursorHighlightEnabled): Settings.CursorHighlightEnabled = false; break;
                        case nameof(RecordingSettings.HighlightClicks): Settings.HighlightClicks = false; break;
                        case nameof(RecordingSettings.Source): Settings.Source = RecordingSource.Screen; break;
                    }
                }
                finally
                {
                    _applyingPlan = false;
                }

                // Lets the bound control show the value it was reset to.
                Settings.Reannounce(property);

                // Not while the area chooser is open.
                if (!_overlayOpen) UpgradeRequested?.Invoke();
            }
        }

        /// <summary>Shows the live preview while the webcam-only page is open.</summary>
        public WebcamPreview Preview { get; }

        /// <summary>
        /// Read from Settings each time; OnWebcamSettingChanged raises it when Source changes.
        /// </summary>
        public bool IsWebcamOnly => Settings.Source == RecordingSource.Webcam;

        RelayCommand<RecordingSource>? _setSourceCommand;

        /// <summary>
        /// Changes are ignored while recording, so the source cannot switch under a running
        /// session.
        /// </summary>
        public RelayCommand<RecordingSource> SetSourceCommand =>
            _setSourceCommand ??= new RelayCommand<RecordingSource>(source => { if (IsIdle) Settings.Source = source; });


        /// <summary>Webcam sizes this camera actually offers, once the preview has asked it. Always starts with the camera default entry.</summary>
        public List<Choice<string>> WebcamSizes { get => _webcamSizes; private set => Set(ref _webcamSizes, value); }

        RelayCommand? _retryWebcamCommand;

        /// <summary>
        /// Bound to the preview's own Retry, with no checks of its own.
        /// </summary>
        public RelayCommand RetryWebcamCommand =>
            _retryWebcamCommand ??= new RelayCommand(Preview.Retry);

        /// <summary>
        /// Both handlers feed UpdateWebcamPreview and the size list, so they are wired once from
        /// the constructor.
        /// </summary>
        void InitialiseWebcamOnly()
        {
            Preview.SizesKnown += OnWebcamSizesKnown;
            Settings.PropertyChanged += OnWebcamSettingChanged;
        }

        void OnWebcamSettingChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // Switching source changes the headline and whether the preview should run.
                case nameof(RecordingSettings.Source):
                    OnPropertyChanged(nameof(IsWebcamOnly));
                    OnPropertyChanged(nameof(TargetHeadline));
                    UpdateWebcamPreview();
                    break;

                case nameof(RecordingSettings.WebcamDeviceName):
                    // The size list is reset only when the new camera differs from the one the
                    // list was built for, and the size setting is re-announced against the
                    // default-only list.
                    if (Settings.WebcamDeviceName != _webcamSizesDevice)
                    {
                        _webcamSizesDevice = null;
                        WebcamSizes = [new Choice<string>("", "Camera default")];
                        Settings.Reannounce(nameof(RecordingSettings.WebcamOnlySize));
                    }
                    OnPropertyChanged(nameof(TargetHeadline));
                    UpdateWebcamPreview();
                    break;

                // Size and mirroring change the preview, and the size shows in the headline.
                case nameof(RecordingSettings.WebcamOnlySize):
                case nameof(RecordingSettings.WebcamMirror):
                    OnPropertyChanged(nameof(TargetHeadline));
                    UpdateWebcamPreview();
                    break;
            }
        }

        /// <summary>
        /// Accepts a report only for the current camera and drops a repeat for the same camera with
        /// the same number of sizes: three sizes give a list of four, so a second report of three
        /// sizes is ignored.
        /// </summary>
        void OnWebcamSizesKnown(string device, List<string> sizes)
        {
            if (device != Settings.WebcamDeviceName) return;                    // a result for a camera that has since been swapped
            if (device == _webcamSizesDevice && WebcamSizes.Count == sizes.Count + 1) return; // the same list again, not a real change

            _webcamSizesDevice = device;

            var list = new List<Choice<string>> { new("", "Camera default") };
            // Labels swap "x" for " × ", so "1280x720" shows as "1280 × 720".
            list.AddRange(sizes.Select(s => new Choice<string>(s, s.Replace("x", " × "))));

            string chosen = Settings.WebcamOnlySize;
            WebcamSizes = list;
            // A saved size this camera does not offer falls back to "" (camera default).
            if (chosen.Length > 0 && !sizes.Contains(chosen)) Settings.WebcamOnlySize = "";
            Settings.Reannounce(nameof(RecordingSettings.WebcamOnlySize));
        }

        /// <summary>
        /// With no camera name the headline says none was found; an empty WebcamOnlySize adds no
        /// size part.
        /// </summary>
        string WebcamHeadline =>
            string.IsNullOrWhiteSpace(Settings.WebcamDeviceName)
                ? "Webcam only · no camera found"
                : "Webcam · " + Settings.WebcamDeviceName + (Settings.WebcamOnlySize.Length > 0 ? " · " + Settings.WebcamOnlySize.Replace("x", " × ") : "");

        /// <summary>False while the window is hidden, so the preview stops.</summary>
        public void SetWindowVisible(bool visible)
        {
            // Only a real change re-evaluates the preview.
            if (_windowVisible == visible) return;
            _windowVisible = visible;
            UpdateWebcamPreview();
        }

        /// <summary>
        /// Pushes the current state to the one preview: it runs only on the webcam-only
        /// page, for Pro, while idle and visible, with ffmpeg and a camera available.
        /// </summary>
        void UpdateWebcamPreview()
        {
            // Read into locals once, so the condition and the request use the same values.
            string? ffmpeg = _ffmpeg;
            string device = Settings.WebcamDeviceName;

            // Every condition must hold: webcam-only source, Pro plan, idle and not busy, window
            // visible, ffmpeg found and a non-blank camera name.
            bool show = IsWebcamOnly && IsPro && IsIdle && !IsBusy && _windowVisible && ffmpeg is not null
                        && !string.IsNullOrWhiteSpace(device);

            // When any condition fails, an all-empty request with both flags false is sent
            // instead.
            Preview.SetAsync(show
                ? new WebcamPreview.Request(ffmpeg!, device, Settings.WebcamOnlySize, Settings.WebcamMirror, true)
                : new WebcamPreview.Request("", "", "", false, false));
        }
    }
}
