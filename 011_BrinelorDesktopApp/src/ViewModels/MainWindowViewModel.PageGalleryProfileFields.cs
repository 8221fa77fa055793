/*
 * Holds page, theme-mode, account avatar and owned-model-count state for the main window view
 * model, and the toolkit's source generator turns each marked field into a property that raises
 * change notifications for bound views.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media.Imaging;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using TorviNia.Geometry;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    [ObservableProperty]
    private bool _isSettingsPage;

    [ObservableProperty]
    private bool _isGalleryThemeMode;

    /// <summary>
    /// Replacing the avatar also raises a change notification for HasDesktopAccountAvatar, so
    /// bindings on that property refresh as well.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDesktopAccountAvatar))]
    private Bitmap? _desktopAccountAvatar;

    [ObservableProperty]
    private long _profileOwnedModelCount;
}
