/*
 * Each test writes a 300,000-byte random installer to its own temporary folder and serves it from
 * a local StandInServer offering version 1.2.0. UpdateService is built with a chosen current
 * version and checked against that server for the version compare, the SHA-256 and the download.
 * UpdateViewModel is then driven through a failed startup check and an install held back during a
 * recording.
 */
using System.Net.Http;
using System.Security.Cryptography;
using ApiServer;
using ScreenRecorder.Models;
using ScreenRecorder.Services;
using ScreenRecorder.ViewModels;
using Xunit;

namespace ScreenRecorder.Tests;

/// <summary>The update check and download against the local stand-in offering version 1.2.0.</summary>
public sealed class UpdateTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("updates").FullName;
    readonly string _installer;
    readonly StandInServer _server;

    public UpdateTests()
    {
        _installer = Path.Combine(_dir, "setup.exe");
        File.WriteAllBytes(_installer, RandomNumberGenerator.GetBytes(300_000));
        _server = StandInServer.Start(0, "1.2.0", _installer);
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// The argument is the version the app reports as installed.
    /// </summary>
    UpdateService Service(string version) => new(_server.Address, "recordangle", version);

    sealed class LastReport : IProgress<double>
    {
        public double Value;
        public void Report(double value) => Value = value;
    }

    [Fact]
    public async Task TheCheckFindsANewerVersionAndNoneForAnEqualOne()
    {
        // 1.1.9 is older than 1.2.0, so an update is found. "1.2" counts as equal to 1.2.0, so
        // none is offered.
        var found = await Service("1.1.9").CheckAsync();

        Assert.Equal("1.2.0", found!.Version);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(_installer))).ToLowerInvariant(), found.Sha256);
        // The hash is the one the server computed when it started.
        Assert.Null(await Service("1.2").CheckAsync());
    }

    [Fact]
    public async Task AFailedCheckIsAnErrorAndTheStartupCheckStaysQuiet()
    {
        // Nothing listens on port 1, so the request fails.
        var offline = new UpdateService("http://127.0.0.1:1/", "recordangle", "1.0.0");
        await Assert.ThrowsAsync<HttpRequestException>(() => offline.CheckAsync());

        var updates = new UpdateViewModel(offline, new RecordingSettings(), () => false);
        // The startup check swallows the failure: the state stays Idle and only the status line
        // tells of it.
        await updates.StartupCheckAsync();
        Assert.Equal(UpdateState.Idle, updates.State);
        Assert.StartsWith("Could not check for updates", updates.StatusLine);
    }

    [Fact]
    public async Task ADownloadIsVerified()
    {
        var service = Service("1.0.0");
        var progress = new LastReport();
        var path = await service.DownloadAsync((await service.CheckAsync())!, progress);

        Assert.Equal(File.ReadAllBytes(_installer), File.ReadAllBytes(path));
        // The last progress report must be exactly 1 once the download completes.
        Assert.Equal(1, progress.Value);
        File.Delete(path);
    }

    [Fact]
    public async Task AChangedFileIsRefusedAndDeleted()
    {
        var service = Service("1.0.0");
        var found = (await service.CheckAsync())!;
        // The server hashed the old bytes at start but reads the file again for each download, so
        // the download no longer matches the published SHA-256.
        File.WriteAllText(_installer, "not what was published");

        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(found));
        // The rejected download must also be removed from the temp folder.
        Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "Recordangle-1.2.0-*"));
    }

    [Fact]
    public async Task AnInstallWaitsWhileARecordingRuns()
    {
        var settings = new RecordingSettings();
        // The delegate here returns true, the case in which an install is held back.
        var updates = new UpdateViewModel(Service("1.0.0"), settings, () => true);
        await updates.StartupCheckAsync();
        Assert.Equal(UpdateState.Available, updates.State);
        Assert.NotNull(settings.LastUpdateCheck);

        // The install is requested and the recording state is announced, after which the install
        // waits instead of starting.
        updates.InstallCommand.Execute(null);
        updates.RecordingChanged();
        Assert.Equal(UpdateState.WaitingForRecording, updates.State);
    }
}
