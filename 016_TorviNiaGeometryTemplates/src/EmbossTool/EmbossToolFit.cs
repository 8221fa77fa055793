/*
 * Picks a percent scale and an x/y offset for the active art and proves the result by rebuilding
 * the full model. Setup can fail early with the codes noArt, narrow or noRegion. It compares
 * bounding boxes, the face inset by 0.4 against the union of item footprints, to get a starting
 * scale. It aims the content's box centre at an inscribed-circle centre. Then it runs up to 30
 * trial builds on a parameter copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.EmbossTool;

public sealed record EmbossToolFitResult(bool Ok, string Why, double ScalePercent, double Dx, double Dy, bool Resolved)
{
}

/// <summary>
/// Fits the active art to the tool face: the art is centred on the face's pole of inaccessibility
/// (not the bounding-box centre) and scaled to the face, then the scale is searched down until the
/// model reports no content outside the face, margin or band.
/// </summary>
public static class EmbossToolFit
{
    /// <summary>
    /// Additional inset applied to the allowed face before any measuring.
    /// </summary>
    const double Inset = 0.4d;
    /// <summary>
    /// Leaves 4% slack on the starting box ratio.
    /// </summary>
    const double Margin = 0.96d;
    /// <summary>
    /// Applied to the scale after each rejected trial.
    /// </summary>
    const double Shrink = 0.94d;
    /// <summary>
    /// After this many rejections the last tried scale returns with Resolved false.
    /// </summary>
    const int Tries = 30;

    public static EmbossToolFitResult ToDomain(System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values, EmbossToolTextInputs? text = default, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        var spec = TorviNia.Core.Templates.EmbossToolParameterResolver.Resolve(values);
        var art = spec.Art;
        var face = EmbossToolFace.Domains(spec);
        // Fail echoes the art's current scale and offsets with Ok and Resolved false, so only the
        // reason code is new.
        if (art.On == false || art.ActiveItems.Count == 0 || face.Ok == false || face.Allowed.Count == 0)
        {
            return Fail("noArt", art);
        }
        var allow = EmbossToolGeometryCache.Offset(face.Allowed, -Inset);
        if (allow.Count == 0)
        {
            return Fail("narrow", art);
        }
        var regions = art.ActiveItems.Select(item => EmbossToolContent.ItemRegion(item, art)).Where(r => r.Count > 0).ToList();
        if (regions.Count == 0)
        {
            return Fail("noRegion", art);
        }
        // The WHOLE active area is one inscribable boundary: every active item's footprint unioned (not any single one).
        var content = CookieCutterPlanar.Bounds(CookieCutterPlanar.Union(regions)).Value;
        var face2 = CookieCutterPlanar.Bounds(allow).Value;
        var pieces = HandStampRegions.Pieces(allow);
        // Only the last entry from Pieces is used for the pole.
        var pole = CookieCutterPlanar.MaxInscribedCircle(pieces[pieces.Count - 1].Region, 0.001, 400000).Value.Center;
        // Example: an allowed box of 80x50 against a content box of 40x40 gives min(2, 1.25) *
        // 0.96 = 1.2.
        var scale = Math.Min(face2.Width / content.Width, face2.Height / content.Height) * Margin;
        // A zero or non-finite stored scale falls back to 100 percent.
        var baseSc = double.IsFinite(art.ScalePercent) && art.ScalePercent != 0 ? art.ScalePercent : 100d;
        // Example: an existing dx of 2, a pole x of 10 and a content centre x of 4 give 8.0.
        var dx = Fixed1((double.IsFinite(art.Dx) ? art.Dx : 0d) + (pole.X - content.Center.X));
        var dy = Fixed1((double.IsFinite(art.Dy) ? art.Dy : 0d) + (pole.Y - content.Center.Y));
        var sc = 0d;
        bool ok = false;
        // The offsets stay fixed across trials, and only the scale changes.
        for (var attempt = 0; attempt < Tries && ok == false; attempt++)
        {
            token.ThrowIfCancellationRequested();
            // Example: 100 * 1.2 gives 120. The result is floored to a whole percent and clamped
            // to 10..400, so trials pinned at 10 repeat unchanged.
            sc = Math.Max(10d, Math.Min(400d, Math.Floor(baseSc * scale)));
            var trial = TorviNia.Core.Templates.EmbossToolParameterResolver.Apply(values, new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(StringComparer.Ordinal)
            {
                ["i.sc"] = new TorviNia.Core.Templates.TemplateNumberValue(sc),
                ["i.dx"] = new TorviNia.Core.Templates.TemplateNumberValue(dx),
                ["i.dy"] = new TorviNia.Core.Templates.TemplateNumberValue(dy)
            });
            var t = TorviNia.Core.Templates.EmbossToolParameterResolver.Resolve(trial);
            var issues = EmbossToolModel.Build(t, text, token).Issues;
            // Only these three codes reject a trial, and other issues are ignored.
            ok = issues.Any(i => i.Code is "contentOut" or "marginIn" or "bandIn") == false;
            if (ok == false)
            {
                scale *= Shrink;
            }
        }
        // sc is the passing value when Resolved is true, because the scale shrinks only after a
        // failure.
        return new EmbossToolFitResult(true, null, sc, dx, dy, ok);
    }

    static EmbossToolFitResult Fail(string why, EmbossToolArtSpec art) { return new EmbossToolFitResult(false, why, art.ScalePercent, art.Dx, art.Dy, false); }

    // FIXED at 1 decimal (0.1mm), rounded in INVARIANT culture; negative zero becomes zero.
    static double Fixed1(double v) { var r = Convert.ToDouble(v.ToString("F1", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture); return r == 0 ? 0 : r; }
}
