/*
 * The outcome of a request to start a filament operation, with a factory for refusals.
 */
namespace PriraFen.Core.Printers.Filament;

public sealed record FilamentOperationStartResult(
    bool Accepted,
    uint OperationId,
    bool SupportsDetailedStatus = false,
    FilamentOperationError Error = FilamentOperationError.None)
{
    /// <summary>
    /// A refusal always carries operation ID 0 and no detailed-status support, so check Accepted
    /// before trusting OperationId.
    /// </summary>
    public static FilamentOperationStartResult Rejected(FilamentOperationError error) =>
        new(false, 0, false, error);
}
