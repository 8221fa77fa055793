/*
 * A test page whose two buttons open localized dialogs, each handler fetching the current text
 * table and passing a title and message key pair to the dialog helpers.
 */
using System;
using Brinelor.Desktop.App.Services;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Brinelor.Desktop.App.Views.Pages;
public sealed partial class DebugTestPage : ContentPage
{
    public DebugTestPage() => InitializeComponent();
    /// <summary>
    /// Async void fits the Click handler signature, so a failure in the awaited dialog is not
    /// caught here.
    /// </summary>
    private async void LocalizationErrorDialog_OnClick(object sender, RoutedEventArgs e)
    { var localization = ControlLanguageSubscription.ResolveTexts(); await DesktopPageDialogs.ShowErrorAsync(this,localization["Dialog.Error.Import"],localization["Dialog.Message.ModelImport"]); }
    /// <summary>
    /// Same flow, using the retry dialog.
    /// </summary>
    private async void LocalizationRetryDialog_OnClick(object sender, RoutedEventArgs e)
    { var localization = ControlLanguageSubscription.ResolveTexts(); await DesktopPageDialogs.ShowRetryAsync(this,localization["Dialog.Error.Refresh"],localization["Dialog.Message.GalleryRefresh"]); }
}
