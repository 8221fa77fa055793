/*
 * Saves a project snapshot by writing it with DesktopProjectArchive to a uniquely named staging
 * file beside its target, then moving that file over the copy named by PathFor, and loads a
 * snapshot back from any given path. The retention check runs before anything is written.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Services;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// Recovery copies of unsaved designs: one desktop project file per project id in the recovery
/// folder, replaced on each save. The folder is bounded by CadRecoveryRetentionPolicy; a full
/// folder refuses new copies instead of deleting old ones.
/// </summary>
public sealed class DesktopProjectRecoveryStore
{
    public DesktopProjectRecoveryStore()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Brinelor Desktop Global", "Recovery"))
    {
    }

    public DesktopProjectRecoveryStore(string directoryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directoryPath);
        // Made absolute so that target, built from it, matches the FullName of the listed files in
        // the ordinal comparison of SaveAsync.
        DirectoryPath = Path.GetFullPath(directoryPath);
    }

    public string DirectoryPath { get; }

    public string PathFor(Guid projectId) => Path.Combine(DirectoryPath, projectId.ToString("N") + ".selritiax");

    public async Task SaveAsync(CadProjectSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        Directory.CreateDirectory(DirectoryPath);
        var target = PathFor(snapshot.Document.ProjectId);
        // The copy being replaced does not count against the limit.
        var others = new DirectoryInfo(DirectoryPath).GetFiles("*.selritiax")
            .Where(file => !string.Equals(file.FullName, target, StringComparison.Ordinal)).ToArray();
        // Only the count and total byte size of the other copies are checked here, so the new
        // snapshot's own size is not part of this check.
        CadRecoveryRetentionPolicy.EnsureCanStage(others.Length, others.Sum(file => file.Length));
        // A fresh name for each save keeps concurrent saves of one project from sharing a staging
        // file, and CreateNew refuses an existing one.
        var staging = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                64 * 1024, FileOptions.Asynchronous))
            {
                await DesktopProjectArchive.SaveAsync(snapshot, stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            // The move runs only after the stream is closed, so a failed or cancelled write leaves
            // the previous copy in place.
            File.Move(staging, target, overwrite: true);
        }
        finally
        {
            // After a successful move the staging file is gone. This only removes a partial file
            // left by a failure.
            if (File.Exists(staging)) File.Delete(staging);
        }
    }

    public async Task<CadProjectSnapshot> LoadAsync(string path, CancellationToken cancellationToken = default,
        CadProjectResourceBudget? budget = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        await using var stream = new FileStream(Path.GetFullPath(path), FileMode.Open, FileAccess.Read, FileShare.Read,
            64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        return await DesktopProjectArchive.LoadAsync(stream, budget, cancellationToken).ConfigureAwait(false);
    }
}
