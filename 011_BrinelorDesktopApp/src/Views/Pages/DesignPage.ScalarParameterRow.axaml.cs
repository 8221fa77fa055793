/*
 * Builds two inspector pieces in code: a labelled numeric editor row for one scalar parameter, and
 * a two-line reference summary. Each binding path resolves against the data context the controls
 * inherit. ApplyDesignText turns a design-text key into either a live binding or a fixed value.
 * Spacing, brush and themes come from resource or theme lookups rather than fixed values.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Styling;
using PriraFen.Modeling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    private Control BuildScalarParameterRow()
    {
        var row = new PropertyEditorRow
        {
            Theme = FindTheme("Pp.Theme.PropertyEditorRow.DesignScalar"),
        };
        ApplyDesignText(row, PropertyEditorRow.LabelProperty, "CadParameterName");
        row.Bind(PropertyEditorRow.UnitProperty, new Binding("Unit"));

        var editor = new PpNumericEditor();
        row.Content = editor;
        // Sets the restore mode and event handlers before any binding is applied.
        editor.RestoreCapability = NumericRestoreCapability.Scalar;
        editor.CommitEdit += InspectorNumeric_OnCommitted;
        editor.UncommittedTextChanged += ArrayNumericInput_OnUncommittedTextChanged;
        editor.Theme = FindTheme("Pp.Theme.NumericEditor.DesignScalar");
        editor.Bind(PpNumericEditor.ValueProperty, new Binding("Value"));
        editor.Bind(PpNumericEditor.MinimumProperty, new Binding("NumericMinimum"));
        editor.Bind(PpNumericEditor.MaximumProperty, new Binding("NumericMaximum"));
        editor.Bind(PpNumericEditor.DecimalPlacesProperty, new Binding("DecimalPlaces"));
        editor.Bind(PpNumericEditor.StepProperty, new Binding("NumericStep"));
        // Dragging moves the value in NumericStep units, the same as a step, so both stay on one
        // grid.
        editor.Bind(PpNumericEditor.DragQuantumProperty, new Binding("NumericStep"));
        // The parameter Name becomes both the inner input's id and the automation id, so each row
        // can be found by its parameter.
        editor.Bind(PpTextField.InputAutomationIdProperty, new Binding("Name"));
        ApplyDesignText(editor, AutomationProperties.NameProperty, "CadParameter");
        editor.Bind(AutomationProperties.AutomationIdProperty, new Binding("Name"));

        return row;
    }

    private Control BuildReferenceSummary()
    {
        var panel = new StackPanel();
        // The spacing follows the resource observable, so it updates when that resource changes.
        panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.2"));

        var title = new TextBlock();
        panel.Children.Add(title);
        title.Theme = FindTheme("Pp.TextTheme.Body");
        ApplyDesignText(title, TextBlock.TextProperty, "CadReference");
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        // The title is trimmed with an ellipsis, and the tooltip gives the same reference text.
        ApplyDesignText(title, PpToolTip.TipProperty, "CadReference");

        var dimensions = new TextBlock();
        panel.Children.Add(dimensions);
        dimensions.Theme = FindTheme("Pp.TextTheme.Micro");
        ApplyDesignText(dimensions, TextBlock.TextProperty, "CadReferenceDimensions");
        dimensions.Bind(TextBlock.ForegroundProperty, dimensions.GetResourceObservable("Pp.Brush.Text.Secondary"));

        return panel;
    }

    private static void ApplyDesignText(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The markup extension is called with no service provider. A binding result keeps the text
        // live, and any other result is set once.
        var value = new DesignTextExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }
}
