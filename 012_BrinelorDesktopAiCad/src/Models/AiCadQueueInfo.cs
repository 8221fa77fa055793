/*
 * Snapshot of a queue position for one resource, with optional wait bounds in seconds.
 */
namespace Brinelor.Desktop.AiCad.Models;

public sealed record AiCadQueueInfo(
    string Pool, string ResourceId, long Generation, string State,
    int Waiting, int? Ahead, DateTimeOffset? EnteredAt, DateTimeOffset ObservedAt,
    double? MinimumSeconds, double? MaximumSeconds, string EstimateStatus);
