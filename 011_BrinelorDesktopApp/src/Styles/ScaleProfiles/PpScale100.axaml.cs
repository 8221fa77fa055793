/*
 * Code-behind for a resource dictionary: its constructor loads the paired XAML markup into the
 * dictionary itself.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Brinelor.Desktop.App.Styles.ScaleProfiles;

/// <summary>
/// 100% 缩放档位的基线尺寸。
/// </summary>
public sealed class PpScale100 : ResourceDictionary
{
    public PpScale100()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
