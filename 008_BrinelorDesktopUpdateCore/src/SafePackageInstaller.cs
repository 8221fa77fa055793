/*
 * Verifies and installs signed component packages delivered as zip archives, and re-verifies
 * component directories already on disk. InstallAsync checks the ECDSA signature over the raw
 * manifest bytes, rejects entries the manifest does not list, and extracts into a sibling staging
 * directory while hashing each listed file. If trusted publishers are supplied, it checks the
 * Authenticode publishers, then hands staging to VersionRoot.SwitchAsync; on any failure it
 * deletes staging. ValidateInstalledAsync repeats the signature and manifest checks on disk,
 * rehashes each listed file and requires the directory to hold exactly the listed set. Both paths
 * share NormalizePackagePath and GetSafeDestination, so archive names, manifest paths and disk
 * paths are compared in one form.
 */
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Brinelor.Desktop.Update.Contracts;

namespace Brinelor.Desktop.Update.Core;

public sealed class SafePackageInstaller
{
    /// <summary>
    /// Caps the non-directory archive entries, the two metadata entries included, and the
    /// manifest's declared FileCount.
    /// </summary>
    private const int MaximumFiles = 25_000;
    /// <summary>
    /// A 4 GiB ceiling on listed payload bytes, enforced on the manifest's declared total and again
    /// on the running sum during extraction.
    /// </summary>
    private const long MaximumExtractedBytes = 4L * 1024L * 1024L * 1024L;
    private const int MaximumFullPathLength = 1024;

    /// <summary>
    /// The key must carry the "package" usage, and the signature is verified over the exact file
    /// bytes before any JSON is parsed. Missing manifest or signature files surface as the
    /// exceptions thrown by File.ReadAllBytesAsync.
    /// </summary>
    public async Task<PackageManifest> ValidateInstalledManifestAsync(
        string directory,
        TrustedSigningKey packageSigningKey,
        CancellationToken cancellationToken = default)
    {
        var root = Path.GetFullPath(directory);
        var rawManifest = await File.ReadAllBytesAsync(Path.Combine(root, "package-manifest.json"), cancellationToken).ConfigureAwait(false);
        var manifestSignature = await File.ReadAllBytesAsync(Path.Combine(root, "package-manifest.sig"), cancellationToken).ConfigureAwait(false);
        if (!packageSigningKey.Usages.Contains("package", StringComparer.Ordinal)
            || !EcdsaSignature.Verify(rawManifest, manifestSignature, packageSigningKey.SubjectPublicKeyInfoBase64))
        {
            throw new CryptographicException("已安装组件清单签名无效。");
        }

        var manifest = JsonSerializer.Deserialize<PackageManifest>(rawManifest, UpdateJson.Options)
            ?? throw new InvalidDataException("已安装组件清单为空。");
        ValidateManifest(manifest);
        // This overload also receives the install root, unlike the manifest-only call made while
        // installing.
        PackageDistributionPolicy.Validate(root, manifest);
        return manifest;
    }

    public async Task<PackageManifest> ValidateInstalledAsync(
        string directory,
        TrustedSigningKey packageSigningKey,
        TrustedPublishers? trustedPublishers = null,
        CancellationToken cancellationToken = default)
    {
        var root = Path.GetFullPath(directory);
        var manifest = await ValidateInstalledManifestAsync(root, packageSigningKey, cancellationToken).ConfigureAwait(false);
        foreach (var file in manifest.Files)
        {
            // Paths are normalized exactly as during install, so a manifest entry resolves to the
            // same file it was extracted to.
            var relative = NormalizePackagePath(file.Path);
            var destination = GetSafeDestination(root, relative, MaximumFullPathLength);
            var info = new FileInfo(destination);
            // The cheap existence and length check runs before hashing, so a truncated file is
            // rejected without being read.
            if (!info.Exists || info.Length != file.Size)
            {
                throw new InvalidDataException("已安装组件文件缺失或大小不符：" + file.Path);
            }

            await using var stream = info.OpenRead();
            // Convert.ToHexString emits uppercase, so the comparison ignores case to accept
            // manifests written in either case.
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
            if (!string.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new CryptographicException("已安装组件文件哈希不符：" + file.Path);
            }
        }

        // The archive signature covers this exact set. Rejecting unlisted files prevents a previously
        // corrupted installation from retaining sidecars (including stale root binaries) while still passing.
        ValidateInstalledFileSet(root, manifest);

        // Publisher checks apply only to these two components and only when a publisher list is
        // passed.
        if (trustedPublishers is not null
            && manifest.ComponentId is "app-core" or "update-manager")
        {
            ValidateAuthenticodePublishers(root, trustedPublishers, DateTimeOffset.UtcNow);
        }

        return manifest;
    }

    public async Task<PackageManifest> InstallAsync(
        string packagePath,
        string targetDirectory,
        TrustedSigningKey packageSigningKey,
        CancellationToken cancellationToken = default,
        TrustedPublishers? trustedPublishers = null)
    {
        var target = Path.GetFullPath(targetDirectory);
        var parent = Path.GetDirectoryName(target)
            ?? throw new InvalidDataException("安装目标没有父目录。");
        Directory.CreateDirectory(parent);
        // Staging sits in the same parent as the target under a dot-prefixed unique name, e.g.
        // target C:\apps\core gives C:\apps\.core.<32 hex digits>.
        var staging = Path.Combine(parent, "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N"));
        try
        {
            // The archive is opened with leaveOpen false, so disposing it also closes this stream.
            await using var file = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
            using var archive = new ZipArchive(file, ZipArchiveMode.Read, leaveOpen: false);
            var rawManifestEntry = archive.GetEntry("package-manifest.json")
                ?? throw new InvalidDataException("PPKG 缺少原始清单。");
            var signatureEntry = archive.GetEntry("package-manifest.sig")
                ?? throw new InvalidDataException("PPKG 缺少清单签名。");
            // Metadata reads are capped at 1 MiB for the manifest and 4096 bytes for the
            // signature, whatever the entry headers claim.
            var rawManifest = await ReadEntryAsync(rawManifestEntry, 1024 * 1024, cancellationToken).ConfigureAwait(false);
            var manifestSignature = await ReadEntryAsync(signatureEntry, 4096, cancellationToken).ConfigureAwait(false);
            if (!packageSigningKey.Usages.Contains("package", StringComparer.Ordinal)
                || !EcdsaSignature.Verify(rawManifest, manifestSignature, packageSigningKey.SubjectPublicKeyInfoBase64))
            {
                throw new CryptographicException("PPKG 顶层清单签名无效。");
            }

            var manifest = JsonSerializer.Deserialize<PackageManifest>(rawManifest, UpdateJson.Options)
                ?? throw new InvalidDataException("PPKG 清单为空。");
            ValidateManifest(manifest);
            PackageDistributionPolicy.Validate(manifest);
            // Keys are normalized paths, and ToDictionary throws ArgumentException if two manifest
            // paths normalize alike.
            var expected = manifest.Files.ToDictionary(file => NormalizePackagePath(file.Path), StringComparer.Ordinal);
            var allowedSignedEntries = new HashSet<string>(expected.Keys, StringComparer.Ordinal)
            {
                "package-manifest.json",
                "package-manifest.sig",
            };
            // This pre-scan compares raw FullName, not the normalized form, so a payload or legal
            // entry must already be spelled canonically. It runs before staging exists, so a
            // rejection leaves nothing on disk.
            foreach (var entry in archive.Entries.Where(entry => entry.FullName.StartsWith("payload/", StringComparison.Ordinal)
                || entry.FullName.StartsWith("legal/", StringComparison.Ordinal)))
            {
                if (!allowedSignedEntries.Contains(entry.FullName))
                {
                    throw new InvalidDataException("PPKG 包含清单外文件：" + entry.FullName);
                }
            }
            Directory.CreateDirectory(staging);
            long extractedBytes = 0;
            var files = 0;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var buffer = new byte[64 * 1024];
            foreach (var entry in archive.Entries)
            {
                // Directory entries are neither counted nor written; parent folders are created
                // per file below.
                if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
                {
                    continue;
                }

                // The count includes the manifest and signature entries, which is why the final
                // check expects FileCount + 2.
                if (++files > MaximumFiles)
                {
                    throw new InvalidDataException("PPKG 文件数量异常。");
                }
                if (IsLinkOrReparsePoint(entry))
                {
                    throw new InvalidDataException("PPKG 中的符号链接或重解析点被拒绝：" + entry.FullName);
                }

                var relative = NormalizePackagePath(entry.FullName);
                // Catches distinct entry names that collapse to one path, such as "payload/a.dll"
                // and "payload//a.dll".
                if (!seen.Add(relative))
                {
                    throw new InvalidDataException("PPKG 包含重复的规范路径：" + entry.FullName);
                }
                // Anything outside the prefix-checked area is still rejected here unless it is one
                // of the two metadata entries.
                if (!string.Equals(relative, "package-manifest.json", StringComparison.Ordinal)
                    && !string.Equals(relative, "package-manifest.sig", StringComparison.Ordinal)
                    && !expected.ContainsKey(relative))
                {
                    throw new InvalidDataException("PPKG 含有未登记文件：" + entry.FullName);
                }
                // The header-declared length is added before any bytes are written. Example:
                // ExtractedSize 1000 with listed entries of 600 and 500 fails on the second, since
                // the sum reaches 1100.
                if (expected.ContainsKey(relative)
                    && ((extractedBytes += entry.Length) > MaximumExtractedBytes || extractedBytes > manifest.ExtractedSize))
                {
                    throw new InvalidDataException("PPKG 解压后超过声明体量。");
                }

                var destination = GetSafeDestination(staging, relative, MaximumFullPathLength);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                await using var source = entry.Open();
                // CreateNew makes a second write to one path fail rather than overwrite.
                await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
                if (expected.TryGetValue(relative, out var expectedFile))
                {
                    using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    long actualLength = 0;
                    int read;
                    // The actual decompressed length is tracked independently of the header, and
                    // extraction stops as soon as it passes the manifest size.
                    while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        actualLength += read;
                        if (actualLength > expectedFile.Size)
                        {
                            throw new InvalidDataException("PPKG 文件实际长度超过清单：" + expectedFile.Path);
                        }

                        sha256.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    }

                    // Catches streams shorter than declared; the overrun case was already stopped
                    // inside the loop.
                    if (actualLength != expectedFile.Size)
                    {
                        throw new InvalidDataException("PPKG 文件长度不符：" + expectedFile.Path);
                    }
                    var actual = Convert.ToHexString(sha256.GetHashAndReset());
                    if (!string.Equals(actual, expectedFile.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new CryptographicException("PPKG 文件哈希不符：" + expectedFile.Path);
                    }
                }
                else
                {
                    // Only the manifest and signature reach this branch. They are kept so the
                    // installed directory can be revalidated later with
                    // ValidateInstalledManifestAsync.
                    await source.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
                }
            }

            // With duplicates and unlisted entries already rejected, an equal count means every
            // listed file was present. An equal byte total also confirms the header lengths summed
            // to the manifest's figure.
            if (files != manifest.FileCount + 2 || extractedBytes != manifest.ExtractedSize)
            {
                throw new InvalidDataException("PPKG 真实解压内容与顶层签名清单不符。");
            }

            if (trustedPublishers is not null
                && manifest.ComponentId is "app-core" or "update-manager")
            {
                // Publishers are checked in staging, so an unaccepted binary never reaches the
                // target directory.
                ValidateAuthenticodePublishers(staging, trustedPublishers, DateTimeOffset.UtcNow);
            }

            await PromoteDirectoryAsync(staging, target, cancellationToken).ConfigureAwait(false);
            return manifest;
        }
        catch
        {
            try
            {
                // Cleanup errors are swallowed so that the bare throw below rethrows the original
                // failure unchanged.
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, recursive: true);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            throw;
        }
    }

    internal static async Task PromoteDirectoryAsync(
        string staging,
        string targetDirectory,
        CancellationToken cancellationToken)
    {
        // Replacing the target directory is left entirely to VersionRoot.
        await VersionRoot.SwitchAsync(staging, targetDirectory, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Every .exe and .dll under the directory, at any depth, must carry a signer certificate whose
    /// SHA-256 thumbprint is not revoked and is listed. The check time must fall in the entry's
    /// half-open window [NotBeforeUtc, NotAfterUtc), and the certificate subject must equal the
    /// listed subject exactly.
    /// </summary>
    private static void ValidateAuthenticodePublishers(
        string staging,
        TrustedPublishers trustedPublishers,
        DateTimeOffset now)
    {
        var revoked = trustedPublishers.RevokedThumbprints
            .Select(UpdateTrustGate.NormalizeThumbprint)
            .ToHashSet(StringComparer.Ordinal);
        // ToDictionary throws if two publishers normalize to the same thumbprint.
        var allowed = trustedPublishers.Publishers.ToDictionary(
            item => UpdateTrustGate.NormalizeThumbprint(item.Sha256Thumbprint),
            StringComparer.Ordinal);
        var binaries = Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories)
            .Where(path =>
                string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetExtension(path), ".dll", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var failures = new ConcurrentQueue<Exception>();
        // Up to four files are checked at once, and failures are collected rather than thrown so
        // every worker finishes.
        Parallel.ForEach(binaries, new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Min(Environment.ProcessorCount, 4),
        },
            binary =>
            {
                try
                {
                    using var certificate = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(binary);
                    // The signer certificate is re-exported and reloaded to obtain its Subject and
                    // a SHA-256 certificate hash.
                    using var certificate2 = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert));
                    var thumbprint = Convert.ToHexString(certificate2.GetCertHash(HashAlgorithmName.SHA256));
                    if (revoked.Contains(thumbprint) || !allowed.TryGetValue(thumbprint, out var publisher)
                        || now < publisher.NotBeforeUtc || now >= publisher.NotAfterUtc
                        || !string.Equals(certificate2.Subject, publisher.Subject, StringComparison.Ordinal))
                    {
                        failures.Enqueue(new CryptographicException(
                            "组件包含不受信任或已撤销的 Authenticode 发布者：" + Path.GetFileName(binary)));
                    }
                }
                catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
                {
                    failures.Enqueue(new CryptographicException("无法验证组件 Authenticode 发布者：" + Path.GetFileName(binary), ex));
                }
            });
        // Only one collected failure is thrown; with parallel workers, which one comes first is
        // not fixed.
        if (failures.TryDequeue(out var failure))
        {
            throw failure;
        }
    }

    /// <summary>
    /// Checks the manifest fields against the supported platform contract and limits, then checks
    /// that the per-file list agrees with the totals. Example: FileCount 2 needs exactly two
    /// entries whose sizes sum to ExtractedSize.
    /// </summary>
    private static void ValidateManifest(PackageManifest manifest)
    {
        if (manifest.SchemaVersion != 1
            || manifest.Platform != "windows"
            || manifest.Architecture != "x64")
        {
            throw new InvalidDataException("PPKG 平台合同无效。");
        }
        if (!UpdateComponentIds.Known.Contains(manifest.ComponentId) || manifest.ReleaseSequence <= 0)
        {
            throw new InvalidDataException("PPKG 组件身份无效。");
        }
        if (manifest.FileCount < 1
            || manifest.FileCount > MaximumFiles
            || manifest.ExtractedSize < 0
            || manifest.ExtractedSize > MaximumExtractedBytes)
        {
            throw new InvalidDataException("PPKG 文件数或解压体量超过限制。");
        }
        if (manifest.Files.Count != manifest.FileCount
            || manifest.Files.Sum(file => file.Size) != manifest.ExtractedSize)
        {
            throw new InvalidDataException("PPKG 汇总体量与逐文件清单不一致。");
        }

        foreach (var file in manifest.Files)
        {
            // Called only for its side effect: an unusable path throws here, before any extraction
            // starts.
            NormalizePackagePath(file.Path);
            // A SHA-256 digest is 32 bytes, i.e. 64 hex characters.
            if (file.Size < 0 || file.Sha256.Length != 64 || !file.Sha256.All(Uri.IsHexDigit))
            {
                throw new InvalidDataException("PPKG 文件清单无效：" + file.Path);
            }
        }
    }

    /// <summary>
    /// Walks the tree iteratively and removes each file's normalized path from the expected set; an
    /// unknown file fails at once and any leftover fails at the end. Reparse points are rejected
    /// before a directory is pushed, so the walk never follows a link.
    /// </summary>
    private static void ValidateInstalledFileSet(string root, PackageManifest manifest)
    {
        var expected = manifest.Files.Select(file => NormalizePackagePath(file.Path)).ToHashSet(StringComparer.Ordinal);
        expected.Add("package-manifest.json");
        expected.Add("package-manifest.sig");
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.TryPop(out var current))
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(current))
            {
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException("已安装组件包含符号链接或重解析点。");
                }
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    stack.Push(entry);
                    continue;
                }

                // GetRelativePath yields backslashes on Windows, and normalizing turns them into
                // the forward-slash form used by the manifest keys.
                var relative = NormalizePackagePath(Path.GetRelativePath(root, entry));
                if (!expected.Remove(relative))
                {
                    throw new InvalidDataException("已安装组件包含清单外文件：" + relative);
                }
            }
        }
        if (expected.Count > 0)
        {
            throw new InvalidDataException("已安装组件文件集合与清单不一致。");
        }
    }

    /// <summary>
    /// Rejects empty, fully qualified and any colon-bearing paths, which covers drive letters and
    /// alternate data streams. It turns backslashes into slashes and drops leading and empty
    /// segments, so "\payload\\a.dll" becomes "payload/a.dll". Dot segments and segments ending in
    /// a space or dot are refused, since Windows trims such endings and they could alias another
    /// name.
    /// </summary>
    private static string NormalizePackagePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathFullyQualified(path) || path.Contains(':', StringComparison.Ordinal))
        {
            throw new InvalidDataException("PPKG 包含绝对路径或 ADS 路径。");
        }
        var normalized = path.Replace('\\', '/').TrimStart('/');
        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0 || segments.Any(segment => segment is "." or ".." || segment.EndsWith(' ') || segment.EndsWith('.')))
        {
            throw new InvalidDataException("PPKG 包含路径穿越或非规范路径。");
        }
        return string.Join('/', segments);
    }

    private static string GetSafeDestination(string root, string relative, int maximumFullPathLength)
    {
        // The trailing separator stops a sibling such as C:\x\stage2 from passing a prefix test
        // against C:\x\stage.
        var fullRoot = EnsureTrailingSeparator(Path.GetFullPath(root));
        var fullPath = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("PPKG 解压路径越界。");
        }
        // The 1024-character cap applies to the full resolved path, not to the relative name.
        if (fullPath.Length > maximumFullPathLength)
        {
            throw new PathTooLongException("PPKG 解压后的完整路径超过应用门禁。");
        }
        return fullPath;
    }

    private static bool IsLinkOrReparsePoint(ZipArchiveEntry entry)
    {
        // The high 16 bits of the external attributes hold the Unix mode, and 0xA000 is the
        // symbolic-link file type. The low bits hold DOS attributes, where 0x400 flags a reparse
        // point.
        var unixMode = (entry.ExternalAttributes >> 16) & 0xF000;
        const uint reparsePoint = 0x400;
        return unixMode == 0xA000 || (entry.ExternalAttributes & reparsePoint) != 0;
    }

    private static async Task<byte[]> ReadEntryAsync(ZipArchiveEntry entry, int maximumBytes, CancellationToken cancellationToken)
    {
        // The header length is only a first gate; the real decompressed size is checked again
        // while reading.
        if (entry.Length < 0 || entry.Length > maximumBytes)
        {
            throw new InvalidDataException("PPKG 元数据项过大。");
        }

        await using var source = entry.Open();
        using var buffer = new MemoryStream((int)entry.Length);
        var chunk = new byte[16 * 1024];
        int read;
        while ((read = await source.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // Written as a subtraction so the test cannot overflow. Example: with a limit of 4096,
            // 4000 bytes buffered and 200 more read, 4000 > 3896 rejects.
            if (buffer.Length > maximumBytes - read)
            {
                throw new InvalidDataException("PPKG 元数据实际解压体量过大。");
            }
            await buffer.WriteAsync(chunk.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
        return buffer.ToArray();
    }

    private static string EnsureTrailingSeparator(string path) =>
        path.EndsWith(Path.DirectorySeparatorChar) ? path : path + Path.DirectorySeparatorChar;
}
