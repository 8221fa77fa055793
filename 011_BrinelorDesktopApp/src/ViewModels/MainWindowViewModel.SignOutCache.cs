using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Content;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>The account profile last shown on the profile page (ApplyAccountProfile).</summary>
    private DesktopAccountProfile? _appliedAccountProfile;

    /// <summary>
    /// On sign-out, writes the profile that was shown for the departing account into that account's
    /// cache (its region and user id), so RestoreAccountCloudCacheAsync shows it at the next sign-in.
    /// Nothing is written when no profile was loaded for the session.
    /// </summary>
    private Task SaveSignedOutProfileCacheAsync(
        DesktopAccountSnapshot snapshot,
        DesktopAccountRegion region,
        CancellationToken cancellationToken)
        => _hasLoadedAccountProfile && _appliedAccountProfile is { } profile
            ? _cloudCacheStore.SaveAccountProfileAsync(region, snapshot.UserId, profile, cancellationToken)
            : Task.CompletedTask;
}
