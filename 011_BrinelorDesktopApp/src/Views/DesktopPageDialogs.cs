/*
 * Builds the application's small modal dialogs in code, each shown over the window that hosts the
 * calling control: an error notice, a retry prompt, the G-code export result and a confirmation
 * for restoring slicing defaults. Every dialog is assembled from CreateButton, CreateBodyText and
 * CreateDialogWindow, so they all take their styling from application resources through Resource.
 * Button labels come from the text table that ControlLanguageSubscription.ResolveTexts returns.
 * The owner window is found through GetOwner only when the dialog is about to be shown, so a
 * control that is not yet inside a Window makes the call throw instead of opening an unowned
 * dialog.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.App.Views.Dialogs;

namespace Brinelor.Desktop.App.Views;

internal static class DesktopPageDialogs
{
    /// <summary>
    /// Resolves the control's top level and requires it to be a Window; a detached control, or one
    /// hosted in a non-window top level, throws instead of returning null.
    /// </summary>
    internal static Window GetOwner(Control control) =>
        TopLevel.GetTopLevel(control) as Window
        ?? throw new InvalidOperationException("页面尚未连接到桌面窗口。");

    internal static async Task ShowErrorAsync(Control control, string title, string message)
    {
        var closeButton = CreateButton(
            ControlLanguageSubscription.ResolveTexts()["Common.Close"],
            "Pp.Theme.Button.Primary",
            "DesktopErrorCloseButton");
        closeButton.HorizontalAlignment = HorizontalAlignment.Right;
        var body = CreateBodyText(message);
        var errorWindow = CreateDialogWindow(
            title,
            width: 460,
            height: 220,
            new StackPanel
            {
                Margin = new Thickness(24),
                Spacing = 16,
                Children = { body, closeButton }
            });
        AutomationProperties.SetAutomationId(errorWindow, "DesktopErrorDialog");
        // The handler and the awaited ShowDialog share the same window instance, so closing it
        // here completes the await below.
        closeButton.Click += (_, _) => errorWindow.Close();
        // Focus is moved on Opened rather than at creation, since the button is only focusable
        // once the window is shown.
        errorWindow.Opened += (_, _) => closeButton.Focus();
        await errorWindow.ShowDialog(GetOwner(control));
    }

    internal static async Task<bool> ShowRetryAsync(
        Control control,
        string title,
        string message)
    {
        var texts = ControlLanguageSubscription.ResolveTexts();
        // Captured by the retry handler; it stays false when the user picks the dismiss button or
        // closes the window from its title bar.
        var retry = false;
        var dismiss = CreateButton(
            texts["Common.Later"],
            "Pp.Theme.Button.Soft",
            "DesktopInitializationDismissButton");
        var retryButton = CreateButton(
            texts["Common.Retry"],
            "Pp.Theme.Button.Primary",
            "DesktopInitializationRetryButton");
        var retryWindow = CreateDialogWindow(
            title,
            width: 480,
            height: 240,
            new Grid
            {
                Margin = new Thickness(24),
                RowSpacing = 18,
                RowDefinitions = RowDefinitions.Parse("*,Auto"),
                Children =
                {
                    CreateBodyText(message),
                    new StackPanel
                    {
                        [Grid.RowProperty] = 1,
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 10,
                        Children = { dismiss, retryButton }
                    }
                }
            });
        AutomationProperties.SetAutomationId(
            retryWindow,
            "DesktopInitializationRetryDialog");
        dismiss.Click += (_, _) => retryWindow.Close();
        retryButton.Click += (_, _) =>
        {
            retry = true;
            retryWindow.Close();
        };
        retryWindow.Opened += (_, _) => retryButton.Focus();
        await retryWindow.ShowDialog(GetOwner(control));
        // Read only after ShowDialog completes, so it reflects whichever button closed the window.
        return retry;
    }

    internal static async Task ShowGCodeExportResultAsync(
        Control control,
        bool succeeded,
        string fileName,
        string fullPath,
        GCodeExportFailureDetails? failureDetails = null)
    {
        // The dialog is built before the owner is resolved, so a control without a Window still
        // throws from GetOwner and the dialog is never shown.
        var dialog = CreateGCodeExportResultDialog(
            succeeded,
            fileName,
            fullPath,
            failureDetails);
        var owner = GetOwner(control);
        await dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Kept separate from the show method so a result dialog can be created without an owner
    /// window; texts are resolved once, when the view model is built.
    /// </summary>
    internal static GCodeExportResultDialog CreateGCodeExportResultDialog(
        bool succeeded,
        string fileName,
        string fullPath,
        GCodeExportFailureDetails? failureDetails = null) =>
        new(new GCodeExportResultDialogViewModel(
            ControlLanguageSubscription.ResolveTexts(),
            succeeded,
            fileName,
            fullPath,
            failureDetails));

    internal static async Task RestoreSlicingDefaultsAsync(
        Control control,
        MainWindowViewModel workspace,
        bool all)
    {
        // A busy workspace makes the call return silently, without opening a dialog.
        if (workspace.IsBusy)
        {
            return;
        }
        var texts = ControlLanguageSubscription.ResolveTexts();
        // The same key supplies the dialog title, the confirm button label and the title of any
        // later error dialog.
        var actionKey = all ? "Slice.Defaults.All" : "Slice.Defaults.Current";
        var title = texts[actionKey];
        var cancel = CreateButton(
            texts["Common.Cancel"],
            "Pp.Theme.Button.Ghost",
            "RestoreDefaultsCancel");
        var confirm = CreateButton(
            title,
            "Pp.Theme.Button.Primary",
            "RestoreDefaultsConfirm");
        var content = new StackPanel
        {
            Margin = Resource<Thickness>("Pp.Thickness.Dialog"),
            Spacing = Resource<double>("Pp.Space.16"),
            Children =
            {
                CreateBodyText(all
                    ? texts["Slice.Defaults.ConfirmAll"]
                    : texts["Slice.Defaults.ConfirmCurrent"]),
                new StackPanel
                {
                    Spacing = Resource<double>("Pp.Space.8"),
                    Children = { confirm, cancel }
                }
            }
        };
        var dialog = CreateDialogWindow(
            title,
            Resource<double>("Pp.Dialog.SendToPrinterWidth"),
            Resource<double>("Pp.Dialog.SendToPrinterWidth"),
            content);
        // SizeToContent.Height together with a NaN Height lets the window grow to fit the wrapped
        // text, so the height passed above is only a starting value; the width stays fixed.
        dialog.SizeToContent = SizeToContent.Height;
        dialog.Height = double.NaN;
        AutomationProperties.SetAutomationId(dialog, "RestoreSlicingDefaultsDialog");
        // The bool passed to Close becomes the result of ShowDialog<bool>; closing from the title
        // bar yields default(bool), false, which counts as a cancel.
        cancel.Click += (_, _) => dialog.Close(false);
        confirm.Click += (_, _) => dialog.Close(true);
        // Cancel gets initial focus, so confirming takes an explicit action on the confirm button.
        dialog.Opened += (_, _) => cancel.Focus();
        if (!await dialog.ShowDialog<bool>(GetOwner(control)))
        {
            return;
        }

        try
        {
            await workspace.RestoreBuiltinSlicingDefaultsAsync(all);
        }
        catch (Exception exception)
        {
            // Any failure from the restore is turned into a localized message and shown under the
            // same title, so the exception does not reach the caller.
            await ShowErrorAsync(
                control,
                title,
                DesktopErrorPresentation.CreateMessage(exception).Format(texts));
        }
    }

    internal static PpButton CreateButton(
        string content,
        string themeKey,
        string automationId)
    {
        var button = new PpButton
        {
            Content = content,
            Theme = Resource<ControlTheme>(themeKey)
        };
        AutomationProperties.SetAutomationId(button, automationId);
        return button;
    }

    internal static TextBlock CreateBodyText(string text) =>
        new()
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Theme = Resource<ControlTheme>("Pp.TextTheme.Body")
        };

    internal static Window CreateDialogWindow(
        string title,
        double width,
        double height,
        Control content) =>
        new()
        {
            Title = title,
            Width = width,
            Height = height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Resource<IBrush>("Pp.Brush.Neutral.AppBackground"),
            Foreground = Resource<IBrush>("Pp.Brush.Text.Primary"),
            FontFamily = Resource<FontFamily>("Pp.Font.App"),
            FontSize = Resource<double>("Pp.FontSize.Body"),
            Content = content
        };

    /// <summary>
    /// Looks up a resource for the application's requested theme variant and falls back to the
    /// Default variant. For example, with Dark requested and a key defined only under Default, the
    /// first lookup fails and the second succeeds.
    /// </summary>
    private static T Resource<T>(string key)
    {
        var application = Application.Current
            ?? throw new InvalidOperationException("Avalonia 应用尚未初始化。");
        var variant = application.RequestedThemeVariant ?? ThemeVariant.Default;
        // The ReferenceEquals check skips the second lookup when the requested variant already is
        // Default. A value that is found but is not a T also ends in the throw below.
        if ((application.TryGetResource(key, variant, out var value)
                || (!ReferenceEquals(variant, ThemeVariant.Default)
                    && application.TryGetResource(
                        key,
                        ThemeVariant.Default,
                        out value)))
            && value is T typed)
        {
            return typed;
        }

        throw new InvalidOperationException($"页面弹窗无法解析 Pp 资源：{key}");
    }
}
