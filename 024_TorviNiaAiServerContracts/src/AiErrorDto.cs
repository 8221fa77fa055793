/*
 * Immutable positional record pairing an error code with a trace identifier.
 */
namespace TorviNia.AiServer.Contracts;

public sealed record AiErrorDto(
    string ErrorCode,
    string TraceId);
