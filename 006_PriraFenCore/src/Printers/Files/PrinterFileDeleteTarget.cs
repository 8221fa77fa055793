/*
 * Positional record naming a file to delete; Identity is rebuilt from Location and FullPath on
 * each read.
 */
namespace PriraFen.Core.Printers.Files;

public sealed record PrinterFileDeleteTarget(string DisplayName, string FullPath, string Location)
{
    public string Identity => PrinterFileDeleteKey.Create(Location, FullPath);
}
