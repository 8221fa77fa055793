using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Core;
using CommunityToolkit.Mvvm.Input;
using static Brinelor.Desktop.App.Tests.AppStartTests;

[assembly: AssemblyFixture(typeof(Brinelor.Desktop.App.Tests.HeadlessApp))]

namespace Brinelor.Desktop.App.Tests;

/// <summary>
/// The App started through App with the real runtime services, as Program.Main joins them, and its
/// main window shown. Avalonia sets up once per process, so the tests share it: their steps run in
/// turn on its own UI thread. Each test class that needs the app takes it in its constructor.
/// Its app data is a fresh home under Root, and its first start is made as a new user makes it.
/// </summary>

public sealed class HeadlessApp : IDisposable
{
    private readonly BlockingCollection<Action> _steps = [];

    public HeadlessApp()
    {
        new Thread(() =>
        {
            foreach (var step in _steps.GetConsumingEnumerable())
            {
                step();
            }
        }) { IsBackground = true }.Start();
        Run(Start);
    }

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "brinelor-app-tests", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The update service root the app starts with (BRINELOR_UPDATE_ROOT, which the app reads once
    /// at start): a free port on this machine, where a test can start the cloud stand-in.
    /// </summary>
    public Uri UpdateRoot { get; } = FreeLoopbackRoot();

    internal DesktopRuntimeServices RuntimeServices { get; private set; } = null!;

    public ClassicDesktopStyleApplicationLifetime Lifetime { get; private set; } = null!;

    public MainWindow Window => Assert.IsType<MainWindow>(Lifetime.MainWindow);

    /// <summary>Runs the steps on the UI thread and hands back their failure.</summary>
    public void Run(Action steps)
    {
        ExceptionDispatchInfo? failure = null;
        using var done = new ManualResetEventSlim();
        _steps.Add(() =>
        {
            try
            {
                steps();
            }
            catch (Exception exception)
            {
                failure = ExceptionDispatchInfo.Capture(exception);
            }
            finally
            {
                done.Set();
            }
        });
        Assert.True(done.Wait(TimeSpan.FromMinutes(3)), "the app did not finish its steps");
        failure?.Throw();
    }

    public void Dispose()
    {
        Run(() => Window.Close());
        _steps.CompleteAdding();
    }

    private void Start()
    {
        string[] args = ["--root=" + Root];
        // Its own instance name, so the lock and pipe are apart from any copy running on this machine.
        Environment.SetEnvironmentVariable(DesktopInstanceNames.IsolationVariable, Path.GetFileName(Root));
        // Its own home, so settings, recents, printers and logs (LocalApplicationData, Documents) stay
        // out of the user's; the folders exist, as GetFolderPath gives none for a missing one.
        var home = Path.Combine(Root, "home");
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, ".local", "share")).FullName);
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
        // The slicer runtime README starts the app with: the repo's stand-in bundle, read once at start.
        var repository = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repository.FullName, "Brinelor.Desktop.sln"))) repository = repository.Parent!;
        Environment.SetEnvironmentVariable(SlicerRuntimeRegistry.SlicerRootEnvironmentVariable, Path.Combine(repository.FullName, "stubs", "SlicerRuntime"));
        Environment.SetEnvironmentVariable("BRINELOR_UPDATE_ROOT", UpdateRoot.AbsoluteUri);
        RuntimeServices = DesktopRuntimeServices.Create(args);
        App.SetRuntimeServices(RuntimeServices);
        Lifetime = new ClassicDesktopStyleApplicationLifetime { Args = args };

        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .SetupWithLifetime(Lifetime);

        Window.Show();
        Dispatcher.UIThread.RunJobs();

        // The first start's mode choice: local mode, which also closes the sign-in box behind it.
        var viewModel = Assert.IsType<MainWindowViewModel>(Window.DataContext);
        RunUntil(() => !viewModel.IsBusy);
        var local = Window.GetVisualDescendants().OfType<Button>()
            .Single(button => AutomationProperties.GetAutomationId(button) == "ModeSelectionLocalButton");
        Assert.True(local.IsEffectivelyVisible);
        RunUntilDone(Assert.IsAssignableFrom<IAsyncRelayCommand>(local.Command).ExecuteAsync(null));
        Assert.False(viewModel.IsModeSelectionVisible || viewModel.IsLoginDialogOpen);
    }

    private static Uri FreeLoopbackRoot()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return new Uri($"http://127.0.0.1:{port}/");
    }
}
