using System.Text.Json;

namespace TorviNia.AiServer.Contracts;

/// <summary>
/// Wire rules of the enhanced CAD protocol: its version, its JSON form (web defaults) and the
/// lowercase SHA-256 hex used for every content hash.
/// </summary>
public static class CadEnhancedProtocol
{
    public const string Version = "cad-enhanced-v1";
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Hash(ReadOnlySpan<byte> bytes) => CadCanonicalJson.ResourceHash(bytes);

    public static bool IsHash(string? value) => CadCanonicalJson.IsHash(value);

    /// <summary>
    /// Malformed JSON or a null document is reported as InvalidDataException("RESPONSE_INVALID").
    /// </summary>
    public static T Read<T>(byte[] utf8)
    {
        try { return JsonSerializer.Deserialize<T>(utf8, Json) ?? throw new InvalidDataException("RESPONSE_INVALID"); }
        catch (JsonException exception) { throw new InvalidDataException("RESPONSE_INVALID", exception); }
    }
}
