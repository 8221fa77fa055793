using System;
using System.Collections.Generic;
using System.IO;

namespace PriraFen.Core.Media;

public sealed class HlsPlaylist
{
    /// <summary>
    /// Rewrites a media playlist so each segment line becomes the path from segmentPathSelector,
    /// returning the segment list to download; any feature the local copy cannot reproduce makes
    /// the whole playlist unsupported.
    /// </summary>
    public static HlsPlaylistRewriteResult TryRewriteForLocalCache(
        System.Uri playlistUri,
        string playlistText,
        Func<System.Uri, string> segmentPathSelector)
    {
        if (string.IsNullOrWhiteSpace(playlistText))
        {
            return HlsPlaylistRewriteResult.Unsupported("empty playlist");
        }

        var lines = ReadLines(playlistText);
        if (lines.Count == 0 || !lines[0].TrimStart().StartsWith("#EXTM3U", StringComparison.Ordinal))
        {
            return HlsPlaylistRewriteResult.Unsupported("invalid hls playlist");
        }

        // All rejections are checked before rewriting so no segment work is done for a playlist
        // that will be refused.
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase))
            {
                return HlsPlaylistRewriteResult.Unsupported("master playlist is not supported");
            }

            // Only keys with a URI are rejected; a key tag without a URI, such as METHOD=NONE,
            // passes.
            if (trimmed.StartsWith("#EXT-X-KEY", StringComparison.OrdinalIgnoreCase) &&
                trimmed.Contains("URI=", StringComparison.OrdinalIgnoreCase))
            {
                return HlsPlaylistRewriteResult.Unsupported("encrypted playlist is not supported");
            }

            if (trimmed.StartsWith("#EXT-X-MAP", StringComparison.OrdinalIgnoreCase) &&
                trimmed.Contains("URI=", StringComparison.OrdinalIgnoreCase))
            {
                return HlsPlaylistRewriteResult.Unsupported("init map playlist is not supported");
            }

            if (trimmed.StartsWith("#EXT-X-BYTERANGE", StringComparison.OrdinalIgnoreCase))
            {
                return HlsPlaylistRewriteResult.Unsupported("byterange playlist is not supported");
            }
        }

        var localLines = new List<string>(lines.Count);
        var segments = new List<HlsPlaylistSegment>();

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            // Tags and blank lines are copied unchanged; every other line is treated as a segment
            // URL.
            if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith("#", StringComparison.Ordinal))
            {
                localLines.Add(line);
                continue;
            }

            if (!System.Uri.TryCreate(playlistUri, trimmed, out var segmentUri))
            {
                return HlsPlaylistRewriteResult.Unsupported("segment url is invalid");
            }

            var relativePath = segmentPathSelector(segmentUri);
            localLines.Add(relativePath);
            // The original line is kept alongside the resolved URI and local path.
            segments.Add(new HlsPlaylistSegment(segmentUri, relativePath, line));
        }

        if (segments.Count == 0)
        {
            return HlsPlaylistRewriteResult.Unsupported("playlist has no media segments");
        }

        // Lines are rejoined with the platform newline and end with a trailing one, whatever line
        // endings the input used.
        return new HlsPlaylistRewriteResult(
            true,
            string.Join(Environment.NewLine, localLines) + Environment.NewLine,
            segments,
            null);
    }

    private static List<string> ReadLines(string text)
    {
        using var reader = new StringReader(text);
        var lines = new List<string>();
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            lines.Add(line);
        }

        return lines;
    }
}

public sealed record HlsPlaylistRewriteResult(
    bool IsSupported,
    string? LocalPlaylistText,
    IReadOnlyList<HlsPlaylistSegment> Segments,
    string? FailureReason)
{
    public static HlsPlaylistRewriteResult Unsupported(string failureReason)
    {
        return new HlsPlaylistRewriteResult(false, null, Array.Empty<HlsPlaylistSegment>(), failureReason);
    }
}

public sealed record HlsPlaylistSegment(System.Uri SourceUri, string RelativePath, string OriginalLine);
