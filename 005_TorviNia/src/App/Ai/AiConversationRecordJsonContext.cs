using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TorviNia.App.Ai;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow)]
[JsonSerializable(typeof(List<AiLocalConversationRecord>))]
internal sealed partial class AiConversationRecordJsonContext : JsonSerializerContext;
