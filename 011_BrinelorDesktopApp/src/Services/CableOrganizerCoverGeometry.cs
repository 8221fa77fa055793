/*
 * Derives a cached flat outline for built-in cable organizer templates. Create evaluates the
 * template's preset and takes its block profile. For screw-mounted models it adds ear strips on
 * both sides, then unions all the rings and measures their bounds; null results are cached too.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using TorviNia.Geometry.Templates;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CableOrganizer;
using Brinelor.Desktop.Content.DesignTemplates;

namespace Brinelor.Desktop.App.Services;

internal static class CableOrganizerCoverGeometry
{
    private static readonly ConcurrentDictionary<string, DoorSignCover?> Cache = new(StringComparer.Ordinal);

    public static DoorSignCover? Get(string templateId) => Cache.GetOrAdd(templateId, Create);

    private static DoorSignCover? Create(string templateId)
    {
        const string prefix = "stands-holders.cable-organizer.";
        // Ids outside this prefix return null without any template lookup.
        if (!templateId.StartsWith(prefix, StringComparison.Ordinal)) return null;
        var start = BuiltInLocalTemplateProvider.CableOrganizerStart(templateId);
        if (start == null) return null;
        var m = CableOrganizerParameterResolver.Evaluate(CableOrganizerTemplateDefinition.CreatePreset(start));
        if (!m.IsValid || !m.HasGeometry) return null;

        var profile = CableOrganizerGeometry.BlockProfile(m);
        var poly = profile.Select(p => ToPlanar(p.X, p.Y)).ToArray();

        var rings = new List<Vector2[]> { poly };
        // Each side gets two strips of height EarThickness: one from the outer edge to the far
        // side of the mount hole, and one from the near side of the hole to just inside the block.
        // This leaves a gap as wide as the hole. With W 60, BlockHalf 20, MountHole 4 and MountX
        // 25, the +1 side has strips spanning 27 to 30 and 19.95 to 23, so 23 to 27 stays open.
        if (m.IsScrew && m.MountX is { } mountX)
        {
            var half = m.W / 2;
            var blockHalf = m.BlockHalf;
            var radius = m.MountHole / 2;
            var t = m.EarThickness;
            foreach (var direction in new[] { -1, 1 })
            {
                var side = direction * half;
                // Stopping 0.05 inside the block edge makes the strip overlap the profile instead
                // of only touching it.
                var blockEnd = direction * (blockHalf - 0.05);
                var holeEnd = direction * (mountX + radius);
                var anchorOuter = direction * (mountX - radius);
                rings.Add(Rect(side, holeEnd, t));
                rings.Add(Rect(anchorOuter, blockEnd, t));
            }
        }

        var union = NameplatePlanarGeometry.Union(rings);
        var bounds = NameplatePlanarGeometry.Bounds(union);
        return new DoorSignCover(union, [], null, bounds.Left, bounds.Bottom, bounds.Width, bounds.Height);
    }

    private static Vector2[] Rect(double x0, double x1, double z1)
    {
        // The ends are sorted, so mirrored negative coordinates still give counter-clockwise
        // corners from z 0 up to a positive z1.
        var a = (float)Math.Min(x0, x1);
        var b = (float)Math.Max(x0, x1);
        return [new Vector2(a, 0f), new Vector2(b, 0f), new Vector2(b, (float)z1), new Vector2(a, (float)z1)];
    }

    internal static Vector2 ToPlanar(double x, double z) => new((float)x, (float)z);
}
