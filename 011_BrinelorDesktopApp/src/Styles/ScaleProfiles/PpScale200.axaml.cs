using Avalonia.Controls;

namespace Brinelor.Desktop.App.Styles.ScaleProfiles;

/// <summary>
/// Resource profile for the 200 scale level.
/// </summary>
public sealed partial class PpScale200 : ResourceDictionary
{
    /// <summary>
    /// Loads the keys from the paired XAML; every value there is a layout size for the 200 scale
    /// level.
    /// </summary>
    public PpScale200()
    {
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
}
