/*
 * Code-behind for the queue page that reaches the main window view model through its page view
 * model, the hosting window's storage provider, and a shared error dialog helper.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;

using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class QueuePage : Avalonia.Controls.ContentPage
{
    public QueuePage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when the DataContext is not a QueuePageViewModel or it has no Workspace.
    /// </summary>
    private MainWindowViewModel? Workspace => (DataContext as QueuePageViewModel)?.Workspace;

    /// <summary>
    /// Throws instead of returning null while the page is not attached to a top-level window.
    /// </summary>
    private IStorageProvider StorageProvider =>
        Avalonia.Controls.TopLevel.GetTopLevel(this)?.StorageProvider ??
        throw new InvalidOperationException("页面尚未连接到桌面窗口。");

    private Task ShowErrorAsync(string title, string message)
    {
        return DesktopPageDialogs.ShowErrorAsync(this, title, message);
    }
}
