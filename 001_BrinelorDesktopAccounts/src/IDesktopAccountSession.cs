/*
 * Read-only view of the current session snapshot, access token and user ID.
 */
namespace Brinelor.Desktop.Accounts;

public interface IDesktopAccountSession
{
    DesktopAccountSnapshot Snapshot { get; }
    string? GetAccessToken();
    string? GetUserId();
}
