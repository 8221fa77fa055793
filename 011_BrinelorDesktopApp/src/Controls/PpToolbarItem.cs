namespace Brinelor.Desktop.App.Controls;

/// <summary>One toolbar button: its label, icon path data and whether it can be used.</summary>
public sealed record PpToolbarItem(string Label, string IconSource, bool IsEnabled = true);
