/*
 * Reaches AppKit through the Objective-C runtime to give an Avalonia window on macOS a native
 * unified toolbar and to show or hide it. Both methods need the window's native NSWindow handle
 * and return false or do nothing when it is absent. SetToolbarVisible acts only on a toolbar that
 * is already installed, for example one set up by ApplyUnifiedToolbar.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Controls;
using Avalonia.Platform;

namespace Brinelor.Desktop.App.Services;

[SupportedOSPlatform("macos")]
internal static class MacWindowChrome
{
    private const string ObjCLibrary="/usr/lib/libobjc.A.dylib";
    /// <summary>
    /// These are raw NSWindowToolbarStyle values passed to setToolbarStyle: (unified and unified
    /// compact).
    /// </summary>
    private const long ToolbarStyleUnified=3;
    private const long ToolbarStyleUnifiedCompact=4;

    public static bool ApplyUnifiedToolbar(Window window,bool compact)
    {
        ArgumentNullException.ThrowIfNull(window);

        // Returns false when there is no platform handle, when the handle is not a macOS one, or
        // when its NSWindow is 0.
        if(window.TryGetPlatformHandle() is not IMacOSTopLevelPlatformHandle { NSWindow: not 0 } handle)
        {
            return false;
        }

        var nsWindow=handle.NSWindow;
        // Performs the equivalent of [[NSToolbar alloc] init], so this code owns the returned
        // reference until the release below.
        var allocated=SendPointer(SendPointer(objc_getClass("NSToolbar"),sel_registerName("alloc")),
            sel_registerName("init"));
        if(allocated==IntPtr.Zero)
        {
            return false;
        }

        // Hides the separator line under the toolbar before the toolbar is installed on the
        // window.
        SendBoolArgument(allocated,sel_registerName("setShowsBaselineSeparator:"),false);
        SendPointerArgument(nsWindow,sel_registerName("setToolbar:"),allocated);
        // A compact toolbar sends style 4; otherwise it sends 3.
        SendLongArgument(nsWindow,sel_registerName("setToolbarStyle:"),
            compact?ToolbarStyleUnifiedCompact:ToolbarStyleUnified);

        // NSWindow retains the installed toolbar. Releasing the alloc/init
        // reference leaves the toolbar owned by the window only.
        SendPointer(allocated,sel_registerName("release"));
        return true;
    }

    public static void SetToolbarVisible(Window window,bool visible)
    {
        ArgumentNullException.ThrowIfNull(window);
        if(window.TryGetPlatformHandle() is not IMacOSTopLevelPlatformHandle
            { NSWindow: not 0 } handle)
        {
            return;
        }

        // Reads the window's current toolbar; a nil result means none is installed, so no message
        // is sent.
        var toolbar=SendPointer(handle.NSWindow,sel_registerName("toolbar"));
        if(toolbar!=IntPtr.Zero)
        {
            SendBoolArgument(toolbar,sel_registerName("setVisible:"),visible);
        }
    }

    [DllImport(ObjCLibrary)]
    private static extern IntPtr objc_getClass(string name);

    [DllImport(ObjCLibrary)]
    private static extern IntPtr sel_registerName(string name);

    /// <summary>
    /// Each Send* method binds the same objc_msgSend entry point with a different managed
    /// signature, so every call must use the overload whose argument type matches the selector's
    /// parameter.
    /// </summary>
    [DllImport(ObjCLibrary,EntryPoint="objc_msgSend")]
    private static extern IntPtr SendPointer(IntPtr receiver,IntPtr selector);

    [DllImport(ObjCLibrary,EntryPoint="objc_msgSend")]
    private static extern void SendPointerArgument(IntPtr receiver,IntPtr selector,IntPtr value);

    [DllImport(ObjCLibrary,EntryPoint="objc_msgSend")]
    private static extern void SendLongArgument(IntPtr receiver,IntPtr selector,long value);

    /// <summary>
    /// BOOL is one byte in the Objective-C ABI, so the value is marshalled as I1 rather than the
    /// default four-byte bool.
    /// </summary>
    [DllImport(ObjCLibrary,EntryPoint="objc_msgSend")]
    private static extern void SendBoolArgument(IntPtr receiver,IntPtr selector,
        [MarshalAs(UnmanagedType.I1)] bool value);
}
