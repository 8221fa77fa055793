/*
 * Runs sign-in, the Library page, the Settings reset and the Academy's featured article through
 * the started headless app's MainWindowViewModel and visual tree. It runs them against an
 * in-process CloudStandIn server registered once as an assembly fixture. Before any test runs,
 * CloudStandIn writes two gallery models to a temp data folder and starts the server on HTTPS at a
 * free port. It also adds the server's trust folder for TLS and points the app at the server by
 * environment variables. Each test that signs in signs out and closes the login dialog at its end,
 * since the window is shared. RunUntil and RunUntilDone pump the dispatcher so queued work
 * finishes while a test waits.
 */
using System.Globalization;
using System.Net;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brinelor.CloudStandIn;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.App.Views.Pages;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using CommunityToolkit.Mvvm.Input;
using Microsoft.AspNetCore.Builder;

// One stand-in for the run: the TLS layer trusts the first one's certificate only (DesignPageTests signs in too).
[assembly: AssemblyFixture(typeof(Brinelor.Desktop.App.Tests.AccountLibraryTests.CloudStandIn))]

namespace Brinelor.Desktop.App.Tests;

/// <summary>Sign-in, the Library page, the Settings page's reset and the academy's featured article against the cloud stand-in, through the started app.</summary>
public sealed class AccountLibraryTests(HeadlessApp app)
{
    [Fact]
    public void SignIn_IsEnabledByBothFieldsAndTheNavigationThenShowsLibraryAndProfile() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var signIn = app.Window.GetVisualDescendants().OfType<Button>()
            .Single(button => AutomationProperties.GetAutomationId(button) == "LoginSignInButton");
        var navigation = app.Window.GetVisualDescendants().OfType<PpSideNavigation>().Single();
        // The button was found before the dialog opens; its enabled state is then followed as each
        // field is filled.
        viewModel.OpenLoginDialogCommand.Execute(null);

        viewModel.DesktopLoginEmail = CloudStandIn.Email;
        // RunJobs lets the command's can-execute change reach the button; with only the email
        // filled it stays disabled.
        Dispatcher.UIThread.RunJobs();
        Assert.False(signIn.IsEffectivelyEnabled);
        viewModel.DesktopLoginPassword = CloudStandIn.Password;
        Dispatcher.UIThread.RunJobs();
        Assert.True(signIn.IsEffectivelyEnabled);
        // The button's command is async, so its task is pumped to completion rather than fired
        // with Execute.
        RunUntilDone(Assert.IsAssignableFrom<IAsyncRelayCommand>(signIn.Command).ExecuteAsync(null));
        Assert.True(viewModel.IsDesktopAccountAuthenticated);

        // Once signed in, the navigation holds both the library and the profile entries.
        Assert.Contains(navigation.PrimaryItems, item => item.Key == "library");
        Assert.Contains(navigation.PrimaryItems, item => item.Key == "profile");
        SignOut(viewModel);
    });

    [Fact]
    public void LibraryPage_ListsTheGalleryModels() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        viewModel.DesktopLoginEmail = CloudStandIn.Email;
        viewModel.DesktopLoginPassword = CloudStandIn.Password;
        // Signed in through the command directly, without the dialog, since only the authenticated
        // state matters here.
        RunUntilDone(viewModel.SignInDesktopAccountCommand.ExecuteAsync(null));

        RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("library"));
        // A forced render tick and a dispatcher pass let the page lay out its list, so its text
        // blocks exist in the visual tree.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();

        var list = app.Window.GetVisualDescendants().OfType<ItemsControl>()
            .Single(control => AutomationProperties.GetAutomationId(control) == "GalleryModelList");
        // Only the two model names are kept, so other text in the list does not matter; the order
        // Dragon then Vase is part of the check.
        Assert.Equal(["Dragon", "Vase"], list.GetVisualDescendants().OfType<TextBlock>()
            .Select(text => text.Text).Where(text => text is "Dragon" or "Vase"));
        SignOut(viewModel);
    });

    [Fact]
    public void SettingsReset_BringsThemeLanguageAndStartPageBackToTheirDefaults_AndKeepsTheSignIn() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        viewModel.DesktopLoginEmail = CloudStandIn.Email;
        viewModel.DesktopLoginPassword = CloudStandIn.Password;
        RunUntilDone(viewModel.SignInDesktopAccountCommand.ExecuteAsync(null));
        RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("settings"));
        var page = app.Window.GetVisualDescendants().OfType<SettingsPage>().Single(p => p.IsEffectivelyVisible);
        var boxes = page.GetVisualDescendants().OfType<ComboBox>().ToArray();
        // The theme box has no automation id here, so it is found by sharing the view model's
        // ThemeOptions collection.
        var theme = boxes.Single(box => ReferenceEquals(box.ItemsSource, viewModel.ThemeOptions));
        var language = boxes.Single(box => AutomationProperties.GetAutomationId(box) == "SettingsLanguageBox");
        var startPage = boxes.Single(box => AutomationProperties.GetAutomationId(box) == "SettingsStartupPageBox");
        var reset = page.GetVisualDescendants().OfType<Button>()
            .Single(button => AutomationProperties.GetAutomationId(button) == "SettingsResetButton");

        theme.SelectedItem = viewModel.ThemeOptions.Single(option => option.Value == DesktopThemePreference.Dark);
        language.SelectedValue = "fr-FR";
        startPage.SelectedItem = viewModel.StartupPageOptions.Single(option => option.Value == DesktopStartupPage.Academy);
        // The language change is waited for on the view model, so reset starts from a state that
        // really differs from the defaults.
        RunUntil(() => viewModel.LanguageCode == "fr-FR");
        RunUntilDone(Assert.IsAssignableFrom<IAsyncRelayCommand>(reset.Command).ExecuteAsync(null));
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(DesktopThemePreference.Light, Assert.IsType<DesktopThemeOption>(theme.SelectedItem).Value);
        // Resolve with no saved choice and the current UI culture gives the expected default, so
        // the expectation follows the machine's locale.
        var defaultLanguage = DesktopLanguageCatalog.Resolve(null, CultureInfo.CurrentUICulture.Name);
        Assert.Equal(defaultLanguage, viewModel.LanguageCode);
        Assert.Equal(defaultLanguage, language.SelectedValue);
        Assert.Equal(DesktopStartupPage.Home, Assert.IsType<DesktopStartupPageOption>(startPage.SelectedItem).Value);
        // Reset leaves the account signed in, so the sign-out below still has work to do.
        Assert.True(viewModel.IsDesktopAccountAuthenticated);
        SignOut(viewModel);
    });

    // The academy's articles (the knowledge file the app ships in its language) are loaded from the start and the
    // first is featured on the Academy page; the featured button opens that article.
    [Fact]
    public void AcademyPage_FeaturesTheKnowledgeBasesFirstArticle_AndItsButtonOpensIt() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        // The workspace is initialized first so the articles are in AcademyArticles before the
        // page is read.
        RunUntilDone(viewModel.InitializeWorkspaceAsync());
        RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("academy"));
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
        var page = app.Window.GetVisualDescendants().OfType<AcademyPage>().Single(p => p.IsEffectivelyVisible);
        var featured = page.GetVisualDescendants().OfType<Button>()
            .Single(button => ReferenceEquals(button.Command, viewModel.OpenFeaturedAcademyArticleCommand));

        Assert.True(featured.IsEffectivelyVisible);
        // The featured button's content is the first article's title.
        Assert.Equal(viewModel.AcademyArticles[0].Title, featured.Content);
        featured.Command!.Execute(null);

        Assert.True(viewModel.IsAcademyArticleOpen);
        Assert.Same(viewModel.AcademyArticles[0], viewModel.SelectedAcademyArticle);
        // Back to the overview, so later tests find the Academy page as it starts.
        viewModel.BackToAcademyOverviewCommand.Execute(null);
    });

    /// <summary>
    /// Signs out and closes the login dialog, leaving the shared window signed out and without a
    /// dialog for the next test.
    /// </summary>
    private static void SignOut(MainWindowViewModel viewModel)
    {
        RunUntilDone(viewModel.SignOutDesktopAccountCommand.ExecuteAsync(null));
        viewModel.CloseLoginDialogCommand.Execute(null);
    }

    /// <summary>
    /// Pumps until the task completes; GetResult then rethrows any exception the task ended with,
    /// so a failed command fails the test.
    /// </summary>
    private static void RunUntilDone(Task task)
    {
        RunUntil(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Polls every 5 ms, running queued UI jobs each pass, for up to 30 s. The last RunJobs and
    /// check after the loop let a condition met on the final pass still count. A miss fails with
    /// the message below.
    /// </summary>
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

    /// <summary>
    /// The cloud stand-in started in-process over HTTPS with one account and two gallery models, the
    /// app's service settings pointed at it and its certificate trusted (README's settings).
    /// </summary>
    public sealed class CloudStandIn : IDisposable
    {
        /// <summary>
        /// The one account's credentials, given to the server's configuration below and typed into
        /// the login fields by the tests.
        /// </summary>
        public const string Email = "maker@example.test";
        public const string Password = "print";
        /// <summary>
        /// A fresh folder per run under the temp path, holding the gallery data, the update feed
        /// and the TLS trust folder, and deleted in Dispose.
        /// </summary>
        private readonly string _data = Path.Combine(Path.GetTempPath(), "brinelor-app-tests-cloud", Guid.NewGuid().ToString("N"));
        private readonly WebApplication _app;

        public CloudStandIn()
        {
            var models = Path.Combine(_data, "gallery", "models");
            // Each model gets its own folder with a model.json and an STL file named after its id.
            // Dragon's creatorId is the signed-in user's Id, maker, and user-9 has collected it.
            // Vase is created by user-9.
            foreach (var (id, json) in new[]
            {
                ("dragon", """{"displayId": 7, "name": "Dragon", "creatorId": "maker", "downloadable": true, "collectedBy": ["user-9"]}"""),
                ("vase", """{"displayId": 8, "name": "Vase", "creatorId": "user-9", "downloadable": true}""")
            })
            {
                Directory.CreateDirectory(Path.Combine(models, id));
                File.WriteAllText(Path.Combine(models, id, "model.json"), json);
                File.WriteAllBytes(Path.Combine(models, id, id + ".stl"), new byte[84]);
            }
            // Port 0 makes the server bind a free port, read back from Urls after start. The Door
            // settings give it the client id and secret the app is pointed at below, and its
            // single user.
            _app = CloudStandInApp.Create([$"--DataDirectory={_data}", $"--UpdateFeed:DataDirectory={_data}/update", "--Urls=https://127.0.0.1:0",
                "--Door:ClientId=brinelor-desktop-stand-in", "--Door:ClientSecret=stand-in-client-secret",
                "--Door:Application=brinelor", "--Door:Organization=organization_brinelor",
                $"--Door:Users:0:Email={Email}", $"--Door:Users:0:Password={Password}", "--Door:Users:0:Id=maker"]);
            // The TLS layer reads the trust folders natively, once (Kestrel's start loads them).
            setenv("SSL_CERT_DIR", Path.Combine(_data, "tls", "trust") + ":/etc/ssl/certs", 1);
            // Started only after SSL_CERT_DIR is set, since the trust folders are read once at
            // start; the appended system folder keeps the usual certificates trusted too.
            _app.StartAsync().GetAwaiter().GetResult();
            // Urls holds the one bound address with its chosen port. The trailing slash makes the
            // relative academy/ below resolve under it rather than replace its last segment.
            var root = new Uri(_app.Urls.Single() + "/");
            Environment.SetEnvironmentVariable("BRINELOR_DESKTOP_DOOR_BASE_URL", root.AbsoluteUri);
            Environment.SetEnvironmentVariable("BRINELOR_DESKTOP_DOOR_CLIENT_ID", "brinelor-desktop-stand-in");
            Environment.SetEnvironmentVariable("BRINELOR_DESKTOP_DOOR_CLIENT_SECRET", "stand-in-client-secret");
            Environment.SetEnvironmentVariable("BRINELOR_DESKTOP_GALLERY_BASE_URL",
                new UriBuilder(root) { Host = Dns.GetHostName(), Path = "/gallery/" }.Uri.AbsoluteUri);
            Environment.SetEnvironmentVariable("BRINELOR_DESKTOP_ACADEMY_BASE_URL", new Uri(root, "academy/").AbsoluteUri);
        }

        /// <summary>
        /// libc's setenv writes the native process environment, which
        /// Environment.SetEnvironmentVariable does not change on Unix; overwrite 1 replaces any
        /// existing value.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        /// <summary>
        /// Undoes the constructor's app settings: clears the five variables, stops and disposes the
        /// server, then deletes the data folder with everything in it.
        /// </summary>
        public void Dispose()
        {
            foreach (var name in new[] { "BRINELOR_DESKTOP_DOOR_BASE_URL", "BRINELOR_DESKTOP_DOOR_CLIENT_ID", "BRINELOR_DESKTOP_DOOR_CLIENT_SECRET", "BRINELOR_DESKTOP_GALLERY_BASE_URL", "BRINELOR_DESKTOP_ACADEMY_BASE_URL" })
            {
                Environment.SetEnvironmentVariable(name, null);
            }
            _app.StopAsync().GetAwaiter().GetResult();
            _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
            Directory.Delete(_data, recursive: true);
        }
    }
}
