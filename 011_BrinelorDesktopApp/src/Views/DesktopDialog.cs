using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views;

// A message dialog with caller-given buttons. The file is added: DesignPage's unsaved-changes
// prompt shows it (Save / Discard / Cancel); it is built like DesktopPageDialogs.ShowRetryAsync.

/// <summary>The button a dialog was closed with; None when it was closed without a choice.</summary>
internal enum DesktopDialogResult
{
    None,
    Primary,
    Secondary,
    Cancel
}

internal sealed record DesktopDialogButton(string Text, DesktopDialogResult Result);

internal static class DesktopDialog
{
    internal static async Task<DesktopDialogResult> ShowAsync(
        Control control,
        string title,
        string message,
        IReadOnlyList<DesktopDialogButton> buttons)
    {
        // Stays None unless a button is clicked, so closing the window counts as no choice.
        var result = DesktopDialogResult.None;
        Window? dialogWindow = null;
        var buttonRow = new StackPanel
        {
            [Grid.RowProperty] = 1,
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10
        };
        PpButton? primary = null;
        foreach (var choice in buttons)
        {
            var button = DesktopPageDialogs.CreateButton(
                choice.Text,
                choice.Result == DesktopDialogResult.Primary ? "Pp.Theme.Button.Primary" : "Pp.Theme.Button.Soft",
                "DesktopDialog." + choice.Result);
            button.Click += (_, _) =>
            {
                // Set before Close so the value is in place when ShowDialog completes.
                result = choice.Result;
                dialogWindow?.Close();
            };
            if (choice.Result == DesktopDialogResult.Primary) primary = button;
            buttonRow.Children.Add(button);
        }
        dialogWindow = DesktopPageDialogs.CreateDialogWindow(
            title,
            width: 480,
            height: 240,
            new Grid
            {
                Margin = new Thickness(24),
                RowSpacing = 18,
                RowDefinitions = RowDefinitions.Parse("*,Auto"),
                Children = { DesktopPageDialogs.CreateBodyText(message), buttonRow }
            });
        AutomationProperties.SetAutomationId(dialogWindow, "DesktopDialog");
        dialogWindow.Opened += (_, _) => primary?.Focus();
        await dialogWindow.ShowDialog(DesktopPageDialogs.GetOwner(control));
        return result;
    }
}
