/*
 * Serves the Updater's local pipe requests against the main window's view model. The
 * UpdatePipeServer built in the constructor calls HandleAsync for each request. That method first
 * does any asynchronous activation-store lookup off the UI thread, then marshals to the Avalonia
 * UI thread, where HandleOnUiThread switches on the command. Each response carries the request id,
 * an accepted flag, a state word and an optional message. The view model's
 * CanPrepareUpdateActivation and IsUpdateActivationPrepared flags drive the Idle, Busy and
 * Prepared answers. Start must be called before requests are served, and RequestStop and
 * DisposeAsync hand off to the server.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Adapts local Updater IPC commands to the single UI thread. Reload accepts only the slicing environment resolved from the active activation record.
/// </summary>
internal sealed class DesktopUpdatePipeHost : IAsyncDisposable
{
    private readonly MainWindowViewModel _viewModel;
    private readonly IClassicDesktopStyleApplicationLifetime _lifetime;
    private readonly ActivationStore _activationStore;
    private readonly UpdatePipeServer _server;
    private readonly Action<string> _openProject;

    public DesktopUpdatePipeHost(
        MainWindowViewModel viewModel,
        IClassicDesktopStyleApplicationLifetime lifetime,
        ActivationStore activationStore,
        DesktopExceptionBoundary exceptionBoundary,
        Action<string>? openProject = null)
    {
        _viewModel = viewModel;
        _lifetime = lifetime;
        _activationStore = activationStore;
        // A missing callback becomes a no-op, so ActivateWindow can call it unconditionally.
        _openProject = openProject ?? (_ => { });
        ArgumentNullException.ThrowIfNull(exceptionBoundary);
        // HandleAsync is the server's request handler, and exceptions the server passes back are
        // reported as severe under the UpdatePipe.Request key.
        _server = new UpdatePipeServer(HandleAsync, exception =>
            exceptionBoundary.ReportSevere("UpdatePipe.Request", exception));
    }

    public void Start()
    {
        _server.Start();
    }

    public void RequestStop()
    {
        _server.RequestStop();
    }

    private async Task<UpdatePipeResponse> HandleAsync(UpdatePipeRequest request, CancellationToken cancellationToken)
    {
        // Resolve auxiliary activation records off the UI thread before entering the UI critical section.
        ActivatedSlicingEnvironment? environment = null;
        if (request.Command == UpdatePipeCommand.ReloadSlicingEnvironment)
        {
            // The pattern rejects both a missing sequence and a zero or negative one before the
            // store is touched.
            if (request.ActivationSequence is not > 0)
            {
                return new UpdatePipeResponse(request.RequestId, false, "Rejected", "热重载缺少激活序列。");
            }
            // Only I/O, access, invalid-data, invalid-operation and JSON failures become a
            // Rejected response with the exception message; any other exception propagates out of
            // HandleAsync.
            try
            {
                environment = await _activationStore.ResolveSlicingEnvironmentAsync(request.ActivationSequence.Value, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or System.Text.Json.JsonException)
            {
                return new UpdatePipeResponse(request.RequestId, false, "Rejected", "无法解析当前激活的切片环境：" + exception.Message);
            }
        }

        // The cancellation token is also given to the dispatcher. The environment stays null for
        // every command except a successful reload lookup.
        return await Dispatcher.UIThread.InvokeAsync(() => HandleOnUiThread(request, environment), DispatcherPriority.Normal, cancellationToken).GetTask();
    }

    private UpdatePipeResponse HandleOnUiThread(UpdatePipeRequest request, ActivatedSlicingEnvironment? environment)
    {
        var model = _viewModel;
        switch (request.Command)
        {
            case UpdatePipeCommand.GetApplicationIdentity:
                // The request is accepted and not Busy when the model can prepare or is already
                // prepared, and Prepared wins over Idle. The process id, installation root and
                // display version identify this running instance to the caller.
                return new UpdatePipeResponse(request.RequestId, model.CanPrepareUpdateActivation || model.IsUpdateActivationPrepared,
                    model.CanPrepareUpdateActivation || model.IsUpdateActivationPrepared
                        ? model.IsUpdateActivationPrepared ? "Prepared" : "Idle"
                        : "Busy",
                    ProcessId: Environment.ProcessId,
                    InstallationRoot: _activationStore.InstallationRoot,
                    AppVersion: DesktopBuildInfo.DisplayVersionText);
            case UpdatePipeCommand.BeginComponentActivation:
                // The view model decides acceptance from the owner process id; a refusal maps to
                // Rejected.
                return ActivationResponse(request, model.TryBeginUpdateActivation(request.OwnerProcessId), "Prepared");
            case UpdatePipeCommand.EndComponentActivation:
                return ActivationResponse(request, model.EndUpdateActivation(request.OwnerProcessId), "Released");
            case UpdatePipeCommand.GetActivityState:
                // This is a read-only probe of whether the model is idle.
                return new UpdatePipeResponse(request.RequestId, model.CanPrepareUpdateActivation, model.CanPrepareUpdateActivation ? "Idle" : "Busy");
            case UpdatePipeCommand.PrepareComponentActivation:
                // Unlike Begin, this changes no model state and only reports whether preparation
                // is currently possible.
                return new UpdatePipeResponse(request.RequestId, model.CanPrepareUpdateActivation, model.CanPrepareUpdateActivation ? "Prepared" : "Busy");
            case UpdatePipeCommand.ReloadSlicingEnvironment:
                return Reload(request, model, environment);
            case UpdatePipeCommand.RequestSafeExit:
                return RequestExit(request, model);
            case UpdatePipeCommand.ActivateWindow:
                return ActivateWindow(request);
            default:
                return new UpdatePipeResponse(request.RequestId, false, "Unsupported", "该命令不由主程序处理。");
        }
    }

    private static UpdatePipeResponse ActivationResponse(UpdatePipeRequest request, bool accepted, string successState)
    {
        return new UpdatePipeResponse(request.RequestId, accepted, accepted ? successState : "Rejected");
    }

    private UpdatePipeResponse ActivateWindow(UpdatePipeRequest request)
    {
        // The response is Unavailable until the lifetime has a main window.
        if (_lifetime.MainWindow is not { } window)
        {
            return new UpdatePipeResponse(request.RequestId, false, "Unavailable", "主窗口尚未创建。");
        }
        // A minimised window is restored to Normal before it is shown and activated.
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }
        window.Show();
        window.Activate();
        // A non-blank project path is handed to the open-project callback after activation, and
        // the response is Activated either way.
        if (!string.IsNullOrWhiteSpace(request.ProjectPath))
        {
            _openProject(request.ProjectPath);
        }

        return new UpdatePipeResponse(request.RequestId, true, "Activated");
    }

    private static UpdatePipeResponse Reload(UpdatePipeRequest request, MainWindowViewModel model, ActivatedSlicingEnvironment? environment)
    {
        // Only the environment resolved from the activation record may replace the runtime; otherwise the reload is rejected.
        var accepted = environment is not null && model.TryReloadSlicingEnvironment(environment);
        // On success the response echoes the request's activation sequence; on rejection it
        // carries a reason and no sequence.
        return new UpdatePipeResponse(request.RequestId, accepted, accepted ? "Reloaded" : "Rejected",
            accepted ? null : "存在活动任务或新运行时不可用。", accepted ? request.ActivationSequence : null);
    }

    private UpdatePipeResponse RequestExit(UpdatePipeRequest request, MainWindowViewModel model)
    {
        // Exit uses the same idle check as activation preparation, so a busy model refuses to
        // close.
        if (!model.CanPrepareUpdateActivation)
        {
            return new UpdatePipeResponse(request.RequestId, false, "Busy", "主程序当前不能安全退出。");
        }
        // The close is posted at Background priority instead of running inline, so the Exiting
        // response is returned before the window starts closing.
        Dispatcher.UIThread.Post(() => _lifetime.MainWindow?.Close(), DispatcherPriority.Background);
        return new UpdatePipeResponse(request.RequestId, true, "Exiting");
    }

    /// <summary>
    /// Disposal is delegated to the pipe server.
    /// </summary>
    public ValueTask DisposeAsync() => _server.DisposeAsync();
}
