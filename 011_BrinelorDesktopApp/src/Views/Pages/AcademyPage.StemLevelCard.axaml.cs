/*
 * Builds in code the clickable card for the STEM academy level. The card is a themed button
 * holding a stack: a clipped cover frame, with a centred placeholder icon under an image, above a
 * footer with a title, a meta line and a chevron. The button's automation id and name, the title
 * and the meta text are bound to the data context's Id, Text and Tag. Clicks, frame resizes and
 * the image's load, unload and data-context changes are routed to the page's handlers. Two helpers
 * apply resources: one copies a value once, the other keeps a live binding.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class AcademyPage : ContentPage
{
    /// <summary>
    /// With this mask a handler runs both when the element itself raises the event and when the
    /// event bubbles up from a descendant, but not during tunnelling.
    /// </summary>
    private const RoutingStrategies DirectAndBubble = RoutingStrategies.Direct | RoutingStrategies.Bubble;

    private Control BuildAcademyStemLevelCard()
    {
        var button = new PpButton();
        // The theme is looked up once, so if the key is missing the button keeps its default
        // theme.
        SetStaticResource(button, ThemeProperty, "Pp.Theme.Button.ContentCard");
        button.AddHandler(PpButton.ClickEvent, new EventHandler<RoutedEventArgs>(AcademyStemLevel_OnClick), DirectAndBubble);
        button.Bind(AutomationProperties.AutomationIdProperty, new Binding("Id"));
        button.Bind(AutomationProperties.NameProperty, new Binding("Text"));

        var content = new StackPanel();
        button.Content = content;
        BindResource(content, StackPanel.SpacingProperty, "Pp.Space.12");

        var coverFrame = new Border();
        content.Children.Add(coverFrame);
        SetStaticResource(coverFrame, Layoutable.HeightProperty, "Pp.Card.AcademyResourceHeight");
        SetStaticResource(coverFrame, Border.CornerRadiusProperty, "Pp.Radius.8");
        coverFrame.ClipToBounds = true;
        BindResource(coverFrame, Border.BackgroundProperty, "Pp.Brush.Brand.Surface");
        coverFrame.AddHandler(SizeChangedEvent, new EventHandler<SizeChangedEventArgs>(AcademyCoverFrame_OnSizeChanged), DirectAndBubble);

        var coverGrid = new Grid();
        coverFrame.Child = coverGrid;
        coverGrid.Bind(DataContextProperty, new Binding("DataContext"));

        var coverIcon = new PpIcon();
        coverGrid.Children.Add(coverIcon);
        BindResource(coverIcon, SvgIcon.SourceProperty, "Pp.Icon.Academy.Stem");
        BindResource(coverIcon, Layoutable.WidthProperty, "Pp.Icon.LG");
        BindResource(coverIcon, Layoutable.HeightProperty, "Pp.Icon.LG");
        BindResource(coverIcon, SvgIcon.ForegroundProperty, "Pp.Brush.Brand.Primary");
        coverIcon.HorizontalAlignment = HorizontalAlignment.Center;
        coverIcon.VerticalAlignment = VerticalAlignment.Center;
        coverIcon.IsDecorative = true;

        var cover = new Image();
        // The image is added after the icon, so it draws over it, and the icon shows through
        // wherever the image draws nothing.
        coverGrid.Children.Add(cover);
        // UniformToFill keeps the aspect ratio while covering the frame; the overflow is cut off
        // by the frame's ClipToBounds.
        cover.Stretch = Stretch.UniformToFill;
        cover.AddHandler(Control.LoadedEvent, new EventHandler<RoutedEventArgs>(AcademyCover_OnLoaded), DirectAndBubble);
        cover.AddHandler(Control.UnloadedEvent, new EventHandler<RoutedEventArgs>(AcademyCover_OnUnloaded), DirectAndBubble);
        // DataContextChanged is a plain CLR event, not a routed one, so it is hooked with +=
        // rather than AddHandler.
        cover.DataContextChanged += AcademyCover_OnDataContextChanged;

        var footer = new Grid();
        content.Children.Add(footer);
        // The star column gives the texts all remaining width and the Auto column fits the
        // chevron, so a long title is trimmed with an ellipsis instead of pushing the chevron out.
        footer.ColumnDefinitions = new ColumnDefinitions
        {
            new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
            new ColumnDefinition(GridLength.Auto)
        };
        BindResource(footer, Grid.ColumnSpacingProperty, "Pp.Space.8");

        var texts = new StackPanel();
        footer.Children.Add(texts);
        BindResource(texts, StackPanel.SpacingProperty, "Pp.Space.2");

        var title = new TextBlock();
        texts.Children.Add(title);
        SetStaticResource(title, ThemeProperty, "Pp.TextTheme.H3");
        title.Bind(TextBlock.TextProperty, new Binding("Text"));
        title.TextTrimming = TextTrimming.CharacterEllipsis;

        var meta = new TextBlock();
        texts.Children.Add(meta);
        SetStaticResource(meta, ThemeProperty, "Pp.TextTheme.Meta");
        meta.Bind(TextBlock.TextProperty, new Binding("Tag"));
        BindResource(meta, TextBlock.ForegroundProperty, "Pp.Brush.Text.Secondary");

        var chevron = new PpIcon();
        footer.Children.Add(chevron);
        Grid.SetColumn(chevron, 1);
        BindResource(chevron, SvgIcon.SourceProperty, "Pp.Icon.Action.ChevronRight");
        BindResource(chevron, Layoutable.WidthProperty, "Pp.Icon.SM");
        BindResource(chevron, Layoutable.HeightProperty, "Pp.Icon.SM");
        BindResource(chevron, SvgIcon.ForegroundProperty, "Pp.Brush.Text.Secondary");
        chevron.VerticalAlignment = VerticalAlignment.Center;
        chevron.IsDecorative = true;

        return button;
    }

    private void SetStaticResource(Control target, AvaloniaProperty property, string key)
    {
        // The lookup uses the page's theme variant at build time, so the value is not refreshed if
        // the variant changes later. A missing key leaves the property unset.
        if (this.TryFindResource(key, ActualThemeVariant, out var value))
        {
            target.SetValue(property, value);
        }
    }

    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        // The observable comes from the target's own resource lookup, so the value follows
        // resource and theme changes while the control is attached.
        target.Bind(property, target.GetResourceObservable(key));
    }
}
