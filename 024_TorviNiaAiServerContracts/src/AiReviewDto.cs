using System.Collections.Generic;

namespace TorviNia.AiServer.Contracts;

/// <summary>
/// Visual-review output: the findings and an optional modeling plan
/// that fixes the reviewed result.
/// </summary>
public sealed record AiReviewDto(
    IReadOnlyList<AiReviewFindingDto> Findings,
    AiModelingPlanDto? FixPlan = null);

/// <summary>
/// Bounds on a client-supplied AI companion plan: the number of
/// operations, created objects, profiles and deleted objects.
/// </summary>
public sealed record AiPlanExpansionBounds(
    int OperationCount,
    int CreatedObjectCount,
    int ProfileCount = 0,
    int DeletedObjectCount = 0);
