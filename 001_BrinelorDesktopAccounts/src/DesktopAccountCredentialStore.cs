/*
 * Keeps one signed-in account session for each OS user and each credential path, so that a login
 * can be restored on the next start. On Windows, the session is serialized to JSON and encrypted
 * with DPAPI for the current user. It is written to a temporary file that is then moved over the
 * credential file. On macOS, the plain JSON bytes go to a keychain item whose account name comes
 * from a hash of the path. Load, Save and Delete branch on the platform first, check every session
 * with IsValid, and report expected failures through StatusMessage rather than by throwing. Stored
 * data that cannot be read or fails validation is removed so the app falls back to signed out, and
 * all plaintext and protected buffers are zeroed after use.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Brinelor.Desktop.Accounts;

/// <summary>
/// Persists a Door OAuth session for the current OS user only,
/// protected with Windows DPAPI or stored in the macOS keychain.
/// </summary>
public sealed class DesktopAccountCredentialStore
{
    /// <summary>
    /// Only sessions stamped with this version pass IsValid, and Create always stamps 1, so the two
    /// values must stay equal or every session, new or stored, is rejected.
    /// </summary>
    private const int CurrentVersion = 1;
    /// <summary>
    /// 64 * 1024 = 65536 bytes: caps the file size before a Windows read, the DPAPI output before a
    /// Windows write, and the plaintext JSON both read from and written to the keychain.
    /// </summary>
    private const long MaximumProtectedBytes = 64 * 1024;
    /// <summary>
    /// Shared by every instance; separation between credential paths comes from _keychainAccount.
    /// </summary>
    private const string KeychainService = "com.brinelor.desktop.account-session.v1";
    /// <summary>
    /// The same entropy is passed to both Protect and Unprotect; data protected with other entropy
    /// fails to unprotect, which Load treats as unreadable and deletes.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Brinelor.Desktop.AccountSession.v1");
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively, which fixes
    /// the stored JSON shape.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Derived once from the full credential path, so stores with different paths use separate
    /// keychain items.
    /// </summary>
    private readonly string _keychainAccount;

    /// <summary>
    /// Overwritten by every Load, Save and Delete call, and by FailSaveAndRemoveStaleCredential,
    /// with a user-facing result.
    /// </summary>
    public string StatusMessage { get; private set; } = "尚未读取账号会话";
    public DesktopAccountCredentialStore(string? credentialPath = null)
    {
        // Normalizing to a full path makes relative and absolute spellings of the same file map to
        // the same keychain account.
        CredentialPath = Path.GetFullPath(credentialPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Brinelor Desktop Global",
            "account-session.dat"));
        _keychainAccount = KeychainAccountFor(CredentialPath);
    }

    /// <summary>
    /// Other platforms still construct the store, but Load returns null and Save returns false with
    /// a status message.
    /// </summary>
    public static bool IsPersistenceSupported => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();
    public string CredentialPath { get; }

    /// <summary>
    /// SHA-256 yields 32 bytes, so the name is the fixed prefix plus 64 lowercase hex characters,
    /// and a given full path always maps to the same name.
    /// </summary>
    internal static string KeychainAccountFor(string credentialPath) =>
        "door-session:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(credentialPath)));

    internal DesktopPersistedAccountSession? Load()
    {
        // macOS never reaches the file logic below; it uses the keychain for the whole load.
        if (OperatingSystem.IsMacOS()) return LoadFromKeychain();
        if (!OperatingSystem.IsWindows())
        {
            StatusMessage = "当前平台尚未启用系统账号凭据持久化";
            return null;
        }
        // Declared outside the try so the finally can zero whichever buffers were allocated, even
        // when a later step throws.
        byte[]? protectedValue = null;
        byte[]? plain = null;
        try
        {
            var file = new FileInfo(CredentialPath);
            // A missing file is the normal signed-out case, not an error, and nothing is deleted.
            if (!file.Exists)
            {
                StatusMessage = "本机没有已保存的账号会话";
                return null;
            }
            // Empty or oversized files are deleted without being read: a 65537-byte file is
            // removed, while a 65536-byte file is read.
            if (file.Length is <= 0 or > MaximumProtectedBytes)
            {
                DeleteInvalidFile();
                StatusMessage = "本机账号会话内容无效，已安全清除";
                return null;
            }
            protectedValue = File.ReadAllBytes(CredentialPath);
            // Fails with CryptographicException for data protected by another user or with other
            // entropy, or for altered bytes; the first catch below then deletes the file.
            plain = ProtectedData.Unprotect(protectedValue, Entropy, DataProtectionScope.CurrentUser);
            var persisted = JsonSerializer.Deserialize<DesktopPersistedAccountSession>(plain, SerializerOptions);
            // Deserializing a JSON null gives null, which IsValid rejects along with a wrong
            // version or bad fields.
            if (!IsValid(persisted))
            {
                DeleteInvalidFile();
                StatusMessage = "本机账号会话内容无效，已安全清除";
                return null;
            }
            StatusMessage = "已从 Windows DPAPI CurrentUser 恢复账号会话";
            return persisted;
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException)
        {
            // Corrupt or foreign content is removed so that later starts do not retry it.
            DeleteInvalidFile();
            StatusMessage = "本机账号会话不可读取，已安全回退为未登录";
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // I/O and permission errors leave the file in place, because its content may still be
            // good once access works again.
            StatusMessage = "本机账号会话读取失败；请检查用户数据目录权限";
            return null;
        }
        finally
        {
            // Runs on every exit path, including the early returns, so neither the encrypted nor
            // the decrypted bytes stay in these arrays.
            if (protectedValue is not null) CryptographicOperations.ZeroMemory(protectedValue);
            if (plain is not null) CryptographicOperations.ZeroMemory(plain);
        }
    }

    internal bool Save(DesktopPersistedAccountSession persisted)
    {
        ArgumentNullException.ThrowIfNull(persisted);
        if (OperatingSystem.IsMacOS()) return SaveToKeychain(persisted);
        if (!OperatingSystem.IsWindows())
        {
            StatusMessage = "当前平台尚未启用系统账号凭据持久化";
            return false;
        }
        // An invalid session is a caller error and throws instead of returning false, so callers
        // must build sessions that pass IsValid.
        if (!IsValid(persisted)) throw new ArgumentException("账号会话包含无效字段。", nameof(persisted));
        string? temporaryPath = null;
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(persisted, SerializerOptions);
        byte[]? protectedValue = null;
        try
        {
            protectedValue = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            // Oversized output is not written, and the old credential is removed as well, so a
            // stale session is not restored in place of the current one.
            if (protectedValue.Length > MaximumProtectedBytes) return FailSaveAndRemoveStaleCredential("受保护账号会话超过大小上限，未保存");
            string directory = Path.GetDirectoryName(CredentialPath)
                ?? throw new InvalidOperationException("账号会话路径缺少父目录。");
            Directory.CreateDirectory(directory);
            // The name is hidden, random and in the same directory as the target, so the final
            // move stays in one folder; CreateNew fails instead of reusing an existing file.
            temporaryPath = Path.Combine(directory, $".{Path.GetFileName(CredentialPath)}.{Guid.NewGuid():N}.tmp");
            // WriteThrough and Flush(true) put the bytes on disk before the temporary file
            // replaces the credential file, so a partial write is never moved into place.
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 16 * 1024,
                FileOptions.WriteThrough))
            {
                stream.Write(protectedValue);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporaryPath, CredentialPath, overwrite: true);
            // Clearing the path after the move stops the finally block from deleting what is now
            // the credential file.
            temporaryPath = null;
            StatusMessage = "账号会话已由 Windows DPAPI CurrentUser 安全保存";
            return true;
        }
        catch (Exception exception) when (
            exception is CryptographicException or IOException or UnauthorizedAccessException)
        {
            // Any failure also removes the previous credential, so the next start will not restore
            // an older session; the current login lasts only for this run.
            return FailSaveAndRemoveStaleCredential("账号会话安全保存失败；当前登录仅在本次运行有效");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            if (protectedValue is not null) CryptographicOperations.ZeroMemory(protectedValue);
            // A temporary file left by a failed write or move is removed on a best-effort basis,
            // and errors are ignored.
            if (temporaryPath is not null)
            {
                try { File.Delete(temporaryPath); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// On macOS this reports the keychain result. Elsewhere, File.Delete does not throw for a
    /// missing file, so an absent credential also counts as cleared.
    /// </summary>
    internal bool Delete()
    {
        if (OperatingSystem.IsMacOS())
        {
            bool removed = TryDeleteKeychainItem();
            StatusMessage = removed ? "本机账号会话已清除" : "本机会话清除失败；请检查钥匙串访问权限";
            return removed;
        }
        try
        {
            File.Delete(CredentialPath);
            StatusMessage = "本机账号会话已清除";
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            StatusMessage = "本机会话清除失败；请检查用户数据目录权限";
            return false;
        }
    }

    /// <summary>
    /// Shared by both save paths: it removes the stale credential from the keychain or the file
    /// system, depending on the platform, and adds whether that worked to the message; it always
    /// returns false so callers can return it directly.
    /// </summary>
    private bool FailSaveAndRemoveStaleCredential(string failureMessage)
    {
        bool removed = OperatingSystem.IsMacOS() ? TryDeleteKeychainItem() : TryDeleteCredentialFile();
        StatusMessage = removed
            ? failureMessage + "；旧账号凭据已清除"
            : failureMessage + (OperatingSystem.IsMacOS() ? "；旧账号凭据清除失败，请检查钥匙串访问权限" : "；旧账号凭据清除失败，请检查用户数据目录权限");
        return false;
    }

    [SupportedOSPlatform("macos")]
    private DesktopPersistedAccountSession? LoadFromKeychain()
    {
        byte[]? plain = null;
        try
        {
            // The size cap is passed to the read, and a null result is treated as having no saved
            // session.
            plain = DesktopKeychain.Read(KeychainService, _keychainAccount, (int)MaximumProtectedBytes);
            if (plain is null)
            {
                StatusMessage = "本机没有已保存的账号会话";
                return null;
            }
            var persisted = JsonSerializer.Deserialize<DesktopPersistedAccountSession>(plain, SerializerOptions);
            if (!IsValid(persisted))
            {
                // The invalid item is removed; the delete result is ignored because the status
                // already reports the content as invalid.
                TryDeleteKeychainItem();
                StatusMessage = "本机账号会话内容无效，已安全清除";
                return null;
            }
            StatusMessage = "已从 macOS 钥匙串恢复账号会话";
            return persisted;
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException)
        {
            TryDeleteKeychainItem();
            StatusMessage = "本机账号会话不可读取，已安全回退为未登录";
            return null;
        }
        finally
        {
            if (plain is not null) CryptographicOperations.ZeroMemory(plain);
        }
    }

    [SupportedOSPlatform("macos")]
    private bool SaveToKeychain(DesktopPersistedAccountSession persisted)
    {
        // Validation comes before serialization, as on Windows; with no encryption step, the size
        // cap here applies to the plain JSON.
        if (!IsValid(persisted)) throw new ArgumentException("账号会话包含无效字段。", nameof(persisted));
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(persisted, SerializerOptions);
        try
        {
            if (plain.Length > MaximumProtectedBytes) return FailSaveAndRemoveStaleCredential("受保护账号会话超过大小上限，未保存");
            // Only a CryptographicException from this write becomes a failed save; other
            // exceptions propagate to the caller.
            DesktopKeychain.Write(KeychainService, _keychainAccount, plain);
            StatusMessage = "账号会话已保存到 macOS 钥匙串（当前用户）";
            return true;
        }
        catch (CryptographicException)
        {
            return FailSaveAndRemoveStaleCredential("账号会话安全保存失败；当前登录仅在本次运行有效");
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    [SupportedOSPlatform("macos")]
    private bool TryDeleteKeychainItem()
    {
        // A keychain error counts as not removed, so callers report that clearing failed.
        try { return DesktopKeychain.Delete(KeychainService, _keychainAccount); }
        catch (CryptographicException) { return false; }
    }

    private bool TryDeleteCredentialFile()
    {
        // A directory at the credential path is not a credential file, so failure is reported
        // without touching it.
        if (Directory.Exists(CredentialPath)) return false;
        try { File.Delete(CredentialPath); return true; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // If a direct delete fails, such as for a read-only file, the file is first renamed to
            // a unique stale name to clear the credential path, and then its attributes are reset
            // and deletion is retried.
            string stalePath = CredentialPath + ".stale-" + Guid.NewGuid().ToString("N");
            try
            {
                File.Move(CredentialPath, stalePath);
                try
                {
                    File.SetAttributes(stalePath, FileAttributes.Normal);
                    File.Delete(stalePath);
                }
                catch (Exception cleanupException) when (
                    cleanupException is IOException or UnauthorizedAccessException) { }
                // Success depends only on the credential path now being empty; a stale copy that
                // could not be deleted still counts as removed.
                return !File.Exists(CredentialPath);
            }
            catch (Exception renameException) when (
                renameException is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// A session with a past ExpiresAt and an empty RefreshToken fails, but the same session with a
    /// refresh token of 16 or more characters passes. The account must be 3 to 254 characters and
    /// contain '@', UserId 1 to 256, and the access token 16 to 8192, with no control characters
    /// anywhere.
    /// </summary>
    private static bool IsValid(DesktopPersistedAccountSession? persisted)
    {
        return persisted is not null &&
            persisted.Version == CurrentVersion &&
            Enum.IsDefined(persisted.Region) &&
            IsSafeText(persisted.Account, minimumLength: 3, maximumLength: 254) &&
            persisted.Account.Contains('@') &&
            IsSafeText(persisted.UserId, minimumLength: 1, maximumLength: 256) &&
            IsSafeToken(persisted.AccessToken) &&
            (persisted.RefreshToken.Length == 0 || IsSafeToken(persisted.RefreshToken)) &&
            (persisted.ExpiresAt is null ||
                persisted.ExpiresAt.Value > DateTimeOffset.UtcNow ||
                persisted.RefreshToken.Length > 0);
    }

    /// <summary>
    /// Any control character, such as a newline or tab, rejects the value whatever its length.
    /// </summary>
    private static bool IsSafeText(string value, int minimumLength, int maximumLength) =>
        value.Length >= minimumLength
        && value.Length <= maximumLength
        && !value.Any(char.IsControl);

    /// <summary>
    /// A token of 15 characters fails and one of 16 passes; an empty string always fails, so
    /// callers check for an empty RefreshToken first.
    /// </summary>
    private static bool IsSafeToken(string value) =>
        value.Length is >= 16 and <= 8192 && !value.Any(char.IsControl);

    /// <summary>
    /// Best effort only: errors are ignored because the caller already reports the content as
    /// invalid.
    /// </summary>
    private void DeleteInvalidFile()
    {
        try { File.Delete(CredentialPath); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>
/// The JSON shape stored on both platforms; IsValid checks every field when loading and saving.
/// </summary>
internal sealed record DesktopPersistedAccountSession(
    int Version,
    DesktopAccountRegion Region,
    string Account,
    string UserId,
    string AccessToken,
    string RefreshToken,
    DateTimeOffset? ExpiresAt)
{
    /// <summary>
    /// Always stamps version 1, which must match CurrentVersion for the session to pass IsValid.
    /// </summary>
    internal static DesktopPersistedAccountSession Create(
        DesktopAccountRegion region,
        string account,
        string userId,
        string accessToken,
        string refreshToken,
        DateTimeOffset? expiresAt)
        => new(1, region, account, userId, accessToken, refreshToken, expiresAt);
}
