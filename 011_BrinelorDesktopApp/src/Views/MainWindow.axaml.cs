/*
 * Code-behind for the main shell window: it hosts the app's pages, builds the side navigation,
 * routes keyboard input and runs the staged window close. Pages are created on first visit, cached
 * in one grid layer and switched by visibility whenever the view model's CurrentPage or mode flags
 * change. It subscribes to exactly one view model at a time, tracked in _observedViewModel.
 * Several in-window dialogs hand their answers back through pending TaskCompletionSource fields.
 * The first OnClosing always cancels and starts PrepareCloseAsync, which sets _closePrepared and
 * calls Close again, so the second OnClosing lets the window close.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.App.Views.Pages;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;

namespace Brinelor.Desktop.App.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// True only after a full successful initialization; together with the flag below it keeps
    /// InitializeWorkspaceAsync from running twice or in parallel.
    /// </summary>
    private bool _workspaceInitialized;
    private bool _workspaceInitializing;
    /// <summary>
    /// Set by the first intercepted close so repeated close requests do not start a second
    /// PrepareCloseAsync; initialization also reads it to stop quietly on cancellation during
    /// shutdown.
    /// </summary>
    private bool _closePreparationStarted;
    /// <summary>
    /// Becomes true only after every close stage has succeeded; OnClosing then stops cancelling and
    /// the window really closes.
    /// </summary>
    private bool _closePrepared;
    /// <summary>
    /// Initial and maximum count of 1, so only one side-navigation click is processed at a time.
    /// </summary>
    private readonly SemaphoreSlim _navigationInvocationGate = new(1, 1);
    /// <summary>
    /// The view model whose events are currently subscribed; AttachViewModel compares against it so
    /// handlers are never added twice.
    /// </summary>
    private MainWindowViewModel? _observedViewModel;
    /// <summary>
    /// Keyed case-insensitively, so "Slice" and "slice" share one instance; pages are never
    /// removed, only hidden, which keeps their state between visits.
    /// </summary>
    private readonly Dictionary<string, Control> _pageCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// All cached pages are stacked in this single grid, and only the current one has IsVisible
    /// set.
    /// </summary>
    private readonly Grid _pageLayer = new();
    /// <summary>
    /// Native tooltips detached from a page while it is hidden, keyed by the page, so they can be
    /// put back when it is shown again.
    /// </summary>
    private readonly Dictionary<Control, List<SuspendedNativeToolTip>> _suspendedNativeToolTips = new();
    private Control? _currentPage;
    /// <summary>
    /// The design and slicing pages are also kept outside the cache because key routing, rendering
    /// status, close handling and shutdown call into them directly.
    /// </summary>
    private DesignPage? _designPage;
    private SlicingPage? _slicingPage;

    /// <summary>
    /// Resolves the text table on each call, so strings follow the language active at that moment.
    /// </summary>
    private static string UiText(string key)
        => ControlLanguageSubscription.ResolveTexts()[key];

    private static string UiFormat(string key, params object?[] arguments)
        => ControlLanguageSubscription.ResolveTexts().Format(key, arguments);

    /// <summary>
    /// Pending answer of the save/discard dialog; null while no dialog is open, and
    /// RequestDocumentDecisionAsync refuses a new request while it is set.
    /// </summary>
    private TaskCompletionSource<bool>? _cadCloseDecision;
    /// <summary>
    /// Snapshot of what the open document decision covers and whether it is for closing or
    /// replacing; the save, discard and refresh handlers read these.
    /// </summary>
    private bool _decisionDesign;
    private bool _decisionSlicing;
    private bool _decisionClosing;
    /// <summary>
    /// Set only when the user discards during a close that included the slicing project;
    /// PrepareCloseAsync then skips the slicing auto-save.
    /// </summary>
    private bool _discardSlicingOnClose;
    /// <summary>
    /// Pending answer of the large-project confirmation raised while saving the design for close.
    /// </summary>
    private TaskCompletionSource<bool>? _closeLargeDecision;
    /// <summary>
    /// Pending home import choice: true appends, false replaces, null cancels.
    /// </summary>
    private TaskCompletionSource<bool?>? _homeImportDecision;
    /// <summary>
    /// Invoked once after the first render pass in MainWindow_OnOpened and then cleared, so later
    /// Opened events do not call it again.
    /// </summary>
    internal Action? FirstFrameShown { get; set; }

    /// <summary>
    /// When set, awaited as the last close stage, after settings are flushed and update checks have
    /// stopped.
    /// </summary>
    internal Func<Task>? PrepareRuntimeShutdownAsync { get; init; }

    public MainWindow()
    {
        InitializeComponent();
        // Tunnel routing lets editor shortcuts be seen before the focused child handles the key;
        // events that are already handled are not delivered here.
        AddHandler(
            KeyDownEvent,
            MainWindow_OnEditorShortcut,
            RoutingStrategies.Tunnel,
            handledEventsToo: false);
        if (OperatingSystem.IsMacOS())
        {
            UseMacSystemCaption();
        }
        // Sizing runs in the constructor, before the window is shown, so the first frame already
        // has the adapted size.
        ApplyAdaptiveInitialSize();
        // These three subscriptions are removed again in MainWindow_OnClosed.
        DesktopSideNavigation.ItemInvoked += DesktopSideNavigation_OnItemInvoked;
        DataContextChanged += MainWindow_OnDataContextChanged;
        Screens.Changed += OnScreenConfigurationChanged;
    }

    private void OnScreenConfigurationChanged(object? sender, EventArgs eventArgs)
    {
        // Render pacing is reconfigured on a later dispatcher pass at render priority instead of
        // inside the screen-change notification.
        Dispatcher.UIThread.Post(
            DesktopRenderPacing.Configure,
            DispatcherPriority.Render);
    }

    private void UseMacSystemCaption()
    {
        WindowDecorations = WindowDecorations.Full;
        ExtendClientAreaToDecorationsHint = true;
        // Let PpTitleBar know the native OS caption buttons are present
        // so it doesn't draw its own window control buttons on top of them.
        DesktopTitleBar.UsesSystemCaptionButtons = true;
        // Keeps the native extended title-bar area exactly as tall as the custom title bar
        // whenever its layout size changes.
        DesktopTitleBar.SizeChanged += (_, e) =>
        {
            ExtendClientAreaTitleBarHeightHint = e.NewSize.Height;
        };

        // On macOS, exiting native fullscreen can leave the toolbar overlay
        // misplaced. Drop and re-add the decorations hint after the window
        // restores from fullscreen so the unified-toolbar style is re-applied.
        PropertyChanged += (_, e) =>
        {
            if (!OperatingSystem.IsMacOS()) return;
            // Only window-state changes of a visible window are relevant here.
            if (e.Property != Window.WindowStateProperty || !IsVisible) return;
            if (WindowState == WindowState.FullScreen)
            {
                // Hide the toolbar while fullscreen so PpTitleBar does
                // not overlay the fullscreen content.
                MacWindowChrome.SetToolbarVisible(this, false);
                return;
            }
            // Returning from fullscreen: re-apply the unified-toolbar style
            // after the window has settled.
            if (e.GetOldValue<WindowState>() != WindowState.FullScreen) return;
            // After 800 ms the state is checked again because the user may have re-entered
            // fullscreen in the meantime; toggling the hint off and on forces the native
            // decorations to be rebuilt.
            DispatcherTimer.RunOnce(() =>
            {
                if (!OperatingSystem.IsMacOS()) return;
                if (WindowState == WindowState.FullScreen) return;
                ExtendClientAreaToDecorationsHint = false;
                ExtendClientAreaToDecorationsHint = true;
                MacWindowChrome.ApplyUnifiedToolbar(this, true);
            }, TimeSpan.FromMilliseconds(800));
        };
    }

    /// <summary>
    /// Works in device-independent units: a 2560x1440 working area at scaling 2 gives 1280x720, so
    /// Width becomes 1152 and Height 662.4, each then clamped between the minimum size and
    /// 1600x1000.
    /// </summary>
    private void ApplyAdaptiveInitialSize()
    {
        var screen = Screens.Primary;
        // Without a primary screen there is nothing to adapt to, so a fixed 1360x820 is used.
        if (screen is null)
        {
            Width = 1360;
            Height = 820;
            return;
        }
        var workingArea = screen.WorkingArea;
        var desktopWidth = workingArea.Width / screen.Scaling;
        var desktopHeight = workingArea.Height / screen.Scaling;
        Width = Math.Clamp(desktopWidth * 0.9, MinWidth, 1600);
        Height = Math.Clamp(desktopHeight * 0.92, MinHeight, 1000);
    }

    private async void MainWindow_OnOpened(object? sender, EventArgs eventArgs)
    {
        GpuRuntimeDiagnostics.Report("MAIN_WINDOW_OPENED");
        if (OperatingSystem.IsMacOS())
        {
            // Apply the unified-toolbar style directly while the window is visible.
            MacWindowChrome.ApplyUnifiedToolbar(this, true);
        }

        // Attaches here as well as on DataContextChanged; AttachViewModel returns early if this
        // view model is already observed.
        AttachViewModel(DataContext as MainWindowViewModel);

        // After a render pass: signal the first frame, start the automatic
        // update checks, then run the workspace initialisation.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
        FirstFrameShown?.Invoke();
        FirstFrameShown = null;
        (DataContext as MainWindowViewModel)?.StartAutomaticUpdateChecks();
        await InitializeWorkspaceAsync();
    }

    /// <summary>
    /// Keeps retrying until the workspace is ready or the user gives up. An
    /// OperationCanceledException with an unchanged language outside shutdown is caught by the
    /// general handler and offered for retry like any other error.
    /// </summary>
    private async Task InitializeWorkspaceAsync()
    {
        if (_workspaceInitialized || _workspaceInitializing || DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }
        // The finally block always clears this flag, so a failed or abandoned attempt can be
        // started again later; _workspaceInitialized stays false in that case.
        _workspaceInitializing = true;
        try
        {
            while (true)
            {
                // The language is captured before each attempt so a cancellation can be told apart
                // from a language switch that restarted initialization.
                string initializationLanguage = viewModel.LanguageCode;
                try
                {
                    await viewModel.InitializeWorkspaceAsync();
                    // Opening the command-line preview creates the slicing page eagerly, even
                    // though the user has not navigated to it yet.
                    if (HasCommandLinePreview())
                    {
                        await GetOrCreateSlicingPage(viewModel).TryOpenCommandLinePreviewAsync(viewModel, this);
                    }
                    _workspaceInitialized = true;
                    break;
                }
                catch (OperationCanceledException) when (!_closePreparationStarted
                    && !string.Equals(initializationLanguage, viewModel.LanguageCode, StringComparison.OrdinalIgnoreCase))
                {
                    // The language changed during initialisation; retry once the UI is idle.
                    await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
                }
                catch (OperationCanceledException) when (_closePreparationStarted)
                {
                    return;
                }
                catch (Exception exception)
                {
                    // A false answer from the retry dialog ends initialization with the workspace
                    // left uninitialized.
                    if (!await DesktopPageDialogs.ShowRetryAsync(
                        this,
                        UiText("Dialog.Error.Initialization"),
                        DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts())))
                    {
                        return;
                    }
                }
            }
        }
        finally
        {
            _workspaceInitializing = false;
        }
    }

    private void MainWindow_OnClosed(object? sender, EventArgs eventArgs)
    {
        (DataContext as MainWindowViewModel)?.StopAutomaticUpdateChecks();
        if (_observedViewModel is not null)
        {
            // The debug presenter captures this window, so it is cleared before the view model is
            // detached.
            _observedViewModel.DebugGCodeExportPresenter = null;
        }
        // Passing null only removes the view-model subscriptions and attaches nothing new.
        AttachViewModel(null);
        DesktopSideNavigation.ItemInvoked -= DesktopSideNavigation_OnItemInvoked;
        DataContextChanged -= MainWindow_OnDataContextChanged;
        Screens.Changed -= OnScreenConfigurationChanged;
        // Pages are shut down after every window subscription is gone, so no view-model event
        // reaches a page that is already shut down.
        _designPage?.Shutdown();
        _slicingPage?.Shutdown();
        GpuRuntimeDiagnostics.Report("MAIN_WINDOW_CLOSED");
    }

    protected override void OnClosing(WindowClosingEventArgs eventArgs)
    {
        // A running print submission blocks closing even after close preparation has finished; the
        // view model is told so it can report why.
        if (DataContext is MainWindowViewModel activeSubmission
            && activeSubmission.IsPrintSubmissionInProgress)
        {
            eventArgs.Cancel = true;
            activeSubmission.ReportQuickPrintCloseBlocked();
            base.OnClosing(eventArgs);
            return;
        }
        // The first close request is always cancelled and handed to PrepareCloseAsync; once
        // _closePrepared is true this block is skipped and the close goes through. Without a
        // workspace view model the window closes directly.
        if (!_closePrepared && DataContext is MainWindowViewModel viewModel)
        {
            eventArgs.Cancel = true;
            if (!_closePreparationStarted)
            {
                _closePreparationStarted = true;
                // Fire-and-forget: PrepareCloseAsync handles its own errors and calls Close itself
                // when it is done.
                _ = PrepareCloseAsync(viewModel);
            }
        }
        base.OnClosing(eventArgs);
    }

    /// <summary>
    /// Runs the close stages in order: document decision, UI feedback, slicing auto-save, settings
    /// flush, update-check stop and runtime shutdown. Any failure or refusal leaves the window open
    /// and resets the started flag in the finally block.
    /// </summary>
    private async Task PrepareCloseAsync(MainWindowViewModel viewModel)
    {
        var closeClock = Stopwatch.StartNew();
        try
        {
            // An unsaved-document decision is not yet shutdown: active printer
            // control remains available until the save/discard result is known.
            if (!await ConfirmCadCloseAsync(viewModel) || !viewModel.BeginClosePreparation())
            {
                return;
            }
            // Yielding at background priority lets the UI render close feedback before the slower
            // save work starts.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            GpuRuntimeDiagnostics.Report(
                $"CLOSE_STAGE|stage=feedback|elapsedMs={closeClock.Elapsed.TotalMilliseconds:0.###}");
            // A user discard skips the save; otherwise the close goes on only if the auto-save
            // reports success.
            var projectSaved = _discardSlicingOnClose
                || await viewModel.TryAutoSaveSlicingProjectAsync();
            GpuRuntimeDiagnostics.Report(
                $"CLOSE_STAGE|stage=project-save|elapsedMs={closeClock.Elapsed.TotalMilliseconds:0.###}"
                + $"|saved={projectSaved}");
            if (!projectSaved)
            {
                viewModel.EndClosePreparation();
                await DesktopPageDialogs.ShowErrorAsync(
                    this,
                    UiText("Dialog.Error.AutoSave"),
                    UiText("Dialog.Message.AutoSaveBlocked"));
                return;
            }

            viewModel.ReportCloseSettingsStage();
            // The clock restarts here, so the settings and runtime stages report their own
            // durations, while the first two stages report time since the close began.
            closeClock.Restart();
            await viewModel.FlushCurrentParameterPersistenceAsync();
            await viewModel.FlushApplicationSettingsPersistenceAsync();
            GpuRuntimeDiagnostics.Report(
                $"CLOSE_STAGE|stage=settings|elapsedMs={closeClock.Elapsed.TotalMilliseconds:0.###}");
            closeClock.Restart();
            await viewModel.StopAutomaticUpdateChecksAsync();
            if (PrepareRuntimeShutdownAsync is not null)
            {
                await PrepareRuntimeShutdownAsync();
            }
            GpuRuntimeDiagnostics.Report(
                $"CLOSE_STAGE|stage=runtime|elapsedMs={closeClock.Elapsed.TotalMilliseconds:0.###}");
            // Set before Close so the re-entrant OnClosing sees it and lets the window close.
            _closePrepared = true;
            Close();
        }
        catch (Exception exception)
        {
            // An exception from any stage ends preparation and shows its details in an error
            // dialog, keeping the window open.
            viewModel.EndClosePreparation();
            await DesktopPageDialogs.ShowErrorAsync(
                this,
                UiText("Dialog.Error.Close"),
                UiFormat(
                    "Dialog.Message.CloseBlockedWithDetails",
                    DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts())));
        }
        finally
        {
            // Any exit without a finished preparation clears the started flag, so the next close
            // request runs the whole sequence again.
            if (!_closePrepared)
            {
                viewModel.EndClosePreparation();
                _closePreparationStarted = false;
            }
        }
    }

    private void MainWindow_OnDataContextChanged(object? sender, EventArgs eventArgs)
        => AttachViewModel(DataContext as MainWindowViewModel);

    /// <summary>
    /// Swaps the observed view model: the old one's handlers are removed first, then the new one is
    /// subscribed and navigation, page host and rendering status are brought in line with its
    /// current state.
    /// </summary>
    private void AttachViewModel(MainWindowViewModel? viewModel)
    {
        if (ReferenceEquals(_observedViewModel, viewModel))
        {
            return;
        }
        if (_observedViewModel is not null)
        {
            DetachHomeFileHandlers(_observedViewModel);
            _observedViewModel.PropertyChanged -= ViewModel_OnPropertyChanged;
        }
        _observedViewModel = viewModel;
        if (_observedViewModel is not null)
        {
            AttachHomeFileHandlers(_observedViewModel);
            _observedViewModel.PropertyChanged += ViewModel_OnPropertyChanged;
            RebuildNavigation(_observedViewModel);
            UpdatePageHost(_observedViewModel);
            SynchronizeShellRenderingStatus(_observedViewModel);
        }
    }

    /// <summary>
    /// The first if/else chain picks one kind of update; the second check is independent, so a
    /// CurrentPage change both switches the page and refreshes the rendering status.
    /// </summary>
    private void ViewModel_OnPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (sender is not MainWindowViewModel viewModel)
        {
            return;
        }
        if (eventArgs.PropertyName is nameof(MainWindowViewModel.IsAccountMode)
            or nameof(MainWindowViewModel.IsLocalMode)
            or nameof(MainWindowViewModel.LanguageCode))
        {
            RebuildNavigation(viewModel);
        }
        else if (eventArgs.PropertyName == nameof(MainWindowViewModel.CurrentPage))
        {
            // Mirrors the selection into the side navigation when the page changes without a
            // click, for example after a command navigates.
            DesktopSideNavigation.SelectedKey = viewModel.CurrentPage;
            UpdatePageHost(viewModel);
        }
        else if (eventArgs.PropertyName is nameof(MainWindowViewModel.IsModeSelectionVisible)
            or nameof(MainWindowViewModel.IsLoginDialogOpen))
        {
            UpdatePageHost(viewModel);
        }
        else if (eventArgs.PropertyName == nameof(MainWindowViewModel.IsStopPrinterConfirmationOpen)
            && viewModel.IsStopPrinterConfirmationOpen)
        {
            // Focus "continue printing", the safest option.
            Dispatcher.UIThread.Post(() => ContinuePrintingButton.Focus(), DispatcherPriority.Normal);
        }
        if (eventArgs.PropertyName is nameof(MainWindowViewModel.CurrentPage)
            or nameof(MainWindowViewModel.IsPreviewMode)
            or nameof(MainWindowViewModel.IsDesignEditorOpen))
        {
            SynchronizeShellRenderingStatus(viewModel);
        }
    }

    /// <summary>
    /// Binds the shell rendering-status overlay to the viewport control of the visible page. If
    /// that page has not been created yet, or has no matching control, the overlay is hidden.
    /// Example: "slice" in preview mode looks up "GpuGCodePreview" on the slicing page.
    /// </summary>
    private void SynchronizeShellRenderingStatus(MainWindowViewModel viewModel)
    {
        string? viewport = SelectRenderingViewport(
            viewModel.CurrentPage,
            viewModel.IsPreviewMode,
            viewModel.IsDesignEditorOpen);
        Control? owner = viewport is null
            ? null
            : viewModel.CurrentPage == "slice"
                ? _slicingPage?.FindControl<Control>(viewport)
                : _designPage?.FindEditorControl(viewport);
        ShellRenderingStatus.DataContext = owner;
        ShellRenderingStatus.IsVisible = owner is not null;
    }

    /// <summary>
    /// Runs the same synchronization on demand and does nothing while no workspace view model is
    /// set.
    /// </summary>
    internal void RefreshDesignRenderingStatus()
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            SynchronizeShellRenderingStatus(viewModel);
        }
    }

    /// <summary>
    /// Maps page and mode to a viewport control name. Design without an open editor, and every
    /// other page, give null, which hides the status overlay.
    /// </summary>
    internal static string? SelectRenderingViewport(
        string page,
        bool isPreviewMode,
        bool isDesignEditorOpen)
        => page switch
        {
            "slice" => isPreviewMode ? "GpuGCodePreview" : "GpuModelWorkspacePreview",
            "design" => isDesignEditorOpen ? "CadGpuPreview" : null,
            _ => null
        };

    /// <summary>
    /// Rebuilds both item lists from scratch. Library appears only in account mode with the gallery
    /// enabled; account mode gets a Profile entry, otherwise a Login footer entry; Settings is
    /// always the last footer item.
    /// </summary>
    private void RebuildNavigation(MainWindowViewModel viewModel)
    {
        DesktopSideNavigation.PrimaryItems.Clear();
        DesktopSideNavigation.FooterItems.Clear();
        AddPrimary("home", viewModel.Texts["Navigation.Home"],
            "Pp.Icon.Navigation.Home", "DesktopNavHome");
        if (viewModel.IsAccountMode && DesktopDistributionPolicy.GalleryEnabled)
        {
            AddPrimary("library", viewModel.Texts["Navigation.Library"],
                "Pp.Icon.Navigation.Library", "DesktopNavLibrary");
        }
        AddPrimary("design", viewModel.Texts["Navigation.Design"],
            "Pp.Icon.Navigation.Design", "DesktopNavDesign");
        AddPrimary("slice", viewModel.Texts["Navigation.Slice"],
            "Pp.Icon.Navigation.Slicing", "DesktopNavSlice");
        AddPrimary("device", viewModel.Texts["Navigation.Device"],
            "Pp.Icon.Navigation.Device", "DesktopNavDevice");
        AddPrimary("academy", viewModel.Texts["Navigation.Academy"],
            "Pp.Icon.Navigation.Academy", "DesktopNavAcademy");
        if (viewModel.IsAccountMode)
        {
            AddPrimary("profile", viewModel.Texts["Navigation.Profile"],
                "Pp.Icon.Navigation.Profile", "DesktopNavProfile");
        }
        else
        {
            DesktopSideNavigation.FooterItems.Add(new PpNavigationItem(
                "login", viewModel.Texts["Navigation.Login"],
                ResolveIcon("Pp.Icon.Navigation.Profile"), "DesktopNavLogin", false, true));
        }
        DesktopSideNavigation.FooterItems.Add(new PpNavigationItem(
            "settings", viewModel.Texts["Common.Settings"],
            ResolveIcon("Pp.Icon.Navigation.Settings"), "DesktopNavSettings", false, true));
        // Clearing the key first makes the next assignment a real change, so the freshly created
        // items pick up the selection even when the page key is the same.
        DesktopSideNavigation.SelectedKey = string.Empty;
        DesktopSideNavigation.SelectedKey = viewModel.CurrentPage;
    }

    private void AddPrimary(string key, string label, string iconKey, string automationId)
    {
        DesktopSideNavigation.PrimaryItems.Add(new PpNavigationItem(
            key, label, ResolveIcon(iconKey), automationId, false, true));
    }

    private async void DesktopSideNavigation_OnItemInvoked(object? sender, PpNavigationInvokedEventArgs eventArgs)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }
        // Login is not a page: it runs the account-mode command outside the navigation gate and
        // then puts the selection back on the visible page.
        if (eventArgs.Key == "login")
        {
            if (viewModel.ChooseAccountModeCommand.CanExecute(null))
            {
                await viewModel.ChooseAccountModeCommand.ExecuteAsync(null);
            }
            DesktopSideNavigation.SelectedKey = viewModel.CurrentPage;
            return;
        }
        // Serialize navigation clicks so each one is handled after the previous one.
        await _navigationInvocationGate.WaitAsync();
        try
        {
            // A navigation may still be running in the relay command.
            var pendingExecution = viewModel.NavigateCommand.ExecutionTask;
            // Cancellation of the earlier navigation is expected when this click replaces it and
            // is swallowed.
            if (pendingExecution is not null && !pendingExecution.IsCompleted)
            {
                try
                {
                    await pendingExecution;
                }
                catch (OperationCanceledException)
                {
                    // The pending visit yielded to this click; this confirmation owns the target.
                }
            }
            // An AsyncRelayCommand reports false during execution, so wait
            // (bounded) until the command becomes available for this key.
            DateTime navigationReadyDeadline = DateTime.UtcNow.AddSeconds(10);
            while (!viewModel.NavigateCommand.CanExecute(eventArgs.Key)
                && DateTime.UtcNow < navigationReadyDeadline)
            {
                await Task.Delay(50);
            }
            if (viewModel.NavigateCommand.CanExecute(eventArgs.Key))
            {
                await viewModel.NavigateCommand.ExecuteAsync(eventArgs.Key);
            }
        }
        finally
        {
            // Keep the selection on the page that is actually visible.
            DesktopSideNavigation.SelectedKey = viewModel.CurrentPage;
            _navigationInvocationGate.Release();
        }
    }

    /// <summary>
    /// The resource must exist under the default theme and be a string; anything else throws, which
    /// makes RebuildNavigation fail for a missing icon key.
    /// </summary>
    private static string ResolveIcon(string key)
    {
        if (Avalonia.Application.Current is { } application
            && application.TryGetResource(key, ThemeVariant.Default, out var resource)
            && resource is string iconKey)
        {
            return iconKey;
        }
        throw new InvalidOperationException("缺少设计系统图标资源：" + key);
    }

    private void MainWindow_OnEditorShortcut(object? sender, KeyEventArgs eventArgs)
    {
        // When an environment variable equals "1", editing keys pressed outside text input are
        // logged along with their modifiers, source type and handled state before any routing.
        if (Environment.GetEnvironmentVariable("BRINELOR_EDITOR_SHORTCUTS_ONLY") == "1"
            && !EditorShortcutRouter.IsTextOrLocalInput(eventArgs.Source)
            && eventArgs.Key is Key.Back or Key.Delete or Key.A or Key.C or Key.V or Key.Y or Key.Z)
        {
            GpuRuntimeDiagnostics.Report(
                $"EDITOR_SHORTCUT_KEY|key={eventArgs.Key}|modifiers={eventArgs.KeyModifiers}"
                + $"|source={eventArgs.Source?.GetType().Name}|handled={eventArgs.Handled}");
        }
        // Only keys that match an editor shortcut and do not come from text or local input are
        // routed further.
        if (eventArgs.Handled
            || EditorShortcutPolicy.Current.Match(eventArgs.Key, eventArgs.KeyModifiers) == EditorShortcut.None
            || EditorShortcutRouter.IsTextOrLocalInput(eventArgs.Source))
        {
            return;
        }
        // With a blocking overlay open the shortcut is consumed so it reaches neither page.
        if (EditorShortcutRouter.HasBlockingOverlay(this))
        {
            eventArgs.Handled = true;
            return;
        }
        // The slicing page is checked first; a matching shortcut goes to at most one page.
        if (DataContext is MainWindowViewModel { IsSlicingPage: true })
        {
            _slicingPage?.HandleKeyDown(eventArgs);
            return;
        }
        if (DataContext is MainWindowViewModel { IsDesignPage: true })
        {
            _designPage?.HandleKeyDown(eventArgs);
        }
    }

    /// <summary>
    /// Runs for keys that are still unhandled: Escape first tries to close the topmost overlay, and
    /// any other key goes to the slicing or design page when that page is active.
    /// </summary>
    private void MainWindow_OnKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        if (eventArgs.Handled)
        {
            return;
        }
        if (eventArgs.Key == Key.Escape
            && DataContext is MainWindowViewModel overlayViewModel
            && TryCloseTopOverlay(overlayViewModel))
        {
            eventArgs.Handled = true;
            return;
        }
        if (DataContext is MainWindowViewModel { IsSlicingPage: true })
        {
            _slicingPage?.HandleKeyDown(eventArgs);
            return;
        }
        if (DataContext is MainWindowViewModel { IsDesignPage: true })
        {
            _designPage?.HandleKeyDown(eventArgs);
        }
    }

    /// <summary>
    /// Creates a page hidden on its first visit and adds it to both the cache and the layer.
    /// Switching hides the previous page after closing its popups, then shows the new one;
    /// reselecting the current page changes nothing.
    /// </summary>
    private void ShowCurrentPage(MainWindowViewModel viewModel)
    {
        if (!_pageCache.TryGetValue(viewModel.CurrentPage, out var page))
        {
            page = CreatePage(viewModel.CurrentPage, viewModel);
            page.IsVisible = false;
            _pageCache.Add(viewModel.CurrentPage, page);
            _pageLayer.Children.Add(page);
        }
        // Puts the shared layer into the host once; later switches only change the visibility of
        // pages inside it.
        if (!ReferenceEquals(PageHost.Content, _pageLayer))
        {
            PageHost.Content = _pageLayer;
        }
        if (ReferenceEquals(_currentPage, page))
        {
            return;
        }
        if (_currentPage is not null)
        {
            ClosePageTransientPopups(_currentPage);
            _currentPage.IsVisible = false;
        }
        _currentPage = page;
        page.IsVisible = true;
        // Native tooltips are only suspended when a page is hidden, so they are restored only when
        // a different page becomes visible.
        RestorePageNativeToolTips(page);
    }

    /// <summary>
    /// Closes every custom tooltip and each open native tooltip on the page. Native tooltips
    /// without a custom tooltip are also detached and recorded, so hovering a hidden page cannot
    /// show them. Setting-row help and select-box drop-downs are closed too.
    /// </summary>
    private void ClosePageTransientPopups(Control currentPage)
    {
        PpToolTip.CloseAll();
        var controls = currentPage.GetVisualDescendants().OfType<Control>().ToArray();
        List<SuspendedNativeToolTip> suspended = new();
        foreach (var control in controls)
        {
            object? nativeTip = ToolTip.GetTip(control);
            if (nativeTip is not null && PpToolTip.GetTip(control) is null)
            {
                // Detach the native tooltip while the page is hidden; it is
                // restored when the page is shown again.
                if (ToolTip.GetIsOpen(control))
                {
                    ToolTip.SetIsOpen(control, false);
                }
                ToolTip.SetServiceEnabled(control, false);
                ToolTip.SetTip(control, null);
                suspended.Add(new SuspendedNativeToolTip(control, nativeTip));
            }
            else if (ToolTip.GetIsOpen(control))
            {
                ToolTip.SetIsOpen(control, false);
            }
        }
        if (suspended.Count > 0)
        {
            // Replaces any list recorded earlier for the same page.
            _suspendedNativeToolTips[currentPage] = suspended;
        }
        foreach (var row in controls.OfType<PpSettingRow>())
        {
            row.CloseHelp();
        }
        foreach (var select in controls.OfType<PpSelectBox>())
        {
            select.IsDropDownOpen = false;
        }
    }

    /// <summary>
    /// The entry is removed only when the page is attached, so a page that is detached at that
    /// moment keeps its suspended list. Controls that have left the visual tree are skipped and
    /// their tooltips are dropped.
    /// </summary>
    private void RestorePageNativeToolTips(Control page)
    {
        // Let the page switch finish first, then restore help on the
        // page the user actually returned to.
        Dispatcher.UIThread.Post(() =>
        {
            if (!page.IsAttachedToVisualTree()
                || !_suspendedNativeToolTips.Remove(page, out var suspended))
            {
                return;
            }
            foreach (var item in suspended)
            {
                if (item.Target.IsAttachedToVisualTree())
                {
                    ToolTip.SetTip(item.Target, item.Tip);
                    ToolTip.SetServiceEnabled(item.Target, true);
                }
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Mode selection hides the host and forgets the current page, so showing a page afterwards
    /// always runs the full switch, including tooltip restore.
    /// </summary>
    private void UpdatePageHost(MainWindowViewModel viewModel)
    {
        if (viewModel.IsModeSelectionVisible)
        {
            if (_currentPage is not null)
            {
                ClosePageTransientPopups(_currentPage);
                _currentPage.IsVisible = false;
                _currentPage = null;
            }
            PageHost.IsVisible = false;
            return;
        }
        // The login dialog hides the host only before any page has been placed in it; after that
        // the pages stay visible behind the dialog.
        if (viewModel.IsLoginDialogOpen && PageHost.Content is null)
        {
            PageHost.IsVisible = false;
            return;
        }
        PageHost.IsVisible = true;
        ShowCurrentPage(viewModel);
    }

    /// <summary>
    /// Maps a navigation key to a new page bound to the matching child view model; any unknown key
    /// gets the placeholder page. Design and slice go through the lazy getters so the cached page
    /// and the fields are the same instance.
    /// </summary>
    private Control CreatePage(string page, MainWindowViewModel viewModel)
    {
        return page switch
        {
            "home" => new DashboardPage { DataContext = viewModel.HomePage },
            "library" => new HomePage { DataContext = viewModel.LibraryPage },
            "design" => GetOrCreateDesignPage(viewModel),
            "slice" => GetOrCreateSlicingPage(viewModel),
            "device" => new DevicePage { DataContext = viewModel.DevicePage },
            "queue" => new QueuePage { DataContext = viewModel.QueuePage },
            "history" => new HistoryPage { DataContext = viewModel.HistoryPage },
            "academy" => new AcademyPage { DataContext = viewModel.AcademyPage },
            "profile" => new ProfilePage { DataContext = viewModel.ProfilePage },
            "settings" => new SettingsPage { DataContext = viewModel.SettingsPage },
            "test" => CreateDebugTestPage(viewModel),
            _ => new PlaceholderPage { DataContext = viewModel.PlaceholderPage }
        };
    }

    private DebugTestPage CreateDebugTestPage(MainWindowViewModel viewModel)
    {
        // The presenter posts the dialog to the UI thread and returns a completed task at once, so
        // the debug command does not wait for the dialog.
        viewModel.DebugGCodeExportPresenter = success =>
        {
            // Present from the Avalonia thread after the debug command returns.
            Dispatcher.UIThread.Post(() =>
                ShowDebugGCodeExportResult(success),
                DispatcherPriority.Normal);
            return Task.CompletedTask;
        };
        return new DebugTestPage { DataContext = viewModel };
    }

    private void ShowDebugGCodeExportResult(bool succeeded)
    {
        // Success shows a file under the user's Documents folder; failure shows a fixed path with
        // details built from a DirectoryNotFoundException.
        string filePath = succeeded
            ? System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Brinelor Desktop", "name-tag.gcode")
            : @"Z:\Brinelor Export\name-tag.gcode";
        var details = succeeded
            ? null
            : GCodeExportFailurePresentation.CreateDetails(
                new DirectoryNotFoundException("debug-path-not-found"),
                ControlLanguageSubscription.ResolveTexts());
        try
        {
            var result = DesktopPageDialogs.CreateGCodeExportResultDialog(
                succeeded, "name-tag.gcode", filePath, details);
            result.Show(this);
        }
        catch (Exception exception)
        {
            // A dialog failure is reported to the view model instead of escaping from the posted
            // callback.
            _observedViewModel?.ReportUserInterfaceFailure(
                exception, "debug-gcode-export-result-dialog");
        }
    }

    /// <summary>
    /// Created on first use; the DataContext assigned then is kept for the page's lifetime.
    /// </summary>
    private SlicingPage GetOrCreateSlicingPage(MainWindowViewModel viewModel)
        => _slicingPage ??= new SlicingPage { DataContext = viewModel.SlicingPage };

    private DesignPage GetOrCreateDesignPage(MainWindowViewModel viewModel)
        => _designPage ??= new DesignPage { DataContext = viewModel.DesignPage };

    /// <summary>
    /// Matches the flag anywhere in the process arguments, ignoring case.
    /// </summary>
    private static bool HasCommandLinePreview()
        => Environment.GetCommandLineArgs()
            .Any(argument => string.Equals(argument, "--preview-gcode", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Escape closes only one overlay, in this priority order: stop-printer confirmation, failure
    /// diagnosis, send dialog, quick print. It returns true whenever an overlay is present, so
    /// Escape is consumed even when the view model is busy or quick print cannot be exited and
    /// nothing closes.
    /// </summary>
    private static bool TryCloseTopOverlay(MainWindowViewModel viewModel)
    {
        bool hasOverlay = viewModel.IsStopPrinterConfirmationOpen
            || viewModel.IsFailureDiagnosisOpen
            || viewModel.IsSendDialogOpen
            || viewModel.IsQuickPrintActive;
        if (!hasOverlay)
        {
            return false;
        }
        if (viewModel.IsBusy)
        {
            // A running command owns these overlays; keep them visible.
            return true;
        }
        if (viewModel.IsStopPrinterConfirmationOpen)
        {
            viewModel.CancelStopPrinterConfirmationCommand.Execute(null);
        }
        else if (viewModel.IsFailureDiagnosisOpen)
        {
            viewModel.CloseFailureDiagnosisCommand.Execute(null);
        }
        else if (viewModel.IsSendDialogOpen)
        {
            viewModel.CloseSendDialogCommand.Execute(null);
        }
        else if (viewModel.IsQuickPrintActive && viewModel.CanExitQuickPrint)
        {
            viewModel.ExitQuickPrintCommand.Execute(null);
        }
        return true;
    }

    /// <summary>
    /// Any single flag counts as pending; unfinished input on the design page counts even when the
    /// editor state is clean, and a design page that was never created contributes false.
    /// </summary>
    private bool HasPendingCadChanges(CadEditorViewModel editor)
        => (_designPage?.HasPendingEditorInput ?? false)
            || editor.HasPendingTemplateChanges
            || editor.IsInspectorDirty
            || editor.IsDirty
            || editor.HasScribbleDraft
            || editor.HasAssemblyStepDraft
            || editor.HasAssemblyMatePreview
            || editor.HasAssemblyAnchorDraft
            || editor.HasAssemblyInlineDraft
            || editor.AssemblyValues.Any(v => v.HasUncommittedInput);

    /// <summary>
    /// Runs the napkin-ring and bookmark gates, switching to the design page first so they are
    /// visible, then decides whether the document dialog is needed. Example: no design changes and
    /// an unsaved slicing project with auto-save on returns true without a dialog, and
    /// PrepareCloseAsync saves it; with auto-save off the dialog opens.
    /// </summary>
    private async Task<bool> ConfirmCadCloseAsync(MainWindowViewModel workspace)
    {
        // Cleared on every close attempt so an earlier discard does not carry over to the next
        // one.
        _discardSlicingOnClose = false;
        if (workspace.CadEditor.NapkinRingBatchPending)
        {
            // 关闭窗口前先切回设计页，让门控面板可见；
            // 继续则走保存或丢弃的提示，返回则留在设计页内处置。
            if (!workspace.IsDesignPage)
            {
                await workspace.NavigateCommand.ExecuteAsync("design");
            }
            if (!await workspace.CadEditor.PassNapkinRingBatchGateAsync(
                CadEditorViewModel.NkrT("Design.NapkinRing.Target.CloseWindow"), false))
            {
                return false;
            }
        }
        // 关闭窗口也会先处置尚未结束的书签确认。
        if (workspace.CadEditor.BookmarkBatchPending)
        {
            if (!workspace.IsDesignPage)
            {
                await workspace.NavigateCommand.ExecuteAsync("design");
            }
            if (!await workspace.CadEditor.PassBookmarkBatchGateAsync(
                CadEditorViewModel.BmkT("Design.Bookmark.Target.CloseWindow"), false))
            {
                return false;
            }
        }
        bool design = HasPendingCadChanges(workspace.CadEditor);
        bool slicing = workspace.HasUnsavedSlicingProject;
        if (!design && (!slicing || workspace.AutoSaveSlicingProjects))
        {
            return true;
        }
        return await RequestDocumentDecisionAsync(workspace, design, slicing, true);
    }
    /// <summary>
    /// Opens the save/discard dialog for the given documents and returns a task that completes when
    /// the user answers. With nothing to decide it returns true at once; while another decision is
    /// pending it returns false, so the second caller does not proceed.
    /// </summary>
    private Task<bool> RequestDocumentDecisionAsync(
        MainWindowViewModel workspace,
        bool design,
        bool slicing,
        bool closing)
    {
        if (!design && !slicing)
        {
            return Task.FromResult(true);
        }
        if (_cadCloseDecision is not null)
        {
            return Task.FromResult(false);
        }
        _decisionDesign = design;
        _decisionSlicing = slicing;
        _decisionClosing = closing;
        // Asynchronous continuations keep the awaiting close or replace logic from running inside
        // the button handler that completes the task.
        _cadCloseDecision = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        CadCloseDialog.ErrorText = string.Empty;
        CadCloseDialog.CancelText = UiText("Common.Cancel");
        CadCloseDialog.Title = UiText(closing ? "Documents.Close.Title" : "Documents.Replace.Title");
        CadCloseDialog.ConfirmText = UiText(closing
            ? "Documents.Close.Save"
            : "Documents.Replace.Save");
        DocumentDiscardButton.Content = UiText(closing
            ? "Documents.Close.Discard"
            : "Documents.Replace.Discard");
        // The accessible name follows the button text chosen for closing or replacing.
        AutomationProperties.SetName(DocumentDiscardButton, (string)DocumentDiscardButton.Content!);
        RefreshDocumentDecision(workspace);
        CadCloseDialog.IsOpen = true;
        return _cadCloseDecision.Task;
    }

    /// <summary>
    /// Recomputes each document's saved state live, so after a partial save its line switches to
    /// saved. Confirm is disabled only when the design is included and cannot be saved, either
    /// because the editor cannot save or because page input is unfinished.
    /// </summary>
    private void RefreshDocumentDecision(MainWindowViewModel workspace)
    {
        List<string> lines = [];
        if (_decisionDesign)
        {
            lines.Add(UiFormat(
                "Documents.Design",
                workspace.CadEditor.EditorTitle,
                UiText(HasPendingCadChanges(workspace.CadEditor) ? "Home.Unsaved" : "Documents.Saved")));
        }
        if (_decisionSlicing)
        {
            lines.Add(UiFormat(
                "Documents.Slicing",
                workspace.ModelName,
                UiText(workspace.HasUnsavedSlicingProject ? "Home.Unsaved" : "Documents.Saved")));
        }
        bool canSaveDesign = !HasPendingCadChanges(workspace.CadEditor)
            || (workspace.CadEditor.CanSaveProject
                && _designPage?.HasPendingEditorInput != true);
        if (_decisionDesign && !canSaveDesign)
        {
            lines.Add(UiText("Documents.DraftBlocked"));
        }
        CadCloseDialog.Message = string.Join(Environment.NewLine, lines);
        CadCloseDialog.IsConfirmEnabled = !_decisionDesign || canSaveDesign;
    }

    /// <summary>
    /// IsLoading guards against a second save while one runs. The dialog completes only when every
    /// included document was saved; otherwise it stays open and is refreshed in the finally block.
    /// </summary>
    private async void CadClose_OnSave(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!CadCloseDialog.IsOpen || CadCloseDialog.IsLoading
            || _cadCloseDecision is null
            || DataContext is not MainWindowViewModel workspace
            || !CadCloseDialog.IsConfirmEnabled)
        {
            return;
        }
        CadCloseDialog.IsLoading = true;
        try
        {
            // The coordinator keeps the required order and skips a page
            // the current decision did not include.
            bool saved = await DocumentSaveCoordinator.SaveAsync(
                () => _decisionDesign && HasPendingCadChanges(workspace.CadEditor),
                () => GetOrCreateDesignPage(workspace)
                    .SaveForWindowCloseAsync(StorageProvider, ConfirmCloseLargeProjectAsync),
                () => _decisionSlicing && workspace.HasUnsavedSlicingProject,
                SaveCurrentSlicingProjectAsync,
                () => RefreshDocumentDecision(workspace));
            if (saved)
            {
                CompleteCadClose(true);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Errors are shown inside the dialog, which stays open for another try, discard or
            // cancel.
            CadCloseDialog.ErrorText = DesktopErrorPresentation.Format(
                exception, ControlLanguageSubscription.ResolveTexts());
        }
        finally
        {
            CadCloseDialog.IsLoading = false;
            if (CadCloseDialog.IsOpen)
            {
                RefreshDocumentDecision(workspace);
            }
        }
    }
    private async void CadClose_OnDiscard(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!CadCloseDialog.IsOpen || CadCloseDialog.IsLoading)
        {
            return;
        }
        await Task.CompletedTask;
        // Only a close that includes slicing needs the flag; in every case approving lets the
        // caller go on without saving.
        if (_decisionClosing && _decisionSlicing)
        {
            _discardSlicingOnClose = true;
        }
        CompleteCadClose(true);
    }
    private void CadClose_OnCanceled(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => CompleteCadClose(false);

    /// <summary>
    /// The field is cleared before the result is set, so the caller can open a new decision right
    /// away; with no pending decision it only hides the dialog.
    /// </summary>
    private void CompleteCadClose(bool approved)
    {
        var decision = _cadCloseDecision;
        _cadCloseDecision = null;
        CadCloseDialog.IsOpen = false;
        decision?.TrySetResult(approved);
    }

    /// <summary>
    /// Shows the size in MiB, bytes divided by 1048576; for example 52428800 bytes shows as 50.
    /// Cancelling the token makes WaitAsync throw OperationCanceledException, and the finally block
    /// clears the field and hides the dialog in every case, so later clicks do nothing.
    /// </summary>
    private async Task<bool> ConfirmCloseLargeProjectAsync(
        long bytes,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var decision = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _closeLargeDecision = decision;
        CloseLargeProjectDialog.Message = UiFormat(
            "Design.LargeProject.Message",
            bytes / 1048576d);
        CloseLargeProjectDialog.IsOpen = true;
        try
        {
            return await decision.Task.WaitAsync(cancellationToken);
        }
        finally
        {
            _closeLargeDecision = null;
            CloseLargeProjectDialog.IsOpen = false;
        }
    }

    private void CloseLarge_OnContinue(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => _closeLargeDecision?.TrySetResult(true);
    private void CloseLarge_OnCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => _closeLargeDecision?.TrySetResult(false);

    /// <summary>
    /// These four subscriptions must mirror DetachHomeFileHandlers exactly, or a replaced view
    /// model would keep calling into this window.
    /// </summary>
    private void AttachHomeFileHandlers(MainWindowViewModel workspace)
    {
        workspace.HomeLocalFileRequested += OpenHomeFileAsync;
        workspace.SlicingProjectSaveRequested += SaveCurrentSlicingProjectAsync;
        workspace.SlicingReplacementRequested += ConfirmSlicingReplacementAsync;
        workspace.HomeDesignReplacementRequested += ConfirmDesignReplacementAsync;
    }

    private void DetachHomeFileHandlers(MainWindowViewModel workspace)
    {
        workspace.HomeLocalFileRequested -= OpenHomeFileAsync;
        workspace.SlicingProjectSaveRequested -= SaveCurrentSlicingProjectAsync;
        workspace.SlicingReplacementRequested -= ConfirmSlicingReplacementAsync;
        workspace.HomeDesignReplacementRequested -= ConfirmDesignReplacementAsync;
    }

    /// <summary>
    /// Slicing-only replacement decision; it resolves to true at once when the slicing project has
    /// no unsaved changes.
    /// </summary>
    private Task<bool> ConfirmSlicingReplacementAsync()
        => DataContext is not MainWindowViewModel workspace
            ? Task.FromResult(false)
            : RequestDocumentDecisionAsync(
                workspace, false, workspace.HasUnsavedSlicingProject, false);

    /// <summary>
    /// Before a design project is replaced, a pending bookmark batch must pass its gate, then
    /// unsaved design changes go through the replace dialog with slicing excluded.
    /// </summary>
    private async Task<bool> ConfirmDesignReplacementAsync()
    {
        if (DataContext is not MainWindowViewModel workspace)
        {
            return false;
        }
        if (workspace.CadEditor.BookmarkBatchPending)
        {
            if (!workspace.IsDesignPage)
            {
                await workspace.NavigateCommand.ExecuteAsync("design");
            }
            if (!await workspace.CadEditor.PassBookmarkBatchGateAsync(
                CadEditorViewModel.BmkT("Design.Bookmark.Target.OpenProject"), false))
            {
                return false;
            }
        }
        bool design = HasPendingCadChanges(workspace.CadEditor);
        return await RequestDocumentDecisionAsync(workspace, design, false, false);
    }

    /// <summary>
    /// Uses the workspace project path, or asks for a .3mf target when there is none. A cancelled
    /// picker or a non-local location gives false. Success is judged by the unsaved flag after
    /// saving, so a save that leaves changes pending reports false.
    /// </summary>
    private async Task<bool> SaveCurrentSlicingProjectAsync()
    {
        if (DataContext is not MainWindowViewModel workspace)
        {
            return false;
        }
        string? projectPath = workspace.WorkspaceProjectPath;
        if (string.IsNullOrWhiteSpace(projectPath))
        {
            var selectedFile = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = UiText("FilePicker.Save3mf"),
                SuggestedFileName = Path.GetFileNameWithoutExtension(workspace.SuggestedWorkspaceProjectFileName),
                DefaultExtension = "3mf",
                FileTypeChoices =
                [
                    new FilePickerFileType(UiText("FilePicker.Type.Project3mf")) { Patterns = ["*.3mf"] }
                ]
            });
            projectPath = selectedFile?.TryGetLocalPath();
        }
        if (projectPath is null)
        {
            return false;
        }
        await workspace.SaveWorkspaceProjectAsync(projectPath);
        return !workspace.HasUnsavedSlicingProject;
    }

    /// <summary>
    /// Requests are ignored while the workspace is busy. A .3mf file, matched in any case, loads as
    /// a project; any other file is a model, which can be appended to or replace the current
    /// objects. Every completed open then navigates to slicing.
    /// </summary>
    private async Task OpenHomeFileAsync()
    {
        if (DataContext is not MainWindowViewModel workspace || workspace.IsBusy)
        {
            return;
        }
        try
        {
            var selectedFiles = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = UiText("Home.OpenLocal"),
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("STL / 3MF")
                    {
                        Patterns = ["*.stl", "*.3mf"]
                    }
                ]
            });
            var selectedFile = selectedFiles.FirstOrDefault();
            string? path = selectedFile?.TryGetLocalPath();
            if (path is null)
            {
                return;
            }
            if (Path.GetExtension(path).Equals(".3mf", StringComparison.OrdinalIgnoreCase))
            {
                await workspace.LoadWorkspaceProjectAsync(path);
            }
            else
            {
                // A null snapshot makes the comparison false, so it counts as an empty workspace
                // and the model replaces without asking.
                bool workspaceHasContent = workspace.WorkspaceSnapshot?.Objects.Count > 0;
                if (workspaceHasContent)
                {
                    var importAction = await RequestHomeImportModeAsync();
                    if (!importAction.HasValue)
                    {
                        return;
                    }
                    // From here on the flag means "append": true imports alongside the existing
                    // objects, false loads in their place.
                    workspaceHasContent = importAction.Value;
                }
                if (workspaceHasContent)
                {
                    await workspace.ImportModelsAsync([path]);
                }
                else
                {
                    await workspace.LoadModelsAsync([path]);
                }
            }
            await workspace.NavigateCommand.ExecuteAsync("slice");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Cancellation is silent; other failures are shown, and no navigation to slicing
            // happens.
            await DesktopPageDialogs.ShowErrorAsync(
                this,
                UiText("Dialog.Error.Open"),
                DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private Task<bool?> RequestHomeImportModeAsync()
    {
        // Replaces any earlier pending source; the dialog's buttons resolve whichever source is
        // current.
        _homeImportDecision = new TaskCompletionSource<bool?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        HomeImportDialog.IsOpen = true;
        return _homeImportDecision.Task;
    }

    private void HomeImport_OnAppend(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => CompleteHomeImport(true);

    private void HomeImport_OnReplace(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => CompleteHomeImport(false);

    private void HomeImport_OnCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => CompleteHomeImport(null);

    /// <summary>
    /// Clears the field before resolving and hides the dialog; it does nothing else when no choice
    /// is pending.
    /// </summary>
    private void CompleteHomeImport(bool? append)
    {
        var decision = _homeImportDecision;
        _homeImportDecision = null;
        HomeImportDialog.IsOpen = false;
        decision?.TrySetResult(append);
    }

    /// <summary>
    /// A native tooltip that was detached from its control while a page stayed cached.
    /// </summary>
    /// <param name="Target">The suppressed native tooltip owner.</param>
    /// <param name="Tip">The native tooltip object to restore on the same reference.</param>
    private sealed record SuspendedNativeToolTip(Control Target, object Tip);
}
