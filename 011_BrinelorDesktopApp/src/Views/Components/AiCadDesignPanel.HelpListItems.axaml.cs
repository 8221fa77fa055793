/*
 * Builds a help-list entry: each factory creates a wrapping TextBlock, applies a shared help-text
 * theme resolved through the given service provider, and binds its text to the item itself with a
 * leading middle dot.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
namespace Brinelor.Desktop.App.Views.Components
{
    public partial class AiCadDesignPanel : UserControl
    {
        private partial class XamlClosure_31
        {
            public static object Build_21(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock();
                var theme = new StaticResourceExtension("Pp.TextTheme.DesignHelp").ProvideValue(serviceProvider);
                // If the lookup yields anything other than a ControlTheme, the block keeps its
                // default theme.
                if (theme is ControlTheme controlTheme)
                    textBlock.Theme = controlTheme;
                // With no path, the binding targets the DataContext itself, so an item "Rotate"
                // shows as "· Rotate".
                textBlock.Bind(TextBlock.TextProperty, new Binding { StringFormat = "· {0}" });
                textBlock.TextWrapping = TextWrapping.Wrap;
                return textBlock;
            }

            public static object Build_22(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock();
                var theme = new StaticResourceExtension("Pp.TextTheme.DesignHelp").ProvideValue(serviceProvider);
                if (theme is ControlTheme controlTheme)
                    textBlock.Theme = controlTheme;
                // Same setup as Build_21, so entries from either factory look identical.
                textBlock.Bind(TextBlock.TextProperty, new Binding { StringFormat = "· {0}" });
                textBlock.TextWrapping = TextWrapping.Wrap;
                return textBlock;
            }
        }
    }
}
