/*
 * Supplies ahead-of-time System.Text.Json metadata for the AI server's request, response and error
 * contracts, so they can be serialized without runtime reflection. The listed types are the only
 * ones this context covers.
 */
#nullable enable

namespace TorviNia.AiServer.Contracts;

// Output property names are camelCase, and reading ignores name case. Reading fails with a
// JsonException when the JSON carries a property that the target type does not declare, so sender
// and receiver must share the same contract shape.
[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true,
    UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
[System.Text.Json.Serialization.JsonSerializable(typeof(AiCapabilitiesResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AiDeviceCredentialResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AiAccessResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AiQuotaResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CreateConversationRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CreateConversationResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ConversationSummaryResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ConversationListResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ConversationDetailResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ConversationDeletionResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SubmitModelingMessageRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SubmitModelingMessageResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(PlanEventRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(PlanFeedbackRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AiErrorDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CadNativeInferenceRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CadNativeInferenceResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CadNativeInferenceServiceInfo))]
public sealed partial class AiContractsJsonContext : System.Text.Json.Serialization.JsonSerializerContext
{
}
