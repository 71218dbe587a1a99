// STAND-IN for the native video view of the PS5 Remote Play bridge library (the native renderer
// a capture card can hand its frames to, reached through RemotePlayDiscovery). The library cannot
// be had here, so there is never a view: these members do nothing and report no statistics, and
// CaptureCardSource keeps raising OnFrameAvailable / serving snapshots itself.
using System;

namespace App.LiveSession;

public static partial class RemotePlayDiscovery
{
    /// <summary>Resizes a native view (no view exists here: does nothing).</summary>
    internal static void ResizeNativeView(IntPtr view, int width, int height)
    {
    }

    /// <summary>Sets a native view's scaling mode 0..2 (no view exists here: does nothing).</summary>
    internal static void SetNativeViewMode(IntPtr view, int mode)
    {
    }

    /// <summary>Reads a native view's statistics; false, as no view exists here.</summary>
    internal static bool TryGetNativeViewStats(IntPtr view, out ulong frameCount, out bool isActive, out string statusText)
    {
        frameCount = 0;
        isActive = false;
        statusText = string.Empty;
        return false;
    }

    /// <summary>Frees a native view (no view exists here: does nothing).</summary>
    internal static void FreeNativeView(IntPtr view)
    {
    }

    /// <summary>Hands one raw frame to a native view (no view exists here: drops it).</summary>
    internal static unsafe void DeliverFrameToNativeView(IntPtr view, int layout, byte* data, int byteCount, int width, int height, ulong sequence)
    {
    }
}
