/*
 * Takes the running desktop app through an update using pipe requests and process checks.
 * ValidateRestartAsync checks that the new app-core executable exists and, if the app runs, that
 * the app accepts the activity-state request. StopAsync asks the app to exit and waits for it,
 * EnsurePreparedAsync refuses if it is running again, and RestartAsync launches the activated
 * version. StopAsync records in _wasRunning whether an app was running and RestartAsync reads it,
 * so StopAsync must run first on the same instance for any restart to happen.
 */
using System.Diagnostics;
using System.Globalization;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;

namespace Brinelor.Desktop.UpdateManager;

/// <summary>
/// Talks to a running app over the update pipe: it is asked to exit safely, and only an app that
/// was running is started again, from the activated app-core folder.
/// </summary>
public sealed class UpdateApplicationLifecycle(
    UpdatePaths paths,
    ActivationStore store,
    UpdatePipeClient? pipeClient = null,
    string? instanceName = null) : IUpdateApplicationLifecycle
{
    private const string ApplicationFileName = "Brinelor.Desktop.App.exe";
    /// <summary>
    /// A pipe client passed in is used as given; otherwise a default one is created.
    /// </summary>
    private readonly UpdatePipeClient _pipe = pipeClient ?? new UpdatePipeClient();
    private bool _wasRunning;

    public async Task ValidateRestartAsync(SoftwareFeed target, CancellationToken cancellationToken)
    {
        // Single throws when the feed has no app-core component or more than one.
        var app = target.Components.Single(item => item.ComponentId == UpdateComponentIds.AppCore);
        var executable = Path.Combine(paths.GetVersionDirectory(app.ComponentId, app.ReleaseSequence, app.Version), ApplicationFileName);
        if (!File.Exists(executable))
        {
            throw new FileNotFoundException("新版本主程序缺失。", executable);
        }
        if (DesktopAppPresenceProbe.IsRunning(instanceName))
        {
            // A refused answer becomes the exception, carrying the app's own message when it sends
            // one.
            var state = await SendAsync(UpdatePipeCommand.GetActivityState, cancellationToken).ConfigureAwait(false);
            if (!state.Accepted)
            {
                throw new InvalidOperationException(state.Message ?? "主程序正忙，请结束任务后重试。");
            }
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Set only here. If no app ran, nothing is stopped, and RestartAsync later starts nothing.
        _wasRunning = DesktopAppPresenceProbe.IsRunning(instanceName);
        if (!_wasRunning)
        {
            return;
        }
        var answer = await SendAsync(UpdatePipeCommand.RequestSafeExit, cancellationToken).ConfigureAwait(false);
        if (!answer.Accepted)
        {
            throw new InvalidOperationException(answer.Message ?? "主程序当前不能安全退出。");
        }
        // The app gets 60 seconds to exit, checked every 250 ms (about 240 checks); cancellation
        // ends the wait through Task.Delay.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(60);
        while (DesktopAppPresenceProbe.IsRunning(instanceName))
        {
            if (DateTimeOffset.UtcNow >= deadline)
            {
                throw new TimeoutException("主程序没有在限定时间内退出。");
            }
            await Task.Delay(250, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>The switch may only happen while no app runs from the old folders.</summary>
    public Task EnsurePreparedAsync(ActivationState target, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Checked again because an app started after StopAsync returned would still be running
        // from the old folders.
        if (DesktopAppPresenceProbe.IsRunning(instanceName))
        {
            throw new InvalidOperationException("主程序已重新启动，不能切换版本。");
        }
        return Task.CompletedTask;
    }

    public Task RestartAsync(ActivationState activation, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!_wasRunning)
        {
            return Task.CompletedTask;
        }
        // A missing component here is reported as invalid activation data, not as a missing file.
        var app = activation.Components.GetValueOrDefault(UpdateComponentIds.AppCore)
            ?? throw new InvalidDataException("激活缺少主程序组件。");
        var executable = Path.Combine(paths.GetVersionDirectory(UpdateComponentIds.AppCore, app.ReleaseSequence, app.Version), ApplicationFileName);
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executable)!
        };
        // Each argument is a separate list item, so a root path with spaces needs no quoting.
        info.ArgumentList.Add("--root=" + store.InstallationRoot);
        // The app marks this activation healthy once it has started.
        info.ArgumentList.Add("--activation-sequence=" + activation.ActivationSequence.ToString(CultureInfo.InvariantCulture));
        // Disposing the Process object only releases its handle; the started app keeps running and
        // is not waited for.
        using var process = Process.Start(info) ?? throw new InvalidOperationException("无法重新启动主程序。");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each request carries a fresh id and this process's id, and each send is limited to 10
    /// seconds.
    /// </summary>
    private Task<UpdatePipeResponse> SendAsync(UpdatePipeCommand command, CancellationToken cancellationToken) =>
        _pipe.SendAsync(new UpdatePipeRequest(Guid.NewGuid().ToString("N"), command, OwnerProcessId: Environment.ProcessId), TimeSpan.FromSeconds(10), cancellationToken);
}
