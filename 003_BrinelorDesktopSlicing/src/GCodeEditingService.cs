namespace Brinelor.Desktop.Slicing;

/// <summary>Manual G-code edits: candidates are written as G-code plus manifest.</summary>
public sealed class GCodeEditingService
{
    /// <summary>
    /// Removes an uncommitted candidate's G-code and manifest; a file already gone, or one that
    /// cannot be removed now, is left to storage retention.
    /// </summary>
    internal static void DeleteCandidate(string? gcodePath)
    {
        if (string.IsNullOrWhiteSpace(gcodePath))
        {
            return;
        }
        foreach (var path in new[] { Path.GetFullPath(gcodePath), SliceArtifactManifestService.GetManifestPath(gcodePath) })
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
