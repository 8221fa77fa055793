/*
 * Code-behind for a settings page that switches between a two-column layout with side navigation
 * and a compact single-column layout with alternate navigation, depending on page width. The width
 * is compared with a threshold taken from the application resource "Pp.Settings.CompactThreshold",
 * or 1120 if that is not a double. Layout is recomputed when the page joins the visual tree and on
 * every Bounds change. Category buttons check the matching chip and scroll the content to the
 * mapped section.
 */
#pragma warning disable IDE0060 // Avalonia event handlers use their framework-mandated signatures.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Brinelor.Desktop.App.Controls;
using System;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class SettingsPage : ContentPage
{
    /// <summary>
    /// Holds the navigation column's width from the first layout pass, so it can be restored after
    /// compact mode sets it to zero.
    /// </summary>
    private GridLength? _regularNavigationWidth;

    public SettingsPage()
    {
        InitializeComponent(loadXaml: true);

        AttachedToVisualTree += (_, _) => UpdateResponsiveLayout();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == BoundsProperty)
        {
            UpdateResponsiveLayout();
        }
    }

    private void SettingsCategory_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        // Clicks from anything other than a Button with a string CommandParameter are ignored.
        if (sender is not Button { CommandParameter: string category })
        {
            return;
        }

        foreach (var chip in SettingsCategoryChips)
        {
            chip.IsChecked = string.Equals(
                chip.CommandParameter as string,
                category,
                StringComparison.Ordinal);
        }

        // Unknown categories fall back to the general section, and "storage" maps to the
        // diagnostics section.
        var target = category switch
        {
            "smart-assistance" => (Control)SettingsSmartAssistanceSection,
            "slicer" => SettingsSlicerSection,
            "account" => SettingsAccountSection,
            "storage" => SettingsDiagnosticsSection,
            "about" => SettingsAboutSection,
            _ => SettingsGeneralSection
        };
        // Posted at Background priority so the scroll runs after pending work, and skipped when
        // the target is not attached to a top level.
        Dispatcher.UIThread.Post(() =>
        {
            if (TopLevel.GetTopLevel(target) != null)
            {
                SettingsContentScrollViewer.ScrollElementToTop(target);
            }
        }, DispatcherPriority.Background);
    }

    private void UpdateResponsiveLayout()
    {
        if (SettingsBody == null || SettingsBody.ColumnDefinitions.Count == 0)
        {
            return;
        }

        var navigationColumn = SettingsBody.ColumnDefinitions[0];
        // Only the first width is stored, so the zero width set in compact mode never replaces it.
        _regularNavigationWidth ??= navigationColumn.Width;

        var compactThreshold = 1120d;
        if (Application.Current?.TryGetResource(
                "Pp.Settings.CompactThreshold",
                Avalonia.Styling.ThemeVariant.Default,
                out var thresholdValue) == true && thresholdValue is double threshold)
        {
            compactThreshold = threshold;
        }

        // A zero width, before measuring, counts as regular layout. For example, a width of 900
        // with the default 1120 gives compact.
        var compact = Bounds.Width > 0
                      && Bounds.Width < compactThreshold;

        CompactSettingsNavigation.IsVisible = compact;
        RegularSettingsNavigation.IsVisible = !compact;
        navigationColumn.Width = compact
            ? new GridLength(0)
            : _regularNavigationWidth.Value;
        // In compact mode the content moves to column 0 and spans both columns, covering the
        // collapsed navigation column.
        Grid.SetColumn(SettingsContentScrollViewer, compact ? 0 : 1);
        Grid.SetColumnSpan(SettingsContentScrollViewer, compact ? 2 : 1);
    }
}
