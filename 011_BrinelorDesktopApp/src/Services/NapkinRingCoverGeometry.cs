/*
 * Builds read-only DoorSignCover outlines for napkin ring templates from a template id, a library
 * graphic key, or an unsaved parameter map with a style. Parameters are resolved to a spec, and
 * FromSpec combines the elliptical bore with an optional plaque. Graphic cells instead place
 * unioned artwork inside a plain plaque face. Results for ids and graphic keys are cached under
 * "tpl|" and "lib|" prefixes so the two namespaces cannot collide. InvalidOperation, Argument and
 * InvalidData exceptions become null.
 */
using System.Collections.Concurrent;
using Avalonia.Media;
using TorviNia.Core.Models;
using System.Numerics;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.NapkinRing;
using Brinelor.Desktop.Content.DesignTemplates;
using Clipper2Lib;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Renderable cover geometry of a napkin ring template, built by invoking the
/// model owner's exact constructors (NapkinRingPlanar, CookieCutterPlanar,
/// NapkinRingPlaque, NapkinRingEllipse) with the preset/library defaults.
/// This is a read-only presentation snapshot, not a second product model.
/// </summary>
internal static class NapkinRingCoverGeometry
{
    /// <summary>
    /// Null results are cached too, so an unknown or invalid id is not rebuilt on later calls.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DoorSignCover?> Cache = new(StringComparer.Ordinal);

    /// <summary>Catalog id of a library graphic cell ("kitchen-bath.napkin-ring.graphic.{key}").</summary>
    public static string GraphicCoverId(string graphicKey) => $"kitchen-bath.napkin-ring.graphic.{graphicKey}";

    /// <summary>Cover of a library graphic cell.</summary>
    public static DoorSignCover? Graphic(string graphicKey) =>
        Cache.GetOrAdd("lib|" + graphicKey, _ => CreateGraphic(graphicKey));

    /// <summary>Preset, style or graphic cover geometry; null for unknown or invalid templates.</summary>
    public static DoorSignCover? Get(string templateId) =>
        Cache.GetOrAdd("tpl|" + templateId, _ => Create(templateId));

    /// <summary>Cover geometry of a complete (possibly unsaved) parameter map; null when invalid.</summary>
    public static DoorSignCover? OfStyle(IReadOnlyDictionary<string, TemplateParameterValue> values, string style)
    {
        // OfStyle is not cached, since its parameter map may be unsaved and change between calls.
        try
        {
            return FromSpec(NapkinRingParameterResolver.Resolve(
                NapkinRingParameterResolver.StyleDraft(values, style)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or InvalidDataException)
        {
            return null;
        }
    }

    private static DoorSignCover? Create(string templateId)
    {
        // Graphic template ids reuse the "lib|" cache entry through Graphic. Other ids need a
        // start preset, or they yield null.
        if (BuiltInLocalTemplateProvider.NapkinRingGraphicKey(templateId) is { } key) return Graphic(key);
        if (BuiltInLocalTemplateProvider.NapkinRingStart(templateId) is not { } start) return null;
        try
        {
            return FromSpec(NapkinRingParameterResolver.Resolve(NapkinRingTemplateDefinition.CreatePreset(start)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or InvalidDataException)
        {
            return null;
        }
    }

    private static DoorSignCover? CreateGraphic(string key)
    {
        if (NapkinRingTemplateDefinition.Graphic(key) is null) return null;
        try
        {
            // A graphic cell starts from preset "P01" with two boolean switches set before the
            // graphic is adopted. AdoptInto returning null means no cover.
            var defaults = NapkinRingTemplateDefinition.CreatePreset("P01");
            defaults["t1.on"] = new TemplateBooleanValue(false);
            defaults["i.on"] = new TemplateBooleanValue(true);
            var frame = NapkinRingContent.AdoptInto(defaults, key);
            if (frame is null) return null;
            var spec = NapkinRingParameterResolver.Resolve(frame);
            var domains = NapkinRingContent.FaceDomains(spec);
            // Only a plain layout with a plaque face qualifies. The plaque outline becomes the
            // outer rings, and the union of the art items becomes the inner rings.
            if (!domains.Plain || domains.Plaque is not { } face2) return null;
            var center = NapkinRingContent.ArtCenter(spec);
            var art = CookieCutterPlanar.Union(spec.Art.Items.Select(i =>
                NapkinRingContent.ItemRegion(i, spec.Art, center)));
            var outerRings = Rings(face2.Plaque).ToArray();
            if (outerRings.Length == 0) return null;
            var innerRings = Rings(art).ToArray();
            var combined = outerRings.Concat(innerRings).ToArray();
            // Bounds span both ring sets and are passed as left, bottom, width and height.
            var bounds = NameplatePlanarGeometry.Bounds(combined);
            return new DoorSignCover(outerRings, innerRings, null, bounds.Left, bounds.Bottom, bounds.Width, bounds.Height);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or InvalidDataException) { return null; }
    }

    private static DoorSignCover? FromSpec(NapkinRingSpec spec)
    {
        var b = spec.Bore;
        // All three bore values must be finite and positive, otherwise no cover is built.
        if (!Positive(b.A) || !Positive(b.B) || !Positive(b.T))
            return null;
        // A negative R is clamped to 0 before choosing the point count. The bore and opening share
        // that count so their ellipse edges line up.
        var segments = NapkinRingEllipse.PointCount(b.A, b.B, b.T + Math.Max(0d, b.R));
        var bore = NapkinRingPlanar.EllipseRegion(b.A, b.B, b.T, segments);
        var opening = NapkinRingPlanar.EllipseRegion(b.A, b.B, 0d, segments);
        var plaque = Plaque(spec);
        // Subtracting the opening (0 in the third argument) from the bore-plus-plaque union leaves
        // the ring band joined to the plaque.
        var outer = Rings(CookieCutterPlanar.Difference(CookieCutterPlanar.Union(bore, plaque), opening)).ToArray();
        if (outer.Length == 0)
            return null;
        // Without a plaque there are no holes; otherwise the plaque area outside the bore is
        // returned as inner rings.
        var holes = plaque.Count == 0
            ? Array.Empty<Vector2[]>()
            : Rings(CookieCutterPlanar.Difference(plaque, bore)).ToArray();
        var combined = outer.Concat(holes).ToArray();
        var bounds = NameplatePlanarGeometry.Bounds(combined);
        return new DoorSignCover(outer, holes, null, bounds.Left, bounds.Bottom, bounds.Width, bounds.Height);
    }

    private static Clipper2Lib.Paths64 Plaque(NapkinRingSpec spec)
    {
        // A plain spec, a missing plaque, or any non-positive or non-finite dimension yields empty
        // paths. FromSpec then reduces to bore minus opening instead of throwing.
        if (spec.IsPlain || spec.Plaque is not { } plaque) return new Clipper2Lib.Paths64();
        if (!Positive(plaque.W) || !Positive(plaque.H) || !double.IsFinite(plaque.Ov) ||
            !double.IsFinite(plaque.Rw) || !double.IsFinite(plaque.Rh) || !double.IsFinite(plaque.Bn))
            return new Clipper2Lib.Paths64();
        // Null Rc and Nt default to 0, and the bore's B plus T is passed alongside the plaque
        // dimensions.
        var input = new NapkinRingPlaqueInput(
            spec.Style, plaque.W, plaque.H, plaque.Rc ?? 0, plaque.Nt ?? 0, plaque.Bn,
            spec.Bore.B + spec.Bore.T, plaque.Ov, plaque.Rw, plaque.Rh);
        return NapkinRingPlaque.Of(input).Plaque;
    }

    private static bool Positive(double value) => double.IsFinite(value) && value > 0;

    /// <summary>
    /// Integer Clipper points are cast straight to float with no scaling applied here.
    /// </summary>
    private static IEnumerable<Vector2[]> Rings(Clipper2Lib.Paths64 region) =>
        CookieCutterPlanar.ToRings(region)
            .Select(r => r.Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray());
}
