using System.Collections.Concurrent;
using System.Numerics;
using Brinelor.Desktop.Content.DesignTemplates;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.SplitCollar;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Builds the planar preview cover of the split collar from the section
/// outline of each printed member.
/// </summary>
internal static class SplitCollarCoverGeometry
{
    /// <summary>
    /// Null results are cached as well, so a template that cannot produce a cover is not resolved
    /// again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DoorSignCover?> Cache =
        new(StringComparer.Ordinal);

    /// <summary>Cover for a bundled preset template.</summary>
    public static DoorSignCover? Get(string templateId)
        => Cache.GetOrAdd("tpl|" + templateId, _ => Create(templateId));

    private static DoorSignCover? Create(string templateId)
    {
        try
        {
            var start = BuiltInLocalTemplateProvider.SplitCollarStart(templateId);
            return start is null
                ? null
                : FromValues(SplitCollarTemplateDefinition.CreatePreset(start));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException
            or System.IO.InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Cover for the given parameter values; null when the structure is
    /// unsupported, the geometry is blocked or no valid member outline exists.
    /// </summary>
    internal static DoorSignCover? FromValues(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var spec = SplitCollarParameterResolver.Resolve(values);
        if (!spec.StructureSupported || spec.GeometryBlocked)
            return null;

        var members = SplitCollarSolid.BuildMembers(spec.Chain);
        // Every print role needs exactly one valid member. A partial set yields no cover rather
        // than an incomplete outline.
        if (members.Count == 0 || members.Count != spec.PrintRoles.Count
            || members.Any(static s => !s.Supported || !s.Valid || s.HoleBreak))
        {
            return null;
        }

        var polygons = new List<Vector2[]>();
        foreach (var member in members)
        {
            // An outline needs at least three points, and a degenerate member rejects the whole
            // cover.
            if (member.Section.Points.Count < 3)
                return null;
            polygons.Add(member.Section.Points
                .Select(static p => new Vector2((float)p.X, (float)p.Y)).ToArray());
        }

        var bounds = NameplatePlanarGeometry.Bounds(polygons);
        // Written as negations so a NaN width or height also returns null.
        if (!(bounds.Width > 0) || !(bounds.Height > 0))
            return null;

        // Holes are left empty, because the section outlines alone form the cover.
        return new DoorSignCover(
            polygons.ToArray(), Array.Empty<Vector2[]>(), null,
            bounds.Left, bounds.Bottom, bounds.Width, bounds.Height);
    }
}
