/*
 * Holds one generation call's inputs: string-keyed lookups, an origin point, a suite name and a
 * version number.
 */
using System;
using System.Collections.Generic;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.StorageLabel;

/// <summary>
/// Generated record equality compares these dictionaries by reference, not by content.
/// </summary>
public sealed record StorageLabelGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyDictionary<string, TemplateTextOutline> Texts,
    IReadOnlyDictionary<string, TemplateVectorRegion> Patterns,
    IReadOnlyDictionary<string, Guid> ItemIds,
    IReadOnlyDictionary<string, string> MemberNames,
    CadVector3 Origin,
    string SuiteName,
    int ResultVersion);
