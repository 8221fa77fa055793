/*
 * Positional record describing one listed printer file or directory, with its size, modification
 * time and type.
 */
using System;

namespace PriraFen.Core.Printers.Files;

public sealed record PrinterFileSnapshot(
    string DisplayName,
    string FullPath,
    string Location,
    long Size,
    DateTime ModifiedAt,
    string Type,
    bool IsDirectory)
{
    public string Identity => PrinterFileDeleteKey.Create(Location, FullPath);

    /// <summary>
    /// Copies only the name, path and location, so the target builds its Identity from the same
    /// Location and FullPath as this snapshot.
    /// </summary>
    public PrinterFileDeleteTarget ToDeleteTarget()
    {
        return new PrinterFileDeleteTarget(DisplayName, FullPath, Location);
    }
}
