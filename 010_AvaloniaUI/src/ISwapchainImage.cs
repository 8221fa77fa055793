/*
 * Defines what the image pool relies on: a fixed pixel size, BeginDraw before rendering, Present
 * afterwards, and a PresentTask whose state tells the pool when an image can be reused or must be
 * dropped.
 */
using System.Runtime.InteropServices.Marshalling;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using Avalonia;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using SkiaSharp;
using PlatformGraphicsExternalImageProperties = Avalonia.Platform.PlatformGraphicsExternalImageProperties;

internal interface ISwapchainImage : IAsyncDisposable
{
    public PixelSize Size { get; }
    public Task? PresentTask { get; }
    public void BeginDraw();
    public void Present();
    public void ReleaseResources();
}
