using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using System.Numerics;
using Avalonia;

internal abstract class ImagePool<TImage> : IAsyncDisposable
    where TImage : class, ISwapchainImage
{
    private readonly ICompositionGpuInterop _interop;
    private readonly CompositionDrawingSurface _drawingSurface;

    protected abstract TImage CreateImage(PixelSize size);

    protected ICompositionGpuInterop GpuInterop => _interop;
    protected CompositionDrawingSurface DrawingSurface => _drawingSurface;

    private readonly List<TImage> _swapchains = [];

    public ImagePool(ICompositionGpuInterop interop, CompositionDrawingSurface drawingSurface)
    {
        _interop = interop;
        _drawingSurface = drawingSurface;
    }

    /// <summary>
    /// A faulted present means the image can never be reused, so it is dropped from the pool.
    /// </summary>
    static private bool IsUploadTaskFaulted(TImage swapchainImage)
        => swapchainImage.PresentTask?.IsFaulted ?? false;

    /// <summary>
    /// A present that is still running, or one that was cancelled, counts as busy, so that image is
    /// neither reused nor removed.
    /// </summary>
    static private bool IsUploadTaskFinished(TImage swapchainImage)
        => swapchainImage.PresentTask is null || swapchainImage.PresentTask.Status == TaskStatus.RanToCompletion;

    /// <summary>
    /// This function finds a free swapchain image with the specified size that can be reused.
    /// </summary>
    /// <remarks>
    /// If no matching was found it returns null.
    /// </remarks>
    private TImage? FindFreeSwapchainImageBySize(PixelSize size)
    {
        TImage? match = null;
        bool foundMultiple = false;

        // WARN: Going in reverse order, because we are deleting in this loop
        for (int i = _swapchains.Count - 1; i >= 0; i--)
        {
            TImage swapchainImage = _swapchains[i];

            // Despite its name, this is true when the image is free, meaning its present has
            // finished.
            bool uploading = IsUploadTaskFinished(swapchainImage);
            bool compatible = swapchainImage.Size == size;

            // Delete faulted uploads
            if (IsUploadTaskFaulted(swapchainImage) || (!compatible && uploading))
            {
                // The dispose is fire-and-forget; the image leaves the pool at once, while its
                // cleanup waits for any pending present.
                swapchainImage.DisposeAsync();
                _swapchains.RemoveAt(i);
            }

            // A faulted image already removed above can still match here when its size fits, since
            // a faulted task is not RanToCompletion; this cannot happen, because the finished
            // check excludes faults.
            if (compatible && uploading)
            {
                // If we already have one, process a second match later
                if (match is null)
                    match = swapchainImage;
                else
                    foundMultiple = true;
            }
        }

        // An image is reused only when another free image with the same size stays in the pool
        if (!foundMultiple)
            return null;

        return match;
    }

    protected void AcquireImage(PixelSize size, out TImage swapchainImage)
    {
        // A null result makes a new image, so the pool grows until two free images of that size
        // exist.
        TImage? image = FindFreeSwapchainImageBySize(size);
        image ??= CreateImage(size);

        // BeginDraw waits on the keyed mutex before the image leaves the pool, so drawing never
        // overlaps the compositor's read.
        image.BeginDraw();
        _swapchains.Remove(image);

        swapchainImage = image;
    }

    protected void PresentImage(TImage image)
    {
        image.Present();
        _swapchains.Add(image);
    }

    /// <summary>
    /// Images currently being drawn are not in the list and so are not released here.
    /// </summary>
    public void ReleaseImages()
    {
        foreach (var swapchainImage in _swapchains)
            swapchainImage.ReleaseResources();
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var swapchainImage in _swapchains)
        {
            await swapchainImage.DisposeAsync();
        }
    }
}
