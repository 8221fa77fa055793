/*
 * Builds the per-item template for advanced command inputs as one vertical panel that holds every
 * editor kind at once: a caption, a text row, a scalar numeric row, a preset row, a three-axis
 * vector row and a choice box. Each editor is bound to a flag on the item (IsText, IsNumeric,
 * IsNumericPreset, IsVector, IsChoice), so the item's data decides which one shows and the
 * template itself never branches. All bindings resolve against the item as data context. Themes
 * are looked up by resource key through FindTheme. The scalar and axis editors report uncommitted
 * text to the page's AdvancedNumeric_OnDraftChanged handler.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{

    /// <summary>
    /// Returns a fresh panel on each call, with the same bindings and the same draft handler wiring
    /// for every item it is used for.
    /// </summary>
    private StackPanel BuildAdvancedCommandInputTemplate()
    {
        var panel = new StackPanel();
        // Fields the command's current values leave inactive are hidden (CadAdvancedParameterItem.IsVisible).
        panel.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
        // Spacing follows the "Pp.Space.4" resource as an observable, so it updates if that
        // resource changes.
        panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.4"));

        var caption = new TextBlock
        {
            Theme = FindTheme("Pp.TextTheme.Caption"),
            TextWrapping = TextWrapping.Wrap,
        };
        caption.Bind(TextBlock.TextProperty, new Binding("Label"));
        // The caption shares the choice box's IsChoice flag because the select box is added bare,
        // without a PropertyEditorRow, and has no label of its own.
        caption.Bind(Visual.IsVisibleProperty, new Binding("IsChoice"));
        panel.Children.Add(caption);

        var textRow = new PropertyEditorRow { Theme = FindTheme("Pp.Theme.PropertyEditorRow.Stacked") };
        textRow.Bind(PropertyEditorRow.LabelProperty, new Binding("Label"));
        textRow.Bind(PropertyEditorRow.UnitProperty, new Binding("Unit"));
        textRow.Bind(Visual.IsVisibleProperty, new Binding("IsText"));
        var textField = new PpTextField
        {
            Theme = FindTheme("Pp.Theme.TextField.Design"),
            MaxLength = 65536,
        };
        // TwoWay writes edits back to the item's Text; the other bindings here only feed the
        // field.
        textField.Bind(PpTextField.TextProperty, new Binding("Text") { Mode = BindingMode.TwoWay });
        textField.Bind(PpToolTip.TipProperty, new Binding("InputHelp"));
        textField.Bind(PpTextField.InputAutomationIdProperty, new Binding("InputAutomationId"));
        textField.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        textField.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        textRow.Content = textField;
        panel.Children.Add(textRow);

        var scalarRow = new PropertyEditorRow { Theme = FindTheme("Pp.Theme.PropertyEditorRow.CadScalar") };
        scalarRow.Bind(PropertyEditorRow.LabelProperty, new Binding("Label"));
        scalarRow.Bind(PropertyEditorRow.UnitProperty, new Binding("Unit"));
        scalarRow.Bind(Visual.IsVisibleProperty, new Binding("IsNumeric"));
        var scalarEditor = new PpNumericEditor
        {
            Theme = FindTheme("Pp.Theme.NumericEditor.Default"),
            UseExactValue = true,
        };
        scalarEditor.Bind(PpNumericEditor.ExactValueProperty, new Binding("ExactValue"));
        // The scalar editor takes its limits from the item's Field, whereas the axis editors use
        // fixed limits set in CreateAxisEditor.
        scalarEditor.Bind(PpNumericEditor.MinimumProperty, new Binding("Field.Minimum"));
        scalarEditor.Bind(PpNumericEditor.MaximumProperty, new Binding("Field.Maximum"));
        scalarEditor.Bind(PpNumericEditor.DecimalPlacesProperty, new Binding("NumericDecimalPlaces"));
        scalarEditor.Bind(PpNumericEditor.StepProperty, new Binding("NumericStep"));
        // The drag quantum is bound to the same NumericStep as the step, so dragging moves the
        // value by whole steps. With a step of 0.5, for example, a drag lands on 0.5, 1.0, 1.5 and
        // so on.
        scalarEditor.Bind(PpNumericEditor.DragQuantumProperty, new Binding("NumericStep"));
        scalarEditor.Bind(PpTextField.InputAutomationIdProperty, new Binding("InputAutomationId"));
        scalarEditor.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        scalarEditor.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        // Hooked up so the page sees typed text before it is committed, not just the final
        // ExactValue.
        scalarEditor.UncommittedTextChanged += AdvancedNumeric_OnDraftChanged;
        scalarRow.Content = scalarEditor;
        panel.Children.Add(scalarRow);

        var presetRow = new PropertyEditorRow { Theme = FindTheme("Pp.Theme.PropertyEditorRow.Numeric") };
        presetRow.Bind(PropertyEditorRow.LabelProperty, new Binding("Label"));
        presetRow.Bind(PropertyEditorRow.UnitProperty, new Binding("Unit"));
        presetRow.Bind(Visual.IsVisibleProperty, new Binding("IsNumericPreset"));
        var presets = new PpNumericPresets
        {
            Theme = FindTheme("Pp.Theme.NumericPresets.Default"),
            AllowCustom = false,
            PresetSource = "CadAdvancedCommandInputs",
        };
        presets.Bind(PpNumericPresets.ValueProperty, new Binding("ExactValue"));
        presets.Bind(PpNumericPresets.PresetsProperty, new Binding("NumericPresets"));
        presets.Bind(PpNumericPresets.MinimumProperty, new Binding("Field.Minimum"));
        presets.Bind(PpNumericPresets.MaximumProperty, new Binding("Field.Maximum"));
        presets.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        presets.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        presetRow.Content = presets;
        panel.Children.Add(presetRow);

        var axisRow = new PropertyEditorRow { Theme = FindTheme("Pp.Theme.PropertyEditorRow.DesignAxis") };
        axisRow.Bind(PropertyEditorRow.LabelProperty, new Binding("Label"));
        axisRow.Bind(PropertyEditorRow.UnitProperty, new Binding("Unit"));
        axisRow.Bind(Visual.IsVisibleProperty, new Binding("IsVector"));
        var axisPanel = new PpAdaptiveNumericPanel();
        // The gap uses the same spacing resource as the outer panel, and each axis field keeps at
        // least the width given by "Pp.Design.AxisFieldMinWidth".
        axisPanel.Bind(PpAdaptiveNumericPanel.GapProperty, axisPanel.GetResourceObservable("Pp.Space.4"));
        axisPanel.Bind(PpAdaptiveNumericPanel.MinimumFieldWidthProperty, axisPanel.GetResourceObservable("Pp.Design.AxisFieldMinWidth"));
        axisPanel.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        // Each axis editor binds its own value path and input id, while all three take their
        // automation name from the shared Label.
        axisPanel.Children.Add(CreateAxisEditor("VectorX", "X", "VectorXInputId"));
        axisPanel.Children.Add(CreateAxisEditor("VectorY", "Y", "VectorYInputId"));
        axisPanel.Children.Add(CreateAxisEditor("VectorZ", "Z", "VectorZInputId"));
        axisRow.Content = axisPanel;
        panel.Children.Add(axisRow);

        var selectBox = new PpSelectBox { Theme = FindTheme("Pp.Theme.SelectBox.Design") };
        selectBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Choices"));
        selectBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedChoice") { Mode = BindingMode.TwoWay });
        selectBox.Bind(Visual.IsVisibleProperty, new Binding("IsChoice"));
        selectBox.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        selectBox.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        panel.Children.Add(selectBox);

        return panel;
    }

    /// <summary>
    /// Creates one vector component editor. The editor is clamped to the fixed range -10000 to
    /// 10000 and not to the item's Field bounds, and PrefixText ("X", "Y" or "Z") marks the
    /// component inside the field. It wires the same draft handler as the scalar editor, so draft
    /// changes from any axis reach the page in the same way.
    /// </summary>
    private PpNumericEditor CreateAxisEditor(string valuePath, string prefix, string inputAutomationIdPath)
    {
        var editor = new PpNumericEditor
        {
            Theme = FindTheme("Pp.Theme.NumericEditor.DesignAxis"),
            UseExactValue = true,
            Minimum = -10000d,
            Maximum = 10000d,
            PrefixText = prefix,
        };
        editor.Bind(PpNumericEditor.ExactValueProperty, new Binding(valuePath));
        editor.Bind(PpTextField.InputAutomationIdProperty, new Binding(inputAutomationIdPath));
        editor.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        editor.UncommittedTextChanged += AdvancedNumeric_OnDraftChanged;
        return editor;
    }

    /// <summary>
    /// Resolves the key through this page's resource lookup. The `as` cast yields null when the
    /// resource found is not a ControlTheme, and the caller then sets Theme to null.
    /// </summary>
    private ControlTheme? FindTheme(string key) => this.FindResource(key) as ControlTheme;
}
