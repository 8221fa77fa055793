/*
 * Manages per-user slicer handoff files and item directories in one folder under local application
 * data. Both creators make the folder and sweep expired entries before reserving a fresh unique
 * name in the process-wide Active set. The sweep skips any name in that set. TryDeleteOwned
 * removes only names that pass IsOwnedPath, then releases the reservation. Failures on single
 * entries are traced rather than thrown, so one locked file does not stop the rest of a sweep.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>Creates and safely releases the shared, user-specific slicer mesh exchange file.</summary>
public static class CadSliceHandoffFiles
{
    /// <summary>
    /// An entry is swept once its last write time is more than one day old.
    /// </summary>
    static readonly TimeSpan Expiration = TimeSpan.FromDays(1);
    /// <summary>
    /// Used as a case-insensitive set of reserved paths; the byte values carry no meaning.
    /// </summary>
    static readonly ConcurrentDictionary<string, byte> Active =
        new(StringComparer.OrdinalIgnoreCase);

    public static string CreatePath()
    {
        var directory = DirectoryPath();
        Directory.CreateDirectory(directory);
        CleanupExpired(directory);
        // Only the name is produced here; nothing is created on disk. The pattern "multi-" plus 32
        // hex digits plus ".stl" is what IsOwnedName accepts.
        var path = Path.Combine(directory, $"multi-{Guid.NewGuid():N}.stl");
        Active.TryAdd(path, 0);
        return path;
    }

    public static string CreateItemsDirectoryPath()
    {
        var directory = DirectoryPath();
        Directory.CreateDirectory(directory);
        CleanupExpired(directory);
        var path = Path.Combine(directory, $"multi-{Guid.NewGuid():N}-items");
        Active.TryAdd(path, 0);
        return path;
    }

    /// <summary>Deletes only a handoff file or item directory that follows the owned naming scheme.</summary>
    public static bool TryDeleteOwned(string? path)
    {
        // The ownership test runs before any file system access, so paths outside the handoff
        // folder are never touched.
        if (!IsOwnedPath(path)) return false;
        try
        {
            var fullPath = NormalizeFullPath(path!);
            if (Directory.Exists(fullPath))
            {
                if (!TryDeleteOwnedDirectory(new DirectoryInfo(fullPath))) return false;
            }
            else if (File.Exists(fullPath))
            {
                // Reparse-point files are refused rather than followed.
                if ((File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0) return false;
                // The exclusive open with DeleteOnClose deletes the file when it is disposed at
                // the end of this scope. If another handle holds the file, the open throws
                // IOException, which the catch turns into false.
                using var locked = new FileStream(
                    fullPath,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    bufferSize: 1,
                    FileOptions.DeleteOnClose);
            }
            // Also reached when the path no longer exists. Such a path still counts as deleted and
            // its reservation is dropped.
            Active.TryRemove(fullPath, out _);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning("CAD slice handoff cleanup: {0}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Only flat directories of ordinary files are deleted. Any subdirectory or reparse-point entry
    /// returns false before anything is removed.
    /// </summary>
    static bool TryDeleteOwnedDirectory(DirectoryInfo directory)
    {
        if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) return false;
        foreach (var entry in directory.EnumerateFileSystemInfos())
            if (entry is not FileInfo || (entry.Attributes & FileAttributes.ReparsePoint) != 0)
                return false;
        // Each file is deleted through an exclusive DeleteOnClose handle. The non-recursive Delete
        // then throws IOException if an entry appeared meanwhile.
        foreach (var file in directory.EnumerateFiles())
            using (new FileStream(
                file.FullName,
                FileMode.Open,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 1,
                FileOptions.DeleteOnClose))
            {
            }
        directory.Delete(recursive: false);
        return true;
    }

    /// <summary>
    /// Trailing separators are trimmed so that "…-items\" and "…-items" yield the same directory
    /// name, file name and reservation key.
    /// </summary>
    static string NormalizeFullPath(string path) =>
        Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    static string DirectoryPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Brinelor Desktop Global",
            "handoff",
            "cad");

    /// <summary>
    /// A path is owned only when it sits directly in the handoff folder, compared
    /// case-insensitively. No existing folder from there up to the root may be a reparse point, and
    /// the name must match an owned pattern.
    /// </summary>
    internal static bool IsOwnedPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var fullPath = NormalizeFullPath(path);
            var directory = DirectoryPath();
            if (!string.Equals(Path.GetDirectoryName(fullPath), Path.GetFullPath(directory), StringComparison.OrdinalIgnoreCase))
                return false;
            for (var current = new DirectoryInfo(directory); current != null; current = current.Parent)
                if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            var name = Path.GetFileName(fullPath);
            return IsOwnedName(name);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Malformed paths report not owned instead of throwing.
            return false;
        }
    }

    static bool IsOwnedName(string name)
    {
        // Accepted names are ".items-" plus 32 hex digits, or "multi-" plus 32 hex digits followed
        // by ".stl", ".stl.tmp-" plus 32 hex digits, or "-items".
        if (name.Length == ".items-".Length + 32 && name.StartsWith(".items-", StringComparison.Ordinal)
            && name[".items-".Length..].All(Uri.IsHexDigit)) return true;
        const string prefix = "multi-";
        const string suffix = ".stl";
        if (name.Length < prefix.Length + 32
            || !name.StartsWith(prefix, StringComparison.Ordinal)
            || !name.Substring(prefix.Length, 32).All(Uri.IsHexDigit)) return false;
        var extension = name[(prefix.Length + 32)..];
        if (extension.Equals(suffix, StringComparison.OrdinalIgnoreCase)) return true;
        // The temporary suffix is 4 + 5 + 32 = 41 characters long. Because && binds tighter than
        // ||, the "-items" case is a separate alternative, matched ordinally.
        return extension.Length == suffix.Length + ".tmp-".Length + 32
            && extension.AsSpan(0, suffix.Length + ".tmp-".Length)
                .Equals(suffix + ".tmp-", StringComparison.OrdinalIgnoreCase)
            && extension[(suffix.Length + ".tmp-".Length)..].All(Uri.IsHexDigit)
            || extension.Equals("-items", StringComparison.Ordinal);
    }

    /// <summary>
    /// Runs only from the two creators, which call it before reserving their new name.
    /// </summary>
    static void CleanupExpired(string directory)
    {
        foreach (var file in Directory.EnumerateFiles(directory, "multi-*.stl*", SearchOption.TopDirectoryOnly))
        {
            try
            {
                // A temporary file is protected while its base file is reserved. For
                // "multi-X.stl.tmp-Y", the text is cut after the last ".stl.tmp-" plus four
                // characters, giving "multi-X.stl".
                var protectedPath = file.Contains(".stl.tmp-", StringComparison.OrdinalIgnoreCase)
                    ? file[..(file.LastIndexOf(".stl.tmp-", StringComparison.OrdinalIgnoreCase) + ".stl".Length)]
                    : file;
                // An entry is deleted only when it is unreserved, owned and older than Expiration.
                // Enumerated paths are built from the same folder string as the reserved paths, so
                // the lookup matches.
                if (!Active.ContainsKey(protectedPath)
                    && IsOwnedPath(file)
                    && DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > Expiration)
                    TryDeleteOwned(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Trace.TraceWarning("CAD slice handoff sweep: {0}", ex.Message);
            }
        }
        // Item directories are swept in a second pass under the same three conditions, and each
        // one goes through the flat-directory rule.
        foreach (var pattern in new[] { "multi-*-items", ".items-*" })
            foreach (var itemDirectory in Directory.EnumerateDirectories(
                         directory, pattern, SearchOption.TopDirectoryOnly))
            {
                try
                {
                    if (!Active.ContainsKey(itemDirectory)
                        && IsOwnedPath(itemDirectory)
                        && DateTime.UtcNow - Directory.GetLastWriteTimeUtc(itemDirectory) > Expiration)
                        TryDeleteOwned(itemDirectory);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Trace.TraceWarning("CAD slice handoff sweep: {0}", ex.Message);
                }
            }
    }
}
