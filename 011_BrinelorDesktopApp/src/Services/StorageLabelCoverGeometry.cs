/*
 * Builds and caches a cover shape for storage-label templates as a DoorSignCover: a solid region,
 * a window or border-band region, an optional round border outline, and a bounding box. Get
 * memoizes one result per template id, including null for ids that do not resolve and for geometry
 * that throws during generation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using Brinelor.Desktop.Content.DesignTemplates;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.StorageLabel;
using TorviNia.Geometry.Templates.DoorSign;

namespace Brinelor.Desktop.App.Services;

internal static class StorageLabelCoverGeometry
{
    /// <summary>
    /// Keys compare ordinally, and null results are stored as well, so an unresolved id is not
    /// rebuilt on later calls.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DoorSignCover?> Cache = new(StringComparer.Ordinal);

    public static DoorSignCover? Get(string templateId)
    {
        return Cache.GetOrAdd(templateId, Create);
    }

    private static DoorSignCover? Create(string templateId)
    {
        string? id;
        // Only ids with this prefix that the provider maps to a start id get a preset built; all
        // others return null right away.
        if (!templateId.StartsWith("text-signage.storage-label.", StringComparison.Ordinal)
            || ((id = BuiltInLocalTemplateProvider.StorageLabelStart(templateId)) is null))
        {
            return null;
        }

        var preset = StorageLabelTemplateDefinition.CreatePreset(id);
        try
        {
            // For S03 (holder), the cut rectangle spans the lip's inner width from bottom wall
            // plus stop lip up to 1 past the top. Example: hh 40, bottom 2, lip 1 gives y from -17
            // to 21.
            if (StorageLabelParameterResolver.Structure(preset) == "S03")
            {
                var fit = StorageLabelParameterResolver.HolderFit(preset);
                var hh = fit.HolderHeight;
                var bottom = StorageLabelParameterResolver.N(preset, "bottomWall");
                var lip = StorageLabelParameterResolver.N(preset, "stopLip");
                var insert = StorageLabelParameterResolver.N(preset, "insertHeight");
                var hold = StorageLabelGeometry.HolderOutline(preset, fit);
                var cut = DoorSignGeometry.Rect(-fit.LipInner, -hh / 2 + bottom + lip, fit.LipInner, hh / 2 + 1);
                var solid = NameplatePlanarGeometry.Difference(hold, [cut]);
                // The insert is centred insert/2 above the bottom wall, then clipped to the cut to
                // form the window.
                var window = StorageLabelGeometry.Intersect(
                    NameplatePlanarGeometry.Transform(StorageLabelGeometry.InsertOutline(preset), 1, 0, 0, -hh / 2 + bottom + insert / 2),
                    [cut]);
                var holderBounds = NameplatePlanarGeometry.Bounds(hold);
                // The bounds come from the full holder outline, not from the cut solid.
                return new DoorSignCover(solid, window, null, holderBounds.Left, holderBounds.Bottom, holderBounds.Width, holderBounds.Height);
            }

            // Other structures build the plain label face with no parameter overrides.
            var face = StorageLabelGeometry.BuildLabelFace(preset, new Dictionary<string, double>(), []);
            var bounds = NameplatePlanarGeometry.Bounds(face.Outline);
            return new DoorSignCover(
                face.Solid,
                face.BorderBands,
                StorageLabelParameterResolver.E(preset, "border") == "round" && face.BorderOuter.Length != 0 ? face.BorderOuter[0] : null,
                bounds.Left,
                bounds.Bottom,
                bounds.Width,
                bounds.Height);
        }
        catch (StorageLabelGenerationException)
        {
            return null; // geometry invalid — no coverage
        }
    }
}
