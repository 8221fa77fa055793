/*
 * Immutable records reporting a CAD build's outcome: the build receipt holds identifiers, status
 * strings, geometry hashes and an optional error, and nests one parameter receipt per entry in
 * Changes.
 */
namespace TorviNia.AiServer.Contracts;

/// <summary>
/// Holds before and after values of one property at three levels: source, optional override, and
/// effective.
/// </summary>
public sealed record CadParameterReceipt(
    Guid ObjectId,
    string AfterFeatureId,
    string PropertyPath,
    string Unit,
    double SourceBefore,
    double SourceAfter,
    double? OverrideBefore,
    double? OverrideAfter,
    double EffectiveBefore,
    double EffectiveAfter,
    string EffectStatus);

public sealed record CadBuildReceipt(
    string? ActionId,
    string? JobId,
    string? CandidateId,
    CadExecutionBinding? ExecutionBinding,
    string? ParametersHash,
    string? ExecutionStatus,
    string? OutputStatus,
    string? GoalStatus,
    string? QualityReviewStatus,
    string? CandidateContentHash,
    bool GeometryChanged,
    string? GeometryHashBefore,
    string? GeometryHashAfter,
    CadParameterReceipt[]? Changes,
    Dictionary<string, Guid>? CreatedObjectBindings,
    string[]? ChangedDependencies,
    CadProtocolError? Error);
