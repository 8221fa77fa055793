/*
 * Builds the per-user instance mutex name from a SHA-256 hash of the user's domain and name. The
 * identity is extended with a public-distribution tag and with an optional isolation name read
 * from an environment variable.
 */
using System.Security.Cryptography;
using System.Text;

namespace Brinelor.Desktop.Update.Core;

public static class DesktopInstanceNames
{
    public const string IsolationVariable = "BRINELOR_DESKTOP_INSTANCE_NAME";

    public static string ForCurrentUser() => ForCurrentUser(GetIsolationName());

    public static string ForCurrentUser(string? isolationName) =>
        "Brinelor.Desktop.Instance." +
        HashCurrentUserIdentity(isolationName);

    public static string? GetIsolationName()
    {
        string? value = Environment.GetEnvironmentVariable(IsolationVariable);
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    internal static string HashCurrentUserIdentity(string? isolationName)
    {
        // Each appended suffix changes the hash, so a different isolation name or distribution
        // mode gets its own mutex name.
        string identity = Environment.UserDomainName + "\\" + Environment.UserName;
        if (DesktopDistributionPolicy.IsPublic)
        {
            identity += "\nglobal-public";
        }
        if (!string.IsNullOrWhiteSpace(isolationName))
        {
            identity = identity + "\n" + isolationName.Trim();
        }
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(identity));
        // Keeps the first 24 hex characters, which are 96 bits of the 256-bit digest.
        return Convert.ToHexString(bytes)[..24];
    }
}
