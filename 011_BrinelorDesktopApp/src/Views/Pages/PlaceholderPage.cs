/*
 * Exposes the placeholder page's workspace view model, its window's storage provider and a shared
 * error dialog to the page's other members.
 */
using System;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Pages
{
    /// <summary>
    /// 展示二级页面占位状态的页面。
    /// </summary>
    public sealed partial class PlaceholderPage : ContentPage
    {
        /// <summary>
        /// Null when the DataContext is not a PlaceholderPageViewModel.
        /// </summary>
        private MainWindowViewModel? Workspace => (DataContext as PlaceholderPageViewModel)?.Workspace;
        /// <summary>
        /// Throws if the page is not yet attached to a top-level window, so read it only after
        /// attachment.
        /// </summary>
        private IStorageProvider StorageProvider => TopLevel.GetTopLevel(this)?.StorageProvider
            ?? throw new InvalidOperationException("页面尚未连接到桌面窗口。");

        private System.Threading.Tasks.Task ShowErrorAsync(string title, string message) =>
            DesktopPageDialogs.ShowErrorAsync(this, title, message);
    }
}
