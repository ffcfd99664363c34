/*
 * Main window of the screen recorder. It connects the view model's callbacks and events to window
 * behaviour: choosing an area, hiding and restoring the window around a recording, the floating
 * indicator, and the help, update, license and settings dialogs. Global hotkeys are registered
 * once the window handle exists, and re-registered whenever a hotkey setting changes. The field
 * _selector is set only while the region selector is showing, and the hotkeys check it to decide
 * what to do. The field _hiddenForRecording carries a hidden window from ChooseArea through to
 * OnRecordingStarted or ComeBack.
 */
using Microsoft.Win32;
using ScreenRecorder.Common;
using ScreenRecorder.Models;
using ScreenRecorder.Native;
using ScreenRecorder.Services;
using ScreenRecorder.Services.Licensing;
using ScreenRecorder.ViewModels;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Windows.Size;

namespace ScreenRecorder.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel = new();
    private readonly HotkeyManager _hotkeys = new();
    private RecordingIndicatorWindow? _indicator;
    private RegionSelectorWindow? _selector;
    private bool _hiddenForRecording;
    private UpdateWindow? _updateWindow;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;

        AboutMenuItem.Header = "About " + AppInfo.Name;

        // AreaRequested is assigned rather than subscribed because it is a single callback whose
        // return value, the chosen rectangle or null, goes back to the view model. The other hooks
        // are events.
        _viewModel.AreaRequested = ChooseArea;
        _viewModel.BrowseFolderRequested += BrowseForFolder;
        _viewModel.SettingsRequested += OpenSettings;
        _viewModel.PreparingToRecord += OnPreparingToRecord;
        _viewModel.RecordingStarted += OnRecordingStarted;
        _viewModel.StartFailed += ComeBack;
        _viewModel.RecordingFinished += OnRecordingFinished;
        _viewModel.ErrorOccurred += ShowProblem;
        _viewModel.Updates.InstallerStarted += OnInstallerStarted;
        _viewModel.UpgradeRequested += ShowUpgrade;

        // A recording that ends without a file ends with an error, not RecordingFinished: the indicator goes either way.
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.IsRecording) && !_viewModel.IsRecording)
            {
                CloseIndicator();
            }
        };

        // Tell the view model whether the window can currently be seen.
        StateChanged += (_, _) => _viewModel.SetWindowVisible(WindowState != WindowState.Minimized && IsVisible);
        // Both handlers compute the same value, so a minimised window counts as not visible even
        // while IsVisible is true.
        IsVisibleChanged += (_, _) => _viewModel.SetWindowVisible(WindowState != WindowState.Minimized && IsVisible);

        // F1 opens the guide whenever the window has keyboard focus. This is a normal
        // in-app shortcut rather than a global hotkey.
        InputBindings.Add(new KeyBinding(new RelayCommand(ShowGuide), Key.F1, ModifierKeys.None));
        // OnFirstShown unsubscribes itself, so the startup work runs on the first render only.
        ContentRendered += OnFirstShown;

        _viewModel.Settings.PropertyChanged += (_, e) =>
        {
            // The `is` pattern binds tighter than `&&`. Hotkeys are therefore re-registered only
            // when one of the three hotkey properties changes and the manager is not suspended.
            if (e.PropertyName is nameof(RecordingSettings.StartStopHotkey)
                or nameof(RecordingSettings.PauseResumeHotkey)
                or nameof(RecordingSettings.SelectAreaHotkey)
                && !_hotkeys.IsSuspended)
            {
                ApplyHotkeys();
            }
        };
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        _hotkeys.StartStopPressed += OnStartStopHotkey;
        // Every handler goes through Invoke, so a hotkey pressed while its command cannot execute
        // does nothing.
        _hotkeys.PauseResumePressed += () => Invoke(_viewModel.PauseResumeCommand);
        _hotkeys.SelectAreaPressed += () =>
        {
            // While the selector is open, the select-area hotkey is ignored instead of opening a
            // second selector.
            if (_selector is null)
            {
                Invoke(_viewModel.SelectAreaCommand);
            }
        };

        // The window handle only exists from OnSourceInitialized onward. The handlers are
        // subscribed before Attach and Apply, so no press is missed.
        _hotkeys.Attach(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        ApplyHotkeys();
    }

    /// <summary>
    /// Applies the saved hotkeys, warning if any of them is taken by another program.
    /// </summary>
    private void ApplyHotkeys()
    {
        // Apply returns true when every gesture was registered. Otherwise the gestures listed in
        // Unavailable are joined into the status text, for example "Hotkey Ctrl+F9, Ctrl+F10 is in
        // use…".
        if (_hotkeys.Apply(_viewModel.Settings))
        {
            return;
        }

        var taken = string.Join(", ", _hotkeys.Unavailable.Select(u => u.gesture.DisplayName));
        _viewModel.StatusText = "Hotkey " + taken + " is in use by another app — choose another in Settings";
    }

    /// <summary>
    /// The same key that starts a recording stops it.
    /// While an area is being chosen, it starts the recording from the selector instead.
    /// </summary>
    private void OnStartStopHotkey()
    {
        if (_selector is not null)
        {
            _selector.StartFromHotkey();
        }
        else
        {
            Invoke(_viewModel.RecordCommand);
        }
    }

    /// <summary>
    /// CanExecute is checked first, so a hotkey or menu action at the wrong moment, such as pause
    /// with no recording, is silently skipped.
    /// </summary>
    private static void Invoke(ICommand command)
    {
        if (command.CanExecute(null))
        {
            command.Execute(null);
        }
    }

    private void OnFirstShown(object? sender, EventArgs e)
    {
        ContentRendered -= OnFirstShown;
        // Both startup checks are started without being awaited, so they run while the window is
        // already usable.
        _ = _viewModel.Updates.StartupCheckAsync();
        _ = _viewModel.CheckLicenseAsync();

        if (_viewModel.Settings.ShowGuideOnStart)
        {
            // Background priority queues the guide behind the pending render and input work, so it
            // opens over a fully drawn main window.
            Dispatcher.BeginInvoke(new Action(ShowGuide), System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private void ShowProblem(string message) =>
        MessageBox.Show(this, message, AppInfo.Name, MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>
    /// Runs the region selector over the chosen monitor. Returns null if the user cancelled.
    /// </summary>
    private Rectangle? ChooseArea(DisplayInfo display, Rectangle? initial)
    {
        CursorPopup.IsOpen = false;

        var previousState = WindowState;
        // The main window is hidden so it does not cover the screen area being selected.
        Visibility = Visibility.Hidden;

        Rectangle? chosen = null;
        try
        {
            _selector = new RegionSelectorWindow(display, _viewModel.Settings, initial, _viewModel.IsPro);
            if (_selector.ShowDialog() == true)
            {
                chosen = _selector.SelectedRegion;
            }
        }
        finally
        {
            // The field is cleared in finally so the hotkeys stop routing to a selector that has
            // closed, even if ShowDialog throws.
            _selector = null;

            if (chosen is null)
            {
                Visibility = Visibility.Visible;
                // On cancel, a window that was minimised comes back as Normal, so the user can see
                // it again.
                WindowState = previousState == WindowState.Minimized ? WindowState.Normal : previousState;
                Activate();
            }
            else
            {
                // On success the window stays hidden. OnPreparingToRecord then skips minimising
                // it, and OnRecordingStarted or ComeBack makes it visible again.
                _hiddenForRecording = true;
            }
        }

        return chosen;
    }

    private void OnPreparingToRecord()
    {
        // A window already hidden by ChooseArea is left as it is. Otherwise it is minimised when
        // the setting asks for that.
        if (!_hiddenForRecording && _viewModel.Settings.MinimizeOnRecord)
        {
            WindowState = WindowState.Minimized;
        }
    }

    private void OnRecordingStarted()
    {
        if (_viewModel.Settings.ShowFloatingIndicator)
        {
            _indicator = new RecordingIndicatorWindow(_viewModel);
            _indicator.Show();
        }

        if (_hiddenForRecording)
        {
            _hiddenForRecording = false;

            // The window is minimised before it is made visible, so it never flashes up at full
            // size over the area being recorded.
            if (_viewModel.Settings.MinimizeOnRecord)
            {
                WindowState = WindowState.Minimized;
            }

            Visibility = Visibility.Visible;
        }
    }

    private void ComeBack()
    {
        // This is the failure path: the hidden flag is cleared so a later recording starts from a
        // normal state.
        _hiddenForRecording = false;
        Visibility = Visibility.Visible;
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }

    private void BrowseForFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose where recordings are saved",
            InitialDirectory = Directory.Exists(_viewModel.Settings.OutputFolder)
                ? _viewModel.Settings.OutputFolder
                : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
        };

        // The dialog is owned by the settings window while that is open, otherwise by this window.
        Window? owner = (Window?)OwnedWindows.OfType<SettingsWindow>().FirstOrDefault() ?? this;

        if (dialog.ShowDialog(owner) == true)
        {
            _viewModel.ApplyOutputFolder(dialog.FolderName);
        }
    }

    private void OpenSettings()
    {
        CursorPopup.IsOpen = false;

        var window = new SettingsWindow(_viewModel, _hotkeys) { Owner = this };
        window.ShowDialog();
    }

    private void OnCursorSettingsClick(object sender, RoutedEventArgs e)
    {
        CursorPopup.IsOpen = !CursorPopup.IsOpen;
    }

    private void OnMinimiseClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>The window has no title bar, so its header row is what moves it.</summary>
    private void OnHeaderMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    // One menu for help and feedback, opened below the help button.
    private void OnHelpClick(object sender, RoutedEventArgs e)
    {
        CursorPopup.IsOpen = false;
        HelpMenu.PlacementTarget = HelpButton;
        // With bottom placement the menu's left edge lines up with the button's left edge. This
        // offset shifts it left by 300 minus the button width: a 40-wide button gives -260, so a
        // menu 300 wide would end flush with the button's right edge.
        HelpMenu.HorizontalOffset = HelpButton.ActualWidth - 300;
        HelpMenu.VerticalOffset = 4;
        HelpMenu.IsOpen = true;
    }

    private void OnGuideClick(object sender, RoutedEventArgs e) => ShowGuide();

    private void ShowGuide()
    {
        // The guide is skipped while the window is hidden, for example during a recording, and
        // when a guide is already open.
        if (!IsVisible || OwnedWindows.OfType<GuideWindow>().Any())
        {
            return;
        }

        CursorPopup.IsOpen = false;
        var guide = new GuideWindow(_viewModel.Settings) { Owner = this };
        guide.ShowDialog();
    }

    private void OnShortcutsClick(object sender, RoutedEventArgs e)
    {
        var window = new ShortcutsWindow(_viewModel.Settings, () => Invoke(_viewModel.OpenSettingsCommand))
        {
            Owner = this,
        };
        window.ShowDialog();
    }

    private void OnCheckForUpdatesClick(object sender, RoutedEventArgs e) => ShowUpdates();

    /// <summary>Brings up the update window and checks for a new version.</summary>
    private void ShowUpdates()
    {
        // Only one modeless update window exists. Closed clears the field, so the next call
        // creates a new one. The check command runs whether the window was just created or reused.
        if (_updateWindow is null)
        {
            _updateWindow = new UpdateWindow(_viewModel.Updates) { Owner = this };
            _updateWindow.Closed += (_, _) => _updateWindow = null;
            _updateWindow.Show();
        }
        else
        {
            _updateWindow.Activate();
        }

        Invoke(_viewModel.Updates.CheckCommand);
    }

    private void OnLicenseClick(object sender, RoutedEventArgs e)
    {
        // The license details need both Pro status and a stored record. Otherwise the upgrade
        // window is shown instead.
        if (_viewModel.IsPro && _viewModel.License.Record is { } record)
        {
            var window = new LicenseWindow(record, DeviceIdentity.ThisPc) { Owner = this };
            window.ShowDialog();
        }
        else
        {
            ShowUpgrade();
        }
    }

    private void ShowUpgrade()
    {
        // This uses the same guard as ShowGuide, because ShowUpgrade can also be raised by the
        // view model while the window is hidden.
        if (!IsVisible || OwnedWindows.OfType<UpgradeWindow>().Any())
        {
            return;
        }

        CursorPopup.IsOpen = false;

        var window = new UpgradeWindow(_viewModel.License) { Owner = this };
        window.ShowDialog();

        if (window.KeyActivated)
        {
            _viewModel.ShowNote("Recordangle Pro is active on this PC. Thank you!");
        }
    }

    private void OnAboutClick(object sender, RoutedEventArgs e)
    {
        var window = new AboutWindow(_viewModel.Updates, ShowUpdates) { Owner = this };
        window.ShowDialog();
    }

    private async void OnOpenSettingsFolderClick(object sender, RoutedEventArgs e)
    {
        var failure = await ShellOpen.OpenFolderAsync(AppInfo.SettingsFolder);
        if (failure is not null)
        {
            ShowProblem(failure);
        }
    }

    private async void OnCopyDiagnosticsClick(object sender, RoutedEventArgs e)
    {
        // Captured on the UI thread before we step off it.
        var displays = _viewModel.Displays.ToList();
        var encoders = _viewModel.Encoders.Select(c => c.Label).ToList();
        // If no encoder entry matches the saved value, the enum's own name is used instead.
        var encoder = _viewModel.Encoders.FirstOrDefault(c => c.Value == _viewModel.Settings.Encoder)?.Label
            ?? _viewModel.Settings.Encoder.ToString();
        var updates = _viewModel.Updates.StatusLine;
        // Only the last four characters of the key are shown, and only when the key is longer than
        // four characters. For example, "ABCD-1234" gives "Pro (key ending 1234)", while a
        // four-character key gives "Free".
        var plan = _viewModel.IsPro && _viewModel.License.Record is { Key.Length: > 4 } record
            ? "Pro (key ending " + record.Key[^4..] + ")"
            : "Free";

        // Only the values copied above reach the background thread. The view model is not touched
        // there.
        var text = await Task.Run(() => Diagnostics.Build(displays, encoder, encoders, updates, plan));

        if (await CopyToClipboardAsync(text))
        {
            _viewModel.ShowNote("Diagnostic details copied. Paste them into your message to support.");
        }
        else
        {
            ShowProblem("The clipboard is in use by another app. Try again in a moment.");
        }
    }

    /// <summary>
    /// Claiming the clipboard fails transiently when something else has it open, so the copy
    /// is retried a few times with a short pause in between.
    /// </summary>
    private static async Task<bool> CopyToClipboardAsync(string text)
    {
        // There are five attempts, each failure followed by a 50 ms wait. That is at most about
        // 250 ms of waiting before the method returns false.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                Clipboard.SetDataObject(text, copy: true);
                return true;
            }
            catch (COMException)
            {
                await Task.Delay(50);
            }
        }

        return false;
    }

    private void OnInstallerStarted()
    {
        // The update window is closed first, and then the main window. The main window's OnClosing
        // still asks about a running recording.
        _updateWindow?.Close();
        Close();
    }

    private void OnRecordingFinished(RecordingSummary summary)
    {
        // The indicator is closed here as well as by the IsRecording handler. CloseIndicator
        // returns early if it is already gone, so calling it twice is harmless.
        CloseIndicator();

        Visibility = Visibility.Visible;
        WindowState = WindowState.Normal;
        Activate();

        // The summary is modal and unowned, shown after the main window has been restored and
        // activated.
        new SummaryWindow(summary).ShowDialog();
    }

    private void CloseIndicator()
    {
        if (_indicator is null)
        {
            return;
        }

        // AllowClose must be set first, because the indicator cancels its own closing while a
        // recording is running.
        _indicator.AllowClose = true;
        _indicator.Close();
        _indicator = null;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (_viewModel.IsRecording)
        {
            var choice = MessageBox.Show(
                this,
                "A recording is still running. Stop it and save the file before closing?",
                AppInfo.Name,
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            if (choice == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
                return;
            }

            if (choice == MessageBoxResult.Yes)
            {
                // The close is cancelled and retried once RecordingFinished fires. BeginInvoke
                // lets the finish handling complete first. By the time the retry runs, IsRecording
                // is false, so it falls through to the cleanup below.
                e.Cancel = true;
                _viewModel.RecordingFinished += _ => Dispatcher.BeginInvoke(new Action(Close));
                Invoke(_viewModel.StopCommand);
                return;
            }
        }

        // Choosing "No", or closing with no recording running, reaches this cleanup: indicator,
        // hotkey registrations, and then the view model.
        CloseIndicator();
        _hotkeys.Dispose();
        _viewModel.Dispose();
        base.OnClosing(e);
    }
}
