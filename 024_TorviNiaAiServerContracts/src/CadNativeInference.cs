/*
 * Defines the records the native CAD inference service returns, plus a validator that checks
 * requests and model replies and throws InvalidDataException with one fixed code on any failure.
 * Validate checks the request's limits, then its tools, then walks the messages in order. While
 * walking, it tracks tool call ids that assistant messages open and later tool messages must
 * close. ValidateReply applies similar size and shape limits to a reply and requires each call to
 * name a supplied tool.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace TorviNia.AiServer.Contracts;

public sealed record CadNativeInferenceServiceInfo(
    int SchemaVersion,
    string ModelSnapshot,
    int MaximumOutputTokens,
    bool Enabled);

public sealed record CadNativeProviderUsage(
    string ReturnedModel,
    long? InputTokens,
    long? OutputTokens,
    long? CachedInputTokens,
    long? ReasoningOutputTokens,
    string ResponseHash);

public sealed record CadNativeInferenceResponse(
    Guid RequestId,
    Guid ConversationId,
    string ModelSnapshot,
    CadModelReply Reply,
    AiQuotaResponse Quota)
{
    public string? ErrorCode { get; init; }
    public bool UsageIsEstimated { get; init; }
    public CadNativeProviderUsage? ProviderUsage { get; init; }
    public long? InputTokens { get; init; }
    public long? OutputTokens { get; init; }
    public string? DispatchStatus { get; init; }
}

public static class CadNativeInferenceValidator
{
    public static void Validate(CadNativeInferenceRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // An output format is allowed only when it is json_object and no tools are supplied;
        // otherwise the format must be null.
        if (request.SchemaVersion != 1 || !Text(request.ModelSnapshot, 200) || !Text(request.Instructions, 32768)
            || request.MaximumOutputTokens is < 128 or > 32768
            || request.Messages is not { Count: > 0 and <= 200 } || request.Tools is not { Count: <= 6 }
            || request.OutputFormat is not (null or "json_object") || (request.OutputFormat is not null && request.Tools.Count != 0))
            Reject();
        // Tool names must be on the allow-list and unique under ordinal comparison, and this set
        // later decides which names a message call may use.
        var tools = new HashSet<string>(StringComparer.Ordinal);
        foreach (var tool in request.Tools)
        {
            if (tool is null || !AllowedTool(tool.Name) || !tools.Add(tool.Name) || !Text(tool.Description, 1024)
                || tool.Parameters.ValueKind is not JsonValueKind.Object || tool.Parameters.GetRawText().Length > 262_144) Reject();
        }
        // pendingCalls holds ids opened but not yet answered, while usedCalls stops an id from
        // being reused anywhere in the conversation.
        var pendingCalls = new HashSet<string>(StringComparer.Ordinal);
        var usedCalls = new HashSet<string>(StringComparer.Ordinal);
        foreach (var message in request.Messages)
        {
            if (message is null || message.Role is not ("user" or "assistant" or "tool")
                || message.Text?.Length > 524_288 || message.Calls is not { Count: <= 16 } || message.Results is not { Count: <= 16 }
                || message.ProviderItems is
                {
                    ValueKind: not (JsonValueKind.Array or JsonValueKind.Object or JsonValueKind.Null)
                }) Reject();
            ValidateImages(message.Images);
            // Images on the message and on all its results share one limit of four; for example,
            // three message images plus two result images are rejected.
            if (message.Results.Sum(result => result?.Images?.Count ?? 0) + message.Images.Count > 4
                || (message.Images.Count > 0 && message.Role is not "user"))
                Reject();
            // Only assistant messages may carry calls and only tool messages may carry results. A
            // tool message needs at least one result, and while calls are pending the next message
            // must be a tool message.
            if (message.Role is not "assistant" && message.Calls.Count != 0 || message.Role is not "tool" && message.Results.Count != 0
                || message.Role is not "tool" && pendingCalls.Count != 0 || message.Role is "tool" && message.Results.Count == 0) Reject();
            foreach (var call in message.Calls)
            {
                if (call is null || !Text(call.Id, 128) || !tools.Contains(call.Name) || !usedCalls.Add(call.Id)
                    || call.Arguments.ValueKind is not JsonValueKind.Object) Reject();
                pendingCalls.Add(call.Id);
            }
            foreach (var result in message.Results)
            {
                // Remove both confirms that the result answers an open call and closes it, so a
                // second result for the same id fails.
                if (result is null || !pendingCalls.Remove(result.CallId) || result.Content is null
                    || result.Content.Length > 524_288) Reject();
                ValidateImages(result.Images);
            }
        }
        // Every call must be answered by the last message, and the serialized request must stay
        // within 2,097,152 bytes.
        if (pendingCalls.Count != 0 || JsonSerializer.SerializeToUtf8Bytes(
                request, AiContractsJsonContext.Default.CadNativeInferenceRequest).Length > 2_097_152) Reject();
    }

    public static void ValidateReply(CadModelReply reply, IReadOnlyList<CadModelToolDefinition> tools)
    {
        ArgumentNullException.ThrowIfNull(reply);
        if (reply.Text is not { Length: <= 524_288 } || reply.Calls is not { Count: <= 16 }
            || reply.InputTokens is < 0 or > 10_000_000 || reply.OutputTokens is < 0 or > 32_768
            || reply.ProviderItems.ValueKind is not (JsonValueKind.Array or JsonValueKind.Object or JsonValueKind.Null)) Reject();
        var calls = new HashSet<string>(StringComparer.Ordinal);
        foreach (var call in reply.Calls)
        {
            // Reply calls are matched by name against the tool definitions passed in, not against
            // the allow-list, and ids must be unique within the reply.
            if (call is null || !Text(call.Id, 128) || !calls.Add(call.Id)
                || !tools.Any(tool => tool.Name == call.Name) || call.Arguments.ValueKind is not JsonValueKind.Object) Reject();
        }
    }

    private static bool Text(string? value, int maximum) => !string.IsNullOrWhiteSpace(value) && value.Length <= maximum;

    private static bool AllowedTool(string name) => name is
        "get_scene" or "execute_program" or "inspect_geometry" or "capability_probe" or "render_views" or "propose"
        or "cad_inspect" or "cad_observe" or "cad_edit" or "cad_finish";

    private static void ValidateImages(IReadOnlyList<CadModelImage>? images)
    {
        if (images is null || images.Count > 4) Reject();
        // The null-forgiving operator relies on Reject having thrown when images is null.
        foreach (var image in images!)
        {
            // At most 349,528 base64 characters means at most 262,146 decoded bytes.
            if (image is null || !Text(image.Name, 64) || !Text(image.Base64, 349_528)) Reject();
            byte[] decoded;
            try { decoded = Convert.FromBase64String(image!.Base64); }
            catch (FormatException) { Reject(); return; }
            if (!CadModelImageLimits.AcceptsPng(decoded)) Reject();
        }
    }

    [DoesNotReturn]
    private static void Reject() => throw new InvalidDataException("AI_NATIVE_REQUEST_INVALID");
}
