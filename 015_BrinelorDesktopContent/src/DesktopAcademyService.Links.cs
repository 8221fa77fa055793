namespace Brinelor.Desktop.Content;

public sealed partial class DesktopAcademyService
{
    /// <summary>
    /// Only absolute HTTPS addresses on the default port and without user credentials are opened
    /// or fetched; anything else, blank included, is refused.
    /// </summary>
    public static bool TryGetApprovedUri(string? url, out Uri uri)
    {
        uri = null!;
        if (string.IsNullOrWhiteSpace(url)
            || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var candidate)
            || candidate.Scheme != Uri.UriSchemeHttps
            || !candidate.IsDefaultPort
            || candidate.UserInfo.Length > 0)
        {
            return false;
        }

        uri = candidate;
        return true;
    }
}
