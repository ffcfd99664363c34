/*
 * Captures a screen rectangle with GDI on a background thread at a fixed rate. Each tick reads the
 * region from the provider, blits the screen into a memory DIB owned by that thread, optionally
 * draws the cursor, then copies the bits into a back buffer that is swapped with the ready buffer
 * under a lock. TryCopyLatest hands the ready buffer over by swapping, so the consumer never
 * copies pixels. Dispose stops the loop, which frees the GDI objects on its way out.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using ScreenRecorder.Native;

namespace ScreenRecorder.Capture;

/// <summary>
/// Compatibility frame source built on GDI <c>BitBlt</c>. It runs on a timed
/// loop rather than being event driven, because <c>BitBlt</c> has no
/// frame-arrival notification.
/// </summary>
public sealed class GdiFrameSource : IFrameSource
{
    private const int SrcCopy = 0x00CC0020;
    private const int CaptureBlt = 0x40000000;
    private const int CursorShowing = 1;
    private const int DiNormal = 3;

    private readonly Func<Rectangle> _regionProvider;
    private readonly int _frameRate;
    private readonly bool _drawCursor;
    private readonly object _sync = new();

    /// <summary>
    /// The capture thread fills _back, and _ready holds the newest finished frame. _readyIsFresh
    /// records whether that frame has been handed out yet, and the two buffers are swapped only
    /// under _sync.
    /// </summary>
    private FrameBuffer _back = new();
    private FrameBuffer _ready = new();
    private bool _readyIsFresh;
    private Thread? _thread;
    private volatile bool _running;

    // GDI resources owned by the capture thread.
    private nint _memoryDc;
    private nint _dibSection;
    private nint _previousBitmap;
    private nint _dibBits;
    private int _dibWidth, _dibHeight;

    public GdiFrameSource(Func<Rectangle> regionProvider, int frameRate, bool drawCursor, string description)
    {
        _regionProvider = regionProvider;
        _frameRate = frameRate;
        _drawCursor = drawCursor;
        Description = description;

        // The provider is called once here so that Width and Height are at least 1 before any
        // frame exists.
        var first = regionProvider();
        Width = Math.Max(1, first.Width);
        Height = Math.Max(1, first.Height);
        SurfaceOrigin = first.Location;
    }

    public int Width { get; private set; }
    public int Height { get; private set; }
    public Point SurfaceOrigin { get; private set; }
    public string Description { get; }
    public bool HasFrame { get; private set; }

    public void Start()
    {
        _running = true;
        _thread = new Thread(CaptureLoop)
        {
            IsBackground = true,
            Name = "GDI capture",
            Priority = ThreadPriority.AboveNormal
        };
        _thread.Start();
    }

    private void CaptureLoop()
    {
        var stopwatch = Stopwatch.StartNew();
        // Deadlines are absolute: frame n is due n intervals after the stopwatch started, so one
        // slow capture does not shift later frames. At 30 fps the interval is 33.3 ms.
        var interval = 1000.0 / _frameRate;
        var frames = 0L;

        while (_running)
        {
            try
            {
                CaptureOnce();
            }
            catch (Exception)
            {
                // A failed capture should not kill the loop; the next tick tries again.
            }

            frames++;
            var wait = (int)(frames * interval - stopwatch.Elapsed.TotalMilliseconds);
            if (wait > 0)
                Thread.Sleep(wait);
            else if (wait < -interval * 4)
            {
                // We fell badly behind; reset the clock instead of trying to
                // "catch up" with a burst.
                stopwatch.Restart();
                frames = 0;
            }
        }

        // This runs on the capture thread, the same thread that created the DIB and the memory DC.
        ReleaseGdi();
    }

    private void CaptureOnce()
    {
        var region = _regionProvider();
        // A zero or negative size skips the tick without publishing, so the previous ready frame
        // stays in place.
        if (region.Width <= 0 || region.Height <= 0)
            return;

        SurfaceOrigin = region.Location;
        EnsureDib(region.Width, region.Height);

        var screenDc = NativeMethods.GetDC(nint.Zero);
        if (screenDc == 0)
            return;
        try
        {
            if (!NativeMethods.BitBlt(_memoryDc, 0, 0, region.Width, region.Height,
                    screenDc, region.X, region.Y, SrcCopy | CaptureBlt))
            {
                return;
            }
        }
        finally
        {
            NativeMethods.ReleaseDC(nint.Zero, screenDc);
        }

        if (_drawCursor)
            DrawCursor(region);

        // Copy into the back buffer, then make it the ready buffer atomically.
        _back.EnsureSize(region.Width, region.Height);
        // The DIB is 32 bits per pixel, so its rows carry no padding and its byte count equals the
        // back buffer's ByteLength for the same region.
        Marshal.Copy(_dibBits, _back.Data, 0, _back.ByteLength);
        _back.HasContent = true;
        Width = region.Width;
        Height = region.Height;

        // Swapping rather than copying keeps the lock short; the old ready buffer becomes the next
        // back buffer.
        lock (_sync)
        {
            (_ready, _back) = (_back, _ready);
            _readyIsFresh = true;
        }
        HasFrame = true;
    }

    private void DrawCursor(Rectangle region)
    {
        var cursorInfo = new NativeMethods.CURSORINFO { cbSize = Marshal.SizeOf<NativeMethods.CURSORINFO>() };
        if (!NativeMethods.GetCursorInfo(ref cursorInfo))
            return;
        if ((cursorInfo.flags & CursorShowing) == 0)
            return;

        var icon = NativeMethods.CopyIcon(cursorInfo.hCursor);
        if (icon == 0)
            return;
        try
        {
            if (!NativeMethods.GetIconInfo(icon, out var iconInfo))
                return;
            try
            {
                // The hotspot lands on the pointer: a pointer at (500,300), a region origin of
                // (400,200) and a hotspot of (10,10) draw the icon at (90,90).
                var x = cursorInfo.ptScreenPos.X - region.X - iconInfo.xHotspot;
                var y = cursorInfo.ptScreenPos.Y - region.Y - iconInfo.yHotspot;
                NativeMethods.DrawIconEx(_memoryDc, x, y, icon, 0, 0, 0, 0, DiNormal);
            }
            finally
            {
                // GetIconInfo creates these bitmaps for the caller, so they are deleted here even
                // when drawing fails.
                if (iconInfo.hbmColor != 0) NativeMethods.DeleteObject(iconInfo.hbmColor);
                if (iconInfo.hbmMask != 0) NativeMethods.DeleteObject(iconInfo.hbmMask);
            }
        }
        finally
        {
            NativeMethods.DestroyIcon(icon);
        }
    }

    private void EnsureDib(int width, int height)
    {
        // A DIB of matching size is reused; any size change tears down the old objects and builds
        // new ones.
        if (_dibSection != 0 && _dibWidth == width && _dibHeight == height)
            return;

        ReleaseGdi();

        var screenDc = NativeMethods.GetDC(nint.Zero);
        try
        {
            _memoryDc = NativeMethods.CreateCompatibleDC(screenDc);

            // Negative height = top-down DIB, so rows line up with the recorder's
            // BGRA layout (row 0 is the top of the picture).
            var info = new NativeMethods.BITMAPINFOHEADER
            {
                biSize = (uint)Marshal.SizeOf<NativeMethods.BITMAPINFOHEADER>(),
                biWidth = width,
                biHeight = -height,
                biPlanes = 1,
                biBitCount = 32,
                biCompression = 0
            };

            _dibSection = NativeMethods.CreateDIBSection(screenDc, ref info, 0, out _dibBits, nint.Zero, 0);
            // The bitmap the DC held before is kept so that ReleaseGdi can select it back before
            // deleting the DIB, because GDI does not delete a bitmap that is still selected into a
            // DC.
            _previousBitmap = NativeMethods.SelectObject(_memoryDc, _dibSection);
            _dibWidth = width;
            _dibHeight = height;
        }
        finally
        {
            NativeMethods.ReleaseDC(nint.Zero, screenDc);
        }
    }

    private void ReleaseGdi()
    {
        if (_memoryDc != 0 && _previousBitmap != 0)
            NativeMethods.SelectObject(_memoryDc, _previousBitmap);
        if (_dibSection != 0)
            NativeMethods.DeleteObject(_dibSection);
        if (_memoryDc != 0)
            NativeMethods.DeleteDC(_memoryDc);

        // Zeroing the handles makes a repeat call do nothing and makes EnsureDib rebuild on the
        // next capture.
        _dibSection = _memoryDc = _previousBitmap = _dibBits = 0;
        _dibWidth = _dibHeight = 0;
    }

    public bool TryCopyLatest(FrameBuffer destination)
    {
        lock (_sync)
        {
            // This returns false when nothing new has been published since the last successful
            // call, so the same frame is not handed out twice.
            if (!_readyIsFresh || !_ready.HasContent)
                return false;

            // The caller receives the frame's array and gives up its own, which later becomes a
            // back buffer, so the caller must not keep references to its old Data.
            destination.SwapWith(_ready);
            _readyIsFresh = false;
            return true;
        }
    }

    public void Dispose()
    {
        // The loop sees the cleared flag before its next tick and then releases its GDI objects;
        // Join waits up to one second for that.
        _running = false;
        _thread?.Join(1000);
        _thread = null;
    }
}
