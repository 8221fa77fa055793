/*
 * Positional record holding one page of file snapshots, a success flag and total pages.
 */
using System.Collections.Generic;

namespace PriraFen.Core.Printers.Files;

public sealed record PrinterFileDeletePage(
    bool IsSuccessful,
    IReadOnlyList<PrinterFileSnapshot> Files,
    int TotalPages);
