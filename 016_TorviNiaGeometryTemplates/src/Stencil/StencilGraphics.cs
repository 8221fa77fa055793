/*
 * Turns library hand-stamp graphics into stencil art and fits that art onto a stencil face. Adopt
 * reads a graphic from a store, scales it to fit the allowed face domain (or a default box), and
 * returns its fill items. AdoptInto and Adopter wrap Adopt, writing the adopted items and reset
 * placement values into a copy of a template's parameter values. FitToDomain works separately on
 * an existing art spec: it centres the art on a point inside the face and shrinks it until the
 * built art lies within the allowed area.
 */
using System.Threading;

using Clipper2Lib;

using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// Stencil-owned graphics application service.
/// </summary>
public static class StencilGraphics
{
    public const double FitMargin = 0.9;
    public const double DefaultHalfBox = 20.0;

    public static IReadOnlyList<HandStampGraphicDefinition> All => HandStampGraphics.All;

    /// <summary>
    /// The first read at 0.05 only supplies the graphic's bounds, which set the fit factor; the
    /// graphic is then read a second time at a resolution derived from that fit. On any failure the
    /// result carries no items, a zero fit and the first diagnostic's detail, or "noBounds" when
    /// the first read had no diagnostic.
    /// </summary>
    public static StencilGraphicAdoption Adopt(string key, Paths64? allowedDomain, HandStampGraphicStore? store = null)
    {
        ArgumentNullException.ThrowIfNull(key);
        HandStampGraphicStore resolved = store ?? HandStampGraphicStore.Embedded;
        string prefix = HandStampGraphics.NamespaceOf(key);
        HandStampGraphicRead source = resolved.Read(key, 0.05);
        if (source.Available && source.Svg?.Bounds is { Width: > 0, Height: > 0 } sb)
        {
            // With no usable domain the art is fitted into a square of ±20 around the origin.
            // Example: graphic bounds 100×50 in that 40×40 box give fit = min(0.4, 0.8) × 0.9 =
            // 0.36.
            CookieCutterBounds domain = allowedDomain is not null && allowedDomain.Count > 0
                ? CookieCutterPlanar.Bounds(allowedDomain)!.Value
                : new CookieCutterBounds(-DefaultHalfBox, DefaultHalfBox, -DefaultHalfBox, DefaultHalfBox);
            double fit = Math.Min(domain.Width / sb.Width, domain.Height / sb.Height) * FitMargin;
            // Read resolution shrinks as the scale grows. With fit 0.36, TwoSignificant receives
            // 0.02 / 0.36 ≈ 0.0556.
            double resolution = CookieCutterAssetStore.TwoSignificant(0.02 / fit);
            HandStampGraphicRead fitted = resolved.Read(key, resolution);
            if (!fitted.Available || fitted.Svg is null)
            {
                return new StencilGraphicAdoption(
                    false,
                    key,
                    prefix,
                    Array.Empty<CookieCutterItem>(),
                    0.0,
                    resolution,
                    fitted.Diagnostics.Count > 0 ? fitted.Diagnostics[0].Detail : null);
            }

            CookieCutterPoint c = sb.Center;
            CookieCutterPoint dc = domain.Center;
            // Each fill point q maps to (q − graphic centre) × fit + domain centre, rounded to
            // four decimals, so the graphic ends up centred on the domain. Any fill rule other
            // than "evenodd" becomes "nonzero".
            CookieCutterItem[] items = fitted.Svg.Fills
                .Select(f => CookieCutterItem.Fill(
                    prefix + "/" + ElementName(f.ElementId),
                    prefix,
                    f.Rings.Select(r => r.Select(q =>
                        new CookieCutterPoint(Fixed4((q.X - c.X) * fit + dc.X), Fixed4((q.Y - c.Y) * fit + dc.Y)))),
                    f.Rule == "evenodd" ? "evenodd" : "nonzero"))
                .ToArray();
            return new StencilGraphicAdoption(true, key, prefix, Array.AsReadOnly(items), fit, resolution, null);
        }

        return new StencilGraphicAdoption(
            false,
            key,
            prefix,
            Array.Empty<CookieCutterItem>(),
            0.0,
            0.05,
            source.Diagnostics.Count > 0 ? source.Diagnostics[0].Detail : "noBounds");
    }

    public static StencilGraphicAdopter Adopter(HandStampGraphicStore? store = null)
        => (values, key) => AdoptInto(values, key, store);

    /// <summary>
    /// Returns null when adoption fails. Otherwise it returns a copy of values with ordinal keys,
    /// in which the adopted items, the library key and the source replace any existing entries. The
    /// art is switched on and offset 0, scale 100 and rotation 0 are reset, because the items were
    /// already placed by Adopt.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue>? AdoptInto(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string graphicKey,
        HandStampGraphicStore? store = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(graphicKey);
        StencilSpec facad = StencilParameterResolver.Resolve(values, null);
        StencilFaceResult sf = StencilFace.Domains(facad);
        // A failed or empty face result passes null, so Adopt falls back to its default box.
        Paths64? ad = sf.Ok && sf.Allowed.Count > 0 ? sf.Allowed : null;
        StencilGraphicAdoption adoption = Adopt(graphicKey, ad, store);
        if (!adoption.Ok)
        {
            return null;
        }
        Dictionary<string, TemplateParameterValue> copy = new(values, StringComparer.Ordinal)
        {
            ["i.items"] =
                new TemplateTextValue(StencilParameterResolver.FormatItems(adoption.Items)),
            ["i.lib"] = new TemplateTextValue(graphicKey),
            ["i.src"] =
                new TemplateEnumValue("lib"),
            ["i.on"] = new TemplateBooleanValue(true),
            ["i.dx"] = new TemplateNumberValue(0.0),
            ["i.dy"] = new TemplateNumberValue(0.0),
            ["i.sc"] =
                new TemplateNumberValue(100.0),
            ["i.rot"] =
                new TemplateNumberValue(0.0),
        };
        return copy;
    }

    /// <summary>Fit the art's scale and offset to the printable face domain.</summary>
    public static StencilFitResult FitToDomain(StencilSpec spec, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(spec);
        StencilArtSpec art = spec.Art;
        if (!art.On || art.Items.Count == 0)
        {
            return Fail("noArt", art);
        }
        StencilFaceResult face = StencilFace.Domains(spec);
        if (!face.Ok || face.Allowed.Count == 0)
        {
            return Fail("noDomain", art);
        }

        // The art is built once with its current scale and offsets, only to measure the union
        // bounds of its non-empty regions.
        List<Paths64> regions = StencilArt.Build(art, token).Items
            .Where(i => i.Region.Count > 0)
            .Select(i => i.Region)
            .ToList();
        if (regions.Count == 0)
        {
            return Fail("noRegion", art);
        }
        CookieCutterBounds r = CookieCutterPlanar
            .Bounds(CookieCutterPlanar.Union(regions)).Value;
        CookieCutterBounds d = CookieCutterPlanar.Bounds(face.Allowed).Value;
        IReadOnlyList<CookieCutterPiece> pieces = HandStampRegions.Pieces(face.Allowed);
        // The art is centred on the centre of the largest inscribed circle of the last piece of
        // the allowed area.
        CookieCutterPoint mark = CookieCutterPlanar
            .MaxInscribedCircle(pieces[^1].Region, 0.001, 400000).Value.Center;
        // cap is a ratio of the face size to the art size as currently built, so it multiplies the
        // art's current scale percent. A zero or non-finite scale counts as 100.
        double cap = Math.Min(d.Width / r.Width, d.Height / r.Height) * FitMargin;
        double baseScale = double.IsFinite(art.ScalePercent) && art.ScalePercent != 0
            ? art.ScalePercent : 100.0;
        double baseDx = double.IsFinite(art.Dx) ? art.Dx : 0.0;
        double baseDy = double.IsFinite(art.Dy) ? art.Dy : 0.0;
        // The offset moves the art's centre onto mark and is added to the existing offset, rounded
        // to 0.1.
        double placeDx = Fixed1(baseDx + (mark.X - r.Center.X));
        double placeDy = Fixed1(baseDy + (mark.Y - r.Center.Y));
        double percent = 0.0;
        bool onFace = false;
        // Each attempt rebuilds the art at the trial scale and checks that the area outside the
        // face is at most 1e-6. Otherwise cap shrinks by 6%. Example: base 100 with cap 1.5 tries
        // 150, then floor(141) = 141. Scale is clamped to 10–400, so once cap is small the trials
        // stay at 10.
        for (int attempt = 0; attempt < 30 && !onFace; attempt++)
        {
            token.ThrowIfCancellationRequested();
            percent = Math.Max(
                10.0,
                Math.Min(
                    400.0,
                    Math.Floor(baseScale * cap)));
            IReadOnlyList<StencilItemRegion> fitted = StencilArt.Build(
                art with { ScalePercent = percent, Dx = placeDx, Dy = placeDy },
                token).Items;
            onFace = CookieCutterPlanar.Area(
                CookieCutterPlanar.Difference(
                    CookieCutterPlanar.Union(fitted.Where(i => i.Region.Count > 0).Select(i => i.Region)),
                    face.Allowed)) <= 1e-6;
            if (!onFace)
            {
                cap *= 0.94;
            }
        }
        // After all 30 attempts the result still reports success, with onFace false; callers must
        // check that flag.
        return new StencilFitResult(
            true,
            null,
            percent,
            placeDx,
            placeDy,
            onFace);
    }

    /// <summary>
    /// Failures echo the art's current scale and offsets, so applying them changes nothing.
    /// </summary>
    private static StencilFitResult Fail(string why, StencilArtSpec art) => new(
        false,
        why,
        art.ScalePercent,
        art.Dx,
        art.Dy,
        false);

    /// <summary>
    /// Keeps the text after a leading '#' and after the last '/': "#a/b/c" gives "c" and "x" gives
    /// "x".
    /// </summary>
    private static string ElementName(string id)
    {
        string bare = id.StartsWith('#') ? id[1..] : id;
        int slash = bare.LastIndexOf('/');
        return slash < 0 ? bare : bare[(slash + 1)..];
    }

    /// <summary>
    /// Rounds through invariant-culture text to four decimals, so output does not depend on the
    /// current culture. A result that compares equal to zero is returned as the literal 0.0.
    /// </summary>
    private static double Fixed4(double v)
        => double.Parse(v.ToString("F4", System.Globalization.CultureInfo.InvariantCulture),
                        System.Globalization.CultureInfo.InvariantCulture) is 0.0 ? 0.0 : double.Parse(v.ToString("F4", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Same as Fixed4, but rounds to one decimal.
    /// </summary>
    private static double Fixed1(double v)
        => double.Parse(v.ToString("F1", System.Globalization.CultureInfo.InvariantCulture),
                        System.Globalization.CultureInfo.InvariantCulture) is 0.0 ? 0.0 : double.Parse(v.ToString("F1", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);
}
