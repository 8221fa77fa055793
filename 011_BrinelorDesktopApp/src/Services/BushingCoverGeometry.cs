/*
 * Builds and caches a flat outline for built-in bushing templates. Get looks up a per-template
 * entry, Create turns the template's preset into parameter values, and FromValues checks them and
 * converts the axial section into two rings with their bounding box. Any rejection yields null,
 * which is stored like a result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using TorviNia.Geometry.Templates;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bushing;
using Brinelor.Desktop.Content.DesignTemplates;

namespace Brinelor.Desktop.App.Services;

internal static class BushingCoverGeometry
{
    private static readonly ConcurrentDictionary<string, DoorSignCover> Cache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The "tpl|" prefix namespaces the keys, and a null outcome is kept, so a failing id is not
    /// rebuilt on later calls.
    /// </summary>
    public static DoorSignCover? Get(string templateId)
        => Cache.GetOrAdd("tpl|" + templateId, _ => Create(templateId));

    private static DoorSignCover? Create(string templateId)
    {
        // Only invalid-operation, argument and invalid-data exceptions become null; any other
        // exception propagates out of Get.
        try
        {
            var start = BuiltInLocalTemplateProvider.BushingStart(templateId);
            return start == null
                ? null
                : FromValues(BushingTemplateDefinition.CreatePreset(start));
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or System.IO.InvalidDataException)
        {
            return null;
        }
    }

    internal static DoorSignCover? FromValues(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var spec = BushingParameterResolver.Resolve(values);
        if (!spec.StructureSupported || spec.GeometryBlocked)
            return null;
        // The solid itself is discarded; building it only confirms that the chain is supported and
        // valid before the section is taken.
        var result = BushingSolid.Build(spec.Chain);
        if (!result.Supported || !result.Valid)
            return null;
        var section = BushingSection.Axial(spec.Chain);
        // Each side needs at least three points to enclose an area.
        if (section.Right.Count < 3 || section.Left.Count < 3)
            return null;
        var rings = new[] { Ring(section.Right), Ring(section.Left) };
        var bounds = NameplatePlanarGeometry.Bounds(rings);
        // Written as a negated greater-than so that a NaN width or height is rejected, as well as
        // zero or negative.
        if (!(bounds.Width > 0) || !(bounds.Height > 0))
            return null;
        return new DoorSignCover(
            rings,
            Array.Empty<Vector2[]>(),
            null,
            bounds.Left,
            bounds.Bottom,
            bounds.Width,
            bounds.Height);
    }

    private static Vector2[] Ring(IReadOnlyList<TorviNia.Core.Models.CadVector2> points)
        => points.Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray();
}
