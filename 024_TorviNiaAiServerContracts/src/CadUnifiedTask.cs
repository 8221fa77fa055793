/*
 * Immutable records for a task request carrying a session message, a receipt with queue and task
 * identifiers, and a summary with state and timestamps.
 */
namespace TorviNia.AiServer.Contracts;

using System;

public sealed record CadUnifiedTaskRequest(Guid SessionId, CadUnifiedMessage Message);

public sealed record CadUnifiedTaskReceipt(
    string QueueId,
    Guid TaskId,
    CadUnifiedInteraction Interaction);

public sealed record CadUnifiedTaskSummary(
    Guid TaskId,
    Guid SessionId,
    string State,
    string Prompt,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
