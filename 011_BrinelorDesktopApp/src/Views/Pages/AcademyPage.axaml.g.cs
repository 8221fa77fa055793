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
using Brinelor.Desktop.Content;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class AcademyPage : ContentPage
{
    private partial class AcademyResourceTemplates
    {
        public static IDataTemplate CreateResourceTemplate(AcademyPage page)
        {
            return new FuncDataTemplate<DesktopAcademyResource>((_, _) => BuildResourceCard(page));
        }

        public static Control BuildResourceCard(AcademyPage page)
        {
            var button = new PpButton
            {
                Theme = page.FindResource("Pp.Theme.Button.ContentCard") as ControlTheme
            };
            button.AddHandler(Button.ClickEvent, page.AcademyResource_OnClick, RoutingStrategies.Bubble | RoutingStrategies.Direct);
            button.Bind(InputElement.IsEnabledProperty, new Binding("IsAvailable"));
            button.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
            button.Bind(AutomationProperties.NameProperty, new Binding("Title"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            button.Content = grid;
            grid.Bind(Grid.ColumnSpacingProperty, grid.GetResourceObservable("Pp.Space.12"));

            var iconTile = new Border();
            grid.Children.Add(iconTile);
            iconTile.Bind(Layoutable.WidthProperty, iconTile.GetResourceObservable("Pp.IconTile.SM"));
            iconTile.Bind(Layoutable.HeightProperty, iconTile.GetResourceObservable("Pp.IconTile.SM"));
            iconTile.Bind(Border.BackgroundProperty, iconTile.GetResourceObservable("Pp.Brush.Success.Bg"));
            if (page.FindResource("Pp.Radius.8") is CornerRadius tileRadius)
            {
                iconTile.CornerRadius = tileRadius;
            }
            iconTile.VerticalAlignment = VerticalAlignment.Center;

            var manualIcon = new PpIcon();
            iconTile.Child = manualIcon;
            manualIcon.Bind(SvgIcon.SourceProperty, manualIcon.GetResourceObservable("Pp.Icon.Academy.Manual"));
            manualIcon.Bind(Layoutable.WidthProperty, manualIcon.GetResourceObservable("Pp.Icon.MD"));
            manualIcon.Bind(Layoutable.HeightProperty, manualIcon.GetResourceObservable("Pp.Icon.MD"));
            manualIcon.Bind(SvgIcon.ForegroundProperty, manualIcon.GetResourceObservable("Pp.Brush.Success.Deep"));
            manualIcon.HorizontalAlignment = HorizontalAlignment.Center;
            manualIcon.VerticalAlignment = VerticalAlignment.Center;
            manualIcon.IsDecorative = true;

            var textPanel = new StackPanel();
            grid.Children.Add(textPanel);
            Grid.SetColumn(textPanel, 1);
            textPanel.Bind(StackPanel.SpacingProperty, textPanel.GetResourceObservable("Pp.Space.2"));
            textPanel.VerticalAlignment = VerticalAlignment.Center;

            var title = new TextBlock
            {
                Theme = page.FindResource("Pp.TextTheme.Subtitle") as ControlTheme
            };
            textPanel.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.TextWrapping = TextWrapping.Wrap;
            title.MaxLines = 2;
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.Bind(PpToolTip.TipProperty, new Binding("Title"));

            var meta = new TextBlock
            {
                Theme = page.FindResource("Pp.TextTheme.Meta") as ControlTheme
            };
            textPanel.Children.Add(meta);
            var manualText = new LocExtension("Academy.OnlineManual").ProvideValue(null!);
            if (manualText is BindingBase manualBinding)
            {
                meta.Bind(TextBlock.TextProperty, manualBinding);
            }
            else
            {
                meta.Text = manualText?.ToString();
            }
            meta.Bind(TextBlock.ForegroundProperty, meta.GetResourceObservable("Pp.Brush.Text.Secondary"));

            var chevron = new PpIcon();
            grid.Children.Add(chevron);
            Grid.SetColumn(chevron, 2);
            chevron.Bind(SvgIcon.SourceProperty, chevron.GetResourceObservable("Pp.Icon.Action.ChevronRight"));
            chevron.Bind(Layoutable.WidthProperty, chevron.GetResourceObservable("Pp.Icon.SM"));
            chevron.Bind(Layoutable.HeightProperty, chevron.GetResourceObservable("Pp.Icon.SM"));
            chevron.Bind(SvgIcon.ForegroundProperty, chevron.GetResourceObservable("Pp.Brush.Text.Secondary"));
            chevron.VerticalAlignment = VerticalAlignment.Center;
            chevron.IsDecorative = true;

            return button;
        }
    }
}
