/*
 * Builds and caches the flat door-sign artwork that the viewport draws. Get looks up a template id
 * in a process-wide cache, and on a miss Create resolves the id's format and optional purpose,
 * fills a preset parameter set, builds the geometry and flattens it into a DoorSignCover. Ids that
 * are not door signs, have no start, or fail to generate yield null, and that null is cached too.
 */
using System;
using System.Collections.Concurrent;
using System.Numerics;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DoorSign;
using Brinelor.Desktop.Content.DesignTemplates;

namespace Brinelor.Desktop.App.Services;

/// <summary>Materialized door-sign artwork for the viewport.</summary>
internal sealed record DoorSignCover(
    System.Numerics.Vector2[][] Solid,
    System.Numerics.Vector2[][] Relief,
    System.Numerics.Vector2[] BorderLine,
    double MinX,
    double MinY,
    double Width,
    double Height)
{
    public System.Numerics.Vector2[]? ReferenceLine { get; init; }
}

/// <summary>Door-sign cover projection: the flat artwork the viewport draws in
/// front of the panels, cached per template id.</summary>
internal static class DoorSignCoverGeometry
{
    private static readonly ConcurrentDictionary<string, DoorSignCover?> Cache =
        new(StringComparer.Ordinal);

    public static DoorSignCover? Get(string templateId)
    {
        // Under concurrent calls GetOrAdd may run Create more than once for one id, but only one
        // result is kept for that id.
        return Cache.GetOrAdd(templateId, Create);
    }

    private static DoorSignCover? Create(string templateId)
    {
        if (!templateId.StartsWith(
                "text-signage.door-sign.f03-", StringComparison.Ordinal))
        {
            return null;
        }

        var start = BuiltInLocalTemplateProvider.DoorSignStart(templateId);
        if (start is null)
        {
            return null;
        }

        var (format, purpose) = start.Value;
        var parameters = DoorSignTemplateDefinition.CreatePreset(format);
        if (purpose is not null)
        {
            // Purpose values are applied after the preset, so they overwrite any preset entry with
            // the same key.
            foreach (var (key, value) in DoorSignTemplateDefinition.PurposeStart(purpose))
            {
                parameters[key] = value;
            }
        }

        DoorSignStructure built;
        try
        {
            built = DoorSignGeometry.Build(parameters, false);
        }
        catch (DoorSignGenerationException)
        {
            return null;
        }

        var envelope = built.Envelope;
        var bands = built.BorderBands;
        var relief = built.DecoRelief;
        // Relief lists the border bands first, followed by the decorative relief paths.
        Vector2[][] reliefs = [.. bands, .. relief];
        return new DoorSignCover(
            built.Solid,
            reliefs,
            built.RoundBorderLine,
            envelope.Left,
            envelope.Bottom,
            envelope.Width,
            envelope.Height);
    }
}
