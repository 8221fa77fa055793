/*
 * Defines records for a native CAD agent's usage, progress and inspection results, and routes
 * model turns to either an official gateway-backed provider or a custom one. The official provider
 * first checks that the configuration matches the one it was built for. It then derives
 * deterministic identifiers from SHA-256 hashes, creates a conversation and completes one native
 * turn in it. A reply is accepted only after the response echoes the expected request,
 * conversation and model, carries no error code and passes reply validation against the offered
 * tools.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorviNia.AiServer.Contracts;
using TorviNia.App.Ai;

namespace TorviNia.AiClient.Native;

public sealed record CadNativeAgentUsage(
    int ModelRequests,
    long KnownInputTokens,
    long KnownOutputTokens,
    int UnknownUsageResponses,
    long BudgetedTokens);

public sealed record CadNativeAgentProgress(
    CadNativeAgentState State,
    string Code,
    long DraftRevision,
    CadNativeAgentUsage Usage);

public sealed record CadNativeAgentInspection(
    long DraftRevision,
    string ConfigurationFingerprint,
    string GeometryFingerprint,
    bool CanPropose,
    JsonElement Facts)
{
    public string ProgramFingerprint { get; init; } = "";
}

public sealed class CadOfficialModelTurnProvider : ICadModelTurnProvider
{
    private readonly IAiModelingGateway _gateway;
    private readonly IAiProjectAliasProvider _aliases;
    private readonly Guid _configurationId;
    private readonly Uri _trustedBaseUri;

    public CadOfficialModelTurnProvider(
        IAiModelingGateway gateway,
        IAiProjectAliasProvider aliases,
        Guid configurationId,
        Uri trustedBaseUri)
    {
        _gateway = gateway;
        _aliases = aliases;
        _configurationId = configurationId;
        _trustedBaseUri = trustedBaseUri;
    }

    public async Task<CadModelReply> CompleteAsync(
        CadModelServiceConfiguration configuration,
        string instructions,
        IReadOnlyList<CadModelMessage> messages,
        IReadOnlyList<CadModelToolDefinition> tools,
        CancellationToken cancellationToken = default)
    {
        // A mismatch in protocol, configuration id or validated base URI, or a no-authentication
        // setting, rejects the call before any alias lookup or gateway request.
        if (configuration.Protocol != CadModelProtocol.Official ||
            configuration.Id != _configurationId ||
            configuration.ValidateBaseUri() != _trustedBaseUri ||
            configuration.NoAuthentication)
        {
            throw new CadModelServiceException("AI_OFFICIAL_CONFIGURATION_INVALID");
        }
        // Without an official context, each call makes a fresh task id with an empty project and
        // revision 0. Creation keys therefore differ between such calls, and the project alias
        // falls back to the probe name.
        var task = configuration.OfficialContext ?? new CadOfficialTurnContext(
            Guid.NewGuid(), Guid.Empty, 0, "newModel");
        var providerFingerprint = configuration.Fingerprint();
        // The creation key depends only on the task id and the provider fingerprint, so repeated
        // turns of one task with one configuration reuse the same conversation key.
        var creationKey = StableId($"native-conversation/v1/{task.TaskId:D}/{providerFingerprint}");
        var projectAlias = task.ProjectId == Guid.Empty
            ? "native-capability-probe"
            : await _aliases.GetProjectAliasAsync(task.ProjectId, cancellationToken).ConfigureAwait(false);
        // Lowercase hex with a "sha256:" prefix. For the default context the hashed text is the
        // empty Guid in D format followed by "/0".
        var intentFingerprint = "sha256:" + Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(FormattableString.Invariant(
                $"{task.ProjectId:D}/{task.BaseRevision}"))));
        var request = new CadNativeInferenceRequest(
            1,
            configuration.Model,
            instructions,
            messages,
            tools,
            configuration.MaximumOutputTokens);
        // Validation runs before serialization and before any gateway call, so a request that
        // fails it is never sent.
        CadNativeInferenceValidator.Validate(request);
        var normalized = JsonSerializer.SerializeToUtf8Bytes(request, AiContractsJsonContext.Default.CadNativeInferenceRequest);
        // The request id hashes the serialized request bytes, in uppercase hex, under the creation
        // key. An identical request in the same conversation gets the same id, while any change to
        // the model, instructions, messages, tools or output limit gives a new one. Changing the
        // serializer context or the hex case changes every id.
        var requestId = StableId($"native-turn/v1/{creationKey:D}/{Convert.ToHexString(SHA256.HashData(normalized))}");
        try
        {
            var conversation = await _gateway.CreateConversationAsync(
                    creationKey,
                    new CreateConversationRequest(projectAlias, intentFingerprint, "zh-CN", task.Scope),
                    cancellationToken)
                .ConfigureAwait(false);
            var response = await _gateway.CompleteNativeTurnAsync(
                    conversation.ConversationId,
                    requestId,
                    request,
                    cancellationToken)
                .ConfigureAwait(false);
            // The identity check comes before the error-code check, so a mismatched response is
            // reported as invalid even when it also carries an error.
            if (response.RequestId != requestId ||
                response.ConversationId != conversation.ConversationId ||
                response.ModelSnapshot != configuration.Model)
            {
                throw new CadModelServiceException("AI_NATIVE_RESPONSE_INVALID");
            }
            if (response.ErrorCode is { } reportedError)
            {
                throw new CadModelServiceException(reportedError);
            }
            if (response.Reply is not { } nativeReply)
            {
                throw new CadModelServiceException("AI_NATIVE_RESPONSE_INVALID");
            }
            CadNativeInferenceValidator.ValidateReply(nativeReply, tools);
            return nativeReply;
        }
        catch (AiGatewayException exception)
        {
            // Gateway failures are rethrown as CadModelServiceException with the gateway's error
            // code, the same exception type the checks above throw.
            throw new CadModelServiceException(exception.ErrorCode);
        }
    }

    /// <summary>
    /// Takes the first 16 of the 32 hash bytes as raw Guid bytes, with no version or variant bits
    /// set, so equal input strings always give equal ids.
    /// </summary>
    private static Guid StableId(string input)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        return new Guid(hash.AsSpan(0, 16));
    }
}

public sealed class CadModelTurnRouter(
    ICadModelTurnProvider official,
    ICadModelTurnProvider custom) : ICadModelTurnProvider
{
    public Task<CadModelReply> CompleteAsync(
        CadModelServiceConfiguration configuration,
        string instructions,
        IReadOnlyList<CadModelMessage> messages,
        IReadOnlyList<CadModelToolDefinition> tools,
        CancellationToken cancellationToken = default) =>
        (configuration.Protocol switch
        {
            CadModelProtocol.Official => official,
            _ => custom
        }).CompleteAsync(configuration, instructions, messages, tools, cancellationToken);
}
