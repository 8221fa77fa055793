namespace Brinelor.Desktop.Content.Diagnostics;

/// <summary>
/// Guards for local diagnostic folders: files are only touched directly inside their folder, and
/// never through a link (reparse point) that could lead elsewhere.
/// </summary>
internal static class LocalDiagnosticStore
{
    /// <summary>Throws when the folder or an existing file is a link, or the file lies outside the folder.</summary>
    public static void EnsureSafePath(string directory, string path)
    {
        var fullDirectory = Path.GetFullPath(directory);
        var fullPath = Path.GetFullPath(path);
        if (!string.Equals(Path.GetDirectoryName(fullPath), fullDirectory.TrimEnd(Path.DirectorySeparatorChar), StringComparison.Ordinal))
            throw new IOException("诊断文件不在其目录内。");
        if (IsLink(new DirectoryInfo(fullDirectory)) || (File.Exists(fullPath) && IsLink(new FileInfo(fullPath))))
            throw new IOException("诊断目录或文件是链接。");
    }

    /// <summary>The folder's own files matching the pattern, links left out; none when the folder is a link.</summary>
    public static IEnumerable<string> SafeFiles(string directory, string searchPattern)
    {
        var folder = new DirectoryInfo(Path.GetFullPath(directory));
        if (!folder.Exists || IsLink(folder)) return [];
        return folder.EnumerateFiles(searchPattern, SearchOption.TopDirectoryOnly)
            .Where(file => !IsLink(file))
            .Select(file => file.FullName)
            .ToArray();
    }

    private static bool IsLink(FileSystemInfo info) =>
        info.Exists && (info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.LinkTarget is not null);
}
