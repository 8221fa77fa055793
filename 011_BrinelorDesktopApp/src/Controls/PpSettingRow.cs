using System;
using Avalonia;
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// A setting row whose help text opens on demand (IsHelpOpen); the main window closes every open
/// help when it leaves a page (CloseHelp). Without a Pp.Theme.* theme it draws as a plain content
/// control.
/// </summary>
public class PpSettingRow : ContentControl
{
    public static readonly StyledProperty<bool> IsHelpOpenProperty =
        AvaloniaProperty.Register<PpSettingRow, bool>(nameof(IsHelpOpen));

    protected override Type StyleKeyOverride => typeof(ContentControl);

    public bool IsHelpOpen { get => GetValue(IsHelpOpenProperty); set => SetValue(IsHelpOpenProperty, value); }

    public void CloseHelp() => IsHelpOpen = false;
}
