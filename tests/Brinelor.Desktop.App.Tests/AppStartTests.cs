using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Update.Core;

namespace Brinelor.Desktop.App.Tests;

/// <summary>The app started through App with the real runtime services, as Program.Main joins them.</summary>
public sealed class AppStartTests
{
    [Fact]
    public void App_ShowsTheMainWindowAndOpensEveryPage()
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                StartAndVisitPages();
            }
            catch (Exception exception)
            {
                failure = exception;
            }
        });
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromMinutes(3)), "the app did not finish its start");
        Assert.Null(failure);
    }

    [Fact]
    public void Main_RejectsDiagnosticsFlagsWithExitCode64()
    {
        try
        {
            Program.Main(["--diagnostics-gpu"]);
            Assert.Equal(64, Environment.ExitCode);
        }
        finally
        {
            Environment.ExitCode = 0;
        }
    }

    [Fact]
    public void Main_ClearsTheDerivedMeshCacheAndExits()
    {
        Program.Main(["--clear-derived-mesh-cache"]);

        Assert.Equal(0, Environment.ExitCode);
    }

    private static void StartAndVisitPages()
    {
        var root = Path.Combine(Path.GetTempPath(), "brinelor-app-tests", Guid.NewGuid().ToString("N"));
        string[] args = ["--root=" + root];
        // Its own instance name, so the lock and pipe are apart from any copy running on this machine.
        Environment.SetEnvironmentVariable(DesktopInstanceNames.IsolationVariable, Path.GetFileName(root));
        var runtimeServices = DesktopRuntimeServices.Create(args);
        App.SetRuntimeServices(runtimeServices);
        var lifetime = new ClassicDesktopStyleApplicationLifetime { Args = args };

        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .SetupWithLifetime(lifetime);

        var window = Assert.IsType<MainWindow>(lifetime.MainWindow);
        var viewModel = Assert.IsType<MainWindowViewModel>(window.DataContext);
        var failures = new List<Exception>();
        var presenter = runtimeServices.ExceptionBoundary.RecoverableFailurePresenter;
        runtimeServices.ExceptionBoundary.RecoverableFailurePresenter = exception =>
        {
            failures.Add(exception);
            presenter?.Invoke(exception);
        };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        foreach (var page in new[] { "home", "design", "slice", "device", "queue", "history", "profile", "settings", "academy" })
        {
            RunUntilDone(viewModel.NavigateCommand.ExecuteAsync(page));
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
            Assert.Empty(failures);
            // No error or retry dialog (DesktopPageDialogs opens them as windows) over the main window.
            Assert.Single(lifetime.Windows);
        }
        Assert.Equal("academy", viewModel.CurrentPage);

        // A second launch while this copy holds the single-instance lock hands its project to this
        // window through the update pipe, and the project opens in the design page.
        var project = Path.Combine(Directory.CreateDirectory(root).FullName, "handed-over.selritiax");
        RunUntilDone(viewModel.SaveCadProjectAsync(project));
        using var instanceLock = new DesktopSingleInstanceLock();
        Assert.True(instanceLock.TryAcquire());
        RunUntilDone(Task.Run(() => Program.Main(["--open-project=" + project])));
        RunUntil(() => viewModel.CurrentPage == "design" && viewModel.IsDesignEditorOpen);
        Assert.Equal(0, Environment.ExitCode);
        Assert.Empty(failures);

        // The design gallery's window content, as App builds it for --design-gallery.
        var gallery = new Avalonia.Controls.Window
        {
            Content = new Brinelor.Desktop.App.Views.Development.DesignGalleryView
            {
                DataContext = new Brinelor.Desktop.App.ViewModels.Development.DesignGalleryViewModel(new DesktopThemeService())
            }
        };
        gallery.Show();
        Dispatcher.UIThread.RunJobs();
        gallery.Close();
        window.Close();
    }

    private static void RunUntilDone(Task task)
    {
        RunUntil(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    private static void RunUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition() && DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(5);
        }
        Dispatcher.UIThread.RunJobs();
        Assert.True(condition(), "the app did not get there in 30 s");
    }
}
