/*
 * Builds display-only bookmark outlines as DoorSignCover values, either for a template id or for a
 * shipped graphic key. Results are cached per prefixed key, and null results are cached as well. A
 * template that maps to a graphic key reuses the graphic path. Other templates resolve their start
 * preset into a spec and take the face region and core from its face domains. A graphic is adopted
 * into preset P02 with "t1.on" off and "i.on" on, and its art items are unioned as the accent.
 * Cover flattens the Clipper paths into float rings and measures their joint bounds.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Numerics;
using Clipper2Lib;
using Brinelor.Desktop.Content.DesignTemplates;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.Bookmark;
using TorviNia.Geometry.Templates.CookieCutter;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Display-only bookmark body silhouette (outer outline + decor holes) for the
/// rebuilt 2D workspace. Deterministic geometry only; never canvas/STL conversion.
/// </summary>
internal static class BookmarkCoverGeometry
{
    /// <summary>Stable preset host for shipped graphics.</summary>
    public const string GraphicHostPreset = "P02";

    /// <summary>
    /// For example, key "star" yields "decor.bookmark.graphic.star".
    /// </summary>
    public static string GraphicCoverId(string graphicKey) => "decor.bookmark.graphic." + graphicKey;

    /// <summary>
    /// The "lib|" and "tpl|" prefixes keep a graphic key and a template id with the same text from
    /// sharing one cache slot.
    /// </summary>
    public static DoorSignCover? Graphic(string graphicKey) =>
        Cache.GetOrAdd("lib|" + graphicKey, _ => CreateGraphic(graphicKey));

    public static DoorSignCover? Get(string templateId)
        => Cache.GetOrAdd("tpl|" + templateId, _ => Create(templateId));

    private static DoorSignCover? Create(string templateId)
    {
        var graphicKey = BuiltInLocalTemplateProvider.BookmarkGraphicKey(templateId);
        if (graphicKey is not null)
        {
            // A graphic-backed template returns the cached graphic cover, so both lookups yield
            // the same object.
            return Graphic(graphicKey);
        }

        var start = BuiltInLocalTemplateProvider.BookmarkStart(templateId);
        if (start is null)
        {
            return null;
        }

        try
        {
            var values = BookmarkTemplateDefinition.CreatePreset(start);
            var spec = BookmarkParameterResolver.Resolve(values);
            return FromSpec(spec);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or InvalidDataException)
        {
            return null;
        }
    }

    private static DoorSignCover? CreateGraphic(string key)
    {
        if (BookmarkTemplateDefinition.Graphic(key) is null)
        {
            return null;
        }

        try
        {
            var host = BookmarkTemplateDefinition.CreatePreset(GraphicHostPreset);
            host["t1.on"] = new TemplateBooleanValue(false);
            host["i.on"] = new TemplateBooleanValue(true);
            // A null result from adopting the graphic into the host means there is no cover.
            var values = BookmarkGraphics.AdoptInto(host, key);
            if (values is null)
            {
                return null;
            }

            var spec = BookmarkParameterResolver.Resolve(values);
            if (!spec.GeometryReady)
            {
                return null;
            }

            // Only the second tuple element is used here, as the outer region. The accent is
            // instead the union of each art item's region placed relative to ArtCenter.
            var (ok, region, _, _, _) = BookmarkContent.FaceDomains(spec);
            if (!ok)
            {
                return null;
            }

            var center = BookmarkContent.ArtCenter(spec);
            var graphicRegion = CookieCutterPlanar.Union(
                spec.Art.Items.Select(item =>
                    BookmarkGraphics.ItemRegion(item, spec.Art, center)));
            return Cover(region, graphicRegion);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or InvalidDataException)
        {
            return null;
        }
    }

    private static DoorSignCover? FromSpec(BookmarkSpec spec)
    {
        if (!spec.GeometryReady)
        {
            return null;
        }

        // The template path uses the fifth tuple element and requires it to be non-null. Its
        // Region becomes the outline and its Core becomes the accent.
        var (ok, _, _, _, faces) = BookmarkContent.FaceDomains(spec);
        if (!ok || faces is null)
        {
            return null;
        }

        return Cover(faces.Region, faces.Core);
    }

    private static DoorSignCover? Cover(Clipper2Lib.Paths64 region, Clipper2Lib.Paths64 accentRegion)
    {
        var outer = Rings(region).ToArray();
        // An empty outline yields no cover, but an empty accent is allowed.
        if (outer.Length == 0)
        {
            return null;
        }

        var accent = Rings(accentRegion).ToArray();
        var searchRings = outer.Concat(accent).ToArray();

        // Bounds are taken over the outline and accent rings together, so accent geometry outside
        // the outline still widens the box.
        var bounds = NameplatePlanarGeometry.Bounds(searchRings);
        return new DoorSignCover(
            outer, accent, null, bounds.Left, bounds.Bottom, bounds.Width, bounds.Height);
    }

    private static IEnumerable<Vector2[]> Rings(Clipper2Lib.Paths64 region)
        => CookieCutterPlanar.ToRings(region)
            .Select(r => r.Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray());

    /// <summary>Graphic geometry is deterministic and shared across editor tabs.</summary>
    private static readonly ConcurrentDictionary<string, DoorSignCover?> Cache =
        new(StringComparer.Ordinal);
}
