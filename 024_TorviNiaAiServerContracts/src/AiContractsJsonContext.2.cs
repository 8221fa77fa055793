using System.Text.Json.Serialization;

namespace TorviNia.AiServer.Contracts;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow)]
[JsonSerializable(typeof(AiCapabilitiesResponse))]
[JsonSerializable(typeof(AiDeviceCredentialResponse))]
[JsonSerializable(typeof(AiAccessResponse))]
[JsonSerializable(typeof(AiQuotaResponse))]
[JsonSerializable(typeof(CreateConversationRequest))]
[JsonSerializable(typeof(CreateConversationResponse))]
[JsonSerializable(typeof(ConversationSummaryResponse))]
[JsonSerializable(typeof(ConversationListResponse))]
[JsonSerializable(typeof(ConversationDetailResponse))]
[JsonSerializable(typeof(ConversationDeletionResponse))]
[JsonSerializable(typeof(SubmitModelingMessageRequest))]
[JsonSerializable(typeof(SubmitModelingMessageResponse))]
[JsonSerializable(typeof(PlanEventRequest))]
[JsonSerializable(typeof(PlanFeedbackRequest))]
[JsonSerializable(typeof(AiErrorDto))]
[JsonSerializable(typeof(CadNativeInferenceRequest))]
[JsonSerializable(typeof(CadNativeInferenceResponse))]
[JsonSerializable(typeof(CadNativeInferenceServiceInfo))]
public sealed partial class AiContractsJsonContext : JsonSerializerContext;
