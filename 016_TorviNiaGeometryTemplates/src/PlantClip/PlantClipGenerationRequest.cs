/*
 * Immutable input for one plant clip generation run. The positional values must be supplied at
 * construction. The previous instance, model, migration strings and device are optional init-only
 * extras that can be set through an object initializer or a `with` expression.
 */
using System;
using System.Collections.Generic;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PlantClip;

public sealed record PlantClipGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyDictionary<string, Guid> ItemIds,
    IReadOnlyDictionary<string, string> Names,
    CadVector3 Origin,
    string SuiteName,
    int ResultVersion)
{
    public CadPartSetTemplateInstance? Previous { get; init; }
    public PlantClipModel? Model { get; init; }
    public string? MigrationHow { get; init; }
    public string? MigrationAt { get; init; }
    public PlantClipDevice Device { get; init; }
}
