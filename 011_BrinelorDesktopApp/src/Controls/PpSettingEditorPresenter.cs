/*
 * Content host whose editor content stretches horizontally by default.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpSettingEditorPresenter : ContentControl
{
    public PpSettingEditorPresenter() => HorizontalContentAlignment = HorizontalAlignment.Stretch;
}
