/*
 * Builds, in code, the template row for one BRep tree node. The row grid holds a star-width button
 * with the node's title and summary, then an editing badge and a warning marker in two Auto
 * columns. Every binding except the command resolves against the row's DataContext, the node item.
 * The command binding climbs to the enclosing PpSelectionList and calls
 * BrepTree.SelectTreeNodeCommand with the node as its parameter. Themes are looked up by key and
 * left unset when a key is absent.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    private static Control BuildBrepTreeNodeRow(IServiceProvider services)
    {
        // Column 0 (star) holds the button, column 1 the badge and column 2 the warning.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*, Auto, Auto")
        };
        BindResource(row, Grid.ColumnSpacingProperty, "Pp.Space.4");

        var editButton = new PpButton
        {
            Theme = FindStaticResource("Pp.Theme.Button.DesignTreeRow") as ControlTheme,
            [!Button.CommandProperty] = new Binding("DataContext.BrepTree.SelectTreeNodeCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(PpSelectionList)
                }
            },
            [!Button.CommandParameterProperty] = new Binding(),
            [!AutomationProperties.AutomationIdProperty] = new Binding("AutomationId"),
            [!AutomationProperties.NameProperty] = new Binding("DetailTitle")
        };
        SetOrBind(editButton, PpToolTip.TipProperty, new LocExtension("Brep.Tool.EditFeature").ProvideValue(services));
        row.Children.Add(editButton);

        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto, *")
        };
        BindResource(content, Grid.ColumnSpacingProperty, "Pp.Space.6");
        // Title and summary sit inside the button, so the whole text area is clickable.
        editButton.Content = content;

        var title = new TextBlock
        {
            Theme = FindStaticResource("Pp.TextTheme.Caption") as ControlTheme,
            [!TextBlock.TextProperty] = new Binding("DetailTitle"),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The weight is applied only when the resource really holds a FontWeight, so a missing key
        // keeps the theme's weight.
        if (FindStaticResource("Pp.FontWeight.SemiBold") is FontWeight semiBold)
            title.FontWeight = semiBold;
        content.Children.Add(title);

        // The summary takes the star column inside the button and is trimmed with an ellipsis, so
        // a long summary shortens instead of widening the row. It is collapsed when
        // HasDetailSummary is false.
        var summary = new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            Theme = FindStaticResource("Pp.TextTheme.Micro") as ControlTheme,
            [!TextBlock.TextProperty] = new Binding("DetailSummary"),
            [!Visual.IsVisibleProperty] = new Binding("HasDetailSummary"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        BindResource(summary, TextBlock.ForegroundProperty, "Pp.Brush.Text.Secondary");
        content.Children.Add(summary);

        // The badge shares the row's second Auto column, so the button's star column shrinks only
        // while the badge is visible.
        var editingBadge = new PpBadge
        {
            [Grid.ColumnProperty] = 1,
            Theme = FindStaticResource("Pp.Theme.Badge.Default") as ControlTheme,
            IsCompact = true,
            Tone = PpSemanticTone.Brand,
            [!Visual.IsVisibleProperty] = new Binding("IsActive"),
            VerticalAlignment = VerticalAlignment.Center,
            [AutomationProperties.AutomationIdProperty] = "Design.BrepTree.Editing"
        };
        SetOrBind(editingBadge, ContentControl.ContentProperty, new LocExtension("Brep.Tree.Editing").ProvideValue(services));
        row.Children.Add(editingBadge);

        // A Background brush is set so the panel's whole box takes pointer input for the tooltip,
        // not just the icon's drawn pixels. The tooltip and the accessible name both bind
        // DetailStatus, so they show the same text.
        var warning = new Panel
        {
            [Grid.ColumnProperty] = 2,
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            [!Visual.IsVisibleProperty] = new Binding("HasDetailStatus"),
            [!PpToolTip.TipProperty] = new Binding("DetailStatus"),
            VerticalAlignment = VerticalAlignment.Center,
            [!AutomationProperties.NameProperty] = new Binding("DetailStatus"),
            [AutomationProperties.AutomationIdProperty] = "Design.BrepTree.NodeWarning"
        };

        var warningIcon = new PpIcon();
        BindResource(warningIcon, SvgIcon.SourceProperty, "Pp.Icon.Feedback.Warning");
        // Width and height read the same size key, which keeps the icon square.
        BindResource(warningIcon, Layoutable.WidthProperty, "Pp.Icon.SM");
        BindResource(warningIcon, Layoutable.HeightProperty, "Pp.Icon.SM");
        BindResource(warningIcon, SvgIcon.ForegroundProperty, "Pp.Brush.Warning.Base");
        warning.Children.Add(warningIcon);
        row.Children.Add(warning);

        // No DataContext is set here. The bindings resolve once the hosting list assigns a node
        // item to the row.
        return row;
    }

    /// <summary>
    /// Returns null when there is no application or the key is missing; the `as ControlTheme` casts
    /// then leave the default theme.
    /// </summary>
    private static object? FindStaticResource(string key)
        => Application.Current?.FindResource(key);
}
