namespace Brinelor.Desktop.App.Controls;

using Avalonia.Controls;

/// <summary>
/// Overlay container for floating viewport toolbars.
/// </summary>
public sealed class ViewportToolbar : ContentControl;
