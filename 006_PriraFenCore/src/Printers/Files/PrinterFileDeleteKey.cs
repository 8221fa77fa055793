/*
 * Builds a lower-cased "location|/path" key for a device file. It resolves "." and ".." segments
 * and rejects paths that climb above the root or resolve to it.
 */
namespace PriraFen.Core.Printers.Files;

/// <summary>Normalized identity for one resolved device path.</summary>
public static class PrinterFileDeleteKey
{
    public static string Create(string location, string fullPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(location);
        ArgumentException.ThrowIfNullOrWhiteSpace(fullPath);

        var segments = new List<string>();

        // Backslashes become slashes and empty segments are dropped, so "a\\b//./c/../d" resolves
        // to segments a, b, d.
        foreach (var rawSegment in fullPath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (rawSegment == ".")
            {
                continue;
            }

            if (rawSegment == "..")
            {
                if (segments.Count == 0)
                {
                    throw new ArgumentException("Path escapes the storage root.", nameof(fullPath));
                }

                segments.RemoveAt(segments.Count - 1);
                continue;
            }

            segments.Add(rawSegment);
        }

        if (segments.Count == 0)
        {
            throw new ArgumentException("A file path cannot resolve to the storage root.", nameof(fullPath));
        }

        // Example: location " SD " with "Dir/File.GCO" gives "sd|/dir/file.gco", because the path
        // is lower-cased too.
        return $"{location.Trim().ToLowerInvariant()}|/{string.Join('/', segments)}".ToLowerInvariant();
    }
}
