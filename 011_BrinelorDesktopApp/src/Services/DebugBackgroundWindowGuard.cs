using Avalonia.Controls;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// For a debug run requested in the background (App.IsBackgroundWinAppRequested): the main window
/// is shown without taking focus and never stays on top of the user's windows.
/// </summary>
internal static class DebugBackgroundWindowGuard
{
    internal static void Apply(Window? window)
    {
        if (window is null)
            return;
        window.ShowActivated = false;
        window.Topmost = false;
    }
}
