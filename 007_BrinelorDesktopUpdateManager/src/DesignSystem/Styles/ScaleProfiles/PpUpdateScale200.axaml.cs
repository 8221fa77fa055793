using Avalonia.Controls;

namespace Brinelor.Desktop.DesignSystem.Styles.ScaleProfiles;

/// <summary>
/// The update manager's layout sizes at the 200 scale level; they replace the application's
/// 100-level values of the same keys.
/// </summary>
public sealed class PpUpdateScale200 : ResourceDictionary
{
    public PpUpdateScale200()
    {
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
}
