/*
 * Builds the axis row of the assembly panel in code: a themed property row bound to the item's
 * Label and Unit, holding an adaptive panel with three numeric editors for X, Y and Z. Each
 * editor's DataContext is rebound to one axis object, so its prefix, value, automation and tooltip
 * bindings read from that axis. All three editors report uncommitted text and cancelled edits to
 * the same two handlers of this panel.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Components;

public partial class AssemblyPanel : UserControl
{

    /// <summary>
    /// This is null when DataContext is not the panel's CadEditorViewModel (AssemblyPanel.axaml x:DataType), and both handlers then do
    /// nothing.
    /// </summary>
    public CadEditorViewModel? ViewModel => DataContext as CadEditorViewModel;

    private PropertyEditorRow BuildAxisRow()
    {
        // If the key yields anything but a ControlTheme, the cast gives null and the row gets no
        // explicit theme.
        var row = new PropertyEditorRow
        {
            Theme = this.FindResource("Pp.Theme.PropertyEditorRow.DesignAxis") as ControlTheme
        };
        row.Bind(PropertyEditorRow.LabelProperty, new Binding("Label"));
        row.Bind(PropertyEditorRow.UnitProperty, new Binding("Unit"));

        var fields = new PpAdaptiveNumericPanel();
        row.Content = fields;
        // Resource observables keep the gap and minimum width following later resource changes,
        // unlike the one-time theme lookups.
        fields.Bind(PpAdaptiveNumericPanel.GapProperty, fields.GetResourceObservable("Pp.Space.4"));
        fields.Bind(PpAdaptiveNumericPanel.MinimumFieldWidthProperty, fields.GetResourceObservable("Pp.Design.AxisFieldMinWidth"));

        // Children are added in X, Y, Z order, which sets their order within the panel.
        fields.Children.Add(CreateAxisEditor("X"));
        fields.Children.Add(CreateAxisEditor("Y"));
        fields.Children.Add(CreateAxisEditor("Z"));

        return row;
    }

    private PpNumericEditor CreateAxisEditor(string axisPath)
    {
        var editor = new PpNumericEditor();
        // Every relative binding below resolves against the X, Y or Z object rather than the row
        // item.
        editor.Bind(DataContextProperty, new Binding(axisPath));
        editor.Theme = this.FindResource("Pp.Theme.NumericEditor.AssemblyAxis") as ControlTheme;
        editor.Bind(PpTextField.PrefixTextProperty, new Binding("Prefix"));
        editor.RestoreCapability = NumericRestoreCapability.Scalar;
        // The two-way binding writes committed edits back to the axis Value, within ±1e6 at three
        // decimal places.
        editor.Bind(PpNumericEditor.ValueProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
        editor.Minimum = -1e6;
        editor.Maximum = 1e6;
        editor.DecimalPlaces = 3;
        editor.DisplayDecimalPlaces = 3;
        editor.UncommittedTextChanged += Number_UncommittedTextChanged;
        editor.EditCanceled += Number_EditCanceled;
        editor.Bind(PpTextField.InputAutomationIdProperty, new Binding("InputAutomationId"));
        editor.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        editor.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));
        // The tooltip shows the same Value the field edits.
        editor.Bind(PpToolTip.TipProperty, new Binding("Value"));
        return editor;
    }
}
