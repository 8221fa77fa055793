/*
 * Defines immutable records for the CAD workflow: a versioned session, an interaction carrying a
 * reply, optional error code, plan and graph, planning progress counted in attempts, and a daily
 * quota with allowance, reserved and charged counts.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorviNia.AiServer.Contracts;

public sealed record CadUnifiedSession(
    Guid Id,
    long Version,
    string State);

/// <summary>
/// The five trailing members default to null and are omitted from JSON when null, so only the ones
/// that were set are written; Graph has no such attribute.
/// </summary>
public sealed record CadUnifiedInteraction(
    Guid Id,
    Guid SessionId,
    string State,
    string Reply,
    string? ErrorCode,
    Guid? PlanId,
    long SessionVersion,
    JsonElement? Graph,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CadDesignIntent? DesignIntent = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DesignIntentHash = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CadPlanningProgress? Progress = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? DraftJobId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CadQueueSnapshot? Queue = null);

public sealed record CadPlanningProgress(
    string Phase,
    int Attempt,
    int MaximumAttempts);

public sealed record CadUnifiedQuota(
    DateOnly Day,
    int Allowance,
    int Reserved,
    int Charged,
    bool IsUnlimited = false);
