/*
 * Immutable positional records that carry AI server data: capability limits, device credentials,
 * access decisions, quota counts, and conversation creation and listing.
 * CreateConversationResponse nests an AiQuotaResponse, and ConversationListResponse wraps
 * conversation summaries.
 */
namespace TorviNia.AiServer.Contracts;

/// <summary>
/// ShapeDefinitions and Features default to null, so readers must handle their absence. Record
/// equality compares the list members by reference, not by content.
/// </summary>
public sealed record AiCapabilitiesResponse(
    int SchemaVersion,
    string CapabilityVersion,
    bool AiModelingEnabled,
    int MaximumInputCharacters,
    int MaximumOperations,
    IReadOnlyList<string> ShapeKinds,
    IReadOnlyList<string> Operations,
    IReadOnlyList<AiShapeCapabilityDto>? ShapeDefinitions = null,
    AiFeatureFlagsDto? Features = null);

public sealed record AiDeviceCredentialResponse(string Credential, DateTimeOffset ExpiresAtUtc);

public sealed record AiAccessResponse(bool Allowed, string ReasonCode, string PolicyVersion, DateTimeOffset? RetryAfterUtc = null);

public sealed record AiQuotaResponse(int DailyLimit, int Used, int Remaining, DateTimeOffset ResetAtUtc);

public sealed record CreateConversationRequest(string ProjectId, string SceneRevision, string Locale, string Scope);

public sealed record CreateConversationResponse(Guid ConversationId, DateTimeOffset CreatedAtUtc, AiQuotaResponse Quota);

public sealed record ConversationSummaryResponse(Guid ConversationId, string ProjectId, string SourceSceneRevision, string Scope, string Status, int PlanCount, DateTimeOffset CreatedAtUtc, DateTimeOffset UpdatedAtUtc);

/// <summary>
/// NextCursor is nullable, so callers must check it before using it.
/// </summary>
public sealed record ConversationListResponse(IReadOnlyList<ConversationSummaryResponse> Items, string? NextCursor);
