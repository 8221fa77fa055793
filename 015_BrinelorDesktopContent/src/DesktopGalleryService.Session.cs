using Brinelor.Desktop.Accounts;

namespace Brinelor.Desktop.Content;

public sealed partial class DesktopGalleryService
{
    /// <summary>The session is asked on each call, so sign-in and sign-out take effect at once.</summary>
    private static Func<string?> CreateAccessTokenProvider(IDesktopAccountSession accountSession)
    {
        ArgumentNullException.ThrowIfNull(accountSession);
        return accountSession.GetAccessToken;
    }

    private static Func<string?> CreateUserIdProvider(IDesktopAccountSession accountSession)
    {
        ArgumentNullException.ThrowIfNull(accountSession);
        return accountSession.GetUserId;
    }
}
