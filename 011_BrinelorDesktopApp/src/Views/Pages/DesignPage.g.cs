namespace Brinelor.Desktop.App.Views.Pages {
    using System;
    using Avalonia.Automation;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Styling;
    using Brinelor.Desktop.App.Controls;

    public sealed partial class DesignPage : Avalonia.Controls.ContentPage {
        private partial class XamlClosure_63 {
            public static object Build_17(System.IServiceProvider _) {
                var panel = new StackPanel { Orientation = Orientation.Horizontal };
                panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.6"));
                panel.Bind(AutomationProperties.NameProperty, new Binding("Title"));
                panel.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

                var caption = new TextBlock();
                panel.Children.Add(caption);
                caption.Theme = FindStaticResource("Pp.TextTheme.Caption") as ControlTheme;
                if (FindStaticResource("Pp.FontWeight.SemiBold") is FontWeight captionWeight)
                    caption.FontWeight = captionWeight;
                caption.Bind(TextBlock.TextProperty, new Binding("Title"));
                caption.TextTrimming = TextTrimming.CharacterEllipsis;
                caption.VerticalAlignment = VerticalAlignment.Center;

                var detail = new TextBlock();
                panel.Children.Add(detail);
                detail.Theme = FindStaticResource("Pp.TextTheme.Micro") as ControlTheme;
                detail.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
                detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("Pp.Brush.Text.Secondary"));
                detail.TextTrimming = TextTrimming.CharacterEllipsis;
                detail.VerticalAlignment = VerticalAlignment.Center;

                var badge = new PpBadge();
                panel.Children.Add(badge);
                badge.Theme = FindStaticResource("Pp.Theme.Badge.Default") as ControlTheme;
                badge.IsCompact = true;
                badge.Tone = PpSemanticTone.Notice;
                badge.Bind(ContentControl.ContentProperty, new Binding("BadgeText"));
                badge.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("HasBadge"));
                badge.VerticalAlignment = VerticalAlignment.Center;

                return panel;
            }

            public static object Build_18(System.IServiceProvider _) {
                var panel = new StackPanel { Orientation = Orientation.Horizontal };
                panel.Bind(StackPanel.SpacingProperty, panel.GetResourceObservable("Pp.Space.6"));
                panel.Bind(AutomationProperties.NameProperty, new Binding("Title"));
                panel.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

                var caption = new TextBlock();
                panel.Children.Add(caption);
                caption.Theme = FindStaticResource("Pp.TextTheme.Caption") as ControlTheme;
                if (FindStaticResource("Pp.FontWeight.SemiBold") is FontWeight captionWeight)
                    caption.FontWeight = captionWeight;
                caption.Bind(TextBlock.TextProperty, new Binding("Title"));
                caption.TextTrimming = TextTrimming.CharacterEllipsis;
                caption.VerticalAlignment = VerticalAlignment.Center;

                var detail = new TextBlock();
                panel.Children.Add(detail);
                detail.Theme = FindStaticResource("Pp.TextTheme.Micro") as ControlTheme;
                detail.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
                detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("Pp.Brush.Text.Secondary"));
                detail.TextTrimming = TextTrimming.CharacterEllipsis;
                detail.VerticalAlignment = VerticalAlignment.Center;

                var badge = new PpBadge();
                panel.Children.Add(badge);
                badge.Theme = FindStaticResource("Pp.Theme.Badge.Default") as ControlTheme;
                badge.IsCompact = true;
                badge.Tone = PpSemanticTone.Notice;
                badge.Bind(ContentControl.ContentProperty, new Binding("BadgeText"));
                badge.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("HasBadge"));
                badge.VerticalAlignment = VerticalAlignment.Center;

                return panel;
            }

            private static object? FindStaticResource(object key) {
                var application = Avalonia.Application.Current;
                if (application != null && application.TryFindResource(key, out var value))
                    return value;
                return null;
            }
        }
    }
}
