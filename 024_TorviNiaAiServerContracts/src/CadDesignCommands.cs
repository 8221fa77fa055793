/*
 * Immutable record contracts for CAD design commands: creating a design for a session from a
 * baseline, confirming a command against an expected revision, reporting design events, and
 * describing artifacts and measurable requirements. Printer sits outside the positional
 * parameters, so callers set it with an object initializer.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorviNia.AiServer.Contracts;

public sealed record CadDesignEvent(
    Guid CommandId,
    long ExpectedRevision,
    string Kind,
    string? CandidateId,
    string? PayloadHash,
    string? SavedContentHash);

public sealed record CadDesignCreate(
    Guid SessionId,
    string? Locale,
    string? Scope,
    CadEnhancedBaseline Baseline,
    string? Context)
{
    /// <summary>
    /// Stays null unless set in an initializer.
    /// </summary>
    public CadDesignPrinter? Printer { get; init; }
}

public sealed record CadDesignConfirm(
    Guid CommandId,
    long ExpectedRevision,
    CadEnhancedBaseline Baseline)
{
    public CadDesignPrinter? Printer { get; init; }
}

public sealed record CadEnhancedArtifact(
    string ArtifactId,
    string Kind,
    string ContentHash,
    long SizeBytes,
    string? Units,
    string? Coordinates,
    string GeometryProfile);

public sealed record CadEnhancedRequirement(
    string Id,
    string SourceText,
    string Kind,
    string Measure,
    double? Expected,
    string? Units,
    double? Tolerance)
{
    /// <summary>
    /// Defaults to "equal" when no initializer sets it.
    /// </summary>
    public string Comparison { get; init; } = "equal";
    public IReadOnlyDictionary<string, double>? Parameters { get; init; }
    /// <summary>
    /// Omitted from JSON output when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TargetRef { get; init; }
}
