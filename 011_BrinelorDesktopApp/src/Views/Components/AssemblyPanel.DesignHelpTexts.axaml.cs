/*
 * Builds two identical wrapping help-text blocks, each styled by the design-help theme and showing
 * its data context's HelpText.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Styling;

namespace Brinelor.Desktop.App.Views.Components;

public partial class AssemblyPanel : UserControl
{
    private TextBlock BuildFirstDesignHelpText()
    {
        var text = new TextBlock
        {
            Theme = this.FindResource("Pp.TextTheme.DesignHelp") as ControlTheme
        };
        // With no source set, the binding reads HelpText from the block's inherited DataContext.
        text.Bind(TextBlock.TextProperty, new Binding("HelpText"));
        text.TextWrapping = TextWrapping.Wrap;
        return text;
    }

    private TextBlock BuildSecondDesignHelpText()
    {
        var text = new TextBlock
        {
            Theme = this.FindResource("Pp.TextTheme.DesignHelp") as ControlTheme
        };
        text.Bind(TextBlock.TextProperty, new Binding("HelpText"));
        text.TextWrapping = TextWrapping.Wrap;
        return text;
    }
}
