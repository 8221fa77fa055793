/*
 * Builds in code the visual tree for one assembly step: a bordered stack with a header of two
 * buttons, two summary lines, and a details panel shown only while the step is expanded. Every
 * displayed value is a binding on the row's data context, so one tree serves whichever step object
 * is assigned to it. Resource-backed sizes and spacing go through BindResource, and themes are
 * resolved by key. Input events are routed to the panel's handlers, and the numeric fields list
 * reuses BuildScalarParameterRow as its item template.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Components;

public partial class AssemblyPanel : UserControl
{
    /// <summary>
    /// Direct plus Bubble lets a handler fire for events raised on the control itself and for
    /// events bubbling up from its inner parts; the tunnel phase is left out.
    /// </summary>
    private const RoutingStrategies StepRowRouting = RoutingStrategies.Direct | RoutingStrategies.Bubble;

    /// <summary>
    /// The service provider is used only to evaluate the localized label for the details button.
    /// The border, tagged "StepRow", is the root that is returned.
    /// </summary>
    private Control BuildStepRow(IServiceProvider serviceProvider)
    {
        var border = new Border { Tag = "StepRow" };
        // Binding to the resource observable, instead of reading the value once, lets the padding
        // follow later resource changes.
        BindResource(border, Decorator.PaddingProperty, "Pp.Thickness.Inset2");
        border.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

        var rowPanel = new StackPanel();
        border.Child = rowPanel;
        BindResource(rowPanel, StackPanel.SpacingProperty, "Pp.Space.4");

        // The Auto column sizes to the order button and the Star column gives all remaining width
        // to the expand button.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            }
        };
        rowPanel.Children.Add(header);
        BindResource(header, Grid.ColumnSpacingProperty, "Pp.Space.4");

        var nameButton = new PpButton();
        header.Children.Add(nameButton);
        nameButton.Theme = FindTheme("Pp.Theme.Button.AssemblyInline");
        nameButton.Bind(ContentControl.ContentProperty, new Binding("OrderText"));
        // The order button shows OrderText, but its tooltip and accessible name come from
        // DragLabel, and it forwards its key presses to the drag handler.
        nameButton.AddHandler(InputElement.KeyDownEvent, StepDrag_KeyDown, StepRowRouting);
        nameButton.Bind(PpToolTip.TipProperty, new Binding("DragLabel"));
        nameButton.Bind(AutomationProperties.NameProperty, new Binding("DragLabel"));
        nameButton.Bind(AutomationProperties.AutomationIdProperty, new Binding("DragAutomationId"));

        var expandButton = new PpButton();
        header.Children.Add(expandButton);
        Grid.SetColumn(expandButton, 1);
        expandButton.Theme = FindTheme("Pp.Theme.Button.DesignTreeRow");
        // Marks the row's expand button as selected while this step is the current playback step.
        expandButton.Bind(PpButton.IsSelectedProperty, new Binding("IsPlaybackCurrent"));
        expandButton.AddHandler(PpButton.ClickEvent, new EventHandler<RoutedEventArgs>(StepExpand_Click), StepRowRouting);
        expandButton.Bind(PpToolTip.TipProperty, new Binding("Name"));
        expandButton.Bind(AutomationProperties.NameProperty, new Binding("Name"));
        // The StringFormat suffix keeps the expand button's automation id distinct from the row
        // border's, which binds the same AutomationId without a suffix.
        expandButton.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId") { StringFormat = "{0}.Expand" });

        // Star then Auto keeps the chevrons at the right edge, while the title takes the rest of
        // the width and trims with an ellipsis when it is too long.
        var expandContent = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        expandButton.Content = expandContent;
        BindResource(expandContent, Grid.ColumnSpacingProperty, "Pp.Space.4");

        var titleText = new TextBlock();
        expandContent.Children.Add(titleText);
        titleText.Theme = FindTheme("Pp.TextTheme.DesignSection");
        titleText.Bind(TextBlock.TextProperty, new Binding("Name"));
        titleText.TextTrimming = TextTrimming.CharacterEllipsis;
        titleText.VerticalAlignment = VerticalAlignment.Center;

        // Both chevrons sit in column 1 and bind to opposite values of IsExpanded, so exactly
        // one is visible at a time. The "!" prefix negates the bound value.
        expandContent.Children.Add(CreateChevron("Pp.Icon.Action.ChevronDown", "IsExpanded"));
        expandContent.Children.Add(CreateChevron("Pp.Icon.Action.ChevronRight", "!IsExpanded"));

        // Both summaries sit outside detailsPanel, so they stay visible while the step is
        // collapsed.
        rowPanel.Children.Add(CreateSummary("MotionSummary"));
        rowPanel.Children.Add(CreateSummary("TargetSummary"));

        var detailsPanel = new StackPanel();
        rowPanel.Children.Add(detailsPanel);
        // Only this panel follows IsExpanded, so collapsing hides the name field, the numeric
        // fields, the duration and the details button together.
        detailsPanel.Bind(IsVisibleProperty, new Binding("IsExpanded"));
        BindResource(detailsPanel, StackPanel.SpacingProperty, "Pp.Space.4");

        var nameField = new PpTextField();
        detailsPanel.Children.Add(nameField);
        nameField.Theme = FindTheme("Pp.Theme.TextField.Design");
        // TwoWay writes typed renames back to Name. The title text and the expand
        // button's tooltip bind to the same path, so they update as the user types.
        nameField.Bind(PpTextField.TextProperty, new Binding("Name") { Mode = BindingMode.TwoWay });
        nameField.AddHandler(InputElement.GotFocusEvent, Step_GotFocus, StepRowRouting);
        nameField.AddHandler(InputElement.KeyUpEvent, StepName_KeyUp, StepRowRouting);
        nameField.Bind(AutomationProperties.NameProperty, new Binding("NameLabel"));
        nameField.Bind(AutomationProperties.AutomationIdProperty, new Binding("NameAutomationId"));
        nameField.Bind(PpTextField.InputAutomationIdProperty, new Binding("NameInputAutomationId"));

        var numberFields = new ItemsControl();
        detailsPanel.Children.Add(numberFields);
        numberFields.Bind(ItemsControl.ItemsSourceProperty, new Binding("Fields"));
        // The template ignores both of its arguments and builds a fresh row for each
        // AssemblyNumberField; the ItemsControl supplies that item as the row's data context.
        numberFields.ItemTemplate = new FuncDataTemplate<AssemblyNumberField>((_, _) => BuildScalarParameterRow());

        // Duration is edited here, apart from the Fields collection, with its label and unit taken
        // from the Duration object.
        var numberRow = new PropertyEditorRow();
        detailsPanel.Children.Add(numberRow);
        numberRow.Theme = FindTheme("Pp.Theme.PropertyEditorRow.CadScalar");
        numberRow.Bind(PropertyEditorRow.LabelProperty, new Binding("Duration.Label"));
        numberRow.Bind(PropertyEditorRow.UnitProperty, new Binding("Duration.Unit"));

        var numberEditor = new PpNumericEditor();
        numberRow.Content = numberEditor;
        // The editor is set to step by 0.1 between 0.01 and 3600, keeping three decimal places
        // both internally and on display.
        numberEditor.Step = 0.1;
        numberEditor.Theme = FindTheme("Pp.Theme.NumericEditor.Default");
        numberEditor.Bind(PpNumericEditor.ValueProperty, new Binding("Duration.Value") { Mode = BindingMode.TwoWay });
        numberEditor.Minimum = 0.01;
        numberEditor.Maximum = 3600;
        numberEditor.DecimalPlaces = 3;
        numberEditor.DisplayDecimalPlaces = 3;
        // The three editor events are attached with +=, so they stay attached for as long as this
        // editor exists.
        numberEditor.BeginEdit += Step_BeginEdit;
        numberEditor.CommitEdit += StepNumber_Commit;
        numberEditor.UncommittedTextChanged += Number_UncommittedTextChanged;
        numberEditor.Bind(AutomationProperties.NameProperty, new Binding("Duration.Label"));
        numberEditor.Bind(AutomationProperties.AutomationIdProperty, new Binding("Duration.AutomationId"));
        numberEditor.Bind(PpTextField.InputAutomationIdProperty, new Binding("Duration.InputAutomationId"));

        var detailsButton = new PpButton();
        detailsPanel.Children.Add(detailsButton);
        detailsButton.Theme = FindTheme("Pp.Theme.Button.DesignGhost");
        // ProvideValue may return either a binding or a plain value, so SetOrBind handles both.
        // The key is evaluated again for the accessible name so that property gets its own result.
        SetOrBind(detailsButton, ContentControl.ContentProperty, new LocExtension("Design.Assembly.Compact.Details").ProvideValue(serviceProvider));
        detailsButton.AddHandler(PpButton.ClickEvent, new EventHandler<RoutedEventArgs>(StepDetails_Click), StepRowRouting);
        SetOrBind(detailsButton, AutomationProperties.NameProperty, new LocExtension("Design.Assembly.Compact.Details").ProvideValue(serviceProvider));
        detailsButton.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId") { StringFormat = "{0}.Details" });

        return border;
    }

    /// <summary>
    /// Places the icon in column 1 of the expand content and shows it only while the bound path is
    /// true.
    /// </summary>
    private static PpIcon CreateChevron(string iconKey, string visibilityPath)
    {
        var icon = new PpIcon();
        Grid.SetColumn(icon, 1);
        BindResource(icon, SvgIcon.SourceProperty, iconKey);
        BindResource(icon, WidthProperty, "Pp.Icon.SM");
        BindResource(icon, HeightProperty, "Pp.Icon.SM");
        icon.Bind(IsVisibleProperty, new Binding(visibilityPath));
        return icon;
    }

    /// <summary>
    /// Text and tooltip bind to the same path, so text cut off by the ellipsis can still be read in
    /// full from the tooltip.
    /// </summary>
    private TextBlock CreateSummary(string path)
    {
        var summary = new TextBlock();
        summary.Theme = FindTheme("Pp.TextTheme.DesignHelp");
        summary.Bind(TextBlock.TextProperty, new Binding(path));
        summary.TextTrimming = TextTrimming.CharacterEllipsis;
        summary.Bind(PpToolTip.TipProperty, new Binding(path));
        return summary;
    }

    /// <summary>
    /// GetResourceObservable resolves the key from the target's place in the tree and emits a new
    /// value whenever that resource changes.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// A BindingBase value is attached as a live binding. Any other value, including null, is set
    /// directly.
    /// </summary>
    private static void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
