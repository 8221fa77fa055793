/*
 * Positional record telling whether a delete dispatch was accepted, plus an error message.
 */
namespace PriraFen.Core.Printers.Files;

public sealed record PrinterFileDeleteDispatchResult(bool Accepted, string ErrorMessage);
