/*
 * Builds the pieces of a template settings view as standalone controls: text for a face and a
 * display name, an empty wrap panel, a selectable chip, a wrapping caption and a tab header with
 * an error mark. Each method returns a new control whose values come from named properties of its
 * data context through ReflectionBinding. Those names are only resolved at runtime, so a
 * misspelled or missing property shows no error when the code is built. Themes, margins, spacing
 * and brushes are looked up by resource key as observables, so they follow the resources found for
 * the control where it sits.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Components
{
    public partial class TemplateSettingsPanel : Avalonia.Controls.UserControl
    {
        private partial class XamlClosure_58
        {
            public static object Build_14(System.IServiceProvider serviceProvider)
            {
                var faceText = new TextBlock();
                faceText.Bind(TextBlock.TextProperty, new ReflectionBinding("Face"));
                return faceText;
            }

            public static object Build_15(System.IServiceProvider serviceProvider)
            {
                var nameText = new TextBlock();
                nameText.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayName"));
                return nameText;
            }

            public static object Build_16(System.IServiceProvider serviceProvider)
            {
                // The panel is returned with no children.
                return new WrapPanel();
            }

            public static object Build_17(System.IServiceProvider serviceProvider)
            {
                var chip = new PpChip();
                chip.Bind(StyledElement.ThemeProperty, chip.GetResourceObservable("Pp.Theme.Chip.Default"));
                chip.Bind(Layoutable.MarginProperty, chip.GetResourceObservable("Pp.Thickness.Inset2"));
                chip.Bind(ContentControl.ContentProperty, new ReflectionBinding("Label"));
                // OneWay means a click does not write IsSelected back to the source. The checked
                // look follows IsSelected, and the click reaches the source only through Command.
                chip.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("IsSelected") { Mode = BindingMode.OneWay });
                chip.Bind(Button.CommandProperty, new ReflectionBinding("Command"));
                // Label feeds both the visible content and the automation name, so accessibility
                // tools read the same text the user sees.
                chip.Bind(AutomationProperties.NameProperty, new ReflectionBinding("Label"));
                chip.Bind(AutomationProperties.AutomationIdProperty, new ReflectionBinding("AutomationId"));
                return chip;
            }

            public static object Build_18(System.IServiceProvider serviceProvider)
            {
                var captionText = new TextBlock();
                captionText.Bind(StyledElement.ThemeProperty, captionText.GetResourceObservable("Pp.TextTheme.Caption"));
                captionText.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayName"));
                // Wrap lets a long display name break over several lines instead of being cut at
                // the caption's width.
                captionText.TextWrapping = TextWrapping.Wrap;
                return captionText;
            }

            public static object Build_19(System.IServiceProvider serviceProvider)
            {
                var tabHeader = new Grid();
                var columns = new ColumnDefinitions();
                columns.Capacity = 2;
                // The star column gives the label all the width left over after the auto column,
                // which is sized to the error mark.
                columns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
                tabHeader.ColumnDefinitions = columns;
                tabHeader.Bind(Grid.ColumnSpacingProperty, tabHeader.GetResourceObservable("Pp.Space.2"));
                // The Id is formatted into the automation id, so an Id of Layout yields
                // Design.Template.Tab.Layout.
                tabHeader.Bind(AutomationProperties.AutomationIdProperty, new ReflectionBinding("Id") { StringFormat = "Design.Template.Tab.{0}" });

                var sectionLabel = new TextBlock();
                tabHeader.Children.Add(sectionLabel);
                sectionLabel.Bind(StyledElement.ThemeProperty, sectionLabel.GetResourceObservable("Pp.TextTheme.TemplateSection"));
                sectionLabel.Bind(TextBlock.TextProperty, new ReflectionBinding("Label"));
                sectionLabel.TextWrapping = TextWrapping.Wrap;
                sectionLabel.TextAlignment = TextAlignment.Center;
                sectionLabel.VerticalAlignment = VerticalAlignment.Center;

                var errorMark = new TextBlock();
                tabHeader.Children.Add(errorMark);
                Grid.SetColumn(errorMark, 1);
                errorMark.Bind(StyledElement.ThemeProperty, errorMark.GetResourceObservable("Pp.TextTheme.Caption"));
                errorMark.Text = "!";
                // The fixed "!" shows only while HasErrors is true. A hidden mark takes no space,
                // so the auto column shrinks and the label gets the room.
                errorMark.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasErrors"));
                errorMark.Bind(TextBlock.ForegroundProperty, errorMark.GetResourceObservable("Pp.Brush.Danger.Deep"));
                errorMark.VerticalAlignment = VerticalAlignment.Center;

                return tabHeader;
            }
        }
    }
}
