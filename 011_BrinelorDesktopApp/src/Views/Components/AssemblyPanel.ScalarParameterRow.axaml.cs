/*
 * Builds, in code, the controls for assembly panel rows: a scalar parameter row with a numeric
 * editor, wrapped hint and note text, a plain name label and a section header. Each builder
 * creates its controls, applies a ControlTheme looked up by resource key, and binds properties by
 * path to whatever DataContext the control later gets, so the bound items must expose those
 * property names. The numeric editor's edit events go to the class's Step_BeginEdit,
 * StepNumber_Commit and Number_UncommittedTextChanged handlers.
 */
namespace Brinelor.Desktop.App.Views.Components
{
    using Avalonia.Automation;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Media;
    using Avalonia.Styling;
    using Brinelor.Desktop.App.Controls;

    public partial class AssemblyPanel : UserControl
    {
        /// <summary>
        /// Returns null when the key is not found or the resource is not a ControlTheme, so a
        /// missing key leaves the control's Theme unset rather than throwing.
        /// </summary>
        private ControlTheme? FindTheme(string key) => this.FindResource(key) as ControlTheme;

        private Control BuildScalarParameterRow()
        {
            var row = new PropertyEditorRow
            {
                Theme = FindTheme("Pp.Theme.PropertyEditorRow.CadScalar"),
            };
            row.Bind(PropertyEditorRow.LabelProperty, new Binding("Label"));
            row.Bind(PropertyEditorRow.UnitProperty, new Binding("Unit"));

            var editor = new PpNumericEditor();
            row.Content = editor;
            editor.Theme = FindTheme("Pp.Theme.NumericEditor.Default");
            // TwoWay sends the committed number back to the item's Value; input is limited to
            // -1e6..1e6 with three decimals both stored and shown.
            editor.Bind(PpNumericEditor.ValueProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
            editor.Minimum = -1e6;
            editor.Maximum = 1e6;
            editor.DecimalPlaces = 3;
            editor.DisplayDecimalPlaces = 3;
            editor.BeginEdit += Step_BeginEdit;
            editor.CommitEdit += StepNumber_Commit;
            editor.UncommittedTextChanged += Number_UncommittedTextChanged;
            // Label serves both as the row's visible text and as the editor's accessible name.
            editor.Bind(AutomationProperties.NameProperty, new Binding("Label"));
            editor.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
            editor.Bind(PpTextField.InputAutomationIdProperty, new Binding("InputAutomationId"));
            return row;
        }

        private Control BuildHintText()
        {
            var text = new TextBlock
            {
                Theme = FindTheme("Pp.TextTheme.DesignHelp"),
            };
            text.Bind(TextBlock.TextProperty, new Binding("Hint"));
            text.TextWrapping = TextWrapping.Wrap;
            return text;
        }

        private Control BuildNoteText()
        {
            var text = new TextBlock
            {
                Theme = FindTheme("Pp.TextTheme.DesignHelp"),
            };
            text.Bind(TextBlock.TextProperty, new Binding("Note"));
            text.TextWrapping = TextWrapping.Wrap;
            return text;
        }

        private Control BuildNameText()
        {
            var text = new TextBlock();
            // Unlike the other text builders, it applies no theme and no wrapping.
            text.Bind(TextBlock.TextProperty, new Binding("Name"));
            return text;
        }

        private Control BuildSectionHeader()
        {
            var panel = new StackPanel();
            // Bound to the resource observable rather than read once, so the spacing follows later
            // changes to that resource.
            panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.4"));
            panel.Bind(PpToolTip.TipProperty, new Binding("ToolTip"));
            panel.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

            var title = new TextBlock();
            panel.Children.Add(title);
            title.Theme = FindTheme("Pp.TextTheme.DesignSection");
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.TextWrapping = TextWrapping.Wrap;

            var description = new TextBlock();
            panel.Children.Add(description);
            description.Theme = FindTheme("Pp.TextTheme.DesignHelp");
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.TextWrapping = TextWrapping.Wrap;
            // Hides the description when HasDescription is false, so it takes no room in the
            // stack.
            description.Bind(IsVisibleProperty, new Binding("HasDescription"));
            return panel;
        }
    }
}
