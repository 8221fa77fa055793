/*
 * Immutable records carrying the reply to a submitted modeling message: version and scene metadata
 * plus quota, with each kind of payload held in an optional member that defaults to null.
 */
namespace TorviNia.AiServer.Contracts;

using System;
using System.Collections.Generic;

/// <summary>
/// Parameters, Blocks and Steps default to null, so readers must tell an absent list from an empty
/// one.
/// </summary>
public sealed record AiModelingPlanDto(
    Guid PlanId,
    string SceneRevision,
    string Summary,
    IReadOnlyList<string> Assumptions,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<AiOperationDto> Operations,
    IReadOnlyList<AiParameterDto>? Parameters = null,
    IReadOnlyList<AiBlockDto>? Blocks = null,
    IReadOnlyList<AiPlanStepDto>? Steps = null);

public sealed record AiClarificationDto(IReadOnlyList<string> Questions);

public sealed record AiUnsupportedDto(string Reason, string Suggestion);

/// <summary>
/// ResponseType is a plain string, and nothing here ties it to which payload member is filled; any
/// combination, including none, is accepted.
/// </summary>
public sealed record SubmitModelingMessageResponse(
    Guid RequestId,
    Guid ConversationId,
    string ResponseType,
    int SchemaVersion,
    string CapabilityVersion,
    string PromptVersion,
    string ModelSnapshot,
    string SourceSceneRevision,
    AiQuotaResponse Quota,
    AiModelingPlanDto? Plan = null,
    AiClarificationDto? Clarification = null,
    AiUnsupportedDto? Unsupported = null,
    AiReviewDto? Review = null,
    IReadOnlyList<AiModelingPlanDto>? Plans = null);
