/*
 * Downloads an update package into a ".partial" file beside the destination and resumes from that
 * file's current length using an open-ended Range request. When a strong ETag is stored in a
 * sibling ".etag" file, it is sent as If-Range. Size and SHA-256 come from the caller, and the
 * status, Content-Length, Content-Range and streamed byte count are checked against them before
 * the partial is hashed and moved into place. The ".etag" file is rewritten from each response and
 * deleted whenever the partial is discarded or finalized. When a ticket expiry is given, sending,
 * response checking and reading go through OssTransferPolicy instead of the plain client.
 */
namespace Brinelor.Desktop.Update.Core;

public sealed class RangeDownloader(HttpClient httpClient)
{
    public async Task DownloadAsync(Uri uri, string destination, long expectedSize,
        string expectedSha256, CancellationToken cancellationToken = default, IProgress<long>? progress = null,
        IReadOnlyDictionary<string, string>? requiredHeaders = null, DateTimeOffset? ticketExpiresAt = null)
    {
        // The hash must be exactly 64 hex characters, the length of a hex SHA-256 digest. Letter
        // case is left alone because the later comparison ignores it.
        if (expectedSize <= 0 || expectedSha256.Length != 64 || !expectedSha256.All(Uri.IsHexDigit)) {
            throw new ArgumentException("Feed 下载体量或 SHA-256 无效。");
        }
        // Any scheme is allowed on a loopback host; every other host must use HTTPS.
        if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback) {
            throw new InvalidOperationException("更新包只允许 HTTPS 或本机测试地址。");
        }
        var partial = destination + ".partial";
        var etagPath = partial + ".etag";
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        // The partial's length is the resume offset. A partial longer than the expected size
        // cannot be a prefix of the package, so it is discarded.
        var position = File.Exists(partial) ? new FileInfo(partial).Length : 0L;
        if (position > expectedSize) {
            DeletePartial(partial, etagPath);
            position = 0;
        }
        // A partial that is already full length is hashed and moved without a request. On a
        // mismatch it is deleted and an exception is thrown, so the next call starts from zero.
        if (position == expectedSize) {
            await FinalizePartialAsync(partial, etagPath, destination, expectedSha256, cancellationToken).ConfigureAwait(false);
            return;
        }
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (requiredHeaders is not null) {
            // The dictionary must hold exactly this one key, and its value must be 32 to 128
            // characters with no control characters.
            if (requiredHeaders.Count != 1 || !requiredHeaders.TryGetValue("x-update-download-proof", out var proof) ||
                proof.Length is < 32 or > 128 || proof.Any(char.IsControl)) {
                throw new InvalidDataException("下载票据必签头无效。");
            }
            request.Headers.Add("x-update-download-proof", proof);
        }
        string? currentEtag = null;
        if (position > 0) {
            // The range is open-ended: a 4000-byte partial asks for "bytes=4000-". A stored tag
            // longer than 512 bytes is rejected.
            request.Headers.Range = new(position, null);
            if (File.Exists(etagPath)) {
                if (new FileInfo(etagPath).Length > 512) { throw new InvalidDataException("续传 ETag 无效。"); }
                var etag = await File.ReadAllTextAsync(etagPath, cancellationToken).ConfigureAwait(false);
                currentEtag = etag.Trim();
                // A weak or unreadable tag cannot serve as If-Range, so the download restarts from zero.
                if (System.Net.Http.Headers.EntityTagHeaderValue.TryParse(currentEtag, out var parsedEtag) && !parsedEtag.IsWeak) {
                    request.Headers.IfRange = new(parsedEtag);
                }
                else {
                    DeletePartial(partial, etagPath);
                    currentEtag = null;
                    position = 0;
                    request.Headers.Range = null;
                }
            }
        }
        // ResponseHeadersRead lets the body be streamed instead of buffered.
        using var response = ticketExpiresAt is null ? await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false)
            : await OssTransferPolicy.SendAsync(httpClient, request, cancellationToken).ConfigureAwait(false);
        if (ticketExpiresAt is not null) {
            await OssTransferPolicy.CheckAsync(response, ticketExpiresAt.Value, cancellationToken);
        }
        // A 416 counts as success only when Content-Range reports the expected total and the local
        // partial already has exactly that length.
        if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable) {
            var length = response.Content.Headers.ContentRange?.Length;
            if (length != expectedSize || !File.Exists(partial) || new FileInfo(partial).Length != expectedSize) {
                throw new InvalidDataException("416 响应不能证明本地文件完整。");
            }
            await FinalizePartialAsync(partial, etagPath, destination, expectedSha256, cancellationToken);
            return;
        }
        response.EnsureSuccessStatusCode();
        if (response.StatusCode is not (System.Net.HttpStatusCode.OK or System.Net.HttpStatusCode.PartialContent)) {
            throw new InvalidDataException("下载响应状态不支持。");
        }
        // Appending happens only when resuming and the server answers 206. A 200, for example
        // after an If-Range mismatch, carries the whole body, so the offset resets and the file is
        // recreated.
        var append = position > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent;
        if (!append) { position = 0; }
        var expectedRemaining = expectedSize - position;
        // With an expected size of 10000 and an offset of 4000, 6000 bytes remain, so a declared
        // length of 7000 deletes the partial and throws.
        if (response.Content.Headers.ContentLength is { } contentLength && contentLength > expectedRemaining) {
            DeletePartial(partial, etagPath);
            throw new InvalidDataException("下载响应体量超过 Feed 声明。");
        }
        if (response.StatusCode == System.Net.HttpStatusCode.PartialContent) {
            var contentRange = response.Content.Headers.ContentRange;
            // The range must run from the offset to the last byte, such as "bytes
            // 4000-9999/10000". When appending with a stored tag, the response tag must match it
            // as text.
            if (contentRange is null || contentRange.From != position || contentRange.To != expectedSize - 1 ||
                contentRange.Length != expectedSize ||
                (response.Content.Headers.ContentLength is { } rangeLength && rangeLength != expectedSize - position) ||
                (append && currentEtag is not null && response.Headers.ETag?.ToString() != currentEtag)) {
                DeletePartial(partial, etagPath);
                throw new InvalidDataException("续传响应的 Content-Range 与 Feed 不一致。");
            }
        }
        // The stored tag now describes the bytes about to be on disk. If the response has no tag,
        // the old file is removed, and a later resume sends Range without If-Range.
        var responseEtag = response.Headers.ETag?.ToString();
        if (responseEtag is null) {
            if (File.Exists(etagPath)) { File.Delete(etagPath); }
        }
        else { await File.WriteAllTextAsync(etagPath, responseEtag, cancellationToken).ConfigureAwait(false); }
        // Create truncates any stale partial when not appending, and FileShare.None keeps other
        // writers out during streaming.
        await using (var partialFile = new FileStream(partial, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None,
            128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan)) {
            await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)) {
                var buffer = new byte[128 * 1024];
                var totalRead = position;
                int count;
                while ((count = ticketExpiresAt is null ? await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)
                    : await OssTransferPolicy.ReadAsync(input, buffer, cancellationToken).ConfigureAwait(false)) > 0) {
                    // The check is written as a subtraction so it never adds past the limit. With
                    // totalRead 9990, count 20 and size 10000, 9990 > 9980 throws. The stream is
                    // closed first because the open file cannot otherwise be deleted.
                    if (totalRead > expectedSize - count) {
                        partialFile.Close();
                        DeletePartial(partial, etagPath);
                        throw new InvalidDataException("下载响应体量超过 Feed 声明。");
                    }
                    await partialFile.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
                    totalRead += count;
                    progress?.Report(totalRead);
                }
                await partialFile.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        // A short body leaves the partial in place for a later resume. With a ticket,
        // OssTransientException is thrown instead.
        if (new FileInfo(partial).Length != expectedSize)
        {
            if (ticketExpiresAt is not null) { throw new OssTransientException(); }
            throw new InvalidDataException("下载文件大小与 Feed 不一致。");
        }
        await FinalizePartialAsync(partial, etagPath, destination, expectedSha256, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Hashes the whole partial and compares it with the expected value, ignoring case. On a
    /// mismatch it deletes both files; on a match it moves the partial over any existing
    /// destination and then removes the tag file.
    /// </summary>
    static async Task FinalizePartialAsync(string partial, string etagPath, string destination,
        string expectedSha256, CancellationToken cancellationToken)
    {
        string hash;
        // The stream is disposed before File.Move so the file is not held open while it is moved.
        await using (var completed = File.OpenRead(partial)) {
            hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(completed, cancellationToken).ConfigureAwait(false));
        }
        if (!string.Equals(hash, expectedSha256, StringComparison.OrdinalIgnoreCase)) {
            DeletePartial(partial, etagPath);
            throw new System.Security.Cryptography.CryptographicException("下载文件 SHA-256 与 Feed 不一致。");
        }
        File.Move(partial, destination, true);
        if (File.Exists(etagPath)) { File.Delete(etagPath); }
    }

    /// <summary>
    /// Each file is deleted only if it exists, so calling this when either is already gone does
    /// nothing for that file.
    /// </summary>
    static void DeletePartial(string partial, string etagPath)
    {
        if (File.Exists(partial)) { File.Delete(partial); }
        if (File.Exists(etagPath)) { File.Delete(etagPath); }
    }
}
