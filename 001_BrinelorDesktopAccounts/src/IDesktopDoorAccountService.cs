/*
 * Contract for the Door account service: per-region options lookup, password sign-in, refresh of
 * an expiring session, and sign-out.
 */
namespace Brinelor.Desktop.Accounts;

public interface IDesktopDoorAccountService
{
    DesktopDoorOptions GetOptions(DesktopAccountRegion region);
    Task<DesktopAccountOperationResult> SignInAsync(DesktopAccountRegion region, string email, string password, CancellationToken cancellationToken = default);
    Task<DesktopAccountOperationResult> EnsureFreshSessionAsync(CancellationToken cancellationToken = default);
    bool SignOut();
}
