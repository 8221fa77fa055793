/*
 * Describes a file to upload by name, media type, length, digest and a stream opener. Also defines
 * a task-creation result that accepts either a taskId or an id field and exposes whichever is set
 * as Id.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using PriraFen.Modeling.Contracts;

namespace PriraFen.Modeling.Http;

public sealed record ModelingUploadPart(
    string FileName,
    string MediaType,
    long Length,
    Func<CancellationToken, ValueTask<Stream>> OpenReadAsync,
    string Sha256);

public sealed record ModelingTaskCreated
{
    public ModelingTaskCreated()
    {
    }

    public ModelingTaskCreated(string id)
    {
        TaskId = id;
    }

    [JsonPropertyName("taskId")] public string TaskId { get; init; } = string.Empty;

    [JsonPropertyName("queueId")] public string? QueueId { get; init; }

    [JsonPropertyName("id")] public string? LegacyId { get; init; }

    /// <summary>
    /// TaskId wins unless it is blank or whitespace; then LegacyId is used, or empty when both are
    /// absent.
    /// </summary>
    [JsonIgnore] public string Id => string.IsNullOrWhiteSpace(TaskId) ? LegacyId ?? string.Empty : TaskId;
}
