/*
 * Declares immutable records for v4 authoring settings: a hole-evaluation version, a coordinate
 * frame, and a reference workspace with a mode, a display name, optional width, depth and height,
 * and an optional source id and fingerprint.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

internal sealed record CadProjectV4AuthoringContext
{
    public int HoleEvaluationVersion { get; init; }

    public int CoordinateFrame { get; init; }

    public CadProjectV4ReferenceWorkspace ReferenceWorkspace { get; init; }
}

internal sealed record CadProjectV4ReferenceWorkspace
{
    public int Mode { get; init; }

    public string DisplayName { get; init; }

    public double? Width { get; init; }

    public double? Depth { get; init; }

    public double? Height { get; init; }

    public string? SourceId { get; init; }

    public string? SourceFingerprint { get; init; }
}
