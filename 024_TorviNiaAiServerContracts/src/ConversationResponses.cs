/*
 * Immutable response records describe a conversation: its summary with plan summaries, each plan's
 * status and scene revisions, and the result of deleting one.
 */
namespace TorviNia.AiServer.Contracts;

public sealed record ConversationDetailResponse(
    ConversationSummaryResponse Conversation,
    IReadOnlyList<ConversationPlanSummaryResponse> Plans);

public sealed record ConversationPlanSummaryResponse(
    Guid PlanId,
    string Status,
    string SourceSceneRevision,
    string? ResultSceneRevision,
    DateTimeOffset CreatedAtUtc);

public sealed record ConversationDeletionResponse(
    Guid ConversationId,
    string Status);
