/*
 * Accepts an executable only after a JSON build manifest in the same directory checks out. The
 * manifest must have schemaVersion 1 and runtime win-x64. It must name the expected file name, and
 * it must give a positive byte size and a 64-character SHA-256 hash that both match the file on
 * disk. Every failed check, and every caught exception, returns false with a null path.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Brinelor.Desktop.Update.Contracts;

/// <summary>
/// Resolves a standalone app executable that matches its build manifest.
/// </summary>
public static class DesktopStandaloneAppResolver
{
    private const string ManifestFileName = "desktop-winapp-build-manifest.json";
    private const string ApplicationFileName = "Brinelor.Desktop.App.exe";

    public static bool TryResolve(string? baseDirectory, out string? executablePath)
    {
        // The path is cleared first, so every false return leaves it null.
        executablePath = null;
        if (string.IsNullOrWhiteSpace(baseDirectory))
            return false;

        try
        {
            var normalized = Path.GetFullPath(baseDirectory);
            var manifestPath = Path.Combine(normalized, ManifestFileName);
            if (!File.Exists(manifestPath))
                return false;

            using var document = JsonDocument.Parse(File.ReadAllBytes(manifestPath));
            var root = document.RootElement;
            // A runtime or file name that is not a JSON string makes GetString throw
            // InvalidOperationException, which the catch below turns into false. The runtime is
            // compared case-insensitively, but the file name must match exactly.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("schemaVersion", out var schema) ||
                !schema.TryGetInt32(out var schemaVersion) ||
                schemaVersion != 1 ||
                !root.TryGetProperty("runtime", out var runtime) ||
                !string.Equals(runtime.GetString(), "win-x64", StringComparison.OrdinalIgnoreCase) ||
                !root.TryGetProperty("applicationFileName", out var fileName) ||
                !string.Equals(
                    fileName.GetString(),
                    ApplicationFileName,
                    StringComparison.Ordinal) ||
                !root.TryGetProperty("applicationBytes", out var size) ||
                !size.TryGetInt64(out var expectedBytes) ||
                !root.TryGetProperty("applicationSha256", out var hash))
                return false;

            var candidate = Path.Combine(normalized, ApplicationFileName);
            var info = new FileInfo(candidate);
            var expectedHash = hash.GetString();
            // The cheap size check runs before hashing, so a file of the wrong length is rejected
            // without being read. The 64-character length matches a 32-byte SHA-256 written as
            // hex.
            if (!info.Exists ||
                expectedBytes <= 0 ||
                info.Length != expectedBytes ||
                expectedHash is null ||
                expectedHash.Length != 64)
                return false;

            using var stream = File.OpenRead(candidate);
            // Convert.ToHexString returns uppercase hex, so the comparison ignores case and also
            // accepts lowercase hashes in the manifest.
            var actualHash = Convert.ToHexString(SHA256.HashData(stream));
            if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                return false;

            executablePath = info.FullName;
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException
            or InvalidOperationException or ArgumentException or CryptographicException)
        {
            return false;
        }
    }
}
