/*
 * Groups the files from one OBJ export and prepares the export folder inside a cache root,
 * deleting entries older than a retention window. PrepareExportRoot resolves the folder, rejects
 * it if it falls outside the cache root, creates it, then prunes it; the public overload fixes the
 * current UTC time and one-day retention.
 */
using System.Security.Cryptography;

namespace TorviNia.Core.Exporting;

public sealed record CadObjExportResult(
    CadExportFile ObjFile,
    CadExportFile MtlFile,
    IReadOnlyList<CadExportFile> TextureFiles)
{
    /// <summary>
    /// The OBJ file comes first, then the MTL file, then the textures in their given order.
    /// </summary>
    public IReadOnlyList<CadExportFile> AllFiles =>
        [ObjFile, MtlFile, .. TextureFiles];
}

public static class CadExportCacheManager
{
    public const string ExportDirectoryName = "TorviNia-Exports";
    public static readonly TimeSpan DefaultRetention = TimeSpan.FromDays(1);

    public static string PrepareExportRoot(string cacheRoot) =>
        PrepareExportRoot(cacheRoot, DateTimeOffset.UtcNow, DefaultRetention);

    internal static string PrepareExportRoot(
        string cacheRoot,
        DateTimeOffset now,
        TimeSpan retention
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheRoot);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(retention, TimeSpan.Zero);

        var cacheBoundary = Path.GetFullPath(cacheRoot);
        var exportRoot = Path.GetFullPath(Path.Combine(cacheBoundary, ExportDirectoryName));
        // The trailing separators are trimmed and exactly one is added, so a root "C:\cache\" and
        // a root "C:\cache" both give the prefix "C:\cache\".
        var boundaryPrefix = cacheBoundary.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar
            ) + Path.DirectorySeparatorChar;
        if (!exportRoot.StartsWith(boundaryPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("CAD 导出缓存目录超出 App 缓存边界。");
        }

        Directory.CreateDirectory(exportRoot);
        var expiredBefore = now - retention;
        foreach (var entry in new DirectoryInfo(exportRoot).EnumerateFileSystemInfos())
        {
            try
            {
                // Links are skipped, and so is anything written after the cutoff: with now at noon
                // and one day of retention, only entries last written before yesterday noon are
                // deleted.
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0 ||
                    entry.LastWriteTimeUtc > expiredBefore.UtcDateTime)
                    continue;
                if (entry is DirectoryInfo directory)
                    directory.Delete(recursive: true);
                else
                    entry.Delete();
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException
            )
            {
                // 清理是尽力而为的；另一个应用实例可能正在读取自己刚写入的
                // 相同导出物。不能让最新超时记录的旧物品制造新的导出失败。
            }
        }
        return exportRoot;
    }
}
