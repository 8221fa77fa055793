/*
 * Builds three preview controls in code: a captioned photo card, a two-column label/value row, and
 * an empty spaced stack. Their content comes from bindings against the inherited DataContext, so
 * the data object must expose Image, Frame, Pixelated, Caption, Label, Value and AutomationId.
 * Spacing, brush and image height follow resource changes through GetResourceObservable.
 * Thickness, radius and themes are read once with FindResource when the control is built.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Pages
{
    public sealed partial class DesignPage : Avalonia.Controls.ContentPage
    {
        private Control BuildPhotoPlaquePreview()
        {
            var panel = new StackPanel();
            panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.4"));

            // ClipToBounds keeps the image inside the rounded corners set below.
            var card = new Border { ClipToBounds = true };
            panel.Children.Add(card);
            card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("Pp.Brush.Neutral.BorderCard"));
            // If the resource is missing or is not a Thickness, the border keeps its default
            // thickness.
            if (this.FindResource("Pp.Border.Hairline") is Thickness hairline)
                card.BorderThickness = hairline;
            if (this.FindResource("Pp.Radius.8") is CornerRadius radius)
                card.CornerRadius = radius;

            var image = new PpPhotoPlaqueImageView();
            card.Child = image;
            // If the key is missing, the as-cast yields null, so no explicit theme is applied.
            image.Theme = this.FindResource("Pp.Theme.PhotoPlaqueImageView.Default") as ControlTheme;
            image.Bind(Layoutable.HeightProperty, image.GetResourceObservable("Pp.Template.ImagePreviewHeight"));
            image.Bind(PpPhotoPlaqueImageView.SourceProperty, new Binding("Image"));
            image.Bind(PpPhotoPlaqueImageView.FrameProperty, new Binding("Frame"));
            image.Bind(PpPhotoPlaqueImageView.PixelatedProperty, new Binding("Pixelated"));
            // Caption feeds both the accessible name here and the visible text below.
            image.Bind(AutomationProperties.NameProperty, new Binding("Caption"));
            image.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

            var caption = new TextBlock { TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(caption);
            caption.Theme = this.FindResource("Pp.TextTheme.Micro") as ControlTheme;
            caption.Bind(TextBlock.TextProperty, new Binding("Caption"));

            return panel;
        }

        private Control BuildLabelValueRow()
        {
            // The Auto column sizes to the label text and the star column takes the remaining
            // width, where the value wraps.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                },
            };
            grid.Bind(Grid.ColumnSpacingProperty, grid.GetResourceObservable("Pp.Space.8"));
            grid.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

            var label = new TextBlock();
            grid.Children.Add(label);
            label.Theme = this.FindResource("Pp.TextTheme.Caption") as ControlTheme;
            label.Bind(TextBlock.TextProperty, new Binding("Label"));

            var value = new TextBlock { TextWrapping = TextWrapping.Wrap };
            grid.Children.Add(value);
            // The label stays in column 0 by default.
            Grid.SetColumn(value, 1);
            value.Theme = this.FindResource("Pp.TextTheme.Body") as ControlTheme;
            value.Bind(TextBlock.TextProperty, new Binding("Value"));

            return grid;
        }

        /// <summary>
        /// This returns an empty panel, so items must be added by the caller.
        /// </summary>
        private Control BuildCompactStack()
        {
            var panel = new StackPanel();
            panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.2"));
            return panel;
        }
    }
}
