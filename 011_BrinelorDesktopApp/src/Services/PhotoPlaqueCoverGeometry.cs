/*
 * Builds and caches flat 2D cover shapes for photo-plaque templates. Get memoizes Create per
 * template id. Create evaluates the template's preset with built-in demo image bytes, then
 * combines Solids (the panel contour unioned with support boxes) and Accents (the raised regions
 * of the panel height mesh) into a DoorSignCover sized to their joint bounds. Outline gives the
 * solids of an already evaluated model as CAD vectors. Unknown ids, the three caught evaluation
 * exceptions, and invalid or empty results all yield null.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.PhotoPlaque;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content.DesignTemplates;

namespace Brinelor.Desktop.App.Services;

internal static class PhotoPlaqueCoverGeometry
{
    /// <summary>
    /// Null results are stored too, so an id that produces no cover is not evaluated again on later
    /// calls.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DoorSignCover?> Cache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Under concurrent first calls for one id, GetOrAdd may run Create more than once, but only
    /// one result is kept.
    /// </summary>
    public static DoorSignCover? Get(string templateId) =>
        Cache.GetOrAdd(templateId, Create);

    private static DoorSignCover? Create(string templateId)
    {
        // Only ids with this prefix for which the built-in provider returns a preset can produce a
        // cover.
        if (!templateId.StartsWith("decor.photo-plaque", StringComparison.Ordinal) ||
            BuiltInLocalTemplateProvider.PhotoPlaqueStart(templateId) is not { } preset)
        {
            return null;
        }

        PhotoPlaqueResult model;
        try
        {
            var values = PhotoPlaqueTemplateDefinition.CreatePreset(preset);
            // Supplies the built-in demo bytes under a fixed key, so the preset is evaluated
            // without any user-provided image.
            var source = PhotoPlaqueGenerator.SourceFrom(
                values,
                new Dictionary<string, byte[]>(StringComparer.Ordinal)
                {
                    ["img-c942a3872c95703e"] = PhotoPlaqueBuiltIn.DemoBytes,
                },
                null);
            var inputs = new PhotoPlaqueInputs(values, null, source);
            model = PhotoPlaqueEvaluator.EvaluateCached(inputs, null, default);
        }
        catch (Exception ex) when (
            ex is InvalidOperationException or ArgumentException or InvalidDataException)
        {
            // Only these three exception types become null; any other exception propagates out of
            // Get.
            return null;
        }
        if (!model.IsValid)
        {
            return null;
        }

        var solids = Solids(model).ToArray();
        if (solids.Length == 0)
        {
            return null;
        }

        var accents = Accents(model).ToArray();
        // Accents count toward the bounds, so raised areas lying outside the solids still enlarge
        // the outline.
        var all = solids.Concat(accents).ToArray();
        var outline = TorviNia.Geometry.Templates.NameplatePlanarGeometry.Bounds(all);
        return new DoorSignCover(solids, accents, null,
            outline.Left, outline.Bottom, outline.Width, outline.Height);
    }

    public static CadVector2[][] Outline(PhotoPlaqueResult model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!model.Drawable)
        {
            return Array.Empty<CadVector2[]>();
        }

        var solids = Solids(model).ToArray();
        return solids.Length == 0 ?
            Array.Empty<CadVector2[]>() :
            TorviNia.Geometry.Templates.NameplatePlanarGeometry.ToDomain(solids);
    }

    public static IEnumerable<Vector2[]> Solids(PhotoPlaqueResult model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var dims = model.Dims;
        if (dims is null)
        {
            return Array.Empty<Vector2[]>();
        }

        // The panel contour is shifted up by the panel part's OffsetY, or by 0 when there is no
        // such part. Support boxes are added without this shift.
        var seat = (float)(model.Part("panel")?.OffsetY ?? 0);
        var body = (IEnumerable<Vector2[]>)new[]
        {
            dims.OuterContour().Select(p => new Vector2((float)p.X, (float)p.Y + seat)).ToArray(),
        };
        foreach (var part in model.SupportBoxes?.Parts ?? Array.Empty<PhotoPlaqueSupportPart>())
        {
            body = body.Append(new[]
            {
                new Vector2((float)part.Box.X0, (float)part.Box.Y0),
                new Vector2((float)part.Box.X1, (float)part.Box.Y0),
                new Vector2((float)part.Box.X1, (float)part.Box.Y1),
                new Vector2((float)part.Box.X0, (float)part.Box.Y1),
            });
        }

        return TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union(body);
    }

    public static IEnumerable<Vector2[]> Accents(PhotoPlaqueResult model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var dims = model.Dims;
        var panel = model.PanelMesh;
        if (dims is null || panel is null || panel.Z.Length == 0)
        {
            return Array.Empty<Vector2[]>();
        }

        var seat = model.Part("panel") is { } panelPlacement
            ? (float)panelPlacement.OffsetY
            : 0f;
        var nx = panel.Nx;
        var ny = panel.Ny;
        // The range has a floor of 1e-9, so a flat mesh does not divide by zero below.
        var height = panel.Z.Min();
        var heightRange = Math.Max(panel.Z.Max() - height, 1e-9);
        // This gives about 40 blocks per axis. For example, nx=100 gives blockX=139/40=3, which
        // makes 34 block columns starting at x=0,3,…,99.
        var blockX = Math.Max(1, (nx + 39) / 40);
        var blockY = Math.Max(1, (ny + 39) / 40);
        var gridX = dims.Wi / Math.Max(1, nx);
        var gridY = dims.Hi / Math.Max(1, ny);
        var boxes = new List<Vector2[]>();
        for (var y = 0; y < ny; y += blockY)
        {
            for (var x = 0; x < nx; x += blockX)
            {
                var sum = 0.0;
                var count = 0;
                // The mesh has (nx+1) vertices per row, so the inclusive bounds also sample each
                // block's far edge. Min caps the bounds at the last vertex, and neighbouring
                // blocks share their border vertices.
                for (var yy = y; yy <= Math.Min(ny, y + blockY); yy++)
                {
                    for (var xx = x; xx <= Math.Min(nx, x + blockX); xx++)
                    {
                        sum += panel.Z[(yy * (nx + 1)) + xx];
                        count++;
                    }
                }

                // A block is kept only if its mean height is in the top third of the range. With
                // min 0 and max 3, a mean of 2.5 gives 0.83 and is kept, while a mean of exactly 2
                // gives 2/3 and is skipped.
                if ((sum / Math.Max(1, count) - height) / heightRange <= 2.0 / 3.0)
                {
                    continue;
                }

                // Grid indices map onto the image area starting at Ix0/Iy0, with cells of Wi/nx by
                // Hi/ny. The y values get the same seat shift as the panel contour.
                var left = (float)(dims.Ix0 + (x * gridX));
                var right = (float)(dims.Ix0 + (Math.Min(nx, x + blockX) * gridX));
                var bottom = (float)(dims.Iy0 + (y * gridY)) + seat;
                var top = (float)(dims.Iy0 + (Math.Min(ny, y + blockY) * gridY)) + seat;
                boxes.Add(new[]
                {
                    new Vector2(left, bottom), new Vector2(right, bottom),
                    new Vector2(right, top), new Vector2(left, top),
                });
            }
        }

        // Adjacent kept blocks merge into larger accent outlines.
        return boxes.Count == 0
            ? Array.Empty<Vector2[]>()
            : TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union(boxes);
    }
}
