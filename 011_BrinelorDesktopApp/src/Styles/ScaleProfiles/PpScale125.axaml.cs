/*
 * Builds a resource dictionary whose entries come from its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using System.Diagnostics.CodeAnalysis;


namespace Brinelor.Desktop.App.Styles.ScaleProfiles
{
    public sealed partial class PpScale125 : ResourceDictionary
    {
        public PpScale125()
        {
            // Fills this dictionary from that markup; without this call it would stay empty.
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
