/*
 * Code-behind for the device page: it keeps the temperature preset chips in step with the hotend
 * and bed numeric editors, and passes G-code files picked by the user to the workspace view
 * model's send and upload commands. The workspace comes from the page's DataContext, and the copy,
 * send and upload handlers return early when it is missing. Clicking a preset chip or a
 * stop-heating button calls CancelEdit on the matching editor. When send or upload throws one of
 * the listed exception types, the handler shows an error dialog with localized text.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System.Linq;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using System.IO;

namespace Brinelor.Desktop.App.Views.Pages;

/// <summary>设备页面。</summary>
public sealed partial class DevicePage : ContentPage
{
    /// <summary>
    /// Null whenever the DataContext is not a DevicePageViewModel.
    /// </summary>
    private MainWindowViewModel? Workspace => DataContext is DevicePageViewModel page
        ? page.Workspace
        : null;

    /// <summary>
    /// Throws if the page has no top level. The picker handlers read it only after their Workspace
    /// check.
    /// </summary>
    private IStorageProvider StorageProvider =>
        TopLevel.GetTopLevel(this)?.StorageProvider
        ?? throw new InvalidOperationException("页面尚未连接到桌面窗口。");
    private static string UiText(string key)
    {
        // Resolves the text table again on every call and indexes it by key.
        return ControlLanguageSubscription.ResolveTexts()[key];
    }
    /// <summary>初始化控件。</summary>
    public DevicePage()
    {
        InitializeComponent();
        // The editor can call these callbacks to ask whether keyboard focus is inside one of its
        // own preset chips. A callback is true when any chip whose parameter starts with that
        // heater's prefix holds keyboard focus within.
        DeviceHotendNumericField.IsWithinCompositeEdit = () =>
            TemperaturePresetHasFocus("hotend:");
        DeviceBedNumericField.IsWithinCompositeEdit = () =>
            TemperaturePresetHasFocus("bed:");
        // The timelapse rows come from the page's row builder, reaching the card (TimelapseCardRoot)
        // through the page's name scope; its text extension reads no services.
        TimelapseVideoList.ItemTemplate = new FuncDataTemplate<TimelapseVideoItemViewModel>(
            (_, _) => BuildTimelapseVideoItem(null!, NameScope.GetNameScope(this)));
    }

    /// <summary>
    /// Walks the whole visual subtree on each call. The ordinal comparison makes the prefix match
    /// exact and culture-independent.
    /// </summary>
    private bool TemperaturePresetHasFocus(string prefix)
    {
        return this.GetVisualDescendants().OfType<PpChip>().Any(chip =>
            chip.IsKeyboardFocusWithin && chip.CommandParameter is string value &&
            value.StartsWith(prefix, StringComparison.Ordinal));
    }

    private void StopHeating_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is PpButton { CommandParameter: string target })
        {
            // Any parameter other than "hotend" falls through to the bed editor.
            var editor = target == "hotend"
                ? DeviceHotendNumericField
                : DeviceBedNumericField;
            editor.CancelEdit();
        }
    }

    private void TemperaturePreset_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not PpChip { CommandParameter: string command })
        {
            return;
        }

        // Parameters look like "hotend:<value>". Anything without that prefix is routed to the bed
        // editor.
        var editor = command.StartsWith("hotend:", StringComparison.Ordinal)
            ? DeviceHotendNumericField
            : DeviceBedNumericField;
        editor.CancelEdit();
    }

    private void TemperatureDraft_OnChanged(object? sender, EventArgs e)
    {
        if (sender is not PpNumericEditor editor)
        {
            return;
        }

        // Any sender other than the hotend field is treated as the bed editor.
        var prefix = ReferenceEquals(editor, DeviceHotendNumericField)
            ? "hotend:"
            : "bed:";

        foreach (var chip in this.GetVisualDescendants().OfType<PpChip>())
        {
            var command = chip.CommandParameter as string;
            // Skips chips with no string parameter and chips that belong to the other heater.
            if (string.IsNullOrWhiteSpace(command) ||
                !command.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }

            // For "hotend:210" the slice after the prefix is "210". Parsing uses the invariant
            // culture, so "." is the decimal separator under every locale. A tail that does not
            // parse leaves the chip's state unchanged.
            if (double.TryParse(
                    command[prefix.Length..],
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var target))
            {
                // SetCurrentValue changes IsChecked without replacing any binding on it. A chip is
                // checked only when the editor has no pending text and its value equals the target
                // exactly. For example, value 210 checks "hotend:210", but while the user is
                // typing "21" the chip is unchecked.
                chip.SetCurrentValue(
                    ToggleButton.IsCheckedProperty,
                    !editor.HasUncommittedText &&
                    editor.Value == target);
            }
        }
    }

    private async void CopyDeviceFaultDiagnosticsButton_OnClick(
        object? sender,
        RoutedEventArgs e)
    {
        var workspace = Workspace;
        // Nothing is copied when there is no workspace or the diagnostic text is empty or
        // whitespace.
        if (workspace is null ||
            string.IsNullOrWhiteSpace(workspace.DeviceFaultDiagnosticText))
        {
            return;
        }

        // If the top level offers no clipboard, the click does nothing.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(workspace.DeviceFaultDiagnosticText);
        }
    }

    private async void SendDeviceGCodeButton_OnClick(object? sender, RoutedEventArgs e)
    {
        var viewModel = Workspace;
        if (viewModel is null || !viewModel.CanChooseExternalGCodeForSend)
        {
            return;
        }

        var files = await StorageProvider.OpenFilePickerAsync(
            new FilePickerOpenOptions
            {
                Title = UiText("FilePicker.SendGCode"),
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType(UiText("FilePicker.Type.GCode"))
                    {
                        Patterns = ["*.gcode", "*.gco"],
                        MimeTypes = ["text/x-gcode", "application/octet-stream"]
                    }
                ]
            });
        // Only the first picked file is used. A cancelled picker, or a file with no local path,
        // ends the handler here.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            // Only the exception types in the filter are turned into an error dialog; any other
            // exception propagates out of this async void handler.
            await viewModel.OpenExternalGCodeSendDialogCommand.ExecuteAsync(path);
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException ||
            exception is FileNotFoundException ||
            exception is IOException ||
            exception is InvalidDataException ||
            exception is NotSupportedException ||
            exception is InvalidOperationException)
        {
            await ShowErrorAsync(
                UiText("Dialog.Error.Send"),
                DesktopErrorPresentation.Format(
                    exception,
                    ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private async void UploadDeviceGCodeButton_OnClick(object? sender, RoutedEventArgs e)
    {
        var viewModel = Workspace;
        if (viewModel is null || !viewModel.CanUploadDeviceFile)
        {
            return;
        }

        var files = await StorageProvider.OpenFilePickerAsync(
            new FilePickerOpenOptions
            {
                Title = UiText("FilePicker.UploadGCode"),
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType(UiText("FilePicker.Type.GCode"))
                    {
                        Patterns = ["*.gcode", "*.gco"],
                        MimeTypes = ["text/x-gcode", "application/octet-stream"]
                    }
                ]
            });
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            // This filter is narrower than the send handler's. UnauthorizedAccessException is not
            // caught here, while FileNotFoundException is still caught because it derives from
            // IOException.
            await viewModel.UploadDeviceFileCommand.ExecuteAsync(path);
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is InvalidDataException ||
            exception is InvalidOperationException ||
            exception is NotSupportedException)
        {
            await ShowErrorAsync(
                UiText("Dialog.Error.Upload"),
                DesktopErrorPresentation.Format(
                    exception,
                    ControlLanguageSubscription.ResolveTexts()));
        }
    }

    /// <summary>
    /// The page is passed to the shared dialog helper along with the title and message.
    /// </summary>
    private Task ShowErrorAsync(string title, string message)
    {
        return DesktopPageDialogs.ShowErrorAsync(this, title, message);
    }
}
