using System;
using Avalonia;
using Avalonia.Controls;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Overlay dialog holding a design template's parameters; its create button's click reaches the
/// page with the dialog as sender, and the page sets IsLoading while the template starts. Shown
/// only while IsOpen (the editor shortcuts are blocked meanwhile). Without a Pp.Theme.* theme it
/// draws as a plain content control.
/// </summary>
public class PpTemplateParameterDialog : ContentControl
{
    public static readonly StyledProperty<bool> IsOpenProperty =
        AvaloniaProperty.Register<PpTemplateParameterDialog, bool>(nameof(IsOpen));

    public static readonly StyledProperty<bool> IsLoadingProperty =
        AvaloniaProperty.Register<PpTemplateParameterDialog, bool>(nameof(IsLoading));

    static PpTemplateParameterDialog()
    {
        IsVisibleProperty.OverrideDefaultValue<PpTemplateParameterDialog>(false);
        IsOpenProperty.Changed.AddClassHandler<PpTemplateParameterDialog>((dialog, e) => dialog.IsVisible = dialog.IsOpen);
    }

    protected override Type StyleKeyOverride => typeof(ContentControl);

    public bool IsOpen { get => GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }

    public bool IsLoading { get => GetValue(IsLoadingProperty); set => SetValue(IsLoadingProperty, value); }
}

/// <summary>
/// Overlay dialog shown while a long task runs; visible only while IsOpen (the editor shortcuts
/// are blocked meanwhile). Without a Pp.Theme.* theme it draws as a plain content control.
/// </summary>
public class PpLongRunningTaskDialog : ContentControl
{
    public static readonly StyledProperty<bool> IsOpenProperty =
        AvaloniaProperty.Register<PpLongRunningTaskDialog, bool>(nameof(IsOpen));

    static PpLongRunningTaskDialog()
    {
        IsVisibleProperty.OverrideDefaultValue<PpLongRunningTaskDialog>(false);
        IsOpenProperty.Changed.AddClassHandler<PpLongRunningTaskDialog>((dialog, e) => dialog.IsVisible = dialog.IsOpen);
    }

    protected override Type StyleKeyOverride => typeof(ContentControl);

    public bool IsOpen { get => GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
}
