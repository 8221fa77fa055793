using CommunityToolkit.Mvvm.Input;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>The open CAD design has changes not yet saved (edits or pending template changes).</summary>
    public bool DesignHasUnsavedChanges => CadEditor.IsDirty || CadEditor.HasPendingTemplateChanges;

    /// <summary>The CAD project's dirty state or title changed.</summary>
    private void NotifyShellProjectChanged() => OnPropertyChanged(nameof(DesignHasUnsavedChanges));

    /// <summary>Local/account mode changed (sign-in, sign-out, mode choice): every mode-dependent shell text follows.</summary>
    private void RefreshAppModePresentation()
    {
        OnPropertyChanged(nameof(IsAccountMode));
        OnPropertyChanged(nameof(IsLocalMode));
        OnPropertyChanged(nameof(AppModeDisplayText));
        OnPropertyChanged(nameof(DeviceCatalogScopeText));
        OnPropertyChanged(nameof(DeviceCatalogSegments));
        OnPropertyChanged(nameof(SelectedDeviceCatalogSegment));
    }

    /// <summary>Opens the sign-in dialog.</summary>
    [RelayCommand]
    private void OpenLoginDialog() => IsLoginDialogOpen = true;

    /// <summary>Closes the sign-in dialog; the app goes on in its current mode.</summary>
    [RelayCommand]
    private void CloseLoginDialog() => IsLoginDialogOpen = false;

    /// <summary>The user chose local mode: the choice is stored and both start dialogs close.</summary>
    [RelayCommand]
    private async Task ChooseLocalModeAsync(CancellationToken cancellationToken)
    {
        IsModeSelectionVisible = false;
        IsLoginDialogOpen = false;
        await _appModeService.EnterLocalModeAsync(cancellationToken);
        RefreshAppModePresentation();
    }

    /// <summary>
    /// The user chose account mode: with a live session the app enters account mode at once,
    /// otherwise the sign-in dialog opens (a successful sign-in enters account mode).
    /// </summary>
    [RelayCommand]
    private async Task ChooseAccountModeAsync(CancellationToken cancellationToken)
    {
        IsModeSelectionVisible = false;
        if (!IsDesktopAccountAuthenticated)
        {
            OpenLoginDialog();
            return;
        }

        await _appModeService.EnterAccountModeAsync(cancellationToken);
        RefreshDesktopAccountPresentation();
        InvalidateGalleryAccountState();
        RefreshAppModePresentation();
    }
}
