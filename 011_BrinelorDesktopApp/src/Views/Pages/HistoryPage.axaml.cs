/*
 * Code-behind for the history page, with helpers that resolve its workspace view model, the
 * window's storage provider and error dialogs.
 */
using Avalonia.Threading;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Jobs;
using System;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class HistoryPage : Avalonia.Controls.ContentPage
{
    /// <summary>
    /// Null whenever the DataContext isn't a HistoryPageViewModel.
    /// </summary>
    private MainWindowViewModel? Workspace =>
        (DataContext as HistoryPageViewModel)?.Workspace;

    private Avalonia.Platform.Storage.IStorageProvider StorageProvider
    {
        get
        {
            // Before the page is attached to a top level there is no storage provider, so the
            // getter throws InvalidOperationException rather than returning null.
            var topLevel = Avalonia.Controls.TopLevel.GetTopLevel(this);
            return topLevel?.StorageProvider
                ?? throw new InvalidOperationException("页面尚未连接到桌面窗口。");
        }
    }

    public HistoryPage()
    {
        InitializeComponent();
    }

    private Task ShowErrorAsync(string title, string message)
    {
        return DesktopPageDialogs.ShowErrorAsync(this, title, message);
    }
}
