/*
 * Builds, in code, the item panels and data templates this panel uses to show tool parameters:
 * stacked panels whose spacing comes from a theme resource, a labelled numeric editor row and a
 * labelled checkbox. The templates bind by property name to whatever item they are given, such as
 * Label, Unit, Value, Minimum, Maximum, IsChecked and automation ids. Themes are looked up on this
 * panel each time a template builds a control.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using Brinelor.Desktop.App.Services;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Components;

public sealed partial class BrepToolPanel : UserControl
{
    private ITemplate<Panel> CreateSectionItemsPanel() =>
        new FuncTemplate<Panel>(() => CreateSpacedStackPanel("Pp.Space.8"));

    private ITemplate<Panel> CreateOptionItemsPanel() =>
        new FuncTemplate<Panel>(() => CreateSpacedStackPanel("Pp.Space.4"));

    private static StackPanel CreateSpacedStackPanel(string spacingKey)
    {
        var panel = new StackPanel();
        // Binding to the resource observable, rather than reading the value once, keeps the
        // spacing in step if the resource changes after the panel is built.
        panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable(spacingKey));
        return panel;
    }

    /// <summary>
    /// Yields null both when the key is absent and when the resource is not a ControlTheme, leaving
    /// Theme unset.
    /// </summary>
    private ControlTheme FindTheme(string key) =>
        this.TryFindResource(key, out var value) ? value as ControlTheme : null;

    /// <summary>
    /// The item argument is ignored, so bindings resolve against the DataContext the presenter
    /// assigns.
    /// </summary>
    private IDataTemplate CreateNumericParameterTemplate() => new FuncDataTemplate<object>((_, _) =>
    {
        var row = new PropertyEditorRow
        {
            Theme = FindTheme("Pp.Theme.PropertyEditorRow.CadScalar")
        };
        row.Bind(PropertyEditorRow.LabelProperty, new Binding("Label"));
        row.Bind(PropertyEditorRow.UnitProperty, new Binding("Unit"));

        var editor = new PpNumericEditor
        {
            Theme = FindTheme("Pp.Theme.NumericEditor.Default")
        };
        row.Content = editor;

        // TwoWay sends edits back to the item's Value, while Minimum and Maximum only flow in.
        editor.Bind(PpNumericEditor.ValueProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
        editor.Bind(PpNumericEditor.MinimumProperty, new Binding("Minimum"));
        editor.Bind(PpNumericEditor.MaximumProperty, new Binding("Maximum"));
        // Precision and step are fixed here for every numeric parameter, not bound.
        editor.DecimalPlaces = 4;
        editor.DisplayDecimalPlaces = 4;
        editor.Step = 0.01;
        // Reports text that is typed but not yet committed to Value.
        editor.UncommittedTextChanged += Number_OnDraftChanged;
        editor.Bind(PpTextField.InputAutomationIdProperty, new Binding("InputAutomationId"));
        editor.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        // The label doubles as the accessible name, so assistive tools announce the row's visible
        // text.
        editor.Bind(AutomationProperties.NameProperty, new Binding("Label"));

        return row;
    });

    private IDataTemplate CreateToggleParameterTemplate() => new FuncDataTemplate<object>((_, _) =>
    {
        var checkBox = new PpCheckBox
        {
            Theme = FindTheme("Pp.Theme.CheckBox.Default")
        };
        checkBox.Bind(PpCheckBox.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
        checkBox.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        checkBox.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

        var text = new TextBlock
        {
            Theme = FindTheme("Pp.TextTheme.Body")
        };
        checkBox.Content = text;
        text.Bind(TextBlock.TextProperty, new Binding("Label"));
        // Long labels wrap onto extra lines when width is limited.
        text.TextWrapping = TextWrapping.Wrap;

        return checkBox;
    });
}
