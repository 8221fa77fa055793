/*
 * Adds DirectX 11 images and a strict begin/end order to the generic pool: BeginDraw takes an
 * image of the requested size from the pool and marks it current, and EndDraw presents that image
 * and returns it to the pool.
 */
using Avalonia;
using Avalonia.Rendering.Composition;

internal class D3D11ImagePool : ImagePool<D3D11SwapchainImage>
{
    private readonly D3D11Device _d3d11Device;
    private D3D11SwapchainImage? _current;

    public D3D11ImagePool(D3D11Device d3d11Device, ICompositionGpuInterop interop, CompositionDrawingSurface drawingSurface)
        : base(interop, drawingSurface)
    {
        _d3d11Device = d3d11Device;
    }

    protected override D3D11SwapchainImage CreateImage(PixelSize size)
    {
        return new D3D11SwapchainImage(_d3d11Device, size, GpuInterop, DrawingSurface);
    }

    /// <summary>
    /// Only one image can be out at a time. A second BeginDraw without EndDraw throws and leaves
    /// the current image as it is.
    /// </summary>
    public void BeginDraw(PixelSize size, out D3D11SwapchainImage swapchainImage)
    {
        if (_current != null)
            throw new InvalidOperationException("Cannot call another BeginDraw before the EndDraw is called");

        AcquireImage(size, out swapchainImage);
        _current = swapchainImage;
    }

    public void EndDraw()
    {
        if (_current == null)
            throw new InvalidOperationException("Cannot call EndDraw because BeginDraw was not called");

        PresentImage(_current);
        _current = null;
    }
}
