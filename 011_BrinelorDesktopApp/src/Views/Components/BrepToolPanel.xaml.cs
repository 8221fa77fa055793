/*
 * Code-behind for a tool panel whose behaviour depends on its DataContext being a
 * BrepToolPanelViewModel. When that context is installed, it rebuilds the advanced editing section
 * in code and marks the pattern-kind and library-category buttons that match the view model with
 * the "Active" style class. Each click handler reads the button's string Tag, writes it to the
 * view model and moves that group's highlight. Two fields remember the highlighted button in each
 * group so the class can be removed before a new one is marked. The factory helpers bind controls
 * by property-name strings, which resolve against the DataContext that the added controls inherit
 * from the panel.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels.Support;
using Brinelor.Desktop.Content;

namespace Brinelor.Desktop.App.Views.Components;

public sealed partial class BrepToolPanel : UserControl
{
    /// <summary>
    /// The pattern-kind button that currently carries the "Active" class, or null when none does;
    /// the next update removes the class from it before searching again.
    /// </summary>
    private Button? _activePatternKindButton;
    /// <summary>
    /// Same role as the field above, for the library-category buttons.
    /// </summary>
    private Button? _activeLibraryCategoryButton;

    private void OnDataContextInstalled(object? sender, EventArgs e)
    {
        // A null DataContext or one of another type leaves the panel untouched, with no rebuild
        // and no highlight.
        if (DataContext is not BrepToolPanelViewModel viewModel)
        {
            return;
        }

        // The rebuild clears the host first, so installing a new view model replaces the advanced
        // rows rather than adding a second set.
        RebuildAdvancedPanel(viewModel);
        UpdateActivePatternKindButton(viewModel.PatternKind);
        UpdateActiveLibraryCategoryButton(viewModel.LibraryCategoryFilter);
    }

    private void OnPatternKindClick(object? sender, RoutedEventArgs e)
    {
        // Only Buttons whose Tag is a string are handled; any other sender, or a missing view
        // model, makes the click do nothing.
        if (sender is Button { Tag: string tag } && DataContext is BrepToolPanelViewModel viewModel)
        {
            viewModel.PatternKind = tag;
            // The highlight uses the clicked tag directly and does not read the value back from
            // the view model.
            UpdateActivePatternKindButton(tag);
        }
    }

    private void OnLibraryCategoryClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string tag } && DataContext is BrepToolPanelViewModel viewModel)
        {
            viewModel.LibraryCategoryFilter = tag;
            UpdateActiveLibraryCategoryButton(tag);
        }
    }

    /// <summary>
    /// Scans only the direct children of PatternKindHost and compares each Tag to the kind with
    /// ordinary string equality. If two buttons share a tag, only the first is marked; if none
    /// matches, no button is marked.
    /// </summary>
    private void UpdateActivePatternKindButton(string kind)
    {
        // The old highlight is cleared before the host lookup, so if the host cannot be found the
        // group ends up with no active button.
        if (_activePatternKindButton is not null)
        {
            _activePatternKindButton.Classes.Remove("Active");
            _activePatternKindButton = null;
        }

        var patternKindHost = this.FindControl<StackPanel>("PatternKindHost");
        if (patternKindHost is null)
        {
            return;
        }

        foreach (var child in patternKindHost.Children)
        {
            if (child is Button { Tag: string tag } button && tag == kind)
            {
                button.Classes.Add("Active");
                _activePatternKindButton = button;
                break;
            }
        }
    }

    /// <summary>
    /// Mirrors the pattern-kind update for the WrapPanel of category buttons: the previous
    /// highlight is cleared, then the first child whose Tag equals the category gets "Active".
    /// </summary>
    private void UpdateActiveLibraryCategoryButton(string category)
    {
        if (_activeLibraryCategoryButton is not null)
        {
            _activeLibraryCategoryButton.Classes.Remove("Active");
            _activeLibraryCategoryButton = null;
        }

        var libraryCategoryHost = this.FindControl<WrapPanel>("LibraryCategoryHost");
        if (libraryCategoryHost is null)
        {
            return;
        }

        foreach (var child in libraryCategoryHost.Children)
        {
            if (child is Button { Tag: string tag } button && tag == category)
            {
                button.Classes.Add("Active");
                _activeLibraryCategoryButton = button;
                break;
            }
        }
    }

    /// <summary>
    /// Builds a three-column row: a 76-pixel label, a stretching number box and a 40-pixel unit
    /// caption. For example, CreateNumberRow("Width", "ExtrudeAmount") shows "Width", a box bound
    /// to ExtrudeAmount, and "mm" because no unit was given.
    /// </summary>
    private Control CreateNumberRow(string label, string propertyName, string? unit = null)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(76, GridUnitType.Pixel),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(40, GridUnitType.Pixel),
            },
            ColumnSpacing = 8,
        };

        var labelText = new TextBlock
        {
            Text = label,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            FontSize = 12,
        };

        var valueText = new TextBlock
        {
            [Grid.ColumnProperty] = 2,
            Text = unit ?? "mm",
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            FontSize = 12,
            Opacity = 0.6,
        };

        // The box is clamped to the range -5000 to 5000, steps by 0.1 and shows three decimals, so
        // 1.2 is displayed as 1.200. The path in propertyName is resolved against the inherited
        // DataContext.
        var numberBox = new PpNumberBox
        {
            [Grid.ColumnProperty] = 1,
            Minimum = -5000,
            Maximum = 5000,
            Increment = 0.1,
            FormatString = "0.000",
            [!PpNumberBox.ValueProperty] = new Avalonia.Data.Binding(propertyName),
        };

        // Column placement comes from Grid.ColumnProperty, so the order in which children are
        // added does not affect layout. The label falls into column 0 by default.
        grid.Children.Add(labelText);
        grid.Children.Add(numberBox);
        grid.Children.Add(valueText);
        return grid;
    }

    /// <summary>
    /// Builds a check box whose checked state is bound two-way to propertyName. It is enabled only
    /// while the view model's IsInteractive is true. The label property supplies both the visible
    /// text and the automation name, so screen readers read the same words that are shown.
    /// </summary>
    private Control CreateCheckbox(string labelPropertyName, string propertyName, string automationIdPropertyName)
    {
        // If a theme resource is missing or is not a ControlTheme, the cast yields null and the
        // control keeps its default theme.
        var checkBox = new PpCheckBox
        {
            Theme = this.FindResource("Pp.Theme.CheckBox.Default") as ControlTheme,
            [!PpCheckBox.IsCheckedProperty] = new Avalonia.Data.Binding(propertyName)
            {
                Mode = Avalonia.Data.BindingMode.TwoWay,
            },
            [!PpCheckBox.IsEnabledProperty] = new Avalonia.Data.Binding(nameof(BrepToolPanelViewModel.IsInteractive)),
            [!AutomationProperties.NameProperty] = new Avalonia.Data.Binding(labelPropertyName),
            [!AutomationProperties.AutomationIdProperty] = new Avalonia.Data.Binding(automationIdPropertyName),
            Content = new TextBlock
            {
                Theme = this.FindResource("Pp.TextTheme.Body") as ControlTheme,
                [!TextBlock.TextProperty] = new Avalonia.Data.Binding(labelPropertyName),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            },
        };

        return checkBox;
    }

    /// <summary>
    /// Spacing is bound to the resource observable rather than read once. The value therefore
    /// follows the "Pp.Space.4" resource as seen from the stack's position in the tree, including
    /// after it is attached.
    /// </summary>
    private static StackPanel CreateSpacedStack()
    {
        var stack = new StackPanel();
        stack.Bind(StackPanel.SpacingProperty, stack.GetResourceObservable("Pp.Space.4"));
        return stack;
    }

    private Control CreateScopedComboBox(
        string propertyName,
        string globalActionName,
        string selectedActionName,
        string itemsProperty,
        string selectedItemProperty,
        double minWidth = 160)
    {
        return new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Vertical,
            Spacing = 6,
            Children =
            {
                new TextBlock
                {
                    // The caption shows the property name itself, not its value. The Boolean
                    // selector, for example, reads "ComboScope = BooleanScope".
                    Text = $"ComboScope = {propertyName}",
                    Opacity = 0.6,
                },
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Children =
                    {
                        new ComboBox
                        {
                            // Selecting an item writes to the source as soon as the property
                            // changes; the items come from the list named by itemsProperty.
                            MinWidth = minWidth,
                            [!ComboBox.ItemsSourceProperty] = new Avalonia.Data.Binding(itemsProperty),
                            [!ComboBox.SelectedItemProperty] = new Avalonia.Data.Binding(selectedItemProperty)
                            {
                                UpdateSourceTrigger = Avalonia.Data.UpdateSourceTrigger.PropertyChanged,
                            },
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Argument order differs from CreateScopedComboBox: callers pass the selected-item property
    /// second and the items property third, and this method reorders them when forwarding. Swapping
    /// them at a call site would bind the list to SelectedItem.
    /// </summary>
    private Control CreateComboModeSelector(
        string propertyName,
        string selectedItemProperty,
        string itemsProperty,
        string globalActionName,
        string selectedActionName,
        string displayLabel,
        double minWidth = 160)
    {
        return CreateScopedComboBox(propertyName, globalActionName, selectedActionName, itemsProperty, selectedItemProperty, minWidth);
    }

    /// <summary>
    /// Builds a titled vertical group with a count caption, then adds one advanced number row per
    /// (binding, label) pair. For example, three pairs produce "3 controls bound", one produces "1
    /// control bound" and none produces "No numeric controls". The group ends up with the pair
    /// count plus two children.
    /// </summary>
    private static StackPanel CreateParameterGroup(string title, params (string binding, string label)[] controls)
    {
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(new TextBlock { Text = title, Opacity = 0.7 });
        stack.Children.Add(new TextBlock
        {
            Text = controls.Length == 0
                ? "No numeric controls"
                : $"{controls.Length} {(controls.Length == 1 ? "control" : "controls")} bound",
            Opacity = 0.45,
            FontSize = 11,
        });
        foreach (var (binding, label) in controls)
        {
            stack.Children.Add(CreateAdvancedNumberRow(label, binding));
        }

        return stack;
    }

    /// <summary>
    /// Two-column variant of the number row: a 92-pixel label and a stretching box, with no unit
    /// column. It uses the same range, step and three-decimal format as CreateNumberRow.
    /// </summary>
    private static Control CreateAdvancedNumberRow(string label, string propertyName)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(92, GridUnitType.Pixel),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 8,
        };

        var numberBox = new PpNumberBox
        {
            [Grid.ColumnProperty] = 1,
            Minimum = -5000,
            Maximum = 5000,
            Increment = 0.1,
            FormatString = "0.000",
            [!PpNumberBox.ValueProperty] = new Avalonia.Data.Binding(propertyName),
        };

        var labelText = new TextBlock
        {
            Text = label,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            FontSize = 12,
        };

        grid.Children.Add(labelText);
        grid.Children.Add(numberBox);
        return grid;
    }

    /// <summary>
    /// Lays its row out horizontally with 8 pixels between items and 4 pixels above the row.
    /// </summary>
    private static Control CreateCompactActionRow(string? leftLabel, string? secondLabel, bool leftPrimary, bool secondPrimary)
    {
        return new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 4, 0, 0),
        };
    }

    /// <summary>
    /// Looks up AdvancedEditSectionHost and returns without changes if it is absent. Otherwise it
    /// refills the host section by section: each section adds a parameter group, its action rows
    /// and its selector.
    /// </summary>
    private void RebuildAdvancedPanel(BrepToolPanelViewModel viewModel)
    {
        var host = this.FindControl<StackPanel>("AdvancedEditSectionHost");
        if (host is null)
        {
            return;
        }

        host.Children.Clear();

        // All five selectors are built before anything is added. Their indices tie them to
        // sections: 0 Boolean, 1 subdivision, 2 extrude, 3 split and 4 cross-section. Reordering
        // this array moves each selector into a different section.
        var operationSelectors = new[]
        {
            CreateComboModeSelector(
                nameof(BrepToolPanelViewModel.BooleanScope),
                nameof(BrepToolPanelViewModel.SelectedBooleanOperationKind),
                nameof(BrepToolPanelViewModel.BooleanOperations),
                "Brep.Boolean.SetOperation",
                "Brep.Boolean.SetSelectedOperation",
                nameof(BrepToolPanelViewModel.BooleanScope),
                156),
            CreateComboModeSelector(
                nameof(BrepToolPanelViewModel.SubdivisionSmoothScope),
                nameof(BrepToolPanelViewModel.SelectedSubdivisionSmoothModeKind),
                nameof(BrepToolPanelViewModel.SubdivisionSmoothModes),
                "Brep.Subdivision.SetMode",
                "Brep.Subdivision.SetSelectedMode",
                nameof(BrepToolPanelViewModel.SubdivisionSmoothScope),
                156),
            CreateComboModeSelector(
                nameof(BrepToolPanelViewModel.ExtrudeScope),
                nameof(BrepToolPanelViewModel.SelectedExtrudeDirectionOptionKind),
                nameof(BrepToolPanelViewModel.ExtrudeDirectionOptions),
                "Brep.Extrude.SetDirection",
                "Brep.Extrude.SetSelectedDirection",
                nameof(BrepToolPanelViewModel.ExtrudeScope),
                156),
            CreateComboModeSelector(
                nameof(BrepToolPanelViewModel.SplitScope),
                nameof(BrepToolPanelViewModel.SelectedSplitMethodOptionKind),
                nameof(BrepToolPanelViewModel.SplitMethodOptions),
                "Brep.Split.SetMethod",
                "Brep.Split.SetSelectedMethod",
                nameof(BrepToolPanelViewModel.SplitScope),
                156),
            CreateComboModeSelector(
                nameof(BrepToolPanelViewModel.CrossSectionScope),
                nameof(BrepToolPanelViewModel.SelectedCrossSectionAxisKind),
                nameof(BrepToolPanelViewModel.CrossSectionAxisOptions),
                "Brep.CrossSection.SetAxis",
                "Brep.CrossSection.SetSelectedAxis",
                nameof(BrepToolPanelViewModel.CrossSectionScope),
                156),
        };

        host.Children.Add(CreateParameterGroup(
            "Boolean",
            (nameof(BrepToolPanelViewModel.OtherSolidDx), "Dx"),
            (nameof(BrepToolPanelViewModel.OtherSolidDy), "Dy"),
            (nameof(BrepToolPanelViewModel.OtherSolidDz), "Dz")));
        host.Children.Add(CreateAdvancedActionRow("Brep.Boolean.CreateSphere", null, "Sphere 10mm", false, false));
        host.Children.Add(operationSelectors[0]);
        // Six pairs are passed here, so the caption reads "6 controls bound". The labels
        // "Operation" and "Tolerance" each appear for more than one bound property.
        host.Children.Add(CreateParameterGroup(
            "Boolean scalar",
            (nameof(BrepToolPanelViewModel.BooleanOperationValue), "Operation"),
            (nameof(BrepToolPanelViewModel.BooleanToleranceValue), "Tolerance"),
            (nameof(BrepToolPanelViewModel.MorphologyOperationValue), "Operation"),
            (nameof(BrepToolPanelViewModel.MorphologyToleranceValue), "Tolerance"),
            (nameof(BrepToolPanelViewModel.MorphologyRadiusValue), "Radius"),
            (nameof(BrepToolPanelViewModel.SelfUnionToleranceValue), "Tolerance")));
        host.Children.Add(CreateCompactActionRow("A ∪ B", "A ∩ B", false, false));
        host.Children.Add(CreateCompactActionRow("A - B", "B - A", false, false));
        host.Children.Add(CreateCompactActionRow("A △ B", "Self won", false, false));
        host.Children.Add(CreateCompactActionRow(null, null, false, false));

        // Subdivision section: four numeric rows, the action rows, selector 1 and a
        // Laplacian/Taubin row.
        host.Children.Add(CreateParameterGroup(
            "Subdivision",
            (nameof(BrepToolPanelViewModel.SmoothIterations), "Iterations"),
            (nameof(BrepToolPanelViewModel.SmoothAlpha), "Alpha"),
            (nameof(BrepToolPanelViewModel.SmoothBeta), "Beta"),
            (nameof(BrepToolPanelViewModel.SmoothSeamTolerance), "Seam tolerance")));
        host.Children.Add(CreateAdvancedActionRow("Subdivision samples", "Split cube 1.2mm", false, true));
        host.Children.Add(operationSelectors[1]);
        host.Children.Add(CreateCompactActionRow("Laplacian", "Taubin", true, false));

        // Push/pull has a single numeric row, so its caption reads "1 control bound". Selector 2
        // is placed between its two action rows.
        host.Children.Add(CreateParameterGroup(
            "Push / pull",
            (nameof(BrepToolPanelViewModel.ExtrudeAmount), "Amount")));
        host.Children.Add(CreateAdvancedActionRow(null, "Row A/B/C", false, false));
        host.Children.Add(operationSelectors[2]);
        host.Children.Add(CreateAdvancedActionRow("Push", "Pull", false, false));

        // The split section places selector 3 after its status row and before the Split/Axis swap
        // row.
        host.Children.Add(CreateParameterGroup(
            "Split + cross-section",
            (nameof(BrepToolPanelViewModel.SplitCutPosition), "Cut position"),
            (nameof(BrepToolPanelViewModel.PlanarSplitClearance), "Clearance")));
        host.Children.Add(CreateAdvancedActionRow("Split result status", null, false, false));
        host.Children.Add(operationSelectors[3]);
        host.Children.Add(CreateAdvancedActionRow("Split", "Axis swap", false, false));

        // Cross-section closes the host with one numeric row, a status row and selector 4, so
        // selector 4 is always the last child added.
        host.Children.Add(CreateParameterGroup(
            "Cross-section",
            (nameof(BrepToolPanelViewModel.CrossSectionPosition), "Position")));
        host.Children.Add(CreateAdvancedActionRow("Cross-section status", null, false, false));
        host.Children.Add(operationSelectors[4]);
    }
}
