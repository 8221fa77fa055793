/*
 * Resource dictionary whose entries come from its paired XAML markup.
 */
namespace Brinelor.Desktop.App.Styles.ScaleProfiles;

public sealed class PpScale150 : Avalonia.Controls.ResourceDictionary
{
    public PpScale150()
    {
        // Without this load, the dictionary stays empty.
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
}
