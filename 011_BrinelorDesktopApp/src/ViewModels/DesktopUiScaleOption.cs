/*
 * Pairs a UI scale preference with a fixed display name.
 */
using Brinelor.Desktop.Content;

namespace Brinelor.Desktop.App.ViewModels;

public sealed record DesktopUiScaleOption(
    DesktopUiScalePreference Value,
    string Name);
