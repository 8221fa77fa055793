/*
 * Derives a plate's two 2D domains from its outer shape: the full face O and an allowed region
 * shrunk inward by the margin. An invalid outer gives a result marked not Ok with both domains
 * empty.
 */
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>切割面几何：整面 O 与收边后的允许区。</summary>
public sealed record StencilFaceResult(
    StencilOuterResult Outer,
    bool Ok,
    Paths64 O,
    Paths64 Allowed,
    double Margin);

public static class StencilFace
{
    public static StencilFaceResult Domains(StencilSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        return Domains(StencilOuter.Evaluate(spec.Outer), spec.Plate.Margin);
    }

    /// <summary>两个域：整面 O 与按边距内收的允许区。</summary>
    public static StencilFaceResult Domains(StencilOuterResult outer, double margin)
    {
        ArgumentNullException.ThrowIfNull(outer);
        if (!outer.IsValid)
        {
            return new StencilFaceResult(outer, false, [], [], margin);
        }
        // The inset applies only to a finite margin above 1e-12; zero, negative, NaN or infinite
        // margins leave the allowed region equal to the full face.
        var allowed = margin > 1e-12 && double.IsFinite(margin)
            ? StencilGeometryCache.Offset(outer.Region, -margin)
            : outer.Region;
        return new StencilFaceResult(outer, true, outer.Region, allowed, margin);
    }
}
