using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>Runs one part through the outline pipeline hand-stamp already owns.</summary>
public static class EmbossToolOuter
{
    /// <summary>
    /// Resolves the outer outline through the hand-stamp pipeline and maps its diagnostics to issues,
    /// keeping at most three spike warnings.
    /// </summary>
    public static EmbossToolOuterResult Evaluate(EmbossToolOuterSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Every input field is passed through unchanged; the hand-stamp pipeline resolves the
        // source, so this type adds no outline rules of its own.
        var r = HandStampOuter.Evaluate(new HandStampOuterInput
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
        // Non-spike diagnostics keep their order and come first; spike warnings follow, capped at
        // the first three, so a jagged outline cannot bury the other issues.
        return new EmbossToolOuterResult
        {
            Source = r.Source,
            Key = r.Key,
            RawRings = r.RawRings,
            Region = r.Region,
            Pieces = r.Pieces,
            Scale = r.Scale,
            EffectiveCornerRadius = r.EffectiveCornerRadius,
            CrossingCount = r.CrossingCount,
            Issues = [.. r.Diagnostics.Where(d => d.Code != "spike").Select(Map),
                .. r.Diagnostics.Where(d => d.Code == "spike").Take(3).Select(Map)],
        };
    }

    /// <summary>Overlapping pairs among the drawn rings; empty when nothing is drawn.</summary>
    public static IReadOnlyList<CookieCutterRingOverlap> DrawOverlaps(CookieCutterDrawing? drawing)
        => drawing == null
            ? []
            : CookieCutterOuter.DrawOverlaps(drawing.Rings, EmbossToolParameterResolver.DrawIds(drawing));

    /// <summary>Merges the selected drawn ring with the rings it overlaps.</summary>
    public static CookieCutterMergeResult MergeRings(CookieCutterDrawing drawing, string selectedId)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(selectedId);
        // Ids come from the same resolver as DrawOverlaps, so the selected id is matched against
        // the ids the overlaps reported.
        return CookieCutterOuter.MergeRings(drawing.Rings, EmbossToolParameterResolver.DrawIds(drawing), selectedId);
    }

    /// <summary>Maps a hand-stamp diagnostic to an issue on the outer source slot.</summary>
    private static EmbossToolIssue Map(HandStampDiagnostic d)
    {
        // Any level other than Error or Warning, including levels added later, reads as "info".
        var level = d.Level switch { HandStampDiagnosticLevel.Error => "error", HandStampDiagnosticLevel.Warning => "warn", _ => "info" };
        // Every issue is attached to the "o.src" slot whatever its code; area and count are
        // carried over unchanged.
        return new EmbossToolIssue(d.Code, level, Text(d), "o.src", d.At) { Area = d.Area, Count = d.Count };
    }

    /// <summary>Phrase for a diagnostic; unknown codes read as a missing outer.</summary>
    private static string Text(HandStampDiagnostic d) => d.Code switch
    {
        "outerSelfX" => EmbossToolParameterResolver.Phrase("outerSelfX", d.Count ?? 1,
            EmbossToolParameterResolver.R(d.At?.X ?? double.NaN, 2), EmbossToolParameterResolver.R(d.At?.Y ?? double.NaN, 2)),
        "outerMulti" => EmbossToolParameterResolver.Phrase("outerMulti", d.Count ?? 2),
        "outerHoles" => EmbossToolParameterResolver.Phrase("outerHoles"),
        "outerOverlap" => Overlap(d),
        "spike" => EmbossToolParameterResolver.Phrase("spike",
            EmbossToolParameterResolver.R(d.At?.X ?? double.NaN, 2), EmbossToolParameterResolver.R(d.At?.Y ?? double.NaN, 2),
            EmbossToolParameterResolver.R(d.Angle ?? double.NaN, 1), EmbossToolParameterResolver.R(d.Length ?? double.NaN, 3)),
        "libMissing" => EmbossToolParameterResolver.Phrase("libMissing", d.Subject ?? ""),
        "srcMissing" => EmbossToolParameterResolver.Phrase("srcMissing"),
        _ => EmbossToolParameterResolver.Phrase(d.Detail == "o.src" ? "outerNone.src" : "outerNone"),
    };

    /// <summary>
    /// Overlap message: the pair, either nested or with its shared area, plus the count when more than one.
    /// </summary>
    private static string Overlap(HandStampDiagnostic d)
    {
        // The count suffix appears only for two or more overlaps; a null or single count leaves it
        // empty.
        var extra = d.Count is > 1 ? EmbossToolParameterResolver.Phrase("outerOverlap.count", d.Count!) : "";
        // Nested pairs omit the shared area; other pairs round it to two places, and a missing
        // area reaches the phrase as NaN.
        return d.Nested == true
            ? EmbossToolParameterResolver.Phrase("outerOverlap.inside", d.First!, d.Second!, extra)
            : EmbossToolParameterResolver.Phrase("outerOverlap", d.First!, d.Second!,
                EmbossToolParameterResolver.R(d.Area ?? double.NaN, 2), extra);
    }
}
