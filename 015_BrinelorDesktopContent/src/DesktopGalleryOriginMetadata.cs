/*
 * Stores and reads a small JSON record beside each downloaded model that names its source group,
 * model name and download time. WriteAsync serializes the record into a uniquely named temporary
 * file, flushes it with write-through and then moves it onto the sidecar path, so a reader never
 * sees a half-written record. TryRead returns null instead of throwing when the record is absent,
 * oversized, unreadable or invalid. Delete removes the record, and all three methods locate it
 * through the same path rule.
 */
using System.Text.Json;

namespace Brinelor.Desktop.Content;

internal static class DesktopGalleryOriginMetadata
{
    private const int CurrentVersion = 1;
    /// <summary>
    /// Sidecars larger than 64 KiB (65,536 bytes) are refused before any bytes are read, which
    /// bounds memory use.
    /// </summary>
    private const long MaximumMetadataBytes = 64 * 1024;
    private const string SidecarSuffix = ".brinelor-gallery.json";

    public static async Task WriteAsync(
        string modelPath,
        string sourceGroupId,
        string modelName,
        DateTimeOffset downloadedAtUtc,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceGroupId);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelName);

        var sidecarPath = GetSidecarPath(modelPath);
        // The random suffix keeps concurrent writes for the same model from colliding, and
        // CreateNew fails rather than reuse an existing temporary file.
        var temporaryPath = sidecarPath + ".tmp-" + Guid.NewGuid().ToString("N");

        try
        {
            const FileOptions options =
                FileOptions.WriteThrough | FileOptions.Asynchronous;

            await using (var output = new FileStream(
                temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 16 * 1024, options))
            {
                await JsonSerializer.SerializeAsync(output, new OriginDocument(
                        CurrentVersion, sourceGroupId.Trim(), modelName.Trim(), downloadedAtUtc.ToUniversalTime()),
                    cancellationToken: cancellationToken).ConfigureAwait(false);
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // File.Move without overwrite throws IOException when a sidecar already exists; the
            // catch then removes the temporary file and rethrows.
            File.Move(temporaryPath, sidecarPath);
        }
        catch
        {
            // Removes the partial temporary file on any failure, including cancellation;
            // File.Delete does nothing when the file was never created.
            File.Delete(temporaryPath);
            throw;
        }
    }

    public static void Delete(string modelPath)
    {
        File.Delete(GetSidecarPath(modelPath));
    }

    /// <summary>
    /// The model's sidecar when it exists and is valid; a missing, oversized, unreadable or invalid
    /// sidecar gives null, so the model is listed as a plain local file.
    /// </summary>
    public static OriginDocument? TryRead(string modelPath)
    {
        try
        {
            var sidecar = new FileInfo(GetSidecarPath(modelPath));
            if (!sidecar.Exists || sidecar.Length > MaximumMetadataBytes) return null;
            var document = JsonSerializer.Deserialize<OriginDocument>(File.ReadAllBytes(sidecar.FullName));
            return IsValid(document) ? document : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static bool IsValid(OriginDocument? document)
    {
        // Version must equal 1, the source group must be 1–128 characters, the name 1–256
        // characters, and the timestamp must fall between the Unix epoch and one day past now.
        return document is not null &&
            document.Version == CurrentVersion &&
            document.SourceGroupId is { Length: > 0 and <= 128 } &&
            document.ModelName is { Length: > 0 and <= 256 } &&
            document.DownloadedAtUtc >= DateTimeOffset.UnixEpoch &&
            document.DownloadedAtUtc <= DateTimeOffset.UtcNow.AddDays(1);
    }

    private static string GetSidecarPath(string modelPath)
    {
        // The sidecar sits beside the model, for example "a.stl" becomes
        // "a.stl.brinelor-gallery.json".
        return Path.GetFullPath(modelPath) + SidecarSuffix;
    }

    internal sealed record OriginDocument(
        int Version, string SourceGroupId, string ModelName, DateTimeOffset DownloadedAtUtc);
}
