/*
 * Code-behind for a profile page that forwards button and card clicks to the workspace view model
 * reached through the page's DataContext. Handlers return without acting when no workspace or
 * selected model is available. Download failures are caught and shown as a localized error dialog.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.App.Services;
using System;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class ProfilePage : Avalonia.Controls.ContentPage
{
    /// <summary>
    /// Null whenever DataContext is not a ProfilePageViewModel, which makes each guarded handler
    /// return early.
    /// </summary>
    private MainWindowViewModel? Workspace => (DataContext as ProfilePageViewModel)?.Workspace;

    /// <summary>
    /// Throws instead of yielding null when the page has no top-level window.
    /// </summary>
    private IStorageProvider StorageProvider =>
        TopLevel.GetTopLevel(this)?.StorageProvider
        ?? throw new InvalidOperationException("页面尚未连接到桌面窗口。");

    /// <summary>
    /// Looks up display text by key in the resolved text table on every call.
    /// </summary>
    private static string UiText(string key) => ControlLanguageSubscription.ResolveTexts()[key];

    public ProfilePage()
    {
        InitializeComponent();
    }

    private async void ProfileModelDownload_OnClick(object sender, RoutedEventArgs eventArgs)
    {
        await OpenProfileModelExplorerAsync(StorageProvider);
    }

    private void ProfileModelCard_OnClick(object sender, RoutedEventArgs eventArgs)
    {
        // Only a PpCard whose DataContext is a gallery card item opens a detail; clicks from any
        // other sender are ignored.
        if (Workspace is not { } workspace || sender is not PpCard { DataContext: DesktopGalleryCardViewModel item })
            return;

        workspace.OpenProfileModelDetail(item);
    }

    private async void ProfileModelDetailDownloadAndSlice_OnClick(object sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } workspace || workspace.SelectedProfileModel is not { } item)
            return;

        try
        {
            await workspace.DownloadGalleryModelAsync(item.Item);
        }
        catch (Exception)
        {
            // Every exception type gets the same generic download title and message; the exception
            // details are not shown.
            await ShowErrorAsync(UiText("Dialog.Error.Download"), UiText("Dialog.Message.ModelDownload"));
        }
    }

    private async void ProfileModelDetailDownloadOnly_OnClick(object sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } workspace || workspace.SelectedProfileModel is not { } item)
            return;

        try
        {
            await workspace.DownloadGalleryModelOnlyAsync(item.Item);
        }
        catch (Exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Download"), UiText("Dialog.Message.ModelDownload"));
        }
    }

    private Task ShowErrorAsync(string title, string message) => DesktopPageDialogs.ShowErrorAsync(this, title, message);
}
