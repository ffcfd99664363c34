/*
 * Turns raw window and monitor handles and DXGI device pointers into C#/WinRT projected types for
 * Windows.Graphics.Capture, and pulls a native texture pointer back out of a captured surface.
 * Capture items come from the GraphicsCaptureItem activation factory, reached through an HSTRING
 * class name and RoGetActivationFactory, then cast to the interop interface. Each raw pointer
 * these native calls hand back is released here once the projection or runtime wrapper holds its
 * own reference, except the texture pointer, which goes to the caller.
 */
using System;
using System.Runtime.InteropServices;
using WinRT;

namespace ScreenRecorder.Capture;

public static class WinRtCaptureInterop
{
    private static readonly Guid GraphicsCaptureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private static readonly Guid Texture2DIid = new("6F15AAF2-D208-4E89-9AB4-489535D34F9C");
    private static readonly Guid ActivationFactoryIid = new("00000035-0000-0000-C000-000000000046");

    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string sourceString, int length, out nint hstring);

    [DllImport("combase.dll")]
    private static extern int WindowsDeleteString(nint hstring);

    [DllImport("combase.dll")]
    private static extern int RoGetActivationFactory(nint activatableClassId, ref Guid iid, out nint factory);

    /// <summary>
    /// COM dispatches by vtable slot, so these methods must keep this declaration order; reordering
    /// would call the wrong native method.
    /// </summary>
    [ComImport]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        nint CreateForWindow([In] nint window, [In] ref Guid iid);
        nint CreateForMonitor([In] nint monitor, [In] ref Guid iid);
    }

    /// <summary>
    /// The factory is fetched again on every call, not cached.
    /// </summary>
    private static IGraphicsCaptureItemInterop GetItemFactory()
    {
        const string className = "Windows.Graphics.Capture.GraphicsCaptureItem";
        // The HSTRING is created before the try so the finally frees it even when activation
        // fails.
        Marshal.ThrowExceptionForHR(WindowsCreateString(className, className.Length, out var classNameHandle));
        try
        {
            var iid = ActivationFactoryIid;
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(classNameHandle, ref iid, out var factoryPtr));
            // The runtime callable wrapper takes its own reference, so releasing factoryPtr only
            // drops the one RoGetActivationFactory handed out.
            try { return (IGraphicsCaptureItemInterop)Marshal.GetObjectForIUnknown(factoryPtr); }
            finally { Marshal.Release(factoryPtr); }
        }
        finally { WindowsDeleteString(classNameHandle); }
    }

    public static Windows.Graphics.Capture.GraphicsCaptureItem CreateItemForWindow(nint hwnd)
    {
        var iid = GraphicsCaptureItemIid;
        return FromAbiAndRelease(GetItemFactory().CreateForWindow(hwnd, ref iid));
    }

    public static Windows.Graphics.Capture.GraphicsCaptureItem CreateItemForMonitor(nint hmonitor)
    {
        var iid = GraphicsCaptureItemIid;
        return FromAbiAndRelease(GetItemFactory().CreateForMonitor(hmonitor, ref iid));
    }

    private static Windows.Graphics.Capture.GraphicsCaptureItem FromAbiAndRelease(nint itemPtr)
    {
        // Releases the reference returned by CreateForWindow or CreateForMonitor; the projected
        // item keeps its own.
        try { return MarshalInspectable<Windows.Graphics.Capture.GraphicsCaptureItem>.FromAbi(itemPtr); }
        finally { Marshal.Release(itemPtr); }
    }

    /// <summary>
    /// The caller keeps ownership of dxgiDevicePointer; only the returned graphics device pointer
    /// is released here.
    /// </summary>
    public static Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice CreateDirect3DDevice(nint dxgiDevicePointer)
    {
        Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevicePointer, out var graphicsPtr));
        try
        {
            return MarshalInterface<Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice>.FromAbi(graphicsPtr);
        }
        finally
        {
            Marshal.Release(graphicsPtr);
        }
    }

    [DllImport("d3d11.dll", SetLastError = true)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    /// <summary>
    /// The returned texture pointer is not released here, so the caller owns that reference and
    /// must release it.
    /// </summary>
    public static nint GetTexturePointer(Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface surface)
    {
        // As queries the projected surface for the native access interface declared below.
        var access = surface.As<IDirect3DDxgiInterfaceAccess>();
        var iid = Texture2DIid;
        return access.GetInterface(ref iid);
    }

    [ComImport]
    [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        nint GetInterface([In] ref Guid iid);
    }
}
