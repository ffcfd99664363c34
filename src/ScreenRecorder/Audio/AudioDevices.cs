/*
 * Wraps NAudio's MMDeviceEnumerator to list active capture and render endpoints as id/name pairs,
 * look up default endpoints and open a playback device with a fallback. Each query creates and
 * disposes its own enumerator and swallows every exception, so callers get an empty or partial
 * list or null instead of an error. OpenPlaybackDevice differs: it borrows the caller's
 * enumerator, hands back an undisposed MMDevice the caller must dispose, and can throw.
 */
using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi;
using ScreenRecorder.Models;

namespace ScreenRecorder.Audio;

public static class AudioDevices
{
    public static List<AudioDeviceInfo> Microphones()
    {
        var list = new List<AudioDeviceInfo>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                // The device is disposed once its id and name are copied, so the list holds only
                // plain data and no COM handles.
                using (device)
                    list.Add(new AudioDeviceInfo(device.ID, device.FriendlyName));
            }
        }
        catch (Exception) { }
        // If enumeration fails partway, the entries collected before the exception are still
        // returned.
        return list;
    }

    public static List<AudioDeviceInfo> PlaybackDevices()
    {
        var list = new List<AudioDeviceInfo>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                using (device)
                    list.Add(new AudioDeviceInfo(device.ID, device.FriendlyName));
            }
        }
        catch (Exception) { }
        return list;
    }

    public static string? DefaultPlaybackId()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            return device.ID;
        }
        catch (Exception) { return null; }
    }

    public static MMDevice OpenPlaybackDevice(MMDeviceEnumerator enumerator, string? deviceId)
    {
        // A null or empty id skips the lookup and goes straight to the default render endpoint.
        if (!string.IsNullOrEmpty(deviceId))
        {
            try
            {
                var device = enumerator.GetDevice(deviceId);
                // A device that exists but is disabled, unplugged or not present is disposed and
                // replaced by the default.
                if (device.State == DeviceState.Active) return device;
                device.Dispose();
            }
            catch (Exception) { }
        }

        // Not wrapped in a try, so having no default render endpoint propagates as an exception to
        // the caller.
        return enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
    }

    public static string? DefaultRenderDeviceName()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            return device.FriendlyName;
        }
        catch (Exception) { return null; }
    }

    public static string? DefaultMicrophoneId()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // Uses the Communications role, so the result can differ from the Multimedia default
            // used for playback.
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            return device.ID;
        }
        catch (Exception) { return null; }
    }
}
