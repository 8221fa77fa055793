/*
 * Carries the inputs for generating one storage box: string-keyed parameter values, text outlines
 * and pattern regions, plus instance and item identifiers, a name, an origin point and a result
 * version.
 */
using System;
using System.Collections.Generic;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.StorageBox;

public sealed record StorageBoxGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyDictionary<string, TemplateTextOutline> Texts,
    IReadOnlyDictionary<string, TemplateVectorRegion> Patterns,
    Guid ItemId,
    string Name,
    CadVector3 Origin,
    int ResultVersion);
