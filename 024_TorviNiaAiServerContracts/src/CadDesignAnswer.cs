/*
 * Immutable reply record holding a message, a ready flag and an optional brief.
 */
namespace TorviNia.AiServer.Contracts
{
    public sealed record CadDesignAnswer(
        string Message,
        bool Ready,
        CadDesignBrief? Brief);
}
