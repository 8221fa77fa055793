/*
 * Immutable record of one message: identifier, role, text and its offset-aware timestamp.
 */
using System;

namespace TorviNia.AiServer.Contracts
{
    public sealed record CadDesignMessage(
        Guid Id,
        string Role,
        string Text,
        DateTimeOffset TimeUtc);
}
