/*
 * Positional record carrying a batch delete's completed count, total and display name.
 */
namespace PriraFen.Core.Printers.Files;

public sealed record PrinterFileBatchDeleteProgress(int Completed, int Total, string DisplayName);
