/*
 * Fixes the native inference schema version and a 2,097,152-byte limit.
 */
namespace TorviNia.AiServer.Contracts;

public static class CadNativeInferenceProtocol
{
    public const int SchemaVersion = 1;
    public const int MaximumBytes = 2 * 1024 * 1024;
}
