/*
 * Maps a source video URL to a cache location on disk and decides whether a cached copy can be
 * used. The key is a lowercase hex SHA-256 of the URL, and each key gets a final directory holding
 * index.m3u8, a .complete marker and manifest.json, plus a sibling ".tmp" directory. IsComplete
 * accepts an entry only when all three files exist, the manifest names the same URL, and every
 * listed segment lies inside the directory with its recorded byte length.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PriraFen.Core.Media;

public sealed class GuideVideoCacheLayout
{
    public GuideVideoCacheLayout(string cacheRoot)
    {
        CacheRoot = cacheRoot;
    }

    public string CacheRoot { get; }

    public string GetCacheKey(Uri sourceUrl)
    {
        // Hashing AbsoluteUri turns any URL into a 64-character hex name that is valid as a
        // directory name.
        var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(sourceUrl.AbsoluteUri));
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    public string GetVideoDirectory(string cacheKey) => Path.Combine(CacheRoot, cacheKey);

    public string GetTempDirectory(string cacheKey) => Path.Combine(CacheRoot, $"{cacheKey}.tmp");

    public string GetPlaylistPath(string cacheKey) => Path.Combine(GetVideoDirectory(cacheKey), "index.m3u8");

    public string GetCompleteMarkerPath(string cacheKey) => Path.Combine(GetVideoDirectory(cacheKey), ".complete");

    public bool IsComplete(string cacheKey, Uri sourceUrl)
    {
        try
        {
            var videoDir = GetVideoDirectory(cacheKey);
            var markerPath = GetCompleteMarkerPath(cacheKey);
            if (!File.Exists(markerPath))
            {
                return false;
            }

            var playlistPath = Path.Combine(videoDir, "index.m3u8");
            if (!File.Exists(playlistPath))
            {
                return false;
            }

            // Validate manifest.json
            var manifestPath = Path.Combine(videoDir, "manifest.json");
            if (!File.Exists(manifestPath))
            {
                return false;
            }

            var manifestJson = File.ReadAllText(manifestPath);
            var manifest = JsonSerializer.Deserialize(manifestJson, GuideVideoCacheJsonContext.Default.GuideVideoCacheManifest);
            // The ordinal comparison is exact and case-sensitive, so a manifest written for
            // another URL fails the check.
            if (manifest is null || !string.Equals(manifest.SourceUrl, sourceUrl.ToString(), StringComparison.Ordinal))
            {
                return false;
            }

            // Validate segment files exist and match manifest sizes
            var fullVideoDir = Path.GetFullPath(videoDir);
            // The trailing separator stops a sibling such as "abc.tmp" from passing the prefix
            // test for directory "abc".
            var videoDirWithSep = Path.EndsInDirectorySeparator(fullVideoDir) ? fullVideoDir : fullVideoDir + Path.DirectorySeparatorChar;
            
            foreach (var segment in manifest.Segments)
            {
                // GetFullPath resolves "..", so a RelativePath like "../x.ts" ends up outside
                // videoDir and is rejected.
                var segmentPath = Path.GetFullPath(Path.Combine(videoDir, segment.RelativePath));
                
                // Ensure path is within videoDir using separator-aware comparison
                if (!segmentPath.StartsWith(videoDirWithSep, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                if (!File.Exists(segmentPath))
                {
                    return false;
                }

                // Validate file size matches manifest
                var fileInfo = new FileInfo(segmentPath);
                // Any segment whose size differs from the manifest rejects the whole entry.
                if (fileInfo.Length != segment.Length)
                {
                    return false;
                }
            }

            // An empty Segments list passes on the three files alone.
            return true;
        }
        catch
        {
            // Any I/O or JSON error counts as incomplete and is not rethrown.
            return false;
        }
    }
}
