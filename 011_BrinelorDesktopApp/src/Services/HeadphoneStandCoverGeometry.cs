/*
 * Builds flat cross-sections of headphone stand models by slicing each part at coordinate zero and
 * merging the pieces with a planar union. Get builds and caches one DoorSignCover per template id
 * from a preset's body and pressure pad sections. Section slices every part for given parameter
 * values and returns the result as domain polygons. Both paths use SectionYz to slice each part.
 */
using Brinelor.Desktop.Content.DesignTemplates;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using System.Collections.Concurrent;
using System.Numerics;

namespace Brinelor.Desktop.App.Services;

internal static class HeadphoneStandCoverGeometry
{
    /// <summary>
    /// Null results are cached too, so an id that fails once keeps returning null without being
    /// rebuilt.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DoorSignCover> Cache =
        new(StringComparer.Ordinal);

    public static DoorSignCover Get(string templateId) =>
        Cache.GetOrAdd(templateId, Create);

    private static DoorSignCover Create(string templateId)
    {
        if (!templateId.StartsWith("stands-holders.headphone-stand.", StringComparison.Ordinal))
            return null;
        var start = BuiltInLocalTemplateProvider.HeadphoneStandStart(templateId);
        if (start is null)
            return null;
        var model = HeadphoneStandParameterResolver.Evaluate(HeadphoneStandTemplateDefinition.CreatePreset(start));
        if (!model.IsValid || !model.HasGeometry)
            return null;
        var body = TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union(model.MemberParts("body").SelectMany(SectionYz));
        var pad = TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union(model.MemberParts("pressurePad").SelectMany(SectionYz));
        // A pad with no body gives no cover.
        if (body.Length == 0)
            return null;
        // The bounds cover body and pad together, so the cover's origin and size enclose both.
        var bounds = NameplatePlanarGeometry.Bounds([.. body, .. pad]);
        return new DoorSignCover(body, pad, null, bounds.Left, bounds.Bottom, bounds.Width, bounds.Height);
    }

    public static TorviNia.Core.Models.CadVector2[][] Section(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        var model = HeadphoneStandParameterResolver.EvaluateCached(values);
        if (!model.HasGeometry)
            return [];
        var polygons = TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union(
            model.Parts.SelectMany(SectionYz));
        return NameplatePlanarGeometry.ToDomain(polygons);
    }

    public static IEnumerable<Vector2[]> SectionYz(HeadphoneStandPart part)
    {
        var loops = new[] { part.Outer }.Concat(part.Holes).ToArray();
        switch (part.Axis)
        {
            // Only the outer loop is kept, and only when the part's A0 to A1 span contains zero:
            // A0 = -2, A1 = 3 passes, while A0 = 1 fails.
            case 'x':
                if (part.A0 <= 0 && part.A1 >= 0)
                    yield return part.Outer.Select(q => V(q.X, q.Y)).ToArray();
                yield break;
            // Each interval from LineCut at zero becomes a rectangle, with A0 to A1 along x here
            // and along y in the default case.
            case 'y':
                foreach (var (low, high) in HeadphoneStandPlanar.LineCut(loops, 0))
                    yield return Rect(part.A0, low, part.A1, high);
                yield break;
            default:
                foreach (var (low, high) in HeadphoneStandPlanar.LineCut(loops, 0))
                    yield return Rect(low, part.A0, high, part.A1);
                yield break;
        }
    }

    private static Vector2 V(double x, double y) => new((float)x, (float)y);

    private static Vector2[] Rect(double x0, double y0, double x1, double y1) =>
        [V(x0, y0), V(x1, y0), V(x1, y1), V(x0, y1)];
}
