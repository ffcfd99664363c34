using ScreenRecorder.Common;
using ScreenRecorder.Models;
using ScreenRecorder.Services;

namespace ScreenRecorder.ViewModels;

/// <summary>Where the update check and install stand; the update window shows its buttons by it.</summary>
public enum UpdateState { Idle, NotConfigured, Checking, UpToDate, Available, Downloading, WaitingForRecording, Installing, Failed }

/// <summary>
/// The update check, and the install of a version it found, for the update window, the about
/// window and the diagnostics. Its work is started on the UI thread and resumes there after each
/// await, so PropertyChanged needs no marshalling. An install never starts while a recording runs:
/// it waits, and RecordingChanged starts it once the recording has ended.
/// </summary>
public sealed class UpdateViewModel : ObservableObject
{
    readonly UpdateService _service;
    readonly RecordingSettings _settings;
    readonly Func<bool> _isRecording;
    CancellationTokenSource? _work;
    UpdateState _state;
    string _statusLine;
    double _downloadProgress;
    UpdateInfo? _found;
    string? _installer;

    public UpdateViewModel(UpdateService service, RecordingSettings settings, Func<bool> isRecording)
    {
        _service = service;
        _settings = settings;
        _isRecording = isRecording;
        _statusLine = !service.IsConfigured ? NotConfiguredText
            : settings.LastUpdateCheck is { } when ? $"Updates last checked {when:d MMM yyyy}" : "Updates not checked yet";

        CheckCommand = new RelayCommand(() => _ = CheckAsync(quiet: false),
            () => State is not (UpdateState.Checking or UpdateState.Downloading or UpdateState.WaitingForRecording or UpdateState.Installing));
        InstallCommand = new RelayCommand(() => _ = InstallAsync(), () => State is UpdateState.Available);
    }

    static string NotConfiguredText => $"Updates are not available in this copy of {AppInfo.Name}";

    /// <summary>The installer is running; it replaces this program, so the app closes.</summary>
    public event Action? InstallerStarted;

    public RelayCommand CheckCommand { get; }

    /// <summary>Downloads, verifies and starts the installer of the version found.</summary>
    public RelayCommand InstallCommand { get; }

    public UpdateState State
    {
        get => _state;
        private set
        {
            if (!Set(ref _state, value)) return;
            CheckCommand.RaiseCanExecuteChanged();
            InstallCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>One line on where updates stand, for the about window and the diagnostics.</summary>
    public string StatusLine { get => _statusLine; private set => Set(ref _statusLine, value); }

    /// <summary>0 to 1 while downloading.</summary>
    public double DownloadProgress { get => _downloadProgress; private set => Set(ref _downloadProgress, value); }

    /// <summary>The newer version found by the last check; null when there is none.</summary>
    public UpdateInfo? Found { get => _found; private set => Set(ref _found, value); }

    /// <summary>
    /// The quiet check when the app starts: no window and no error box, at most once a day, and
    /// nothing at all when this copy has no update server.
    /// </summary>
    public Task StartupCheckAsync() =>
        !_service.IsConfigured || State != UpdateState.Idle || _settings.LastUpdateCheck > DateTime.Now.AddDays(-1)
            ? Task.CompletedTask
            : CheckAsync(quiet: true);

    /// <summary>Stops a check or a download that is running.</summary>
    public void Cancel() => _work?.Cancel();

    /// <summary>Called when a recording starts or stops: an install that waited for it to end starts now.</summary>
    public void RecordingChanged()
    {
        if (State is UpdateState.WaitingForRecording && !_isRecording())
            _ = ResumeInstallAsync();

        // Out of the caller's property setter first: the install closes the app.
        async Task ResumeInstallAsync()
        {
            await Task.Yield();
            await InstallAsync();
        }
    }

    async Task CheckAsync(bool quiet)
    {
        if (!_service.IsConfigured)
        {
            State = UpdateState.NotConfigured;
            StatusLine = NotConfiguredText;
            return;
        }

        _work = new CancellationTokenSource();
        State = UpdateState.Checking;
        StatusLine = "Checking for updates…";
        try
        {
            var found = await _service.CheckAsync(_work.Token);
            _settings.LastUpdateCheck = DateTime.Now;
            if (found?.Version != Found?.Version) _installer = null;
            Found = found;
            State = found is null ? UpdateState.UpToDate : UpdateState.Available;
            StatusLine = found is null
                ? $"{AppInfo.Name} {_service.CurrentVersion} is up to date"
                : $"Version {found.Version} is available (this is {_service.CurrentVersion})";
        }
        catch (OperationCanceledException)
        {
            State = UpdateState.Idle;
            StatusLine = "The update check was cancelled";
        }
        catch (Exception ex)
        {
            // The quiet check only notes the failure; the window's check shows it.
            State = quiet ? UpdateState.Idle : UpdateState.Failed;
            StatusLine = "Could not check for updates: " + ex.Message;
        }
    }

    async Task InstallAsync()
    {
        if (Found is not { } update) return;
        if (_installer is null && !_isRecording())
        {
            _work = new CancellationTokenSource();
            State = UpdateState.Downloading;
            DownloadProgress = 0;
            StatusLine = $"Downloading version {update.Version}…";
            try
            {
                _installer = await _service.DownloadAsync(update, new Progress<double>(f => DownloadProgress = f), _work.Token);
            }
            catch (OperationCanceledException)
            {
                State = UpdateState.Available;
                StatusLine = $"Download cancelled; version {update.Version} is still available";
                return;
            }
            catch (Exception ex)
            {
                State = UpdateState.Failed;
                StatusLine = "The update could not be downloaded: " + ex.Message;
                return;
            }
        }

        if (_isRecording())
        {
            State = UpdateState.WaitingForRecording;
            StatusLine = $"Version {update.Version} will install when the recording ends";
            return;
        }

        try
        {
            UpdateService.StartInstaller(_installer!);
        }
        catch (Exception ex)
        {
            _installer = null;
            State = UpdateState.Failed;
            StatusLine = "The installer could not be started: " + ex.Message;
            return;
        }

        State = UpdateState.Installing;
        StatusLine = $"Installing version {update.Version}…";
        InstallerStarted?.Invoke();
    }
}
