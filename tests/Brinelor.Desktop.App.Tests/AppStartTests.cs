/*
 * Starts through the shared headless app and checks the main window, its pages, the dialog host
 * and the design gallery. It also covers Program.Main's command-line modes, run in-process and,
 * for one case, as a child process of the built executable. VisitPages wraps the exception
 * boundary's presenter to collect failures and navigates every page. It then holds the
 * single-instance lock and calls Main with a project, so the running window must open it. Exit
 * codes are read from Environment.ExitCode, a process-wide value. RunUntil and RunUntilDone are
 * internal so CadEditorToolTests can import them statically.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Update.Core;

namespace Brinelor.Desktop.App.Tests;

/// <summary>The app started through App with the real runtime services, as Program.Main joins them.</summary>
public sealed class AppStartTests(HeadlessApp app)
{
    [Fact]
    public void App_ShowsTheMainWindowAndOpensEveryPage() => app.Run(VisitPages);

    [Fact]
    public void MainWindow_IsNotBusyOnceTheWorkspaceIsInitialized() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        // The window starts busy and initializes its workspace once shown.
        RunUntil(() => !viewModel.IsBusy);
        // From that start state again, whatever the other tests did meanwhile.
        viewModel.IsBusy = true;

        // The pumped task ends with IsBusy false again, which the assertion checks.
        RunUntilDone(viewModel.InitializeWorkspaceAsync());

        Assert.False(viewModel.IsBusy);
    });

    [Fact]
    public void DialogHost_OpenedByTheCode_ShowsItsConfirmButton() => app.Run(() =>
    {
        // Found by name in the window and opened directly by code, not through a close action.
        var dialog = Assert.IsType<PpDialogHost>(app.Window.FindControl<PpDialogHost>("CloseLargeProjectDialog"));

        // The second argument becomes the confirm button's content, as the assertion below checks.
        dialog.Open("message", "continue", "cancel");
        Dispatcher.UIThread.RunJobs();

        var confirm = dialog.GetVisualDescendants().OfType<PpButton>().Single(button => button.Name == "PART_ConfirmButton");
        Assert.True(confirm.IsEffectivelyVisible);
        Assert.Equal("continue", confirm.Content);
        // Closed again so the shared window is left with no open dialog.
        dialog.IsOpen = false;
    });

    [Fact]
    public void Main_RejectsDiagnosticsFlagsWithExitCode64()
    {
        // ExitCode is process-wide, so finally resets it to 0 whatever the assertion does.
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

    [Fact]
    public void Executable_OnAHomeWithoutItsLocalDataFolder_ClearsTheCacheUnderThatHome()
    {
        // A new user's home: no ~/.local/share yet. The working directory holds a folder of the cache's name.
        var root = Path.Combine(Path.GetTempPath(), "brinelor-app-tests", Guid.NewGuid().ToString("N"));
        var home = Directory.CreateDirectory(Path.Combine(root, "home")).FullName;
        var work = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;
        var elsewhere = Path.Combine(work, "Brinelor Desktop Global", "DerivedMeshes", "keep.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(elsewhere)!);
        File.WriteAllText(elsewhere, "not the cache");
        // The built executable in the test output folder runs as its own process, so it sees its
        // own HOME and working directory.
        var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Brinelor.Desktop.App"), "--clear-derived-mesh-cache")
        {
            WorkingDirectory = work,
        };
        // With XDG_DATA_HOME removed, the XDG default for the data folder is HOME/.local/share,
        // which does not exist yet in this home.
        start.Environment["HOME"] = home;
        start.Environment.Remove("XDG_DATA_HOME");

        using var app = System.Diagnostics.Process.Start(start)!;
        // A hang past 60 s fails the assertion instead of blocking the run.
        Assert.True(app.WaitForExit(60_000));

        Assert.Equal(0, app.ExitCode);
        // The home's data folder now exists, and the same-named folder under the working directory
        // keeps its file.
        Assert.True(Directory.Exists(Path.Combine(home, ".local", "share")));
        Assert.True(File.Exists(elsewhere));
    }

    [Fact]
    public void Main_SeedsTheHomeTestDataAndReportsSuccess()
    {
        Program.Main(["--seed-home-test-data"]);

        // The seed writes its report under local application data, in a Brinelor Desktop folder; a
        // false Success fails with the whole report as the message.
        var report = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brinelor Desktop", "home-seed-result.json");
        using var result = System.Text.Json.JsonDocument.Parse(File.ReadAllText(report));
        Assert.True(result.RootElement.GetProperty("Success").GetBoolean(), result.RootElement.ToString());
    }

    [Fact]
    public void DesignGallery_ShowsItsSegmentedControlsAndSwitchesThemeAndScale() => app.Run(() =>
    {
        // The design gallery's window content, as App builds it for --design-gallery.
        var view = new Brinelor.Desktop.App.Views.Development.DesignGalleryView
        {
            DataContext = new Brinelor.Desktop.App.ViewModels.Development.DesignGalleryViewModel(new DesktopThemeService())
        };
        var gallery = new Window { Content = view };
        gallery.Show();
        Dispatcher.UIThread.RunJobs();
        try
        {
            Assert.All(new[] { "GallerySegmentedTwo", "GallerySegmentedThree", "GalleryTabs" }, name =>
                Assert.NotEmpty(view.FindControl<PpSegmentedControl>(name)!.GetVisualDescendants().OfType<ListBoxItem>()));

            // The box items are the enum values themselves, so they are selected directly.
            view.FindControl<ComboBox>("GalleryThemeBox")!.SelectedItem = Brinelor.Desktop.Content.DesktopThemePreference.Dark;
            view.FindControl<ComboBox>("GalleryScaleBox")!.SelectedItem = Brinelor.Desktop.Content.DesktopUiScalePreference.Scale200;
            Dispatcher.UIThread.RunJobs();

            Assert.Equal(Avalonia.Styling.ThemeVariant.Dark, gallery.ActualThemeVariant);
            // At Scale200 the view's font size is expected to be 26.
            Assert.Equal(26, view.FontSize);
        }
        finally
        {
            // Restores the system theme and 100 percent scale, so later tests in the shared app
            // start from those.
            new DesktopThemeService().Apply(Brinelor.Desktop.Content.DesktopThemePreference.System, Brinelor.Desktop.Content.DesktopUiScalePreference.Scale100);
            gallery.Close();
        }
    });

    /// <summary>
    /// Every recoverable failure is recorded and still passed on to the previous presenter. Each
    /// page must then be reached with no failure and no extra window.
    /// </summary>
    private void VisitPages()
    {
        var root = app.Root;
        var runtimeServices = app.RuntimeServices;
        var lifetime = app.Lifetime;
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var failures = new List<Exception>();
        var presenter = runtimeServices.ExceptionBoundary.RecoverableFailurePresenter;
        runtimeServices.ExceptionBoundary.RecoverableFailurePresenter = exception =>
        {
            failures.Add(exception);
            presenter?.Invoke(exception);
        };
        // Visited in this order, so academy is the last page and the current one afterwards.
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
        // Saved first so a real project file exists to hand over.
        RunUntilDone(viewModel.SaveCadProjectAsync(project));
        // Holding the lock here makes the Main call below act as a second launch; using releases
        // it when the method ends.
        using var instanceLock = new DesktopSingleInstanceLock();
        Assert.True(instanceLock.TryAcquire());
        // Waited for until the editor has loaded it, so the load does not run on into a later test.
        var loading = false;
        // Set only once the editor reports IsBusy true, so the wait below cannot pass on an idle
        // editor before the load has begun.
        void Loading(object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
            loading |= e.PropertyName == nameof(CadEditorViewModel.IsBusy) && viewModel.CadEditor.IsBusy;
        viewModel.CadEditor.PropertyChanged += Loading;
        // Main runs on a pool thread, leaving this thread free to pump the dispatcher while the
        // project is handed over.
        RunUntilDone(Task.Run(() => Program.Main(["--open-project=" + project])));
        RunUntil(() => viewModel.CurrentPage == "design" && viewModel.IsDesignEditorOpen && loading && !viewModel.CadEditor.IsBusy);
        viewModel.CadEditor.PropertyChanged -= Loading;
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
        // Shown and closed only so any failure while building the gallery content throws here.
        gallery.Show();
        Dispatcher.UIThread.RunJobs();
        gallery.Close();
    }

    /// <summary>
    /// Pumps until the task completes, then GetResult rethrows any exception the task ended with.
    /// </summary>
    internal static void RunUntilDone(Task task)
    {
        RunUntil(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Same polling as the library tests' helper, but with an adjustable timeout in seconds that
    /// also appears in the failure message.
    /// </summary>
    internal static void RunUntil(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(5);
        }
        Dispatcher.UIThread.RunJobs();
        Assert.True(condition(), $"the app did not get there in {seconds} s");
    }
}
