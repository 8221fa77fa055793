/*
 * Immutable record holding a helpful flag, a reason code and a note.
 */
namespace TorviNia.AiServer.Contracts;

public sealed record PlanFeedbackRequest(
    bool Helpful,
    string ReasonCode,
    string Note);
