/*
 * Handles settings-page events and builds themed list rows for settings lists. Both handlers do
 * nothing unless DataContext is a SettingsPageViewModel, and they hand the work to its Workspace:
 * one restores slicing defaults through a page dialog, the other saves a new language choice.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class SettingsPage : ContentPage
{
    private static void InitializeComponent(SettingsPage target) =>
        AvaloniaXamlLoader.Load(target);

    private async void OnRestoreSlicingDefaultsClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not SettingsPageViewModel viewModel)
        {
            return;
        }

        await DesktopPageDialogs.RestoreSlicingDefaultsAsync(this, viewModel.Workspace, true);
    }

    private async void Language_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The handler saves nothing when the selected code equals the current LanguageCode, so
        // re-selecting the active language does not trigger a save.
        if (DataContext is SettingsPageViewModel viewModel && sender is ComboBox { SelectedValue: string code }
            && code != viewModel.Workspace.LanguageCode)
        {
            await viewModel.Workspace.LanguageSettings.SetPreferenceAsync(code);
        }
    }

    private Control CreateSettingsListRow()
    {
        var row = new ListRow();

        // If the resource is missing or is not a ControlTheme, the row keeps its default theme.
        if (this.TryFindResource("Pp.Theme.ListRow.Default", out var theme) && theme is ControlTheme controlTheme)
        {
            row.Theme = controlTheme;
        }

        // These bindings set no source, so they resolve against the row's DataContext by property
        // name.
        row.Bind(ListRow.TitleProperty, new Binding("Title"));
        row.Bind(ListRow.SubtitleProperty, new Binding("Subtitle"));
        row.Bind(ListRow.MetadataProperty, new Binding("Metadata"));
        row.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));
        row.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));
        AutomationProperties.SetIsControlElementOverride(row, true);

        return row;
    }
}
