using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.App.Views;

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

    private static void StartAndVisitPages()
    {
        var root = Path.Combine(Path.GetTempPath(), "brinelor-app-tests", Guid.NewGuid().ToString("N"));
        string[] args = ["--root=" + root];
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
        }
        Assert.Equal("academy", viewModel.CurrentPage);
        window.Close();
    }

    private static void RunUntilDone(Task task)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!task.IsCompleted && DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(5);
        }
        Dispatcher.UIThread.RunJobs();
        Assert.True(task.IsCompleted, "navigation did not finish");
        task.GetAwaiter().GetResult();
    }
}
