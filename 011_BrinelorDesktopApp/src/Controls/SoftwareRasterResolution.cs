/*
 * Turns a control size and render scale into a raster size in pixels plus the scale used,
 * shrinking it while interacting with heavy models.
 */
namespace Brinelor.Desktop.App.Controls;

internal readonly record struct SoftwareRasterResolution(int Width, int Height, double Scale)
{
    internal static SoftwareRasterResolution CreateForModel(
        double width,double height,double renderScale,int triangles,bool reducedGeometry,
        bool interacting)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(triangles);
        // Only interaction with 50,000 or more triangles reduces resolution: to a quarter for
        // reduced geometry or 250,000 or more triangles, otherwise to half. Example: 1000×600 at
        // render scale 2 with 100,000 triangles gives scale 1 and 1000×600.
        return Create(width,height,renderScale,interacting && triangles >= 50_000,
            reducedGeometry || triangles >= 250_000 ? .25 : .5);
    }

    internal static SoftwareRasterResolution Create(
        double width,double height,double renderScale,bool reduced,double interactionScale=.5)
    {
        if(!double.IsFinite(width)||width<0||!double.IsFinite(height)||height<0||
           !double.IsFinite(renderScale)||renderScale<=0)
            throw new ArgumentOutOfRangeException(nameof(renderScale));
        if(!double.IsFinite(interactionScale)||interactionScale<=0||interactionScale>1)
            throw new ArgumentOutOfRangeException(nameof(interactionScale));
        var finalScale=renderScale*(reduced ? interactionScale : 1);
        // Each side is rounded up and kept at least 1; in the checked context a side too large for
        // int throws OverflowException.
        return checked(new SoftwareRasterResolution(
            Math.Max(1,(int)Math.Ceiling(width*finalScale)),
            Math.Max(1,(int)Math.Ceiling(height*finalScale)),
            finalScale));
    }
}
