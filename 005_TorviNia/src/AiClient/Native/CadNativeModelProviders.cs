/*
 * Names the wire protocols a model service may speak and declares a store for per-configuration
 * secrets, keyed by Guid. The turn provider takes a service configuration, optional instructions,
 * the message history and the tool definitions, and returns one model reply for each call.
 */
using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.AiServer.Contracts;

namespace TorviNia.AiClient.Native;

public enum CadModelProtocol { Official, ChatCompletions, Responses, AnthropicMessages }

public interface ICadModelSecretStore
{
    Task<string?> ReadAsync(Guid configurationId, CancellationToken cancellationToken = default);
    Task WriteAsync(Guid configurationId, string secret, CancellationToken cancellationToken = default);
}

public interface ICadModelTurnProvider
{
    Task<CadModelReply> CompleteAsync(CadModelServiceConfiguration configuration, string? instructions,
        IReadOnlyList<CadModelMessage> messages, IReadOnlyList<CadModelToolDefinition> tools,
        CancellationToken cancellationToken = default);
}
