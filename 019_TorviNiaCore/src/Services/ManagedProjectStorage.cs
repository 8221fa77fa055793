/*
 * Keeps app-owned project copies at Projects/{id}/project.selritia under the given app data
 * directory and maps location tokens to those files. A token is either the versioned prefix
 * followed by a non-empty GUID in "N" form, or a rooted path containing /Projects/, which is
 * re-rooted under the current Projects directory. Saves go through
 * CadProjectFileService.SaveAtomicAsync and return the canonical token. Loads resolve the token,
 * read the snapshot, and copy it to its canonical path when it came from elsewhere. Deletes and
 * pruning remove files and then empty folders, but never the Projects directory itself.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

/// <summary>
/// 工作区分配的项目副本目录。所有由应用保留的工程版本都会复制到
/// Projects/{projectId}/project.selritia，不直接复用用户导入的路径。
/// </summary>
public sealed class ManagedProjectStorage
{
    /// <summary>
    /// Tokens that carry a different prefix fail TryReadProjectId and are not rooted paths, so they
    /// resolve to nothing.
    /// </summary>
    private const string TokenPrefix = "managed-project:v1:";
    private const string ManagedFileName = "project.selritia";
    private readonly string _projectsDirectory;

    public ManagedProjectStorage(string appDataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appDataDirectory);
        // Normalized once here, because the ordinal comparisons in DeleteEmptyParentDirectories
        // and IsWithinProjectsDirectory depend on this exact form.
        _projectsDirectory = Path.GetFullPath(Path.Combine(appDataDirectory, "Projects"));
    }

    public static string CreateLocationToken(Guid projectId)
    {
        // TryReadProjectId also rejects the empty GUID, so rejecting it here ensures every token
        // created here resolves back to a path.
        if (projectId == Guid.Empty)
            throw new ArgumentException("项目 ID 不能为空。", nameof(projectId));
        return TokenPrefix + projectId.ToString("N");
    }

    public static bool IsCanonicalLocationToken(string locationToken)
        => TryReadProjectId(locationToken, out _);

    /// <summary>
    /// "N" is 32 hex digits without hyphens, the same text as the token suffix, so the folder name
    /// and the token share the id.
    /// </summary>
    public string GetProjectPath(Guid projectId)
        => Path.Combine(_projectsDirectory, projectId.ToString("N"), ManagedFileName);

    public async Task<string> SaveAsync(
        CadProjectSnapshot snapshot,
        CadProjectResourceBudget? budget = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The destination depends only on the document's ProjectId, so saving two snapshots with
        // the same id overwrites the first.
        var destination = GetProjectPath(snapshot.Document.ProjectId);
        await CadProjectFileService.SaveAtomicAsync(
            snapshot,
            destination,
            budget ?? CadProjectResourceBudget.Default,
            cancellationToken).ConfigureAwait(false);
        return CreateLocationToken(snapshot.Document.ProjectId);
    }

    public Task<string> SaveAsync(CadProjectSnapshot snapshot, CancellationToken cancellationToken)
        => SaveAsync(snapshot, null, cancellationToken);

    public Task<string> SaveAsync(
        CadDocument document,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        return SaveAsync(
            CadProjectSnapshot.CreateCompatibility(document),
            cancellationToken);
    }

    public Task<ManagedProjectLoadResult> LoadAndMigrateAsync(
        string locationToken,
        CancellationToken cancellationToken = default)
        => LoadAndMigrateAsync(locationToken, null, cancellationToken);

    public async Task<ManagedProjectLoadResult> LoadAndMigrateAsync(
        string locationToken,
        CadProjectResourceBudget? budget,
        CancellationToken cancellationToken = default)
    {
        var policy = budget ?? CadProjectResourceBudget.Default;

        // Throws FileNotFoundException when the token does not resolve or the file is absent.
        var sourcePath = ResolveRequiredPath(locationToken);
        await using var source = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 64 * 1024,
            FileOptions.Asynchronous);
        var snapshot = await CadProjectSerializer.LoadSnapshotAsync(
            source,
            policy,
            cancellationToken).ConfigureAwait(false);
        // The canonical token comes from the id stored in the file, not from the input token. A
        // legacy path therefore comes back as the token for whatever project the file holds.
        var canonicalToken = CreateLocationToken(snapshot.Document.ProjectId);
        var canonicalPath = GetProjectPath(snapshot.Document.ProjectId);

        // Example: a legacy path resolving to Projects/old/project.selritia whose file holds id X
        // is copied to Projects/X/project.selritia. The old file is left where it was.
        if (!string.Equals(
            Path.GetFullPath(sourcePath),
            Path.GetFullPath(canonicalPath),
            StringComparison.Ordinal))
            await CadProjectFileService.SaveAtomicAsync(
                snapshot,
                canonicalPath,
                policy,
                cancellationToken).ConfigureAwait(false);

        return new ManagedProjectLoadResult(snapshot, canonicalToken);
    }

    public bool CanRead(string locationToken)
    {
        // Checks only that the token resolves and a file exists there; the file's contents are not
        // validated.
        return TryResolvePath(locationToken, out var path) && File.Exists(path);
    }

    public bool Delete(string locationToken)
    {
        // Returns false both for tokens that do not resolve and for files that were already gone.
        // In the second case, empty parent folders are still removed.
        if (!TryResolvePath(locationToken, out var path) || path is null)
            return false;
        return DeletePathIfManaged(path);
    }

    /// <summary>
    /// Deletes every .selritia and .tmp file under Projects that no retained token resolves to,
    /// then removes empty folders, and returns the number of files deleted. Retained tokens that
    /// fail to resolve protect nothing.
    /// </summary>
    public int PruneOrphans(IEnumerable<string> retainedLocationTokens)
    {
        ArgumentNullException.ThrowIfNull(retainedLocationTokens);
        if (!Directory.Exists(_projectsDirectory))
            return 0;

        var retained = retainedLocationTokens
            .Select(token => TryResolvePath(token, out var path) ? path : null)
            .Where(path => path is not null)
            .Select(path => Path.GetFullPath(path!))
            .ToHashSet(StringComparer.Ordinal);
        var deleted = 0;
        foreach (var file in Directory.EnumerateFiles(
            _projectsDirectory,
            "*",
            SearchOption.AllDirectories))
        {
            var fullPath = Path.GetFullPath(file);
            // Only .selritia and .tmp files count; any other file under Projects is kept and also
            // keeps its folder alive.
            var isProjectResidue = fullPath.EndsWith(
                ".selritia",
                StringComparison.OrdinalIgnoreCase)
                || fullPath.EndsWith(
                ".tmp",
                StringComparison.OrdinalIgnoreCase);
            if (!isProjectResidue || retained.Contains(fullPath))
                continue;

            File.Delete(fullPath);
            deleted++;
        }

        foreach (var directory in Directory.EnumerateDirectories(
                 _projectsDirectory,
                 "*",
                 SearchOption.AllDirectories)
            .OrderByDescending(path => path.Length))
        {
            if (!Directory.EnumerateFileSystemEntries(directory).Any())
                Directory.Delete(directory);
        }
        return deleted;
    }

    public bool IsManagedLocationToken(string locationToken)
    {
        // Unlike IsCanonicalLocationToken, this also accepts legacy paths. It returns true even
        // when no file exists.
        return TryResolvePath(locationToken, out _);
    }

    private string ResolveRequiredPath(string locationToken)
    {
        if (!TryResolvePath(locationToken, out var path) || !File.Exists(path))
            throw new FileNotFoundException("应用内项目副本不存在。", locationToken);
        return path;
    }

    /// <summary>
    /// Canonical tokens always map to a path. Rooted legacy paths map only if they contain
    /// /Projects/ followed by a non-empty relative part with no . or .. segments, and the result
    /// lies inside the current Projects directory.
    /// </summary>
    private bool TryResolvePath(string locationToken, out string? path)
    {
        path = null;
        if (string.IsNullOrWhiteSpace(locationToken))
            return false;

        if (TryReadProjectId(locationToken, out var projectId))
        {
            path = GetProjectPath(projectId);
            return true;
        }

        // 兼容旧绝对路径：若路径位于当前工作区 Projects 下，再用当前根规范化，
        // 避免 AppData 根变化或复制应用目录后打开器仍指向旧目录。
        if (!Path.IsPathRooted(locationToken))
            return false;
        // Backslashes are converted to slashes so that Windows-style paths also match the marker.
        var normalized = locationToken.Replace('\\', '/');
        // The last /Projects/ is used, e.g. C:/a/Projects/b/Projects/x/project.selritia resolves to
        // x/project.selritia.
        var marker = normalized.LastIndexOf("/Projects/", StringComparison.Ordinal);
        if (marker < 0)
            return false;

        var relative = normalized[(marker + "/Projects/".Length)..];
        if (string.IsNullOrWhiteSpace(relative))
            return false;
        var segments = relative.Split(
            '/',
            StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0
            || segments.Any(segment => segment is "." or ".."))
            return false;

        // Each segment is joined onto the Projects root, so [x, project.selritia] becomes
        // {root}/x/project.selritia. Path.Combine discards everything before a rooted segment,
        // which is why the containment check follows.
        var candidate = Path.GetFullPath(segments
            .Aggregate(_projectsDirectory, Path.Combine));
        if (!IsWithinProjectsDirectory(candidate))
            return false;
        path = candidate;
        return true;
    }

    private bool DeletePathIfManaged(string path)
    {
        // Paths outside Projects are refused. The return value reports whether a file existed.
        var fullPath = Path.GetFullPath(path);
        if (!IsWithinProjectsDirectory(fullPath))
            return false;

        var existed = File.Exists(fullPath);
        if (existed)
            File.Delete(fullPath);

        DeleteEmptyParentDirectories(Path.GetDirectoryName(fullPath));
        return existed;
    }

    /// <summary>
    /// Climbs upward from the file's folder, deleting each empty folder. It stops at the Projects
    /// root, at the first folder that is missing or not empty, or at any path outside Projects.
    /// </summary>
    private void DeleteEmptyParentDirectories(string? directory)
    {
        while (!string.IsNullOrWhiteSpace(directory)
            && !string.Equals(
                Path.GetFullPath(directory),
                _projectsDirectory,
                StringComparison.Ordinal)
            && IsWithinProjectsDirectory(directory)
            && Directory.Exists(directory)
            && !Directory.EnumerateFileSystemEntries(directory).Any())
        {
            Directory.Delete(directory);
            directory = Path.GetDirectoryName(directory);
        }
    }

    private bool IsWithinProjectsDirectory(string path)
    {
        // A path outside the root gives a relative path of ".." or one starting with "..{sep}", or
        // a rooted path on another volume. The root itself gives "." and counts as inside. For
        // example, {root}/x/a gives "x/a", which is inside, while {root}/../o gives "../o", which
        // is outside.
        var relative = Path.GetRelativePath(
            _projectsDirectory,
            Path.GetFullPath(path));
        return !Path.IsPathRooted(relative)
            && relative != ".."
            && !relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal);
    }

    private static bool TryReadProjectId(string locationToken, out Guid projectId)
    {
        projectId = Guid.Empty;
        // The prefix match is ordinal and case-sensitive. ParseExact with "N" requires exactly 32
        // hex digits with no braces or hyphens.
        return locationToken.StartsWith(TokenPrefix, StringComparison.Ordinal)
            && Guid.TryParseExact(
                locationToken[TokenPrefix.Length..],
                "N",
                out projectId)
            && projectId != Guid.Empty;
    }
}
