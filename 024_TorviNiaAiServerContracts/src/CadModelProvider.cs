/*
 * Immutable records describe a model exchange: messages carrying text, images, tool calls and
 * results; a reply that converts back into an assistant message for the history; and an inference
 * request that bundles them.
 */
namespace TorviNia.AiServer.Contracts;

public sealed record CadModelToolResult(
    string CallId,
    string Content,
    bool IsError = false)
{
    /// <summary>
    /// Empty unless set in an initializer.
    /// </summary>
    public IReadOnlyList<CadModelImage> Images { get; init; } = [];
}

public sealed record CadModelImage(string Name, string Base64);

public sealed record CadModelMessage(string Role, string? Text = null)
{
    public IReadOnlyList<CadModelImage> Images { get; init; } = [];
    public IReadOnlyList<CadModelToolCall> Calls { get; init; } = [];
    public IReadOnlyList<CadModelToolResult> Results { get; init; } = [];
    public System.Text.Json.JsonElement? ProviderItems { get; init; }
}

public sealed record CadModelReply(
    string Text,
    IReadOnlyList<CadModelToolCall> Calls,
    System.Text.Json.JsonElement ProviderItems,
    long? InputTokens,
    long? OutputTokens)
{
    /// <summary>
    /// The role is fixed to assistant, and Images and Results stay empty, so the reply can be
    /// appended to Messages for the next request.
    /// </summary>
    public CadModelMessage ToMessage() => new("assistant", Text)
    {
        Calls = Calls,
        ProviderItems = ProviderItems,
    };
}

public sealed record CadNativeInferenceRequest(
    int SchemaVersion,
    string ModelSnapshot,
    string Instructions,
    IReadOnlyList<CadModelMessage> Messages,
    IReadOnlyList<CadModelToolDefinition> Tools,
    int MaximumOutputTokens)
{
    public string? OutputFormat { get; init; }
}
