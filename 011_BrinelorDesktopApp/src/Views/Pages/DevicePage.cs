/*
 * Builds one device row from code: a bordered grid holding a checkbox, an icon tile, a two-line
 * name and detail text stack, and a start-print button. Styling comes from theme resources. Static
 * lookups go through the passed service provider and are fixed once the row is built. Dynamic
 * lookups go through GetResourceObservable and follow later resource changes. Most bindings
 * resolve against the row's own data item. The button's command and enabled state instead come
 * from the DataContext of the element named DeviceFileManagerCardRoot, so the row relies on being
 * placed under that element.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Views.Pages
{
    public sealed partial class DevicePage : ContentPage
    {
        private partial class XamlClosure_64
        {
            /// <summary>
            /// Each call builds a fresh, independent control tree and returns its root Border. The
            /// serviceProvider argument is used only to resolve static resources and the localized
            /// button text.
            /// </summary>
            public static object Build_8(IServiceProvider serviceProvider)
            {
                Border root = new Border();
                root.Bind(Border.BorderBrushProperty, root.GetResourceObservable("Pp.Brush.Neutral.Divider"));
                // The static resource is applied only when it resolves to a Thickness. Any other
                // result leaves the border thickness at its default rather than throwing.
                if (new StaticResourceExtension("Pp.Border.BottomHairline").ProvideValue(serviceProvider) is Thickness borderThickness)
                {
                    root.BorderThickness = borderThickness;
                }
                root.Bind(Decorator.PaddingProperty, root.GetResourceObservable("Pp.Thickness.Inset2"));

                Grid grid = new Grid();
                root.Child = grid;
                // The checkbox, icon and button columns size to their content, and the star column
                // gives all remaining width to the text. As a result, only the text shrinks when
                // the row gets narrow.
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(0.0, GridUnitType.Auto),
                    new ColumnDefinition(0.0, GridUnitType.Auto),
                    new ColumnDefinition(1.0, GridUnitType.Star),
                    new ColumnDefinition(0.0, GridUnitType.Auto)
                };
                grid.Bind(Grid.ColumnSpacingProperty, grid.GetResourceObservable("Pp.Space.10"));

                // No column is set here, so the checkbox lands in column 0 by default.
                PpCheckBox checkBox = new PpCheckBox();
                grid.Children.Add(checkBox);
                checkBox.Theme = new StaticResourceExtension("Pp.Theme.CheckBox.Default").ProvideValue(serviceProvider) as ControlTheme;
                // TwoWay writes user toggles back to the item's IsDeviceChecked, not just the
                // other way round.
                checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsDeviceChecked") { Mode = BindingMode.TwoWay });
                checkBox.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
                checkBox.VerticalAlignment = VerticalAlignment.Center;
                // Accessibility tools read the device name and item key from these properties, and
                // the same Key is also used as the button's automation id.
                checkBox.Bind(AutomationProperties.NameProperty, new Binding("Name"));
                checkBox.Bind(AutomationProperties.AutomationIdProperty, new Binding("Key"));

                Border iconFrame = new Border();
                grid.Children.Add(iconFrame);
                Grid.SetColumn(iconFrame, 1);
                iconFrame.Bind(Layoutable.WidthProperty, iconFrame.GetResourceObservable("Pp.ControlHeight.LG"));
                iconFrame.Bind(Layoutable.HeightProperty, iconFrame.GetResourceObservable("Pp.ControlHeight.LG"));
                // As with the border thickness, the corner radius is set only if the resource is a
                // CornerRadius.
                if (new StaticResourceExtension("Pp.Radius.12").ProvideValue(serviceProvider) is CornerRadius cornerRadius)
                {
                    iconFrame.CornerRadius = cornerRadius;
                }
                iconFrame.Bind(Border.BackgroundProperty, iconFrame.GetResourceObservable("Pp.Brush.Neutral.Fill"));

                PpIcon icon = new PpIcon();
                iconFrame.Child = icon;
                icon.Bind(SvgIcon.SourceProperty, icon.GetResourceObservable("Pp.Icon.Object.File"));
                icon.Bind(Layoutable.WidthProperty, icon.GetResourceObservable("Pp.Icon.MD"));
                icon.Bind(Layoutable.HeightProperty, icon.GetResourceObservable("Pp.Icon.MD"));
                icon.Bind(SvgIcon.ForegroundProperty, icon.GetResourceObservable("Pp.Brush.Text.Secondary"));
                icon.HorizontalAlignment = HorizontalAlignment.Center;
                icon.VerticalAlignment = VerticalAlignment.Center;

                StackPanel textPanel = new StackPanel();
                grid.Children.Add(textPanel);
                Grid.SetColumn(textPanel, 2);
                textPanel.MinWidth = 0.0;
                textPanel.Bind(StackPanel.SpacingProperty, textPanel.GetResourceObservable("Pp.Space.2"));
                textPanel.VerticalAlignment = VerticalAlignment.Center;

                TextBlock nameText = new TextBlock();
                textPanel.Children.Add(nameText);
                nameText.Theme = new StaticResourceExtension("Pp.TextTheme.Subtitle").ProvideValue(serviceProvider) as ControlTheme;
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                // Long names are cut with an ellipsis, and the tooltip bound to the same Name
                // still shows the full text.
                nameText.TextTrimming = TextTrimming.CharacterEllipsis;
                nameText.Bind(PpToolTip.TipProperty, new Binding("Name"));

                TextBlock detailText = new TextBlock();
                textPanel.Children.Add(detailText);
                detailText.Theme = new StaticResourceExtension("Pp.TextTheme.Micro").ProvideValue(serviceProvider) as ControlTheme;
                detailText.Bind(TextBlock.TextProperty, new Binding("Detail"));
                detailText.Bind(TextBlock.ForegroundProperty, detailText.GetResourceObservable("Pp.Brush.Text.Secondary"));
                detailText.TextTrimming = TextTrimming.CharacterEllipsis;
                detailText.Bind(PpToolTip.TipProperty, new Binding("Detail"));

                PpButton startButton = new PpButton();
                grid.Children.Add(startButton);
                Grid.SetColumn(startButton, 3);
                startButton.Theme = new StaticResourceExtension("Pp.Theme.Button.BrandSoft").ProvideValue(serviceProvider) as ControlTheme;
                // The ElementName binding skips the row item and reads the command from the named
                // card root's DataContext. The empty Binding on the next line passes the row's own
                // data item as the command parameter, so the handler learns which device was
                // clicked.
                startButton.Bind(Button.CommandProperty, new Binding("DataContext.ShowDeviceFileManagerCommand") { ElementName = "DeviceFileManagerCardRoot" });
                startButton.Bind(Button.CommandParameterProperty, new Binding());
                // Enabled state comes from the card-level IsPrePrintReady, while visibility comes
                // from the row's IsPrePrintVisible. The button is usable only when both are true.
                startButton.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.IsPrePrintReady") { ElementName = "DeviceFileManagerCardRoot" });
                startButton.Bind(Visual.IsVisibleProperty, new Binding("IsPrePrintVisible"));
                startButton.VerticalAlignment = VerticalAlignment.Center;
                startButton.Bind(AutomationProperties.AutomationIdProperty, new Binding("Key"));
                // The localized label is resolved once here, at build time.
                startButton.Content = new LocExtension("Common.StartPrint").ProvideValue(serviceProvider);

                return root;
            }
        }
    }
}
