/*
 * Sends chat and tool-result requests to the TorviNia AI endpoint over HTTP and keeps a local JSON
 * journal of recent conversation records. AiConversationClient posts a request, adds an optional
 * session header, and reads back the matching response through the shared source-generated
 * contract metadata. AiLocalConversationJournal reads its file once at construction to recover the
 * last device id. Each Append then reloads the file under a lock, adds the record, keeps the
 * newest 150 and rewrites the file. The journal's JSON context disallows unmapped members, so
 * reading a file that holds unknown properties throws.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using TorviNia.AiServer.Contracts;

namespace TorviNia.App.Ai;

[System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<AiLocalConversationRecord>))]
internal sealed partial class AiConversationRecordJsonContext : System.Text.Json.Serialization.JsonSerializerContext;

/// <summary>
/// Endpoints are relative paths, so the injected HttpClient needs a BaseAddress for them to
/// resolve.
/// </summary>
public sealed class AiConversationClient(HttpClient httpClient) : IAiConversationClient
{
    public Task<AiChatResponseDto> SendAsync(AiChatRequestDto request, string? sessionToken, CancellationToken cancellationToken)
        => SendJsonAsync("v1/chat", request, sessionToken, cancellationToken);

    public Task<AiToolResultResponseDto> ReturnToolResultAsync(AiToolResultRequestDto request, string? sessionToken, CancellationToken cancellationToken)
        => SendJsonAsync("v1/chat/tool-result", request, sessionToken, cancellationToken);

    /// <summary>
    /// The request serializer is picked by the payload's runtime type, and the response serializer
    /// by the endpoint suffix, not by T. For example, SendAsync posts "v1/chat", which does not end
    /// in "tool-result", so the body is read as AiChatResponseDto.
    /// </summary>
    private async Task<T> SendJsonAsync<T>(string endpoint, object payload, string? sessionToken, CancellationToken cancellationToken)
    {
        using HttpRequestMessage message = new(HttpMethod.Post, endpoint)
        {
            Content = payload is AiToolResultRequestDto toolResult
                ? JsonContent.Create(toolResult, AiContractJson.Context.AiToolResultRequestDto)
                : JsonContent.Create(payload, AiContractJson.Context.AiChatRequestDto)
        };
        // The header is sent only for a non-blank token, and TryAddWithoutValidation skips header
        // format checks.
        if (!string.IsNullOrWhiteSpace(sessionToken))
            message.Headers.TryAddWithoutValidation("X-TorviNia-Session", sessionToken);
        using HttpResponseMessage response = await httpClient.SendAsync(message, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // The response body is copied into the exception message so the caller sees the status
            // code and whatever error text the server returned.
            string error = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new InvalidOperationException($"TorviNia AI endpoint returned HTTP {(int)response.StatusCode}. {error}");
        }
        using System.IO.Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        object? value = endpoint.EndsWith("tool-result", StringComparison.OrdinalIgnoreCase)
            ? await JsonSerializer.DeserializeAsync(stream, AiContractJson.Context.AiToolResultResponseDto, cancellationToken)
            : await JsonSerializer.DeserializeAsync(stream, AiContractJson.Context.AiChatResponseDto, cancellationToken);
        // A JSON null body, or a deserialized value that is not a T, ends up here and throws.
        return value is T typed ? typed : throw new InvalidOperationException("TorviNia AI response JSON was empty.");
    }
}

public sealed record AiLocalConversationMessage(string Role, string Content);

/// <summary>
/// DeviceId and the two diagnostics members default to null, so callers can omit them.
/// </summary>
public sealed record AiLocalConversationRecord(long SequenceNumber, AiPageContext? PageContext, IReadOnlyList<string> ProjectNames, IReadOnlyList<string> RecentRequests, IReadOnlyList<string> RecentResponses, IReadOnlyList<AiModelingPlanDto> RecentPlans, IReadOnlyList<AiReviewFindingDto> RecentReviewFindings, IReadOnlyList<TextureRegionSummaryDto> RecentTextureRegions, IReadOnlyList<TextureTaskSummaryDto> RecentTextureOperations, IReadOnlyList<AssetTaskSummaryDto> RecentAssetOperations, IReadOnlyList<TextureGenerationAttemptSummaryDto> RecentTextureAttempts, IReadOnlyList<TextureFeedbackSummaryDto> RecentTextureFeedback, IReadOnlyList<BlueprintTaskSummaryDto> RecentBlueprintOperations, IReadOnlyList<BlueprintFeedbackSummaryDto> RecentBlueprintFeedback, IReadOnlyList<BlueprintAdherenceRecordDto> RecentBlueprintAdherenceRecords, IReadOnlyList<AiModelPreferenceSummaryDto> RecentModelPreferences, AiModelPreferenceSummaryDto? ActiveModelPreference, IReadOnlyList<AiMaterialPlanSummaryDto> RecentMaterialPlans, IReadOnlyList<AiMaterialOperationSummaryDto> RecentMaterialOperations, IReadOnlyList<StructuralSemanticMemoryRecordDto> StructuralMemories, IReadOnlyList<AiPredictiveHistoryEntryDto> RecentPredictiveHistory, IReadOnlyList<ToolExecutionResultDto> RecentToolResults, IReadOnlyList<AiGenerationJobSummaryDto> RecentGenerationJobs, IReadOnlyList<DesignRoomSummaryDto> RecentDesignRooms, IReadOnlyList<DesignCollaborationArtifactSummaryDto> RecentCollaborationArtifacts, string? DeviceId = null, DeveloperDiagnosticsRecordDto? RecentDeveloperDiagnostics = null, IReadOnlyList<DeveloperDiagnosticMessageSummaryDto>? RecentDeveloperDiagnosticMessages = null);

internal sealed class AiLocalConversationJournal
{
    /// <summary>
    /// Serializes Append calls on this instance, and so the read-modify-write of the file, across
    /// threads.
    /// </summary>
    private readonly object gate = new();
    private readonly string? path;

    public string? DeviceId { get; private set; }

    public AiLocalConversationJournal(string directory)
    {
        // CreateDirectory does nothing if the directory already exists, and it sits outside the
        // try, so its failures reach the caller.
        Directory.CreateDirectory(directory);
        path = Path.Combine(directory, "ai-conversation.json");
        // Any read or parse failure is swallowed, which leaves DeviceId null instead of failing
        // construction.
        try
        {
            if (!File.Exists(path))
                return;
            IReadOnlyList<AiLocalConversationRecord>? records;
            using (FileStream stream = File.OpenRead(path))
                records = System.Text.Json.JsonSerializer.Deserialize(stream, AiConversationRecordJsonContext.Default.ListAiLocalConversationRecord);
            // Takes the last non-null DeviceId in file order; with ids A, null, B the result is B,
            // and with A, null it stays A.
            DeviceId = records?.Select(record => record.DeviceId).OfType<string>().LastOrDefault();
        }
        catch { }
    }

    public void Append(AiLocalConversationRecord record)
    {
        if (path is null)
            return;
        lock (gate)
        {
            // The file is reloaded on every append, so the list reflects what is on disk now; a
            // malformed file throws here rather than being replaced.
            List<AiLocalConversationRecord> records = TryLoadLocked();
            // With 150 stored records, adding one gives 151, and RemoveRange(0, 1) drops the
            // oldest at index 0.
            records.Add(record);
            // This journal is capped at 150 records.
            if (records.Count > 150)
                records.RemoveRange(0, records.Count - 150);
            // Writing to a temporary file and then moving it over the journal means the journal is
            // replaced in one step rather than left half-written.
            string temporary = path + ".tmp";
            using (FileStream stream = File.Create(temporary))
                System.Text.Json.JsonSerializer.Serialize(stream, records, AiConversationRecordJsonContext.Default.ListAiLocalConversationRecord);
            File.Move(temporary, path, overwrite: true);
            // A record without a device id keeps the previously known one.
            DeviceId = record.DeviceId ?? DeviceId;
        }
    }

    /// <summary>
    /// The caller must hold gate. A missing file or a JSON null gives an empty list.
    /// </summary>
    private List<AiLocalConversationRecord> TryLoadLocked()
    {
        if (!File.Exists(path!))
            return [];
        using FileStream stream = File.OpenRead(path!);
        return System.Text.Json.JsonSerializer.Deserialize(stream, AiConversationRecordJsonContext.Default.ListAiLocalConversationRecord) ?? [];
    }
}
