/*
 * Runs the design page: activation creates or refreshes a ServicesViewModel as DataContext and
 * loads templates only the first time. On load the page finds the DesignTemplatesViewModel held by
 * a GridSplitter in the visual tree and listens to its PropertyChanged. It reacts by scrolling the
 * selected category chip into view, switching on the 3D preview or recording preview statistics,
 * each posted to the UI dispatcher at background priority. Key and click handlers forward to
 * view-model commands; the vial handlers first require a selected template accepted by
 * IsPp3dTemplate and otherwise ask for studio support mode. _loaded is cleared whenever another
 * handler replaces the DataContext, so the next activation builds and loads a fresh view model.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Commands;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Infrastructure;
using Brinelor.Desktop.App.Models;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.App.ViewModels.Sight;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Cad.Sight;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    /// <summary>
    /// Set only after OnPageActivatedAsync has awaited LoadTemplatesAsync; ShowTemplatesAsync and
    /// Mode360_OnClick clear it when they install their own view model.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Kept so the PropertyChanged handler attached on Loaded can be detached on Unloaded.
    /// </summary>
    private DesignTemplatesViewModel? _templates;

    /// <summary>
    /// Declared with new, so it hides any inherited member of that name and runs only when called
    /// through the DesignPage type.
    /// </summary>
    public new async Task OnPageActivatedAsync()
    {
        if (!_loaded)
        {
            var viewModel = AppShellCommands.CreateServicesViewModel(AppShellCommands.CurrentSession);
            AppShellCommands.CurrentSight.ApplyRecentsTo(viewModel);
            DataContext = viewModel;
            await viewModel.LoadTemplatesAsync();
            _loaded = true;
        }
        else if (DataContext is ServicesViewModel viewModel)
        {
            AppShellCommands.CurrentSight.ApplyRecentsTo(viewModel);
        }

        // Runs on every activation, because the preview check depends on the current view model;
        // the work is only posted and happens after this method returns.
        EnsureTemplatePreviewLoaded();
    }

    /// <summary>
    /// e.Handled is set before any await, so it takes effect while the event is still being routed.
    /// F5 opens templates. Enter and Space are consumed only when TryStartSelectedDesign opens
    /// something; otherwise they reach the base handler.
    /// </summary>
    protected override async void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.F5)
        {
            e.Handled = true;
            await ShowTemplatesAsync();
            return;
        }

        if ((e.Key == Key.Enter || e.Key == Key.Space) && TryStartSelectedDesign())
        {
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }

    /// <summary>
    /// Falls back to a new view model when the DataContext is not a ServicesViewModel, and clears
    /// _loaded so the next activation replaces it with a loaded one.
    /// </summary>
    private async Task ShowTemplatesAsync()
    {
        var viewModel = DataContext as ServicesViewModel;
        if (viewModel is null)
        {
            viewModel = AppShellCommands.CreateServicesViewModel(AppShellCommands.CurrentSession);
            DataContext = viewModel;
            AppShellCommands.CurrentSight.ApplyRecentsTo(viewModel);
            _loaded = false;
        }

        await viewModel.OpenTemplatesCommand.ExecuteAsync();
    }

    /// <summary>
    /// The templates view model is read from the first GridSplitter whose DataContext is one, not
    /// from this page's own DataContext.
    /// </summary>
    private void DesignPage_OnLoaded(object? sender, RoutedEventArgs e)
    {
        _templates = FindDescendants(this)
            .OfType<GridSplitter>()
            .Select(x => x.DataContext as DesignTemplatesViewModel)
            .FirstOrDefault(x => x is not null);

        if (_templates is not null)
        {
            _templates.PropertyChanged += Templates_OnPropertyChanged;
            EnsureSelectedVisibleInSight(_templates);
        }
    }

    /// <summary>
    /// Pairs with the subscription on Loaded, so reloading the page does not attach a second
    /// handler to the same view model.
    /// </summary>
    private void DesignPage_OnUnloaded(object? sender, RoutedEventArgs e)
    {
        if (_templates is not null)
        {
            _templates.PropertyChanged -= Templates_OnPropertyChanged;
            _templates = null;
        }
    }

    /// <summary>
    /// Each reaction is posted at background priority so it runs after higher-priority dispatcher
    /// work such as layout has handled the change. For example, the chip for a newly selected
    /// category then exists before ScrollToSelectedCategory searches for it.
    /// </summary>
    private void Templates_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DesignTemplatesViewModel.SelectedCategoryItem))
            Dispatcher.UIThread.Post(() => ScrollToSelectedCategory(), DispatcherPriority.Background);
        else if (e.PropertyName == nameof(DesignTemplatesViewModel.SelectedTemplate))
            Dispatcher.UIThread.Post(() => EnsureTemplatePreviewLoaded(), DispatcherPriority.Background);
        else if (e.PropertyName == nameof(DesignTemplatesViewModel.PreviewRevision))
            Dispatcher.UIThread.Post(() => RecordDesignPreviewPerformance(), DispatcherPriority.Background);
    }

    /// <summary>
    /// The sight location is pushed first, so history records where the template was opened from.
    /// The open itself needs a non-null, non-empty _templates, because a null IsEmpty compares
    /// unequal to false.
    /// </summary>
    private void DesignTemplateCard_OnClick(object? sender, RoutedEventArgs e)
    {
        RememberDesignContext(sender);

        if (_templates?.IsEmpty == false)
            _templates.OpenTemplateCommand.Execute();
    }

    /// <summary>
    /// Always swaps in a new view model for 360 mode and clears _loaded, so the next activation
    /// rebuilds the regular one.
    /// </summary>
    private async void Mode360_OnClick(object? sender, RoutedEventArgs e)
    {
        var viewModel = AppShellCommands.CreateServicesViewModel(AppShellCommands.CurrentSession);
        DataContext = viewModel;
        _loaded = false;
        await viewModel.Open360Async();
    }

    /// <summary>
    /// The category comes from the clicked control's own templates view model if it has one, else
    /// from _templates. With neither, or no selected category, the fixed fallback label is used.
    /// The silent push is followed by an explicit PublishSight.
    /// </summary>
    private void RememberDesignContext(object? sender)
    {
        var templates = sender is Control { DataContext: DesignTemplatesViewModel clicked }
            ? clicked
            : _templates;

        AppShellCommands.CurrentSight.PushSilent(DesignSight.CreateLocation(
            "Template Design",
            "design",
            new SightRoute(SightRoute.DesignId, templates?.SelectedCategory ?? "Alle Designs")));
        AppShellCommands.PublishSight();
    }

    /// <summary>
    /// The scroll offset is captured before base detaching runs, while the page is still in the
    /// tree.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        AppShellCommands.CurrentSight.RememberCurrentScrollOffset(ScrollOffsetProvider());
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// Scrolling happens only with a selected category; the preview check always runs.
    /// </summary>
    private void EnsureSelectedVisibleInSight(DesignTemplatesViewModel templates)
    {
        if (templates.SelectedCategoryItem is not null)
            ScrollToSelectedCategory();

        EnsureTemplatePreviewLoaded();
    }

    /// <summary>
    /// Posted rather than run inline, so callers on load or activation return before the cards are
    /// measured.
    /// </summary>
    private void EnsureTemplatePreviewLoaded()
    {
        Dispatcher.UIThread.Post(() => EnsureTemplatePreviewLoadedNow(), DispatcherPriority.Background);
    }

    /// <summary>
    /// Does nothing unless the page is in design mode with the Avalonia 3D preview enabled and a
    /// template selected. If no DesignTemplateRow3dCard passes IsVisibleInViewport yet, it posts
    /// itself again and retries on a later background pass, leaving PreviewArea untouched until a
    /// card qualifies.
    /// </summary>
    private void EnsureTemplatePreviewLoadedNow()
    {
        if (DataContext is not ServicesViewModel model || !model.IsDesignMode || !model.UseAvalonia3dDesignPreview ||
            model.DesignTemplates.SelectedTemplate is null)
            return;

        var cardsReady = FindDescendants(this)
            .OfType<DesignTemplateRow3dCard>()
            .Any(IsVisibleInViewport);
        if (!cardsReady)
        {
            Dispatcher.UIThread.Post(() => EnsureTemplatePreviewLoadedNow(), DispatcherPriority.Background);
            return;
        }

        // The native preview flag is set before PreviewArea becomes visible and hit-testable.
        model.DesignTemplates.UseNativeAvalonia3dPreview = true;

        PreviewArea.IsVisible = true;
        PreviewArea.IsHitTestVisible = true;
    }

    /// <summary>
    /// Registers a lambda rather than the current value, so the monitor reads whatever
    /// PreviewStatistics holds each time it samples.
    /// </summary>
    private void RecordDesignPreviewPerformance()
    {
        if (DataContext is not ServicesViewModel model || model.DesignTemplates.PreviewStatistics is null)
            return;

        AppShellCommands.CurrentPowerMonitor.RecordRenderStatisticsProvider(() => model.DesignTemplates.PreviewStatistics);
        AppShellCommands.CurrentPowerMonitor.Mark("template-preview-revision");
        model.DesignTemplates.PreviewStatistics?.HitTest();
    }

    /// <summary>
    /// The != false test is true both for a null _templates and for an empty one, so only a
    /// non-empty set is opened and the key reported as handled.
    /// </summary>
    private bool TryStartSelectedDesign()
    {
        if (_templates?.IsEmpty != false)
            return false;

        _templates.OpenTemplateCommand.Execute();
        return true;
    }

    /// <summary>
    /// Matches the chip whose Content is the selected item object by reference, so an equal item in
    /// another chip is never chosen. If no chip holds it yet, nothing scrolls.
    /// </summary>
    private void ScrollToSelectedCategory()
    {
        if (_templates?.SelectedCategoryItem is not { } selected)
            return;

        var button = FindDescendants(this)
            .OfType<PpChip>()
            .FirstOrDefault(x => ReferenceEquals(x.Content, selected));

        button?.BringIntoView();
    }

    /// <summary>
    /// The page itself is passed to the import request, as in ImportTemplatesEdit_OnClick.
    /// </summary>
    private async void ImportTemplates_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ServicesViewModel viewModel)
            return;

        await viewModel.DesignTemplates.RequestImportTemplatesAsync(this);
    }

    private async void ImportTemplatesEdit_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ServicesViewModel viewModel)
            return;

        await viewModel.DesignTemplates.RequestImportTemplateForEditingAsync(this);
    }

    /// <summary>
    /// The preset is taken from the clicked control's DataContext. Saving runs only when the edit
    /// dialog returns true, so a cancelled edit saves nothing.
    /// </summary>
    private async void GridPreset_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ServicesViewModel viewModel || sender is not ContentControl { DataContext: FilamentVialPresetOptionViewModel option })
            return;

        if (await NativeInputDialog.EditGridPresetAsync(this, option))
            viewModel.DesignTemplates.SaveGridPresetCommand.Execute();
    }

    /// <summary>
    /// Deletes the clicked preset directly, with no confirmation step.
    /// </summary>
    private void DeleteGridPreset_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ServicesViewModel viewModel || sender is not ContentControl { DataContext: FilamentVialPresetOptionViewModel option })
            return;

        viewModel.DesignTemplates.DeleteGridPresetCommand.Execute(option);
    }

    /// <summary>
    /// The failure dialog is shown only while the DataContext is a ServicesViewModel.
    /// </summary>
    private async void NativeControl3dFailed_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ServicesViewModel viewModel)
            return;

        await AppShellCommands.ShowControl3dFailedAsync(this);
    }

    /// <summary>
    /// Without a selected template accepted by IsPp3dTemplate, it only requests studio support
    /// mode. Otherwise it opens the grid editor, capped at 980×820 or the work area and sized to
    /// 760×710 within those caps. On a 900×700 work area: MaxWidth 900, MaxHeight 700, Width 760,
    /// Height 700. The editor is modal when an owner window is found, modeless otherwise.
    /// </summary>
    private async void VialPresetActions_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ServicesViewModel viewModel || viewModel.DesignTemplates.SelectedTemplate is null ||
            !IsPp3dTemplate(viewModel.DesignTemplates.SelectedTemplate))
        {
            if (await AppShellCommands.RequestStudioSupportModeAsync(this, AccountSupportPackageKind.FilamentVialStudio))
                return;
            return;
        }

        var window = new VialPresetGridEditorWindow
        {
            DataContext = viewModel
        };
        var workArea = NativeWindowPlacement.GetPrimaryWorkArea(Bounds.Width, Bounds.Height);
        window.MaxWidth = Math.Min(980, workArea.Width);
        window.MaxHeight = Math.Min(820, workArea.Height);
        window.Width = Math.Min(760, window.MaxWidth);
        window.Height = Math.Min(710, window.MaxHeight);
        NativeDialogPlacement.CenterToOwner(window, this);
        var owner = AppShellCommands.GetOwnerWindow(this);
        if (owner is not null)
            await window.ShowDialog(owner);
        else
            window.Show();
    }

    /// <summary>
    /// Needs a selected preset and passes the same template gate as the other vial handlers. The
    /// preset is saved only when the edit dialog confirms.
    /// </summary>
    private async void RenameVialPreset_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ServicesViewModel viewModel || viewModel.DesignTemplates.SelectedVialPreset is null)
            return;
        if (viewModel.DesignTemplates.SelectedTemplate is null || !IsPp3dTemplate(viewModel.DesignTemplates.SelectedTemplate))
        {
            if (await AppShellCommands.RequestStudioSupportModeAsync(this, AccountSupportPackageKind.FilamentVialStudio))
                return;
            return;
        }

        if (await NativeInputDialog.EditGridPresetAsync(this, viewModel.DesignTemplates.SelectedVialPreset))
            viewModel.DesignTemplates.SaveGridPresetCommand.Execute();
    }

    /// <summary>
    /// After the gate, the user must confirm the message box before the selected system preset's
    /// defaults are restored.
    /// </summary>
    private async void RestoreVialPresetDefaults_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ServicesViewModel viewModel || viewModel.DesignTemplates.SelectedVialPreset is null)
            return;
        if (viewModel.DesignTemplates.SelectedTemplate is null || !IsPp3dTemplate(viewModel.DesignTemplates.SelectedTemplate))
        {
            if (await AppShellCommands.RequestStudioSupportModeAsync(this, AccountSupportPackageKind.FilamentVialStudio))
                return;
            return;
        }

        if (!await NativeDialogPlacement.ShowMessageBoxAsync(viewModel.DesignTemplates.RestoreSystemGridPresetDefaultsTitle, viewModel.DesignTemplates.RestoreSystemGridPresetDefaultsMessage, NativeDialogHost.SelectButton(viewModel.DesignTemplates.RestoreSystemGridPresetDefaultsTitle), this))
            return;
        viewModel.DesignTemplates.RestoreSelectedSystemGridPresetDefaultsCommand.Execute();
    }

    /// <summary>
    /// Sends the selected preset's Value to the select command once the gate passes.
    /// </summary>
    private async void SelectVialTemplate_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ServicesViewModel viewModel || viewModel.DesignTemplates.SelectedVialPreset is null)
            return;
        if (viewModel.DesignTemplates.SelectedTemplate is null || !IsPp3dTemplate(viewModel.DesignTemplates.SelectedTemplate))
        {
            if (await AppShellCommands.RequestStudioSupportModeAsync(this, AccountSupportPackageKind.FilamentVialStudio))
                return;
            return;
        }

        viewModel.DesignTemplates.SelectVialTemplateCommand.Execute(viewModel.DesignTemplates.SelectedVialPreset.Value);
    }

    /// <summary>
    /// Unlike the preset handlers, this one does not require a selected preset; SelectedVialPreset
    /// is passed as it stands.
    /// </summary>
    private async void AddVialTemplate_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ServicesViewModel viewModel)
            return;
        if (viewModel.DesignTemplates.SelectedTemplate is null || !IsPp3dTemplate(viewModel.DesignTemplates.SelectedTemplate))
        {
            if (await AppShellCommands.RequestStudioSupportModeAsync(this, AccountSupportPackageKind.FilamentVialStudio))
                return;
            return;
        }

        viewModel.DesignTemplates.AddVialTemplateCommand.Execute(viewModel.DesignTemplates.SelectedVialPreset);
    }

    /// <summary>
    /// Removes the template bound to the clicked control, while the gate checks the page's selected
    /// template.
    /// </summary>
    private async void RemoveVialTemplate_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ServicesViewModel viewModel || sender is not ContentControl { DataContext: DesignTemplateViewModel template })
            return;
        if (viewModel.DesignTemplates.SelectedTemplate is null || !IsPp3dTemplate(viewModel.DesignTemplates.SelectedTemplate))
        {
            if (await AppShellCommands.RequestStudioSupportModeAsync(this, AccountSupportPackageKind.FilamentVialStudio))
                return;
            return;
        }

        viewModel.DesignTemplates.RemoveVialTemplateCommand.Execute(template);
    }

    /// <summary>
    /// A null selection returns before the gate, so only the IsPp3dTemplate test remains.
    /// </summary>
    private async void SaveTemplateAsVial_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ServicesViewModel viewModel || viewModel.DesignTemplates.SelectedTemplate is null)
            return;
        if (!IsPp3dTemplate(viewModel.DesignTemplates.SelectedTemplate))
        {
            if (await AppShellCommands.RequestStudioSupportModeAsync(this, AccountSupportPackageKind.FilamentVialStudio))
                return;
            return;
        }

        viewModel.DesignTemplates.SaveSelectedAsVialTemplateCommand.Execute(viewModel.DesignTemplates.SelectedTemplate);
    }

    /// <summary>
    /// The command receives a tuple of a direction string and the clicked template;
    /// MoveVialDown_OnClick sends "down" the same way.
    /// </summary>
    private async void MoveVialUp_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ServicesViewModel viewModel || sender is not ContentControl { DataContext: DesignTemplateViewModel template })
            return;
        if (viewModel.DesignTemplates.SelectedTemplate is null || !IsPp3dTemplate(viewModel.DesignTemplates.SelectedTemplate))
        {
            if (await AppShellCommands.RequestStudioSupportModeAsync(this, AccountSupportPackageKind.FilamentVialStudio))
                return;
            return;
        }

        viewModel.DesignTemplates.MoveVialTemplateCommand.Execute(("up", template));
    }

    private async void MoveVialDown_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ServicesViewModel viewModel || sender is not ContentControl { DataContext: DesignTemplateViewModel template })
            return;
        if (viewModel.DesignTemplates.SelectedTemplate is null || !IsPp3dTemplate(viewModel.DesignTemplates.SelectedTemplate))
        {
            if (await AppShellCommands.RequestStudioSupportModeAsync(this, AccountSupportPackageKind.FilamentVialStudio))
                return;
            return;
        }

        viewModel.DesignTemplates.MoveVialTemplateCommand.Execute(("down", template));
    }
}
