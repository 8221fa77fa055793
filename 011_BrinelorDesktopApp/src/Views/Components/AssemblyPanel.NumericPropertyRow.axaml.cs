/*
 * Builds two pieces of the panel's property editor UI in code: a labelled numeric editor row and a
 * wrapping help text block. Each takes its look from a theme resource found on the panel and binds
 * its content to the inherited data context.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Components;

public partial class AssemblyPanel : UserControl
{
    private PropertyEditorRow BuildNumericPropertyRow()
    {
        var row = new PropertyEditorRow();
        row.Theme = this.FindResource("Pp.Theme.PropertyEditorRow.Numeric") as ControlTheme;
        row.Bind(PropertyEditorRow.LabelProperty, new Binding("Label"));
        row.Bind(PropertyEditorRow.UnitProperty, new Binding("Unit"));

        var editor = new PpNumericEditor();
        row.Content = editor;
        editor.Theme = this.FindResource("Pp.Theme.NumericEditor.Default") as ControlTheme;
        editor.RestoreCapability = NumericRestoreCapability.Scalar;
        // Two-way, so a committed edit is written back to the bound item's Value.
        editor.Bind(PpNumericEditor.ValueProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
        // Limits input to plus or minus one million, kept and shown with three decimals.
        editor.Minimum = -1E+06;
        editor.Maximum = 1000000.0;
        editor.DecimalPlaces = 3;
        editor.DisplayDecimalPlaces = 3;
        // Uncommitted typing and cancelled edits are reported to the panel's own handlers.
        editor.UncommittedTextChanged += Number_UncommittedTextChanged;
        editor.EditCanceled += Number_EditCanceled;
        editor.Bind(PpTextField.InputAutomationIdProperty, new Binding("InputAutomationId"));
        editor.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        // The accessible name reuses the visible label text.
        editor.Bind(AutomationProperties.NameProperty, new Binding("Label"));

        return row;
    }

    private TextBlock BuildDesignHelpText()
    {
        var textBlock = new TextBlock();
        textBlock.Theme = this.FindResource("Pp.TextTheme.DesignHelp") as ControlTheme;
        textBlock.Bind(TextBlock.TextProperty, new Binding("HelpText"));
        textBlock.TextWrapping = TextWrapping.Wrap;
        return textBlock;
    }
}
