/*
 * Builds and caches a flat door-sign cover for built-in device-stand templates. Part side profiles
 * are merged into one outline, or into separate "plate" and "base" sets when the stand has several
 * members. The cover's box bounds these contours together with a four-point support footprint,
 * which also becomes its reference line.
 */
using System.Collections.Concurrent;
using System.Numerics;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using Brinelor.Desktop.Content.DesignTemplates;

namespace Brinelor.Desktop.App.Services;

// Геометрия плоского покрытия дверного знака по параметрической подставке для устройства.
// Контур подставки - объединение боковых профилей её деталей через NameplatePlanarGeometry;
// у подставки с отдельным основанием контур основания идёт отдельным набором.
internal static class DeviceStandCoverGeometry
{
    /// <summary>
    /// Keys compare ordinally, and null results are cached too, so an id that fails once keeps
    /// returning null.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DoorSignCover> Cache =
        new(StringComparer.Ordinal);

    public static DoorSignCover? Get(string templateId) => Cache.GetOrAdd(templateId, Create);

    private static DoorSignCover? Create(string templateId)
    {
        // Ids without the device-stand prefix, or without a start preset, return null before any
        // evaluation.
        if (!templateId.StartsWith("stands-holders.device-stand.", StringComparison.Ordinal) ||
            BuiltInLocalTemplateProvider.DeviceStandStart(templateId) is not { } start)
            return null;

        var model = DeviceStandParameterResolver.Evaluate(DeviceStandTemplateDefinition.CreatePreset(start));
        if (!model.IsValid || model.Pose is null)
            return null;

        var split = model.Members.Count > 1;

        // Zp parts keep their world X and Y; other kinds become a rectangle over world Y min to
        // max and W0 to W1, e.g. Y 2..8, W0 0, W1 5 gives (2,0),(8,0),(8,5),(2,5).
        Vector2[] Side(DeviceStandPart p) => p.Kind == DeviceStandSolidKind.Zp
            ? p.World.Select(w => new Vector2((float)w.X, (float)w.Y)).ToArray()
            : new[]
            {
                new Vector2((float)p.World.Min(w => w.Y), (float)p.W0),
                new Vector2((float)p.World.Max(w => w.Y), (float)p.W0),
                new Vector2((float)p.World.Max(w => w.Y), (float)p.W1),
                new Vector2((float)p.World.Min(w => w.Y), (float)p.W1)
            };

        var outline = NameplatePlanarGeometry.Union(model.Parts
            .Where(p => !split || p.Role == "plate").Select(Side));
        var baseHole = split
            ? NameplatePlanarGeometry.Union(model.Parts.Where(p => p.Role == "base").Select(Side))
            : Array.Empty<Vector2[]>();

        // The support corners come from SupportPoint at (0,0), (L,0), (L,D) and (0,D).
        double L = model.Pose.T, D = model.Pose.S;
        Vector2 Sup(double n, double s)
        {
            var p = model.SupportPoint(n, s);
            return new Vector2((float)p.X, (float)p.Y);
        }
        // опорный габарит подставки
        var rest = new[] { Sup(0, 0), Sup(L, 0), Sup(L, D), Sup(0, D) };
        var body = NameplatePlanarGeometry.Bounds([.. outline, .. baseHole, rest]);
        // Base contours appear both among the external contours and in the separate base set.
        Vector2[][] external = [.. outline, .. baseHole];
        return new DoorSignCover(external, baseHole, null,
            body.Left, body.Bottom, body.Width, body.Height)
        {
            ReferenceLine = rest
        };
    }
}
