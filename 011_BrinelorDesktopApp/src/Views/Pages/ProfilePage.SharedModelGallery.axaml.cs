/*
 * Handles the profile page's shared-model gallery: clicking a card's accept button downloads that
 * card's item through the current workspace, and a failure shows an error dialog. It also builds
 * the responsive card panel that lays out the gallery, with column counts, thresholds, spacing and
 * card height taken from resources.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using System;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class ProfilePage : ContentPage
{
    private async void AcceptSharedModel_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Does nothing unless a workspace exists and the sender is a Button whose DataContext is a
        // gallery card.
        if (Workspace is { } workspace
            && sender is Button { DataContext: DesktopGalleryCardViewModel card })
        {
            try
            {
                await workspace.DownloadGalleryModelAsync(card.Item);
            }
            catch (Exception)
            {
                await ShowErrorAsync(
                    UiText("Dialog.Error.Download"),
                    UiText("Dialog.Message.ModelDownload"));
            }
        }
    }

    private PpResponsiveCardPanel CreateGalleryCardPanel()
    {
        var panel = new PpResponsiveCardPanel();
        // All values are set between BeginInit and EndInit, so the panel is initialized with them
        // together.
        panel.BeginInit();
        // Template priority lets a later local value on the panel take precedence over these
        // resource values.
        panel.SetValue(PpResponsiveCardPanel.CompactColumnsProperty, this.FindResource("Pp.Grid.Columns.Compact"), BindingPriority.Template);
        panel.SetValue(PpResponsiveCardPanel.RegularColumnsProperty, this.FindResource("Pp.Grid.Columns.Regular"), BindingPriority.Template);
        panel.SetValue(PpResponsiveCardPanel.ReferenceColumnsProperty, this.FindResource("Pp.Grid.Columns.Reference"), BindingPriority.Template);
        panel.SetValue(PpResponsiveCardPanel.RegularThresholdProperty, this.FindResource("Pp.Grid.RegularThreshold"), BindingPriority.Template);
        panel.SetValue(PpResponsiveCardPanel.ReferenceThresholdProperty, this.FindResource("Pp.Grid.ReferenceThreshold"), BindingPriority.Template);
        // The gaps are bound to resource observables, so they follow later changes to the
        // resource. The values set with FindResource are read only once.
        panel.Bind(PpResponsiveCardPanel.ColumnGapProperty, panel.GetResourceObservable("Pp.Space.16"));
        panel.Bind(PpResponsiveCardPanel.RowGapProperty, panel.GetResourceObservable("Pp.Space.16"));
        panel.SetValue(PpResponsiveCardPanel.ItemHeightProperty, this.FindResource("Pp.Card.ModelHeight"), BindingPriority.Template);
        panel.EndInit();
        return panel;
    }
}
