/*
 * Round-trips RecordingSettings through SettingsStore, checks the defaults an unreadable file
 * gives, and checks that Reannounce raises a change event. OutputPathBuilder,
 * DisplayInfo.ForRegion, hotkey names and MainViewModel's static helpers are then tested on plain
 * values. Only the first two tests read or write files, all under a GUID-named temporary folder.
 */
using System.ComponentModel;
using System.Drawing;
using ScreenRecorder.Models;
using ScreenRecorder.Services;
using ScreenRecorder.ViewModels;
using Xunit;

namespace ScreenRecorder.Tests;

public sealed class SettingsTests : IDisposable
{
    readonly string _folder = Path.Combine(Path.GetTempPath(), "recordangle-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void SavedSettingsComeBackWithoutTheArea()
    {
        string path = Path.Combine(_folder, "settings.json");
        var settings = new RecordingSettings
        {
            Region = new Rectangle(10, 20, 640, 480),
            Resolution = VideoResolution.P1080,
            WebcamPosition = WebcamPosition.Custom,
            StartStopHotkey = new HotkeyGesture(HotkeyGesture.Alt, 0x70),
            ProStash = new ProPreferences(VideoResolution.Native, true, false, RecordingSource.Webcam),
        };

        // Save and Load use an explicit path, so the user's real settings file is never touched.
        SettingsStore.Save(settings, path);
        var loaded = SettingsStore.Load(path);

        Assert.Equal(VideoResolution.P1080, loaded.Resolution);
        Assert.Equal(WebcamPosition.Custom, loaded.WebcamPosition);
        Assert.Equal(settings.StartStopHotkey, loaded.StartStopHotkey);
        Assert.Equal(settings.ProStash, loaded.ProStash);
        // The capture area is not kept across a save and load, while the hotkey and ProStash
        // values come back equal.
        Assert.False(loaded.HasRegion);
    }

    [Fact]
    public void AnUnreadableFileGivesTheDefaults()
    {
        string path = Path.Combine(_folder, "settings.json");
        Directory.CreateDirectory(_folder);
        // Broken JSON must not throw: Load gives the defaults, checked here by resolution and
        // highlight colour.
        File.WriteAllText(path, "{ not json");

        var loaded = SettingsStore.Load(path);

        Assert.Equal(VideoResolution.P720, loaded.Resolution);
        Assert.Equal("#FFD43B", loaded.CursorHighlightColor);
    }

    [Fact]
    public void ReannounceRaisesTheChangeAgain()
    {
        var settings = new RecordingSettings();
        var raised = new List<string?>();
        settings.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // Assigning the same value raises nothing, so the single entry expected can only come from
        // Reannounce.
        settings.Encoder = settings.Encoder;
        settings.Reannounce(nameof(RecordingSettings.Encoder));

        Assert.Equal(new[] { nameof(RecordingSettings.Encoder) }, raised);
    }

    [Fact]
    public void TheOutputPathMatchesThePreviewAndNeverOverwrites()
    {
        var settings = new RecordingSettings { OutputFolder = _folder };

        string first = OutputPathBuilder.Build(settings);
        // Preview gives the file name the next Build would return.
        Assert.Equal(Path.GetFileName(first), OutputPathBuilder.Preview(settings));

        File.WriteAllText(first, "taken");
        // Once the first name is taken on disk, Build picks another, and Preview follows it, still
        // ending in .mp4.
        string second = OutputPathBuilder.Build(settings);

        Assert.NotEqual(first, second);
        Assert.Equal(Path.GetFileName(second), OutputPathBuilder.Preview(settings));
        Assert.Equal(".mp4", Path.GetExtension(second));
    }

    [Fact]
    public void AnAreaBelongsToTheDisplayHoldingMostOfIt()
    {
        var left = new DisplayInfo { Bounds = new Rectangle(0, 0, 1920, 1080), ShortName = "Display 1" };
        var right = new DisplayInfo { Bounds = new Rectangle(1920, 0, 2560, 1440), ShortName = "Display 2" };
        var displays = new List<DisplayInfo> { left, right };

        // The area spans x 1800–2200: 120 px lie on the left display and 280 px on the right one,
        // so the right display wins. An area on neither display comes back as the left one here.
        Assert.Same(right, DisplayInfo.ForRegion(new Rectangle(1800, 100, 400, 300), displays));
        Assert.Same(left, DisplayInfo.ForRegion(new Rectangle(-5000, -5000, 100, 100), displays));
    }

    [Fact]
    public void HotkeysReadAsPeopleWriteThem()
    {
        Assert.Equal("Ctrl+Shift+R", new RecordingSettings().StartStopHotkey.DisplayName);
        // The modifiers print in the order Ctrl, Alt, Win whatever order the flags were combined
        // in. 0x78 is the virtual-key code for F9, and 0x65 is numpad 5.
        Assert.Equal("Ctrl+Alt+Win+F9", new HotkeyGesture(HotkeyGesture.Win | HotkeyGesture.Alt | HotkeyGesture.Control, 0x78).DisplayName);
        Assert.Equal("Alt+Num 5", new HotkeyGesture(HotkeyGesture.Alt, 0x65).DisplayName);
    }

    [Fact]
    public void TheFreePlanDefaultsUseNoProSetting()
    {
        var settings = new RecordingSettings();
        // A fresh settings object uses no Pro feature; turning on click highlighting is enough to
        // use one.
        Assert.False(MainViewModel.UsesPro(settings));

        settings.HighlightClicks = true;
        Assert.True(MainViewModel.UsesPro(settings));
    }

    [Fact]
    public void AspectsAreNamedWhenCommon()
    {
        // 1728/1017 ≈ 1.699 is no common ratio, so it prints as "1.70:1"; a zero side gives an
        // empty string.
        Assert.Equal("16:9", MainViewModel.AspectText(new Size(1920, 1080)));
        Assert.Equal("1.70:1", MainViewModel.AspectText(new Size(1728, 1017)));
        Assert.Equal("", MainViewModel.AspectText(new Size(0, 1080)));
    }
}
