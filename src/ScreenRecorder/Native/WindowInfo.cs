using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace ScreenRecorder.Native;

/// <summary>
/// A top-level window another program shows, so the region selector can snap to it and a
/// window capture can follow it as it moves.
/// </summary>
public sealed class WindowInfo
{
    public required nint Handle { get; init; }
    public required string Title { get; init; }
    public required string ProcessName { get; init; }

    /// <summary>
    /// The frame as the user sees it, in screen pixels. DWM's extended frame bounds leave out the
    /// invisible resize borders that GetWindowRect counts since Windows 10, so a snapped area does
    /// not take in a strip of the desktop. Empty once the window is gone.
    /// </summary>
    public Rectangle GetBounds()
    {
        if (NativeMethods.DwmGetWindowAttribute(Handle, NativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS,
                out NativeMethods.RECT r, Marshal.SizeOf<NativeMethods.RECT>()) != 0
            && !NativeMethods.GetWindowRect(Handle, out r))
        {
            return Rectangle.Empty;
        }
        return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
    }

    /// <summary>
    /// Visible, titled top-level windows of other processes, topmost first (EnumWindows gives
    /// them in z-order), so the first one holding the pointer is the one the user sees there.
    /// Cloaked windows (other virtual desktops, suspended store apps) and minimised ones are
    /// skipped: they report as visible but are not on screen.
    /// </summary>
    public static IEnumerable<WindowInfo> InZOrder(int excludeProcessId)
    {
        var handles = new List<nint>();
        NativeMethods.EnumWindows((hWnd, _) => { handles.Add(hWnd); return true; }, 0);

        var names = new Dictionary<uint, string>();
        var result = new List<WindowInfo>();
        foreach (var hWnd in handles)
        {
            if (!NativeMethods.IsWindowVisible(hWnd) || NativeMethods.IsIconic(hWnd)) continue;
            NativeMethods.GetWindowThreadProcessId(hWnd, out uint pid);
            if (pid == (uint)excludeProcessId) continue;
            if (NativeMethods.DwmGetWindowAttribute(hWnd, NativeMethods.DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0
                && cloaked != 0) continue;

            int length = NativeMethods.GetWindowTextLength(hWnd);
            if (length == 0) continue;
            var title = new StringBuilder(length + 1);
            NativeMethods.GetWindowText(hWnd, title, title.Capacity);
            if (string.IsNullOrWhiteSpace(title.ToString())) continue;

            if (!names.TryGetValue(pid, out var processName))
            {
                try
                {
                    using var process = Process.GetProcessById((int)pid);
                    processName = process.ProcessName;
                }
                catch (Exception) { processName = ""; } // exited meanwhile, or not ours to open
                names[pid] = processName;
            }

            result.Add(new WindowInfo { Handle = hWnd, Title = title.ToString(), ProcessName = processName });
        }
        return result;
    }
}
