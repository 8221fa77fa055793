/*
 * Immutable record holding an event's status, two scene revisions, created and modified counts,
 * and an error code.
 */
namespace TorviNia.AiServer.Contracts;

/// <summary>
/// The last two parameters default to null and may be omitted.
/// </summary>
public sealed record PlanEventRequest(
    Guid EventId,
    string Status,
    string SourceSceneRevision,
    string ResultSceneRevision,
    int CreatedCount,
    int ModifiedCount,
    string ErrorCode,
    int? ExpandedOperationCount = null,
    IReadOnlyDictionary<string, double>? ParameterValues = null);
