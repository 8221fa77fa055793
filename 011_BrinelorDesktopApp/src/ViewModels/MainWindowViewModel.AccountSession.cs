using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Signs in to the selected region with the entered email (trimmed) and password. The account
    /// call runs under IsDesktopAccountBusy; its outcome is shown through the login message. On
    /// success the password is cleared, profile data of any earlier account is dropped, the app
    /// enters account mode (the counterpart of sign-out's local mode) and the cached cloud data is
    /// restored before the warm-up starts.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSignInDesktopAccount))]
    private async Task SignInDesktopAccountAsync(CancellationToken cancellationToken)
    {
        IsDesktopAccountBusy = true;
        try
        {
            DesktopAccountOperationResult result = await _accountService.SignInAsync(
                SelectedAccountRegion,
                DesktopLoginEmail.Trim(),
                DesktopLoginPassword,
                cancellationToken);
            SetDesktopAccountOperationResult(result);
            if (result.Succeeded)
            {
                DesktopLoginPassword = string.Empty;
                ClearProfileData();
                await _appModeService.EnterAccountModeAsync(cancellationToken);
                await RestoreAccountCloudCacheAsync(cancellationToken);
                StartAccountCloudWarmup();
                IsLoginDialogOpen = false;
            }

            RefreshDesktopAccountPresentation();
            InvalidateGalleryAccountState();
            RefreshAppModePresentation();
        }
        finally
        {
            IsDesktopAccountBusy = false;
        }
    }

    /// <summary>
    /// Renews the signed-in session (the start-up refresh of InitializeWorkspaceAsync): the result
    /// is shown through the login message; a failed renewal clears the profile data, a successful
    /// one starts the cloud warm-up. Without an authenticated session there is nothing to renew.
    /// </summary>
    [RelayCommand]
    private async Task RefreshDesktopAccountSessionAsync(CancellationToken cancellationToken)
    {
        if (!_accountSession.Snapshot.IsAuthenticated)
        {
            return;
        }

        IsDesktopAccountBusy = true;
        try
        {
            DesktopAccountOperationResult result = await _accountService.EnsureFreshSessionAsync(cancellationToken);
            SetDesktopAccountOperationResult(result);
            RefreshDesktopAccountPresentation();
            InvalidateGalleryAccountState();
            if (result.Succeeded)
            {
                StartAccountCloudWarmup();
            }
            else
            {
                ClearProfileData();
            }
        }
        finally
        {
            IsDesktopAccountBusy = false;
        }
    }
}
