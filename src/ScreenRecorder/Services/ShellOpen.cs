using System.Diagnostics;

namespace ScreenRecorder.Services;

/// <summary>
/// Opens files, folders and web pages with whatever Windows has for them. Each call answers
/// null on success or a sentence the window can show, so no caller needs its own catch.
/// </summary>
public static class ShellOpen
{
    public static Task<string?> OpenAsync(string target) => Task.Run(() => Start(target));

    /// <summary>Opens the folder in Explorer, creating it first, as the settings folder may not exist yet.</summary>
    public static Task<string?> OpenFolderAsync(string folder) => Task.Run(() =>
    {
        try { Directory.CreateDirectory(folder); }
        catch (Exception ex) { return $"Could not open the folder {folder}: {ex.Message}"; }

        return Start(folder);
    });

    /// <summary>Adds https:// to an address written without a scheme, so the shell opens a browser.</summary>
    public static string WebAddress(string address) =>
        address.Contains("://", StringComparison.Ordinal) ? address : "https://" + address;

    static string? Start(string target)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true });
            return null;
        }
        catch (Exception ex)
        {
            return $"Could not open {target}: {ex.Message}";
        }
    }
}
