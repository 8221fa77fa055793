/*
 * Bundles the inputs for a toothbrush rack generation: an instance id, string-keyed parameter
 * values, item ids and member names, an origin, suite name and result version, plus an optional
 * previous instance and model.
 */
using System;
using System.Collections.Generic;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.ToothbrushRack;

public sealed record ToothbrushRackGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyDictionary<string, Guid> ItemIds,
    IReadOnlyDictionary<string, string> MemberNames,
    CadVector3 Origin,
    string SuiteName,
    int ResultVersion)
{
    public CadPartSetTemplateInstance? Previous { get; init; }
    public ToothbrushRackModel? Model { get; init; }
}
