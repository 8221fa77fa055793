/*
 * Immutable record of one update transaction, with its stage, before and target activation states,
 * update time and optional error.
 */
namespace Brinelor.Desktop.Update.Contracts;

public sealed record UpdateTransaction(
    string TransactionId,
    UpdateTransactionStage Stage,
    ActivationState Before,
    ActivationState Target,
    DateTimeOffset UpdatedAtUtc,
    string? Error = null);
