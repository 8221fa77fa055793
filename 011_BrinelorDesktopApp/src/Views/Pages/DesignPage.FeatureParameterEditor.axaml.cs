/*
 * Builds the feature-parameter editor in code: a Grid holding a preset picker row and a free
 * numeric editor row, with every data binding resolved against the inherited DataContext. Themes
 * and label text are looked up through the service provider passed in, using ProvideTheme and
 * SetDesignText. The grid carries its own name scope so an ElementName binding on one row can
 * reach the editor inside the other.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    /// <summary>
    /// Returns the Grid as object; neither row sets Grid.Row or Grid.Column, so both sit in the
    /// same cell and only their visibility bindings keep them from overlapping.
    /// </summary>
    private object BuildFeatureParameterEditor(IServiceProvider serviceProvider)
    {
        var grid = new Grid();
        var nameScope = new NameScope();
        // Attaching the scope to the grid lets ElementName lookups from descendants such as
        // editorRow find names registered in it.
        NameScope.SetNameScope(grid, nameScope);

        var presetsRow = new PropertyEditorRow();
        grid.Children.Add(presetsRow);
        presetsRow.Theme = ProvideTheme(serviceProvider, "Pp.Theme.PropertyEditorRow.Numeric");
        SetDesignText(presetsRow, PropertyEditorRow.LabelProperty, "FeatureParameter", serviceProvider);
        presetsRow.Bind(PropertyEditorRow.UnitProperty, new Binding("Unit"));
        presetsRow.Bind(Visual.IsVisibleProperty, new Binding("HasPresets"));

        var presets = new PpNumericPresets();
        presetsRow.Content = presets;
        presets.Theme = ProvideTheme(serviceProvider, "Pp.Theme.NumericPresets.Default");
        presets.Bind(PpNumericPresets.ValueProperty, new Binding("PresetValue"));
        presets.Bind(PpNumericPresets.PresetsProperty, new Binding("Presets"));
        // With custom entries off, the picker offers only the bound Presets within Minimum and
        // Maximum, and it writes to PresetValue rather than Value.
        presets.AllowCustom = false;
        presets.PresetSource = "CadFeatureParameterDefinition";
        presets.Bind(PpNumericPresets.MinimumProperty, new Binding("Minimum"));
        presets.Bind(PpNumericPresets.MaximumProperty, new Binding("Maximum"));
        presets.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        SetDesignText(presets, AutomationProperties.NameProperty, "FeatureParameter", serviceProvider);

        var editorRow = new PropertyEditorRow();
        grid.Children.Add(editorRow);
        editorRow.Theme = ProvideTheme(serviceProvider, "Pp.Theme.PropertyEditorRow.Numeric");
        SetDesignText(editorRow, PropertyEditorRow.LabelProperty, "FeatureParameter", serviceProvider);
        editorRow.Bind(PropertyEditorRow.UnitProperty, new Binding("Unit"));
        editorRow.Bind(Visual.IsVisibleProperty, new Binding("UsesNumericEditor"));
        // Resolved by name through the grid's scope, so the row's margin tracks the editor's
        // AdjustmentClearance.
        editorRow.Bind(Layoutable.MarginProperty, new Binding("AdjustmentClearance") { ElementName = "FeatureParameterEditor" });

        var editor = new PpNumericEditor();
        editorRow.Content = editor;
        editor.Name = "FeatureParameterEditor";
        // Without this registration the ElementName margin binding finds no element and the margin
        // stays unset.
        nameScope.Register("FeatureParameterEditor", editor);
        editor.Bind(PpNumericEditor.StepProperty, new Binding("Step"));
        editor.Theme = ProvideTheme(serviceProvider, "Pp.Theme.NumericEditor.Default");
        // TwoWay is needed because the user edits the number here and the change must be written
        // back to the source's Value.
        editor.Bind(PpNumericEditor.ValueProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
        editor.Bind(PpNumericEditor.MinimumProperty, new Binding("Minimum"));
        editor.Bind(PpNumericEditor.MaximumProperty, new Binding("Maximum"));
        editor.Bind(PpNumericEditor.DecimalPlacesProperty, new Binding("DecimalPlaces"));
        editor.Bind(PpTextField.InputAutomationIdProperty, new Binding("InputAutomationId"));
        editor.UncommittedTextChanged += FeatureNumericInput_OnUncommittedTextChanged;
        SetDesignText(editor, AutomationProperties.NameProperty, "FeatureParameter", serviceProvider);
        editor.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

        return grid;
    }

    private static ControlTheme? ProvideTheme(IServiceProvider serviceProvider, string key)
    {
        // The as cast yields null when the key resolves to something that is not a ControlTheme,
        // leaving the control's Theme unset.
        return new StaticResourceExtension(key).ProvideValue(serviceProvider) as ControlTheme;
    }

    private static void SetDesignText(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        var value = new DesignTextExtension(key).ProvideValue(serviceProvider);
        // A binding keeps the text live, so it can change later, while a plain value is set once.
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
