/*
 * Immutable request contracts, serialized with System.Text.Json, for a CAD enhanced-prepare call,
 * optionally pinned to a design session, revision and hash.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TorviNia.AiServer.Contracts;

public sealed record CadEnhancedPrepare(
    string ProtocolVersion,
    Guid RequestId,
    string Instruction,
    string Locale,
    string Scope,
    string Target,
    CadEnhancedBinding Binding,
    CadEnhancedBaseline Baseline,
    CadEnhancedCapability Capability,
    CadEnhancedBudget Budget,
    bool AllowGeometryUpload)
{
    /// <summary>
    /// A null Design is left out of the JSON instead of being written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public CadDesignReference? Design { get; init; }
}

public sealed record CadDesignReference(
    Guid SessionId,
    long Revision,
    string DesignHash)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ReviewPolicy { get; init; }
    /// <summary>
    /// Empty by default, so it serializes as [] rather than null when unset.
    /// </summary>
    public CadEffectiveRequirement[] Requirements { get; init; } = [];
    /// <summary>
    /// There is no ignore condition here, so a null map is written as null.
    /// </summary>
    public Dictionary<string, double>? ParameterChanges { get; init; }
    public int RequirementVersion { get; init; }
    public CadDesignPrinter? Printer { get; init; }
    public CadEnhancedRequirement[] Checks { get; init; } = [];
}

public sealed record CadDesignFact(
    string Key,
    string Value,
    string Kind,
    Guid? MessageId,
    string? Quote = null);
