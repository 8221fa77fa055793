/*
 * Resolves a stencil's outer profile by passing the spec to the HandStamp outer resolver and
 * reshaping its output into a stencil result. Evaluate copies the spec's fields, including the
 * optional SVG and drawing rings, into a HandStampOuterInput. It passes the geometry outputs
 * through unchanged and converts each diagnostic through Map. Map picks a level string and builds
 * the message with Text, which hands overlap diagnostics to Overlap. The issue list holds every
 * non-spike diagnostic first, followed by at most three spike diagnostics.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>F31 outer profile evaluation.</summary>
///
/// <remarks>Reuses the HandStamp resolver rather than a second contour model.</remarks>
public static class StencilOuter
{
    public static StencilOuterResult Evaluate(StencilOuterSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Svg and Drawing may be null; the null-conditional access then passes null rings and
        // resource instead of throwing.
        var result = HandStampOuter.Evaluate(new HandStampOuterInput
        {
            Source = spec.Source,
            Shape = spec.LibraryKey,
            Width = spec.W,
            Height = spec.H,
            CornerRadius = spec.CornerRadius,
            Length = spec.L,
            Rotation = spec.Rotation,
            SvgRings = spec.Svg?.Rings,
            SvgResource = spec.Svg?.Resource,
            DrawRings = spec.Drawing?.Rings,
            DrawIds = spec.DrawIds,
        });
        return new StencilOuterResult
        {
            Source = result.Source,
            Key = result.Key,
            RawRings = result.RawRings,
            Region = result.Region,
            Pieces = result.Pieces,
            Scale = result.Scale,
            EffectiveCornerRadius = result.EffectiveCornerRadius,
            CrossingCount = result.CrossingCount,
            Issues = [.. result.Diagnostics.Where(d => d.Code != "spike").Select(Map),
                .. result.Diagnostics.Where(d => d.Code == "spike").Take(3).Select(Map)],
        };
    }

    /// <summary>
    /// Any level other than Error or Warning becomes "info". Every issue carries the fixed string
    /// "o.src" and keeps the diagnostic's position and area.
    /// </summary>
    private static StencilIssue Map(HandStampDiagnostic d) =>
        new(d.Code, d.Level switch
        {
            HandStampDiagnosticLevel.Error => "error",
            HandStampDiagnosticLevel.Warning => "warn",
            _ => "info",
        }, Text(d), "o.src", d.At)
        { Area = d.Area };

    /// <summary>
    /// Missing coordinates, angles or lengths become NaN before rounding with R, using the digit
    /// counts shown. A missing count defaults to 1 for self-crossings and 2 for multiple outers.
    /// Unrecognised codes fall back to the outerNone phrase, using its ".src" variant when Detail
    /// is "o.src".
    /// </summary>
    private static string Text(HandStampDiagnostic d) => d.Code switch
    {
        "outerSelfX" => StencilParameterResolver.Phrase("outerSelfX",
            d.Count ?? 1,
            StencilParameterResolver.R(d.At?.X ?? double.NaN, 2),
            StencilParameterResolver.R(d.At?.Y ?? double.NaN, 2)),
        "outerMulti" => StencilParameterResolver.Phrase("outerMulti", d.Count ?? 2),
        "outerHoles" => StencilParameterResolver.Phrase("outerHoles"),
        "outerOverlap" => Overlap(d),
        "spike" => StencilParameterResolver.Phrase("spike",
            StencilParameterResolver.R(d.At?.X ?? double.NaN, 2),
            StencilParameterResolver.R(d.At?.Y ?? double.NaN, 2),
            StencilParameterResolver.R(d.Angle ?? double.NaN, 1),
            StencilParameterResolver.R(d.Length ?? double.NaN, 3)),
        "libMissing" => StencilParameterResolver.Phrase("libMissing", d.Subject ?? ""),
        "srcMissing" => StencilParameterResolver.Phrase("srcMissing"),
        _ => StencilParameterResolver.Phrase(d.Detail == "o.src" ? "outerNone.src" : "outerNone"),
    };

    private static string Overlap(HandStampDiagnostic d)
    {
        // The count suffix is added only when Count exceeds 1, so a null Count or a Count of 1
        // leaves it empty. Nested overlaps use the inside phrase, which has no area argument.
        string also = d.Count is > 1 ? StencilParameterResolver.Phrase("outerOverlap.count", d.Count!.Value) : "";
        return d.Nested is true
            ? StencilParameterResolver.Phrase("outerOverlap.inside", d.First, d.Second, also)
            : StencilParameterResolver.Phrase("outerOverlap", d.First, d.Second,
                StencilParameterResolver.R(d.Area ?? double.NaN, 2), also);
    }
}
