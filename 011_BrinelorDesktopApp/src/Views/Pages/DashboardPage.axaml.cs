/*
 * Sizes the dashboard's summary grid and quick-action grid to fit the page width. It re-lays them
 * out when the data context changes, when the page is resized, or when the workspace's scale or
 * mode properties change. When the data context changes, the page moves its subscriptions to the
 * workspace held by a HomePageViewModel and shows that workspace's project-open errors as a
 * localized dialog. Both grids place children in reading order: each slot index becomes a column
 * and a row.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Views.Pages;

/// <summary>
/// Localized business dashboard.
/// </summary>
public sealed partial class DashboardPage : ContentPage
{
    /// <summary>
    /// Workspace connected to the home commands and state.
    /// </summary>
    private MainWindowViewModel? _workspace;

    /// <summary>
    /// Connects the localized dashboard to page lifecycle events.
    /// </summary>
    public DashboardPage()
    {
        InitializeComponent();
        DataContextChanged += DashboardPage_OnDataContextChanged;
        SizeChanged += DashboardPage_OnSizeChanged;
    }

    /// <summary>
    /// Connects the home view model notifications to the native view.
    /// </summary>
    private void DashboardPage_OnDataContextChanged(object? sender, EventArgs eventArgs)
    {
        // Detach from the previous workspace first so it no longer calls into this page and
        // handlers are not added twice.
        if (_workspace != null)
        {
            _workspace.PropertyChanged -= Workspace_OnPropertyChanged;
            _workspace.HomeProjectOpenErrorRequested -= ShowProjectOpenErrorAsync;
        }
        // Any other DataContext leaves _workspace null, and both layouts then use their defaults:
        // no 200% scale and the three-action set.
        _workspace = (this.DataContext as HomePageViewModel)?.Workspace;
        if (_workspace != null)
        {
            _workspace.PropertyChanged += Workspace_OnPropertyChanged;
            _workspace.HomeProjectOpenErrorRequested += ShowProjectOpenErrorAsync;
        }
        UpdateSummaryColumns();
        UpdateQuickActionLayout(this.Bounds.Width);
    }

    private Task ShowProjectOpenErrorAsync(Exception error)
    {
        // Texts are resolved each time a dialog is shown, so they follow the current language.
        var texts = ControlLanguageSubscription.ResolveTexts();
        return DesktopPageDialogs.ShowErrorAsync(
            this,
            texts["Dialog.Error.Open"],
            DesktopErrorPresentation.Format(error, texts));
    }

    /// <summary>
    /// Updates grid shape when summary-relevant properties change.
    /// </summary>
    private void Workspace_OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
    {
        // The scale option feeds IsUiScale200Selected, which can force two summary columns.
        if (eventArgs.PropertyName == nameof(MainWindowViewModel.SelectedUiScaleOption))
        {
            UpdateSummaryColumns();
        }
        // Account mode adds the library action, changing the item count and the grid shape.
        if (eventArgs.PropertyName == nameof(MainWindowViewModel.IsAccountMode)
            || eventArgs.PropertyName == nameof(MainWindowViewModel.IsLocalMode))
        {
            UpdateQuickActionLayout(this.Bounds.Width);
        }
    }

    private void DashboardPage_OnSizeChanged(object? sender, SizeChangedEventArgs eventArgs)
    {
        UpdateQuickActionLayout(eventArgs.NewSize.Width);
        UpdateSummaryColumns();
    }

    /// <summary>
    /// For example, width 1400 without 200% scale gives 3 columns, width 1000 gives 2, and 200%
    /// scale gives 2 at any width.
    /// </summary>
    internal static int GetSummaryColumnCount(double width, bool scale200)
        => width < 1280 || scale200 ? 2 : 3;

    private void UpdateSummaryColumns()
    {
        const int itemCount = 3;
        var columns = GetSummaryColumnCount(
            this.Bounds.Width,
            _workspace?.IsUiScale200Selected == true);
        // An unchanged column count returns early, so children keep their current cells.
        if (this.HomeSummaryPanel.ColumnDefinitions.Count == columns)
        {
            return;
        }

        this.HomeSummaryPanel.ColumnDefinitions.Clear();
        for (int i = 0; i < columns; i++)
        {
            this.HomeSummaryPanel.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }
        this.HomeSummaryPanel.RowDefinitions.Clear();
        // Ceiling division, e.g. 3 items in 2 columns gives (3+1)/2 = 2 rows, and 3 columns gives
        // 1 row.
        var rowCount = (itemCount + columns - 1) / columns;
        for (int i = 0; i < rowCount; i++)
        {
            this.HomeSummaryPanel.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }

        for (int i = 0; i < this.HomeSummaryPanel.Children.Count; i++)
        {
            // In row-major order with 2 columns, the third child goes to column 0, row 1.
            Grid.SetColumn(this.HomeSummaryPanel.Children[i], i % columns);
            Grid.SetRow(this.HomeSummaryPanel.Children[i], i / columns);
        }
    }

    private void UpdateQuickActionLayout(double availableWidth)
    {
        var controls = _workspace?.IsAccountMode == true
            ? new Control[] { HomeQuickDesign, HomeQuickLibrary, HomeQuickLocalModel, HomeQuickSample }
            : new Control[] { HomeQuickDesign, HomeQuickLocalModel, HomeQuickSample };
        // For example, account mode has 4 actions: width 800 gives 2 columns, 1000 gives 3 columns
        // in 2 rows, and 1280 or more puts all 4 in one row.
        int columns = availableWidth < 960
            ? System.Math.Min(2, controls.Length)
            : availableWidth < 1280
                ? System.Math.Min(3, controls.Length)
                : controls.Length;
        HomeQuickActionsPanel.ColumnDefinitions.Clear();
        HomeQuickActionsPanel.RowDefinitions.Clear();
        for (int i = 0; i < columns; i++)
        {
            HomeQuickActionsPanel.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }
        // Both sets hold at least three controls, so columns is at least 2 and the division is
        // never by zero.
        int rows = (int)System.Math.Ceiling((double)controls.Length / columns);
        for (int i = 0; i < rows; i++)
        {
            HomeQuickActionsPanel.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }

        for (int index = 0; index < controls.Length; index++)
        {
            PlaceQuickAction(controls[index], index, columns);
        }
    }

    private static void PlaceQuickAction(Control control, int slot, int columns)
    {
        Grid.SetColumn(control, slot % columns);
        Grid.SetRow(control, slot / columns);
    }
}
