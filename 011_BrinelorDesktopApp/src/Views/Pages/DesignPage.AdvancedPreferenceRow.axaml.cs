/*
 * Builds, in code, the control tree for one advanced preference row, with every property bound by
 * path to whatever data context the row receives. One tree holds all editor kinds at once: a
 * caption, a text field, a scalar editor, preset buttons, an X/Y/Z axis group and a select box.
 * Each kind is shown or hidden by its own flag from the data context. CreateRow wraps most editors
 * in a themed row that carries the label and unit. The two automation helpers give controls
 * accessible names and ids from Label and Id.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    private Control BuildAdvancedPreferenceRow()
    {
        var panel = new StackPanel();
        // Hides the whole row, including whichever editor is active, when the context's IsVisible
        // is false.
        panel.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
        // Spacing comes from a resource observable rather than a one-time lookup, so it follows
        // resource changes after the row is built.
        panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.4"));

        var caption = new TextBlock
        {
            Theme = FindTheme("Pp.TextTheme.Caption"),
            TextWrapping = TextWrapping.Wrap,
        };
        caption.Bind(TextBlock.TextProperty, new Binding("Label"));
        // The caption shows only for caption-type entries, where Label is shown as wrapping text
        // instead of as a row label.
        caption.Bind(Visual.IsVisibleProperty, new Binding("IsCaption"));
        panel.Children.Add(caption);

        var textField = new PpTextField
        {
            Theme = FindTheme("Pp.Theme.TextField.Design"),
            MaxLength = 65536,
        };
        // Two-way so that typing writes back to FormatText.
        textField.Bind(PpTextField.TextProperty, new Binding("FormatText") { Mode = BindingMode.TwoWay });
        textField.Bind(PpToolTip.TipProperty, new Binding("AllowedFormatsClause"));
        textField.Bind(PpTextField.InputAutomationIdProperty, new Binding("InputAutomationId"));
        BindAutomationName(textField);
        BindAutomationId(textField);
        panel.Children.Add(CreateRow("Pp.Theme.PropertyEditorRow.Stacked", "IsText", textField));

        var scalarEditor = new PpNumericEditor
        {
            Theme = FindTheme("Pp.Theme.NumericEditor.Default"),
            UseExactValue = true,
        };
        scalarEditor.Bind(PpNumericEditor.ExactValueProperty, new Binding("Value"));
        scalarEditor.Bind(PpNumericEditor.MinimumProperty, new Binding("Range.Minimum"));
        scalarEditor.Bind(PpNumericEditor.MaximumProperty, new Binding("Range.Maximum"));
        scalarEditor.Bind(PpNumericEditor.DecimalPlacesProperty, new Binding("DecimalPlaces"));
        scalarEditor.Bind(PpNumericEditor.StepProperty, new Binding("NumericStep"));
        // Step and drag quantum share NumericStep, so dragging moves the value in the same
        // increments as stepping.
        scalarEditor.Bind(PpNumericEditor.DragQuantumProperty, new Binding("NumericStep"));
        scalarEditor.Bind(PpTextField.InputAutomationIdProperty, new Binding("InputAutomationId"));
        BindAutomationName(scalarEditor);
        BindAutomationId(scalarEditor);
        // Uncommitted text edits are forwarded to the page's handler before the editor commits a
        // value.
        scalarEditor.UncommittedTextChanged += AdvancedNumeric_OnDraftChanged;
        panel.Children.Add(CreateRow("Pp.Theme.PropertyEditorRow.CadScalar", "IsScalar", scalarEditor));

        var presets = new PpNumericPresets
        {
            Theme = FindTheme("Pp.Theme.NumericPresets.Default"),
            AllowCustom = false,
            PresetSource = "CadAdvancedCommandInputs",
        };
        // Shares the Value path with the scalar editor; the IsScalar and IsPreset flags decide
        // which of the two is visible.
        presets.Bind(PpNumericPresets.ValueProperty, new Binding("Value"));
        presets.Bind(PpNumericPresets.PresetsProperty, new Binding("Presets"));
        presets.Bind(PpNumericPresets.MinimumProperty, new Binding("Range.Minimum"));
        presets.Bind(PpNumericPresets.MaximumProperty, new Binding("Range.Maximum"));
        BindAutomationName(presets);
        BindAutomationId(presets);
        panel.Children.Add(CreateRow("Pp.Theme.PropertyEditorRow.Numeric", "IsPreset", presets));

        var axisPanel = new PpAdaptiveNumericPanel();
        axisPanel.Bind(PpAdaptiveNumericPanel.GapProperty, axisPanel.GetResourceObservable("Pp.Space.4"));
        axisPanel.Bind(PpAdaptiveNumericPanel.MinimumFieldWidthProperty, axisPanel.GetResourceObservable("Pp.Design.AxisFieldMinWidth"));
        BindAutomationId(axisPanel);
        // Each axis editor reads its own value path and automation id path from the same context.
        axisPanel.Children.Add(CreateAxisEditor("X", "X", "XAutomationId"));
        axisPanel.Children.Add(CreateAxisEditor("Y", "Y", "YAutomationId"));
        axisPanel.Children.Add(CreateAxisEditor("Z", "Z", "ZAutomationId"));
        panel.Children.Add(CreateRow("Pp.Theme.PropertyEditorRow.DesignAxis", "IsAxis", axisPanel));

        var selectBox = new PpSelectBox
        {
            Theme = FindTheme("Pp.Theme.SelectBox.Design"),
        };
        // Added to the panel directly rather than through CreateRow, so it gets no row label or
        // unit; it binds its own visibility below.
        panel.Children.Add(selectBox);
        selectBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        selectBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedOption") { Mode = BindingMode.TwoWay });
        selectBox.Bind(Visual.IsVisibleProperty, new Binding("IsSelect"));
        BindAutomationName(selectBox);
        BindAutomationId(selectBox);

        return panel;
    }

    /// <summary>
    /// Wraps an editor in a themed row whose label and unit come from Label and Unit;
    /// visibilityPath names the flag that shows or hides the row.
    /// </summary>
    private PropertyEditorRow CreateRow(string themeKey, string visibilityPath, Control content)
    {
        var row = new PropertyEditorRow
        {
            Theme = FindTheme(themeKey),
        };
        row.Bind(PropertyEditorRow.LabelProperty, new Binding("Label"));
        row.Bind(PropertyEditorRow.UnitProperty, new Binding("Unit"));
        row.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        row.Content = content;
        return row;
    }

    private static void BindAutomationName(Control control)
    {
        // Using Label gives assistive technology the same name that sighted users see.
        control.Bind(AutomationProperties.NameProperty, new Binding("Label"));
    }

    private static void BindAutomationId(Control control)
    {
        // Binds Id as the automation id, which lets UI automation locate the control.
        control.Bind(AutomationProperties.AutomationIdProperty, new Binding("Id"));
    }
}
