using System.Text.Json.Serialization;

namespace PriraFen.Core
{
    [JsonSerializable(typeof(WebDocumentSnapshot))]
    [JsonSerializable(typeof(string))]
    internal sealed partial class WebDocumentJsonContext : JsonSerializerContext
    {
    }
}
