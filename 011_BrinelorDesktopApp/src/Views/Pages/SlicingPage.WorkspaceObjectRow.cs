/*
 * Builds the controls of one workspace-object row, and a connector label, in code rather than
 * markup. The row is a three-column grid: a selection check box, a borderless button showing the
 * object's name and group, and a fixed-width right column with summary and overrides text. Data
 * bindings come from CreateBinding, which turns a list of property descriptors into a compiled
 * binding path. Markup-extension results go through SetOrBind, which binds when the provided value
 * is a binding and sets it directly otherwise. The same service provider is passed to every
 * ProvideValue call.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
namespace Brinelor.Desktop.App.Views.Pages
{
    public sealed partial class SlicingPage : ContentPage
    {
        private Grid BuildWorkspaceObjectRow(IServiceProvider serviceProvider)
        {
            // The Auto column fits the check box, the Star column gives the title button all the
            // remaining width, and the 142-pixel column keeps the status text aligned across rows;
            // zero MinWidth plus clipping lets the row shrink and clip instead of growing past its
            // container.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(0, GridUnitType.Auto),
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(142, GridUnitType.Pixel)
                },
                Margin = new Thickness(2, 4, 2, 4),
                ColumnSpacing = 7.0,
                MinWidth = 0.0,
                ClipToBounds = true
            };

            var selectionToggle = new PpCheckBox();
            row.Children.Add(selectionToggle);
            // A static resource lookup may produce either a plain value or a binding, so it goes
            // through SetOrBind rather than SetValue.
            SetOrBind(selectionToggle, StyledElement.ThemeProperty,
                new StaticResourceExtension("Pp.Theme.CheckBox.Default").ProvideValue(serviceProvider));
            Grid.SetColumn(selectionToggle, 0);
            // OneWay means the bound value drives the box but toggling it never writes back to the
            // source; the click handler below is left to act on the click.
            selectionToggle.Bind(ToggleButton.IsCheckedProperty,
                CreateBinding(serviceProvider, BindingMode.OneWay, XamlIlHelpers.cjbs()));
            // The primary button binds its Tag with the same path, so both controls in a row carry
            // the same Tag value.
            selectionToggle.Bind(Control.TagProperty,
                CreateBinding(serviceProvider, BindingMode.Default, XamlIlHelpers.cjbv()));
            // Registering for both Direct and Bubble routing lets the handler see clicks raised
            // directly on this control as well as ones bubbling up from its parts.
            selectionToggle.AddHandler(Button.ClickEvent, WorkspaceObjectSelectionCheckBox_OnClick,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);
            selectionToggle.VerticalAlignment = VerticalAlignment.Center;
            SetOrBind(selectionToggle, AutomationProperties.NameProperty,
                new LocExtension("Slice.SelectWorkspaceObject").ProvideValue(serviceProvider));
            // The automation id is a fixed string, so every row built here reports the same id.
            AutomationProperties.SetAutomationId(selectionToggle, "WorkspaceObjectSelectionToggle");

            var primarySelectButton = new PpButton();
            row.Children.Add(primarySelectButton);
            SetOrBind(primarySelectButton, StyledElement.ThemeProperty,
                new StaticResourceExtension("Pp.Theme.Button.Ghost").ProvideValue(serviceProvider));
            Grid.SetColumn(primarySelectButton, 1);
            primarySelectButton.Bind(Control.TagProperty,
                CreateBinding(serviceProvider, BindingMode.Default, XamlIlHelpers.cjbv()));
            primarySelectButton.AddHandler(PpButton.ClickEvent, WorkspaceObjectRow_OnClick,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // Zero border and padding together with stretched content let the title panel fill the
            // whole button area.
            primarySelectButton.Background = new ImmutableSolidColorBrush(16777215u);
            primarySelectButton.BorderThickness = new Thickness(0.0, 0.0, 0.0, 0.0);
            primarySelectButton.Padding = new Thickness(0.0, 0.0, 0.0, 0.0);
            primarySelectButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            primarySelectButton.MinWidth = 0.0;
            primarySelectButton.ClipToBounds = true;
            AutomationProperties.SetAutomationId(primarySelectButton, "WorkspaceObjectPrimarySelectButton");

            // Zero MinWidth and clipping let long titles be cut by the Star column instead of
            // widening it.
            var titlePanel = new StackPanel
            {
                Spacing = 1.0,
                MinWidth = 0.0,
                ClipToBounds = true
            };
            primarySelectButton.Content = titlePanel;

            var nameText = new TextBlock();
            titlePanel.Children.Add(nameText);
            nameText.Bind(TextBlock.TextProperty,
                CreateBinding(serviceProvider, BindingMode.Default, XamlIlHelpers.cjby()));
            nameText.FontWeight = FontWeight.SemiBold;
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;
            // The tooltip uses the same path as the text, so a name cut off by the ellipsis can
            // still be read in full.
            nameText.Bind(PpToolTip.TipProperty,
                CreateBinding(serviceProvider, BindingMode.Default, XamlIlHelpers.cjby()));

            var groupText = new TextBlock();
            titlePanel.Children.Add(groupText);
            // The text comes from WorkspaceTextExtension with the key "Group"; SetOrBind decides
            // whether to bind it or set it.
            SetOrBind(groupText, TextBlock.TextProperty,
                new WorkspaceTextExtension("Group").ProvideValue(serviceProvider));
            groupText.Bind(TextBlock.ForegroundProperty,
                new DynamicResourceExtension("Pp.Brush.Text.Secondary").ProvideValue(serviceProvider));
            groupText.FontSize = 10.0;
            groupText.TextTrimming = TextTrimming.CharacterEllipsis;

            var statusPanel = new StackPanel();
            row.Children.Add(statusPanel);
            Grid.SetColumn(statusPanel, 2);

            var summaryText = new TextBlock();
            statusPanel.Children.Add(summaryText);
            // Two descriptors form a two-step path: the second property is read from the object
            // returned by the first.
            summaryText.Bind(TextBlock.TextProperty,
                CreateBinding(serviceProvider, BindingMode.Default, XamlIlHelpers.cjch(), XamlIlHelpers.cjcj()));
            summaryText.Bind(TextBlock.ForegroundProperty,
                new DynamicResourceExtension("Pp.Brush.Text.Secondary").ProvideValue(serviceProvider));
            summaryText.FontSize = 11.0;
            summaryText.HorizontalAlignment = HorizontalAlignment.Right;

            var overridesText = new TextBlock();
            statusPanel.Children.Add(overridesText);
            // As with the group line, the overrides text comes from WorkspaceTextExtension, here
            // drawn with the warning brush.
            SetOrBind(overridesText, TextBlock.TextProperty,
                new WorkspaceTextExtension("Overrides").ProvideValue(serviceProvider));
            overridesText.Bind(TextBlock.ForegroundProperty,
                new DynamicResourceExtension("Pp.Brush.Warning.Deep").ProvideValue(serviceProvider));
            overridesText.FontSize = 10.0;
            overridesText.HorizontalAlignment = HorizontalAlignment.Right;

            return row;
        }

        private TextBlock BuildConnectorLabel(IServiceProvider serviceProvider)
        {
            var connectorText = new TextBlock();
            // The text comes from WorkspaceTextExtension with the key "Connector"; wrapping lets
            // long text use several lines instead of being cut.
            SetOrBind(connectorText, TextBlock.TextProperty,
                new WorkspaceTextExtension("Connector").ProvideValue(serviceProvider));
            connectorText.FontSize = 9.0;
            connectorText.Bind(TextBlock.ForegroundProperty,
                new DynamicResourceExtension("Pp.Brush.Visualization.CutPlane").ProvideValue(serviceProvider));
            connectorText.Margin = new Thickness(3.0, 3.0, 3.0, 3.0);
            connectorText.TextWrapping = TextWrapping.Wrap;
            return connectorText;
        }

        /// <summary>
        /// Each descriptor is appended in the order given, so passing properties A then B builds
        /// the path A.B; the INPC accessor makes each step follow change notifications from its
        /// owner.
        /// </summary>
        private static BindingBase CreateBinding(IServiceProvider serviceProvider, BindingMode mode, params IPropertyInfo[] path)
        {
            var builder = new CompiledBindingPathBuilder();
            foreach (var property in path)
            {
                builder = builder.Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);
            }
            var binding = new CompiledBindingExtension(builder.Build()) { Mode = mode };
            return binding.ProvideValue(serviceProvider);
        }

        /// <summary>
        /// Bindings are attached with Bind so they keep updating; any other value, including null,
        /// is stored once with SetValue.
        /// </summary>
        private static void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object? value)
        {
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
}
