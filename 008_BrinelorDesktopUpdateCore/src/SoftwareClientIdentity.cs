/*
 * Keeps one ECDSA P-256 identity per installation under the state directory, as a JSON metadata
 * file plus a DPAPI-protected PKCS#8 private key, and signs outgoing requests with that key.
 * GetOrCreateAsync reuses the stored identity when its metadata and key agree; otherwise it
 * creates a fresh key and ClientId. SignAsync first obtains the identity through GetOrCreateAsync,
 * then reopens the key to sign a canonical request string. Both methods take the in-process
 * semaphore first and the exclusive lock file second, so callers in one or several processes do
 * not interleave key or metadata access.
 */
using System.Security.Cryptography;
using System.Text;

namespace Brinelor.Desktop.Update.Core;

/// <summary>服务端注册返回。</summary>
public sealed record SoftwareClientEnrollmentResult(
    Guid ClientId,
    string Status,
    IReadOnlyList<string> AllowedChannels,
    bool UserVerified,
    DateTimeOffset ServerTimeUtc);

/// <summary>安装实例身份存储：P-256 私钥只在 Windows DPAPI 内出现。</summary>
public sealed class SoftwareClientIdentityStore
{
    /// <summary>
    /// Fixed secondary entropy passed to both Protect and Unprotect. Changing this string makes
    /// existing key files fail to decrypt. GetOrCreateAsync would then silently create a new
    /// identity, while SignAsync would throw.
    /// </summary>
    private static readonly byte[] Entropy = SHA256.HashData(Encoding.UTF8.GetBytes("BrinelorSoftwareClientIdentity/v1"));
    /// <summary>
    /// The count of one is not reentrant, so no method may call GetOrCreateAsync while holding it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private UpdatePaths paths;
    private AtomicJsonFileStore jsonStore;

    public SoftwareClientIdentityStore(UpdatePaths paths, AtomicJsonFileStore jsonStore)
    {
        this.paths = paths;
        this.jsonStore = jsonStore;
    }

    private string MetadataPath => Path.Combine(paths.State, "software-client-identity.json");
    private string PrivateKeyPath => Path.Combine(paths.State, "software-client-identity.key");
    private string LockPath => Path.Combine(paths.State, "software-client-identity.lock");

    internal string AuditDirectory => Path.Combine(paths.State, "download-audit");

    public async Task<SoftwareClientIdentityMetadata> GetOrCreateAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            paths.EnsureDirectories();
            await using FileStream crossProcessLock = await AcquireCrossProcessLockAsync(cancellationToken).ConfigureAwait(false);
            var existing = await jsonStore.ReadAsync<SoftwareClientIdentityMetadata>(MetadataPath, cancellationToken).ConfigureAwait(false);
            // The stored identity is reused only when the schema is 1, the ClientId is non-empty
            // and the key file exists.
            if (existing is not null && existing.SchemaVersion == 1 && existing.ClientId != Guid.Empty && File.Exists(PrivateKeyPath))
            {
                try
                {
                    using ECDsa key = await OpenPrivateKeyCoreAsync(cancellationToken).ConfigureAwait(false);
                    // Checks that the decrypted key matches the published public key. A mismatch
                    // or a CryptographicException falls through to regeneration, which replaces
                    // the ClientId.
                    if (string.Equals(Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()), existing.PublicKeySpkiBase64, StringComparison.Ordinal))
                    {
                        return existing;
                    }
                }
                catch (CryptographicException)
                {
                }
            }

            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException("软件客户端安装身份当前只实现 Windows DPAPI；macOS 尚未启用在线更新。");
            }

            using ECDsa newKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            byte[] pkcs8 = newKey.ExportPkcs8PrivateKey();
            byte[] protectedKey;
            try
            {
                protectedKey = ProtectedData.Protect(pkcs8, Entropy, DataProtectionScope.CurrentUser);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(pkcs8);
            }

            // The key is written before the metadata. If the process stops between the two writes,
            // the old metadata no longer matches the new key, so the next call regenerates both.
            await WriteAtomicAsync(PrivateKeyPath, protectedKey, cancellationToken).ConfigureAwait(false);
            var created = new SoftwareClientIdentityMetadata(
                1,
                Guid.NewGuid(),
                Convert.ToBase64String(newKey.ExportSubjectPublicKeyInfo()),
                DateTimeOffset.UtcNow);
            await jsonStore.WriteAsync(MetadataPath, created, cancellationToken).ConfigureAwait(false);
            return created;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<SoftwareClientSignedHeaders> SignAsync(string method, string pathAndQuery, byte[] body, CancellationToken cancellationToken = default)
    {
        SoftwareClientIdentityMetadata identity = await GetOrCreateAsync(cancellationToken).ConfigureAwait(false);
        long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Eighteen bytes encode to exactly 24 Base64 characters with no padding, so the URL-safe
        // nonce is always 24 characters long.
        string nonce = Base64Url(RandomNumberGenerator.GetBytes(18));
        byte[] canonical = BuildCanonical(method, pathAndQuery, timestamp, nonce, body);
        // The gate is taken only after GetOrCreateAsync has returned and released it, because
        // waiting on it while it is held would deadlock.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using FileStream crossProcessLock = await AcquireCrossProcessLockAsync(cancellationToken).ConfigureAwait(false);
            using ECDsa key = await OpenPrivateKeyCoreAsync(cancellationToken).ConfigureAwait(false);
            byte[] signature = key.SignData(canonical, HashAlgorithmName.SHA256);
            return new SoftwareClientSignedHeaders(identity.ClientId, timestamp, nonce, Convert.ToBase64String(signature));
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<ECDsa> OpenPrivateKeyCoreAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Windows DPAPI 不可用。");
        }

        byte[] protectedKey = await File.ReadAllBytesAsync(PrivateKeyPath, cancellationToken).ConfigureAwait(false);
        byte[] pkcs8 = ProtectedData.Unprotect(protectedKey, Entropy, DataProtectionScope.CurrentUser);
        try
        {
            var key = ECDsa.Create();
            key.ImportPkcs8PrivateKey(pkcs8, out int read);
            // Trailing bytes after the PKCS#8 structure, or any key size other than 256 bits, are
            // rejected as invalid.
            if (read != pkcs8.Length || key.KeySize != 256)
            {
                key.Dispose();
                throw new CryptographicException("安装实例私钥格式无效。");
            }

            return key;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pkcs8);
        }
    }

    private static byte[] BuildCanonical(string method, string pathAndQuery, long timestamp, string nonce, byte[] body)
    {
        string bodyHash = Convert.ToHexString(SHA256.HashData(body));
        // The canonical text is five LF-separated lines: the upper-cased method, the path and
        // query, the Unix seconds, the nonce, and the upper-case hex SHA-256 of the body. An empty
        // body still contributes the hash of zero bytes. Any change to this layout must match how
        // the server verifies signatures.
        string text = string.Join('\n', [
            method.ToUpperInvariant(),
            pathAndQuery,
            timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture),
            nonce,
            bodyHash]);
        return Encoding.UTF8.GetBytes(text);
    }

    private static async Task WriteAtomicAsync(string path, byte[] content, CancellationToken cancellationToken)
    {
        string fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // A GUID suffix keeps each temporary file name distinct across concurrent writers.
        string temporary = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, content, cancellationToken).ConfigureAwait(false);
            File.Move(temporary, fullPath, overwrite: true);
        }
        finally
        {
            // Removes the temporary file when the write or the move failed or was cancelled.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    private async Task<FileStream> AcquireCrossProcessLockAsync(CancellationToken cancellationToken)
    {
        // An exclusive open fails with IOException while another holder has the file. The loop
        // retries every 50 ms until 10 seconds have passed, after which the filter no longer
        // matches and the exception propagates.
        DateTimeOffset deadline = DateTimeOffset.UtcNow.AddSeconds(10);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The caller's await using releases the lock by disposing this stream. The lock
                // file itself stays on disk.
                return new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
                    bufferSize: 1, FileOptions.WriteThrough | FileOptions.Asynchronous);
            }
            catch (IOException) when (DateTimeOffset.UtcNow < deadline)
            {
                await Task.Delay(50, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
