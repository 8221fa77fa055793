/*
 * Builds, in code, the visual tree for one row of the timelapse video list: a bordered grid
 * holding an icon tile, a name and detail text stack, and download and delete buttons. Text and
 * automation ids bind to the row item's own DataContext. Button enablement and the delete command
 * go through CardBinding to the DataContext of the element named TimelapseCardRoot in the passed
 * name scope. Most styling is bound as live resource observables via BindResource, while a few
 * values are read once with FindResource. Localised button captions pass through SetContent, which
 * accepts either a binding or a plain value.
 */
using System;
using Avalonia;
using Avalonia.Input;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Views.Pages
{
    public sealed partial class DevicePage : ContentPage
    {
        /// <summary>
        /// 缩略视频列表项：图标、名称、相对时间以及下载/删除按钮。
        /// </summary>
        private Control BuildTimelapseVideoItem(IServiceProvider serviceProvider, INameScope? nameScope)
        {
            var root = new Border();
            BindResource(root, Border.BorderBrushProperty, "Pp.Brush.Neutral.Divider");
            // FindResource reads the value once, so unlike the BindResource calls around it, this
            // thickness does not follow later resource changes.
            root.SetValue(Border.BorderThicknessProperty, this.FindResource("Pp.Border.BottomHairline"));
            BindResource(root, Decorator.PaddingProperty, "Pp.Thickness.Inset2");

            // Columns are icon tile, text (star, takes the leftover width so long names trim),
            // then one auto column for each button.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto")
            };
            BindResource(grid, Grid.ColumnSpacingProperty, "Pp.Space.10");
            root.Child = grid;

            var iconHost = new Border();
            BindResource(iconHost, Layoutable.WidthProperty, "Pp.ControlHeight.LG");
            BindResource(iconHost, Layoutable.HeightProperty, "Pp.ControlHeight.LG");
            iconHost.SetValue(Border.CornerRadiusProperty, this.FindResource("Pp.Radius.12"));
            BindResource(iconHost, Border.BackgroundProperty, "Pp.Brush.Neutral.Fill");
            grid.Children.Add(iconHost);

            var icon = new PpIcon();
            BindResource(icon, SvgIcon.SourceProperty, "Pp.Icon.Academy.Video");
            BindResource(icon, Layoutable.WidthProperty, "Pp.Icon.MD");
            BindResource(icon, Layoutable.HeightProperty, "Pp.Icon.MD");
            BindResource(icon, SvgIcon.ForegroundProperty, "Pp.Brush.Text.Secondary");
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            iconHost.Child = icon;

            var textPanel = new StackPanel();
            Grid.SetColumn(textPanel, 1);
            textPanel.MinWidth = 0d;
            BindResource(textPanel, StackPanel.SpacingProperty, "Pp.Space.2");
            textPanel.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(textPanel);

            var nameText = new TextBlock
            {
                Theme = this.FindResource("Pp.TextTheme.Subtitle") as ControlTheme
            };
            // A path-only Binding resolves against the row's DataContext, which is the video item
            // the list supplies.
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;
            nameText.Bind(PpToolTip.TipProperty, new Binding("Name"));
            nameText.Bind(AutomationProperties.NameProperty, new Binding("Name"));
            textPanel.Children.Add(nameText);

            var dateText = new TextBlock
            {
                Theme = this.FindResource("Pp.TextTheme.Micro") as ControlTheme
            };
            dateText.Bind(TextBlock.TextProperty, new Binding("DetailText"));
            BindResource(dateText, TextBlock.ForegroundProperty, "Pp.Brush.Text.Secondary");
            dateText.TextTrimming = TextTrimming.CharacterEllipsis;
            dateText.Bind(PpToolTip.TipProperty, new Binding("DetailText"));
            textPanel.Children.Add(dateText);

            var downloadButton = new PpButton();
            Grid.SetColumn(downloadButton, 2);
            downloadButton.Theme = this.FindResource("Pp.Theme.Button.BrandSoft") as ControlTheme;
            // Download uses a click handler rather than a command; passing false means clicks
            // already marked handled do not reach OnDownloadTimelapseVideoClick.
            downloadButton.AddHandler(Button.ClickEvent, OnDownloadTimelapseVideoClick, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            // Enabled state comes from the card's CanOperateTimelapseVideos, not from the row item, so
            // every row on a card enables or disables together.
            downloadButton.Bind(InputElement.IsEnabledProperty, CardBinding("CanOperateTimelapseVideos", nameScope));
            downloadButton.VerticalAlignment = VerticalAlignment.Center;
            downloadButton.Bind(AutomationProperties.AutomationIdProperty, new Binding("DownloadAutomationId"));
            // ProvideValue may yield a binding or a ready value, so SetContent decides how to
            // apply it.
            SetContent(downloadButton, new LocExtension("Common.Download").ProvideValue(serviceProvider));
            grid.Children.Add(downloadButton);

            var deleteButton = new PpButton();
            Grid.SetColumn(deleteButton, 3);
            deleteButton.Theme = this.FindResource("Pp.Theme.Button.DangerOutline") as ControlTheme;
            // The command lives on the card, so the row needs the card binding to reach it.
            deleteButton.Bind(Button.CommandProperty, CardBinding("RequestDeleteTimelapseVideoCommand", nameScope));
            // An empty Binding passes the row's whole DataContext, so the card's command receives
            // the video item to delete.
            deleteButton.Bind(Button.CommandParameterProperty, new Binding());
            deleteButton.Bind(InputElement.IsEnabledProperty, CardBinding("CanOperateTimelapseVideos", nameScope));
            deleteButton.VerticalAlignment = VerticalAlignment.Center;
            deleteButton.Bind(AutomationProperties.AutomationIdProperty, new Binding("DeleteAutomationId"));
            SetContent(deleteButton, new LocExtension("Common.Delete").ProvideValue(serviceProvider));
            grid.Children.Add(deleteButton);

            return root;
        }

        /// <summary>
        /// Binding to GetResourceObservable keeps the property in step with the resource, for
        /// example after a theme switch, instead of copying its current value.
        /// </summary>
        private static void BindResource(Control control, AvaloniaProperty property, string key) =>
            control.Bind(property, control.GetResourceObservable(key));

        /// <summary>
        /// Resolves against the element named TimelapseCardRoot in the given name scope, reaching
        /// the card's DataContext instead of the row item's.
        /// </summary>
        private static Binding CardBinding(string path, INameScope? nameScope) =>
            // Avalonia 12 bindings carry no name scope, so the card is found in it and bound as the source.
            new Binding("DataContext." + path)
            {
                Source = nameScope?.Find("TimelapseCardRoot")
            };

        /// <summary>
        /// Lets callers pass localised content without knowing whether it is a binding or a value.
        /// </summary>
        private static void SetContent(ContentControl control, object? value)
        {
            // A BindingBase is bound to Content so it keeps updating; assigning it directly would
            // show the binding object itself rather than its text.
            if (value is BindingBase binding)
                control.Bind(ContentControl.ContentProperty, binding);
            else
                control.Content = value;
        }
    }
}
