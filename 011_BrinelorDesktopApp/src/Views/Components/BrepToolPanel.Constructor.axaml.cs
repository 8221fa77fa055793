/*
 * Builds two data templates when the panel is constructed and stores them in its resources. Each
 * template turns a BrepNumberField into a labelled row that holds a numeric editor. The field's
 * Value is bound two-way so edits flow back to it. Label, unit and automation ids are display
 * bindings, and draft text changes go to Number_OnDraftChanged.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Components;

/// <summary>BREP numeric inputs.</summary>
public sealed partial class BrepToolPanel : UserControl
{
    public BrepToolPanel()
    {
        // The XAML loads first, so the resource entries written below replace any entries it
        // defined under the same keys.
        InitializeComponent();
        // Template for general numbers: the range of -10000 to 10000 and the four decimal places
        // are fixed here rather than taken from the field. The lambda runs for each field it
        // displays, so each field gets its own editor.
        Resources["Brep.Number.EditorTemplate"] = new FuncDataTemplate<BrepNumberField>((_, _) =>
        {
            // Themes are looked up from this control when the template builds an editor, not when
            // the template is registered.
            var editor = new PpNumericEditor
            {
                Theme = (ControlTheme?)this.FindResource("Pp.Theme.NumericEditor.Default"),
                [!PpNumericEditor.ValueProperty] = new Binding(nameof(BrepNumberField.Value)) { Mode = BindingMode.TwoWay },
                Minimum = -10000,
                Maximum = 10000,
                DecimalPlaces = 4,
                DisplayDecimalPlaces = 4,
                Step = 0.1,
                [!PpTextField.InputAutomationIdProperty] = new Binding(nameof(BrepNumberField.InputAutomationId)),
                [!AutomationProperties.AutomationIdProperty] = new Binding(nameof(BrepNumberField.AutomationId)),
                [!AutomationProperties.NameProperty] = new Binding(nameof(BrepNumberField.Label))
            };
            // Every new editor is subscribed, so each one reports its uncommitted text to the
            // panel's handler.
            editor.UncommittedTextChanged += Number_OnDraftChanged;
            return new PropertyEditorRow
            {
                Theme = (ControlTheme?)this.FindResource("Pp.Theme.PropertyEditorRow.CadScalar"),
                [!PropertyEditorRow.LabelProperty] = new Binding(nameof(BrepNumberField.Label)),
                [!PropertyEditorRow.UnitProperty] = new Binding(nameof(BrepNumberField.Unit)),
                Content = editor
            };
        });
        // Unlike the template above, range and precision are bound to the field, so each field
        // supplies its own limits. A single DecimalPlaces value drives both stored and displayed
        // precision.
        Resources["Brep.Integer.EditorTemplate"] = new FuncDataTemplate<BrepNumberField>((_, _) =>
        {
            var editor = new PpNumericEditor
            {
                Theme = (ControlTheme?)this.FindResource("Pp.Theme.NumericEditor.Default"),
                [!PpNumericEditor.ValueProperty] = new Binding(nameof(BrepNumberField.Value)) { Mode = BindingMode.TwoWay },
                [!PpNumericEditor.MinimumProperty] = new Binding(nameof(BrepNumberField.Minimum)),
                [!PpNumericEditor.MaximumProperty] = new Binding(nameof(BrepNumberField.Maximum)),
                [!PpNumericEditor.DecimalPlacesProperty] = new Binding(nameof(BrepNumberField.DecimalPlaces)),
                [!PpNumericEditor.DisplayDecimalPlacesProperty] = new Binding(nameof(BrepNumberField.DecimalPlaces)),
                Step = 0.1,
                [!PpTextField.InputAutomationIdProperty] = new Binding(nameof(BrepNumberField.InputAutomationId)),
                [!AutomationProperties.AutomationIdProperty] = new Binding(nameof(BrepNumberField.AutomationId)),
                [!AutomationProperties.NameProperty] = new Binding(nameof(BrepNumberField.Label))
            };
            editor.UncommittedTextChanged += Number_OnDraftChanged;
            return new PropertyEditorRow
            {
                Theme = (ControlTheme?)this.FindResource("Pp.Theme.PropertyEditorRow.CadScalar"),
                [!PropertyEditorRow.LabelProperty] = new Binding(nameof(BrepNumberField.Label)),
                [!PropertyEditorRow.UnitProperty] = new Binding(nameof(BrepNumberField.Unit)),
                Content = editor
            };
        });
    }
}
