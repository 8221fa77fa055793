/*
 * Declares the client's calls to the AI modeling service and the exception its implementations can
 * raise. The calls cover capability, access and quota queries, conversation creation, message
 * submission, deletion and plan event recording. Creation and deletion take a caller-supplied
 * idempotency key, and submission takes a request id.
 */
using TorviNia.AiServer.Contracts;

namespace TorviNia.App.Ai;

public interface IAiModelingGateway
{
    Task<AiCapabilitiesResponse> GetCapabilitiesAsync(CancellationToken cancellationToken);
    Task<AiAccessResponse> GetAccessAsync(CancellationToken cancellationToken);
    Task<AiQuotaResponse> GetQuotaAsync(CancellationToken cancellationToken);
    Task<CreateConversationResponse> CreateConversationAsync(Guid idempotencyKey, CreateConversationRequest request, CancellationToken cancellationToken);
    Task<SubmitModelingMessageResponse> SubmitMessageAsync(Guid conversationId, Guid requestId, SubmitModelingMessageRequest request, CancellationToken cancellationToken);
    Task<ConversationDeletionResponse> DeleteConversationAsync(Guid conversationId, Guid idempotencyKey, CancellationToken cancellationToken);
    Task RecordEventAsync(Guid planId, PlanEventRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Native inference members have default bodies that throw NotSupportedException, so a gateway
    /// that doesn't override them rejects native turns.
    /// </summary>
    Task<CadNativeInferenceServiceInfo> GetNativeServiceAsync(CancellationToken cancellationToken) =>
        throw new NotSupportedException("当前网关不支持原生推理轮次。");
    Task<CadNativeInferenceResponse> CompleteNativeTurnAsync(
        Guid conversationId,
        Guid requestId,
        CadNativeInferenceRequest request,
        CancellationToken cancellationToken) =>
        throw new NotSupportedException("当前网关不支持原生推理轮次。");
}

/// <summary>
/// Carries the service's error code together with the message. The HTTP status, retry delay and
/// inner exception default to null when omitted, and the inner exception is passed on to the base
/// Exception.
/// </summary>
public sealed class AiGatewayException(string errorCode, string message, System.Net.HttpStatusCode? statusCode = null, TimeSpan? retryAfter = null, Exception? exception = null) : Exception(message, exception)
{
    public string ErrorCode { get; } = errorCode;
    public System.Net.HttpStatusCode? StatusCode { get; } = statusCode;
    public TimeSpan? RetryAfter { get; } = retryAfter;
}
