/*
 * Code-behind that turns search submissions and button clicks on the home page into calls on the
 * workspace view model, which it reaches through a LibraryPageViewModel in DataContext. Each
 * handler first resolves the workspace and, where needed, the object bound to the clicked button,
 * and returns silently if either is missing. The work is awaited inside a try block, and failures
 * open a shared error dialog whose title and text are looked up by key. Some handlers ignore
 * OperationCanceledException so that a cancelled operation shows no dialog, and the three detail
 * download handlers act on the view model's selected gallery model instead of the sender.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Content;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class HomePage : ContentPage
{
    /// <summary>
    /// Null when DataContext is not a LibraryPageViewModel or its Workspace is null; every handler
    /// checks this first.
    /// </summary>
    private MainWindowViewModel? Workspace => (DataContext as LibraryPageViewModel)?.Workspace;

    /// <summary>
    /// Resolved on each access from the top-level window hosting the page, and throws while the
    /// page is not attached to one.
    /// </summary>
    private IStorageProvider StorageProvider =>
        TopLevel.GetTopLevel(this)?.StorageProvider ?? throw new InvalidOperationException("页面尚未连接到桌面窗口。");

    /// <summary>
    /// Looks up a localized text by key in the current language's table on every call.
    /// </summary>
    private static string UiText(string key) => ControlLanguageSubscription.ResolveTexts()[key];

    public HomePage()
    {
        InitializeComponent();
    }

    private async void LibrarySearch_OnSubmitted(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel)
        {
            return;
        }

        // The event is marked handled only once a workspace exists, so without one the submission
        // keeps routing.
        eventArgs.Handled = true;
        try
        {
            // Submitting the search runs the gallery refresh command with a null parameter.
            await viewModel.RefreshGalleryCommand.ExecuteAsync(null);
        }
        catch (Exception)
        {
            // A fixed message is shown and the exception's details are dropped.
            await ShowErrorAsync(UiText("Dialog.Error.Refresh"), UiText("Dialog.Message.GalleryRefresh"));
        }
    }

    private async void ImportLibraryModelButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel)
        {
            return;
        }

        try
        {
            // Reading the property here can throw, and that lands in the generic import error
            // below.
            IStorageProvider? storageProvider = StorageProvider;
            IReadOnlyList<IStorageFile> selectedFiles = await storageProvider.OpenFilePickerAsync(
                new FilePickerOpenOptions
                {
                    Title = UiText("FilePicker.ImportLibraryStl"),
                    AllowMultiple = true,
                    FileTypeFilter =
                    [
                        new FilePickerFileType(UiText("FilePicker.Type.StlModel"))
                        {
                            // The picker gets both a file pattern and MIME types, so either kind
                            // of platform filter can apply.
                            Patterns = ["*.stl"],
                            MimeTypes = ["model/stl", "application/sla"]
                        }
                    ]
                });
            // Files for which TryGetLocalPath returns null are dropped, so picking three files
            // where one has no local path gives a two-element array.
            string[] sourcePaths = selectedFiles
                .Select(static file => file.TryGetLocalPath())
                .Where(static path => path is not null)
                .Select(static path => path!)
                .ToArray();
            // Covers a cancelled picker, which gives an empty selection, as well as selections
            // with no usable local paths.
            if (sourcePaths.Length == 0)
            {
                return;
            }

            await viewModel.ImportLocalLibraryModelsAsync(sourcePaths);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Import"), UiText("Dialog.Message.ModelImport"));
        }
    }

    private async void LocalLibraryItem_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        // The sender must be a Button whose DataContext is a DesktopLibraryItem, as set by the
        // item template.
        if (Workspace is not { } viewModel ||
            sender is not Button { DataContext: DesktopLibraryItem item })
        {
            return;
        }

        try
        {
            await viewModel.OpenLocalLibraryItemAsync(item);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Here the message is built from the exception itself using the view model's texts,
            // not from a fixed key.
            await ShowErrorAsync(UiText("Dialog.Error.Open"), DesktopErrorPresentation.Format(exception, viewModel.Texts));
        }
    }

    private async void GalleryCategory_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel ||
            sender is not Button { DataContext: DesktopGalleryCategoryViewModel category })
        {
            return;
        }

        try
        {
            await viewModel.SelectGalleryCategoryAsync(category);
        }
        catch (Exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Open"), UiText("Dialog.Message.GalleryCategory"));
        }
    }

    /// <summary>
    /// This handler is synchronous and has no try block, so exceptions from OpenGalleryModelDetail
    /// are not turned into a dialog.
    /// </summary>
    private void GalleryDetails_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel ||
            sender is not Button { DataContext: DesktopGalleryCardViewModel card })
        {
            return;
        }

        viewModel.OpenGalleryModelDetail(card);
    }

    private async void GalleryDetailDownloadAndSlice_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        // The target comes from the view model's current selection rather than from the sender, so
        // nothing happens without a selection.
        if (Workspace is not { } viewModel ||
            viewModel.SelectedGalleryModel is not { } card)
        {
            return;
        }

        try
        {
            await viewModel.DownloadGalleryModelAsync(card.Item);
        }
        catch (Exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Download"), UiText("Dialog.Message.ModelDownload"));
        }
    }

    private async void GalleryDetailDownloadAndEdit_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel ||
            viewModel.SelectedGalleryModel is not { } card)
        {
            return;
        }

        try
        {
            // Unlike the slice and download-only variants, cancellation is ignored and other
            // errors are formatted from the exception.
            await viewModel.DownloadGalleryModelForEditingAsync(card.Item);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Import"), DesktopErrorPresentation.Format(exception, viewModel.Texts));
        }
    }

    private async void GalleryDetailDownloadOnly_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel ||
            viewModel.SelectedGalleryModel is not { } card)
        {
            return;
        }

        try
        {
            await viewModel.DownloadGalleryModelOnlyAsync(card.Item);
        }
        catch (Exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Download"), UiText("Dialog.Message.ModelDownload"));
        }
    }

    private async void GalleryTheme_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel ||
            sender is not Button { DataContext: DesktopGalleryThemeCardViewModel theme })
        {
            return;
        }

        try
        {
            // Passes the wrapped Theme, not the card view model.
            await viewModel.OpenGalleryThemeAsync(theme.Theme);
        }
        catch (Exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Open"), UiText("Dialog.Message.GalleryCollection"));
        }
    }

    /// <summary>
    /// Passes this page, the title and the message to the shared dialog helper.
    /// </summary>
    private Task ShowErrorAsync(string title, string message) => DesktopPageDialogs.ShowErrorAsync(this, title, message);
}
