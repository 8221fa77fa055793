using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

/// <summary>
/// Saves a project file atomically: the project is written to a temporary file beside the
/// target, read back under the budget, and only then moved over the target. Written from its
/// callers; the first commit's CadProjectFileService.cs stays out of the build (see csproj).
/// </summary>
public static partial class CadProjectFileService
{
    public static Task SaveAtomicAsync(CadProjectSnapshot snapshot, string path, CancellationToken cancellationToken = default)
        => SaveAtomicAsync(snapshot, path, CadProjectResourceBudget.Default, cancellationToken);

    public static async Task SaveAtomicAsync(
        CadProjectSnapshot snapshot,
        string path,
        CadProjectResourceBudget budget,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(budget);
        budget.Validate();
        var target = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(target)!;
        // The temporary file sits in the target directory so the final move stays on one volume.
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(target)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await CadProjectSerializer.SaveAsync(snapshot, stream, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }
            // A file that cannot be read back is never published.
            await using (var readback = new FileStream(temporaryPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var reloaded = await CadProjectSerializer.LoadSnapshotAsync(readback, budget, cancellationToken).ConfigureAwait(false);
                if (reloaded.Document.Objects.Count != snapshot.Document.Objects.Count)
                    throw new InvalidDataException("保存回读校验失败，文件没有被发布。");
            }
            File.Move(temporaryPath, target, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}
