/*
 * Builds the controls for one tool parameter: a labelled numeric editor row, a checkbox and two
 * help text blocks stacked in one panel, all bound by path to the panel's data context. A static
 * refresh callback, set through SetImmediateUiRefresh, runs after each commit that
 * RunBrepCommitOutsideGridLayout hands to PpCommitDispatcher. While that callback is null, the
 * commit still runs and the refresh step is skipped.
 */
using System;
using System.Threading;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Components;

public sealed partial class BrepToolPanel : UserControl
{
    /// <summary>
    /// Static, so it is shared by every panel instance, and replacing it affects all of them.
    /// </summary>
    private static Action? _immediateUiRefresh;

    /// <summary>
    /// Passing null clears the callback.
    /// </summary>
    public static void SetImmediateUiRefresh(Action? refresh) => _immediateUiRefresh = refresh;

    private static void RunBrepCommitOutsideGridLayout(Action apply)
    {
        // Wraps the commit so the refresh runs in the same dispatched call, after apply returns;
        // if apply throws, the refresh is not reached.
        void Full()
        {
            apply();
            _immediateUiRefresh?.Invoke();
        }

        // CancellationToken.None means the caller never cancels this dispatch.
        PpCommitDispatcher.InvokeOnUiThreadWithinDataGridPreparePass(Full, CancellationToken.None);
    }

    internal Control BuildParameterRow()
    {
        var panel = new StackPanel();

        // The row is the panel's first child, and its visibility follows ShowNumber, so hiding it
        // also hides the numeric editor inside it.
        var row = new PropertyEditorRow();
        panel.Children.Add(row);
        row.Theme = this.FindResource("Pp.Theme.PropertyEditorRow.CadScalar") as ControlTheme;
        row.Bind(PropertyEditorRow.LabelProperty, new Binding("Label"));
        row.Bind(PropertyEditorRow.UnitProperty, new Binding("Unit"));
        row.Bind(Visual.IsVisibleProperty, new Binding("ShowNumber"));

        var number = new PpNumericEditor();
        row.Content = number;
        number.Theme = this.FindResource("Pp.Theme.NumericEditor.Default") as ControlTheme;
        // Only Value is two-way, so edits in the editor write back to the data context, while the
        // limits, precision and step are only read from it.
        number.Bind(PpNumericEditor.ValueProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
        number.Bind(PpNumericEditor.MinimumProperty, new Binding("Minimum"));
        number.Bind(PpNumericEditor.MaximumProperty, new Binding("Maximum"));
        number.Bind(PpNumericEditor.DecimalPlacesProperty, new Binding("DecimalPlaces"));
        // Both the stored and the displayed precision read the same DecimalPlaces path, so they
        // always match.
        number.Bind(PpNumericEditor.DisplayDecimalPlacesProperty, new Binding("DecimalPlaces"));
        number.Bind(PpNumericEditor.StepProperty, new Binding("Step"));
        // Unlike the other settings, this handler is attached directly rather than through a
        // binding.
        number.UncommittedTextChanged += Number_OnDraftChanged;
        number.Bind(PpTextField.InputAutomationIdProperty, new Binding("InputAutomationId"));
        number.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        number.Bind(AutomationProperties.NameProperty, new Binding("Label"));

        // The checkbox reuses Label for its content and accessible name, and InputAutomationId as
        // its automation id, so one item can drive either the number or the toggle.
        var toggle = new PpCheckBox();
        panel.Children.Add(toggle);
        toggle.Theme = this.FindResource("Pp.Theme.CheckBox.Default") as ControlTheme;
        toggle.Bind(Visual.IsVisibleProperty, new Binding("ShowToggle"));
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
        toggle.Bind(ContentControl.ContentProperty, new Binding("Label"));
        toggle.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        toggle.Bind(AutomationProperties.AutomationIdProperty, new Binding("InputAutomationId"));

        // Help and hint share one builder and differ only in their binding paths.
        panel.Children.Add(BuildHelpText("HasHelp", "HelpText", "HelpAutomationId"));
        panel.Children.Add(BuildHelpText("HasHint", "HintText", "HintAutomationId"));

        return panel;
    }

    private TextBlock BuildHelpText(string visiblePath, string textPath, string automationIdPath)
    {
        var text = new TextBlock();
        text.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        text.Theme = this.FindResource("Pp.TextTheme.DesignHelp") as ControlTheme;
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        // Wrapping lets long help text grow in height instead of staying on one line.
        text.TextWrapping = TextWrapping.Wrap;
        text.Bind(AutomationProperties.NameProperty, new Binding(textPath));
        text.Bind(AutomationProperties.AutomationIdProperty, new Binding(automationIdPath));
        return text;
    }
}
