/*
 * Builds, in code, the editor for a single template parameter. Every control is bound to
 * properties of the current data context. The stack holds one editor for each kind: a numeric row,
 * a text field, a choice box, a toggle, and three file-picker sections. Each editor is shown only
 * when its flag (IsNumeric, IsText, IsChoice, IsBoolean, IsImage, IsSvg, IsModelFile) is true.
 * Themes, spacing and brushes are looked up by resource key through small helpers, and button
 * captions go through localization keys.
 */
namespace Brinelor.Desktop.App.Views.Pages;

using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Tasarım sayfası.
/// </summary>
public sealed partial class DesignPage : ContentPage
{
    /// <summary>
    /// Returns a new tree on each call, so every call binds to whatever data context the returned
    /// control ends up with.
    /// </summary>
    private Control BuildTemplateParameterEditor()
    {
        var root = new StackPanel();
        BindResource(root, StackPanel.SpacingProperty, "Pp.Space.4");
        // Hides the whole editor through the parameter's own IsVisible, on top of the per-kind
        // flags below.
        root.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

        var numericRow = new PropertyEditorRow();
        root.Children.Add(numericRow);
        ApplyTheme(numericRow, "Pp.Theme.PropertyEditorRow.CadScalar");
        numericRow.Bind(PropertyEditorRow.LabelProperty, new Binding("Label"));
        numericRow.Bind(PropertyEditorRow.UnitProperty, new Binding("Unit"));
        numericRow.Bind(Visual.IsVisibleProperty, new Binding("IsNumeric"));
        var numericEditor = new PpNumericEditor();
        numericRow.Content = numericEditor;
        numericEditor.Bind(PpNumericEditor.StepProperty, new Binding("Step"));
        // Set directly rather than bound, so every numeric template parameter gets scalar restore
        // behaviour whatever the data context holds.
        numericEditor.RestoreCapability = NumericRestoreCapability.Scalar;
        ApplyTheme(numericEditor, "Pp.Theme.NumericEditor.Default");
        numericEditor.Bind(PpNumericEditor.ValueProperty, new Binding("Value"));
        numericEditor.Bind(PpNumericEditor.MinimumProperty, new Binding("Minimum"));
        numericEditor.Bind(PpNumericEditor.MaximumProperty, new Binding("Maximum"));
        numericEditor.Bind(PpNumericEditor.DecimalPlacesProperty, new Binding("DecimalPlaces"));
        // Forwards edits that have not yet been committed to the page, so the page can see input
        // while it is still a draft rather than only after Value updates.
        numericEditor.UncommittedTextChanged += TemplateNumeric_OnDraftChanged;
        // Each editor gets the same accessible name and automation id paths, so the label text
        // doubles as the screen-reader name.
        numericEditor.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        numericEditor.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

        var textField = new PpTextField();
        root.Children.Add(textField);
        ApplyTheme(textField, "Pp.Theme.TextField.Design");
        textField.Bind(PpTextField.TextProperty, new Binding("TextValue"));
        textField.Bind(PpTextField.LabelProperty, new Binding("Label"));
        textField.Bind(Visual.IsVisibleProperty, new Binding("IsText"));
        textField.Bind(PpTextField.InputAutomationIdProperty, new Binding("InputAutomationId"));
        textField.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        textField.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

        var choiceRow = new PropertyEditorRow();
        root.Children.Add(choiceRow);
        ApplyTheme(choiceRow, "Pp.Theme.PropertyEditorRow.Stacked");
        choiceRow.Bind(PropertyEditorRow.LabelProperty, new Binding("Label"));
        choiceRow.Bind(Visual.IsVisibleProperty, new Binding("IsChoice"));
        var selectBox = new PpSelectBox();
        choiceRow.Content = selectBox;
        ApplyTheme(selectBox, "Pp.Theme.SelectBox.Design");
        selectBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        selectBox.DisplayMemberBinding = new Binding("DisplayName");
        selectBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedOption"));
        selectBox.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        selectBox.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

        var toggleGrid = new Grid();
        root.Children.Add(toggleGrid);
        // The label takes the star column and the toggle the Auto column, which pushes the toggle
        // to the right edge.
        toggleGrid.ColumnDefinitions = new ColumnDefinitions("*,Auto");
        toggleGrid.Bind(Visual.IsVisibleProperty, new Binding("IsBoolean"));
        toggleGrid.Children.Add(CreateBodyLabel());
        var toggle = new PpToggle();
        toggleGrid.Children.Add(toggle);
        Grid.SetColumn(toggle, 1);
        ApplyTheme(toggle, "Pp.Theme.Toggle.Default");
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("BoolValue"));
        toggle.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        toggle.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

        // The three file sections differ only in their flag, caption key, accessible-name key,
        // automation-id path and click handler; CreateFileSection builds the shared layout.
        root.Children.Add(CreateFileSection(
            "IsImage",
            "Common.SelectImage",
            "Design.SelectTemplateImage",
            "SelectImageAutomationId",
            SelectDesignTemplateImage_OnClick));

        root.Children.Add(CreateFileSection(
            "IsSvg",
            "Design.SelectSvgOutline",
            "Design.SelectTemplateSvg",
            "SelectSvgAutomationId",
            SelectDesignTemplateSvg_OnClick));

        root.Children.Add(CreateFileSection(
            "IsModelFile",
            "Design.SelectModelFile",
            "Design.SelectOnlineModelFile",
            "SelectFileAutomationId",
            SelectDesignTemplateFile_OnClick));

        var partSelections = new ItemsControl();
        root.Children.Add(partSelections);
        partSelections.Bind(ItemsControl.ItemsSourceProperty, new Binding("PartSelectionGroups"));
        partSelections.Bind(Visual.IsVisibleProperty, new Binding("HasPartSelectionGroups"));
        partSelections.ItemsPanel = new FuncTemplate<Panel>(BuildPartSelectionItemsPanel);
        // The template ignores its data and name-scope arguments and builds a fresh item each
        // time; each generated item gets its group as data context, so the paths inside resolve
        // against that group.
        partSelections.ItemTemplate = new FuncDataTemplate<TemplatePartSelectionGroupViewModel>((_, _) => BuildPartSelectionGroupItem());

        // Unlike the file sections' help text, this hint has its own visibility flag,
        // HasPartSelectionHint.
        root.Children.Add(CreateHelpText("PartSelectionHint", "HasPartSelectionHint"));

        return root;
    }

    /// <summary>
    /// For example, the image section binds its visibility to IsImage, takes its caption from the
    /// Common.SelectImage key, and takes its automation id from the SelectImageAutomationId path.
    /// </summary>
    private StackPanel CreateFileSection(
        string visibilityPath,
        string contentKey,
        string automationNameKey,
        string automationIdPath,
        EventHandler<RoutedEventArgs> onClick)
    {
        var section = new StackPanel();
        BindResource(section, StackPanel.SpacingProperty, "Pp.Space.4");
        section.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        section.Children.Add(CreateBodyLabel());

        var button = new PpButton();
        section.Children.Add(button);
        ApplyTheme(button, "Pp.Theme.Button.DesignSoft");
        button.Click += onClick;
        SetLocalized(button, ContentControl.ContentProperty, contentKey);
        SetLocalized(button, AutomationProperties.NameProperty, automationNameKey);
        button.Bind(AutomationProperties.AutomationIdProperty, new Binding(automationIdPath));

        // No visibility path is passed, so the help text shows whenever its section does, even
        // when HelpText is empty.
        section.Children.Add(CreateHelpText("HelpText", null));
        return section;
    }

    /// <summary>
    /// Shared by the toggle row and the file sections; it shows the bound Label in the body text
    /// theme.
    /// </summary>
    private TextBlock CreateBodyLabel()
    {
        var label = new TextBlock();
        ApplyTheme(label, "Pp.TextTheme.Body");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        return label;
    }

    /// <summary>
    /// When visibilityPath is null, the text block keeps its default visibility and no IsVisible
    /// binding is made.
    /// </summary>
    private TextBlock CreateHelpText(string textPath, string? visibilityPath)
    {
        var help = new TextBlock();
        ApplyTheme(help, "Pp.TextTheme.DesignHelp");
        help.Bind(TextBlock.TextProperty, new Binding(textPath));
        if (visibilityPath is not null)
        {
            help.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        }

        // The brush is bound to the resource rather than read once, so the colour follows later
        // changes to the resource the element resolves.
        BindResource(help, TextBlock.ForegroundProperty, "Pp.Brush.Text.Secondary");
        help.TextWrapping = TextWrapping.Wrap;
        return help;
    }

    /// <summary>
    /// The lookup starts from the page rather than the new element, so it works before the element
    /// is added to the tree. If the key is missing or is not a ControlTheme, the element silently
    /// keeps its current theme.
    /// </summary>
    private void ApplyTheme(StyledElement element, string key)
    {
        if (this.FindResource(key) is ControlTheme theme)
        {
            element.Theme = theme;
        }
    }

    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        // Binding to the resource observable makes the property track the resource as resolved
        // from the target, so the value changes if that resource changes.
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// The localization extension may return either a binding or a plain value, and the two
    /// branches below handle each case.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new LocExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
        {
            // A binding result is attached, so the property follows whatever the binding produces.
            target.Bind(property, binding);
        }
        else
        {
            // Any other result, including null, is stored once as a fixed local value.
            target.SetValue(property, value);
        }
    }
}
