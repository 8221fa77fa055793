using Avalonia.Controls;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// The slicing page's card of adjusted settings; it shows the workspace's override summary and setting counts.
/// </summary>
public sealed partial class SettingAdjustKeyControl : UserControl
{
    public SettingAdjustKeyControl()
    {
        InitializeComponent();
    }
}
