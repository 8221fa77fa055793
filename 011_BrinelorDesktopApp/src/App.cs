/*
 * Starts the Avalonia desktop app, in one of two modes. In the design gallery mode it opens a
 * single styled window with no service container. Otherwise it builds the dependency injection
 * container, applies saved settings and theme, and creates the main window with its view model. It
 * also wires up the shutdown sequence, the update pipe host and file activation. Static fields
 * hold the language context and any runtime services supplied through SetRuntimeServices before
 * framework initialization; without them the app creates and owns its own. Command-line helpers
 * read "--name=value" or "--name value" arguments, and the startup project is opened only after
 * the first frame is shown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Microsoft.Extensions.DependencyInjection;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.App.Views.Development;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Content.DesignTemplates;
using Brinelor.Desktop.Content.DesignTemplates.Online;
using Brinelor.Desktop.Content.Modeling;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Cad.DesignTemplates;
using Brinelor.Desktop.Cad.DesignTemplates.Online;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Devices.Firmware;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;
using TorviNia.Geometry.Templates.Fasteners;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.App.ViewModels.Development;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using TorviNia.Importing;
using System.Text.Json;
using PriraFen.Core.Printers.Filament;
using PriraFen.Core.Printers.Legacy.Belraren;
using Avalonia.Platform.Storage;

namespace Brinelor.Desktop.App;

/// <summary>
/// 负责应用程序样式初始化与窗口创建的 Avalonia 入口。
/// </summary>
public sealed class App : Application
{
    /// <summary>
    /// Created lazily on first use and shared by the static startup text lookups and by every App
    /// instance's LanguageContext property.
    /// </summary>
    private static DesktopLanguageContext? s_languageContext;
    /// <summary>
    /// Set from outside through SetRuntimeServices; when it is still null at framework
    /// initialization, the app creates its own runtime services instead.
    /// </summary>
    private static DesktopRuntimeServices? s_runtimeServices;

    /// <summary>
    /// The null-coalescing assignment creates the context only on the first call; later calls keep
    /// that first instance.
    /// </summary>
    internal static void InitializeLanguageContext()
    {
        s_languageContext ??= new DesktopLanguageContext();
    }

    /// <summary>
    /// Ensures the context exists before returning, which is what makes the null-forgiving operator
    /// below hold; callers need not call InitializeLanguageContext first.
    /// </summary>
    internal static DesktopLanguageContext GetLanguageContext()
    {
        InitializeLanguageContext();
        return s_languageContext!;
    }

    /// <summary>
    /// Static lookup of a localized string by key that does not need an App instance; it goes
    /// through the same shared context as LanguageContext.
    /// </summary>
    internal static string GetStartupText(string key)
    {
        return GetLanguageContext().Texts[key];
    }

    /// <summary>
    /// Read from the shared static context when the instance is constructed, so each App instance
    /// and the static helpers use the same context object.
    /// </summary>
    public DesktopLanguageContext LanguageContext { get; } = GetLanguageContext();

    /// <summary>
    /// Built in OnFrameworkInitializationCompleted on the main-app path only; disposed by the
    /// "Services" shutdown step.
    /// </summary>
    private ServiceProvider? _services;
    /// <summary>
    /// Created after the main window and its activation handler are wired; the shutdown steps use
    /// null-conditional calls, so they also work if it was never created.
    /// </summary>
    private DesktopUpdatePipeHost? _updatePipeHost;
    /// <summary>
    /// Non-null only when this instance created the runtime services itself; only then is their
    /// exception boundary disposed at shutdown, and injected services are left to their owner.
    /// </summary>
    private DesktopRuntimeServices? _ownedRuntimeServices;

    /// <summary>
    /// 初始化 Avalonia 资源与默认组件目录。
    /// </summary>
    public override void Initialize()
    {
        // Loads the XAML paired with this class, which supplies the Pp resources that Resource<T>
        // looks up when the gallery window is built.
        AvaloniaXamlLoader.Load(this);
    }

    /// <inheritdoc />
    public override void OnFrameworkInitializationCompleted()
    {
        // 启动时在后台预热模板封面素材。
        _ = WarmTemplateCoverAssetsAsync();
        // Windows are created only under the classic desktop lifetime; any other lifetime skips
        // straight to the base call at the end.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The gallery path builds its own theme service and window directly, with no
            // container, runtime services, update pipe or settings; it returns early so none of
            // the main-app setup below runs.
            if (IsDesignGalleryRequested(desktop.Args))
            {
                var backgroundWindow = IsBackgroundWinAppRequested(desktop.Args);
                var theme = new DesktopThemeService();
                // The gallery always uses the system theme at 100% scale, because no settings
                // store exists on this path to supply saved preferences.
                theme.Apply(DesktopThemePreference.System, DesktopUiScalePreference.Scale100);
                // Brushes, font family and font size come from Resource<T>, which throws
                // InvalidOperationException for a missing key or a value of the wrong type. If
                // "--numeric-input-gallery" is also present, in any letter case, the window shows
                // the numeric input gallery instead of the design gallery.
                desktop.MainWindow = new Window
                {
                    Title = "Brinelor Design Gallery",
                    Width = 1440,
                    Height = 900,
                    WindowDecorations = Avalonia.Controls.WindowDecorations.None,
                    Position = new PixelPoint(80, 0),
                    Topmost = !backgroundWindow,
                    ShowActivated = !backgroundWindow,
                    MinWidth = 1180,
                    MinHeight = 700,
                    Background = Resource<IBrush>("Pp.Brush.Neutral.AppBackground"),
                    Foreground = Resource<IBrush>("Pp.Brush.Text.Primary"),
                    FontFamily = Resource<FontFamily>("Pp.Font.App"),
                    FontSize = Resource<double>("Pp.FontSize.Body"),
                    WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.Manual,
                    Content = desktop.Args?.Contains(
                            "--numeric-input-gallery",
                            StringComparer.OrdinalIgnoreCase) == true
                        ? new NumericInputGalleryView()
                        : new DesignGalleryView
                    {
                        DataContext = new DesignGalleryViewModel(theme)
                    }
                };
                if (backgroundWindow)
                    DebugBackgroundWindowGuard.Apply(desktop.MainWindow);
                // Needed here because the early return skips the base call at the end of the
                // method.
                base.OnFrameworkInitializationCompleted();
                return;
            }

            // Injected runtime services take precedence. Otherwise new ones are created from the
            // arguments, using an empty array when Args is null, and the same expression stores
            // them in _ownedRuntimeServices.
            DesktopRuntimeServices runtimeServices = s_runtimeServices
                ?? (_ownedRuntimeServices = DesktopRuntimeServices.Create(desktop.Args ?? []));
            // Registered before the container is built and before any service is resolved.
            runtimeServices.ExceptionBoundary.Register();
            // Progress climbs 58, 66, 76 and 88 during setup; 100 is reported only from
            // FirstFrameShown, once the window has actually drawn.
            StartupProgressReporter.Report(58, LanguageContext.Texts["Startup.LoadResources"]);
            // Registrations only; each singleton is constructed on its first resolve, so the
            // resolves below decide when the services are created.
            _services = ConfigureServices(runtimeServices).BuildServiceProvider();
            // Settings are loaded once here and feed the static rendering and viewport-input
            // policies and the theme before the view model is resolved, so those values are in
            // place when the window is created.
            DesktopApplicationSettings startupSettings = _services.GetRequiredService<DesktopApplicationSettingsStore>().Load();
            DesktopRenderingPolicy.Configure(startupSettings.RenderingMode);
            DesktopViewportInputPolicy.Configure(startupSettings.InvertViewportHorizontalRotation, startupSettings.InvertViewportVerticalRotation, startupSettings.InvertViewportWheelZoom);
            StartupProgressReporter.Report(66, LanguageContext.Texts["Startup.ApplySettings"]);
            // Applies the saved theme and UI scale through the container's singleton theme service
            // before the main window exists, so the first frame already uses them.
            _services.GetRequiredService<DesktopThemeService>().Apply(startupSettings.Theme, startupSettings.UiScale);
            var applicationLog = _services.GetRequiredService<DesktopApplicationLogService>();
            // Synchronous, best-effort write; IO and access failures are swallowed by
            // TryWriteApplicationLog.
            TryWriteApplicationLog(
                applicationLog,
                "ApplicationStarted",
                BuildApplicationStartedDetail(startupSettings.Theme.ToString()));
            StartupProgressReporter.Report(76, LanguageContext.Texts["Startup.CreateWorkbench"]);
            // Resolving the view model constructs its whole dependency graph, so most singletons
            // registered in ConfigureServices are first created here.
            var viewModel = _services.GetRequiredService<MainWindowViewModel>();
            // From this point, recoverable failures caught by the exception boundary are shown
            // through the view model.
            runtimeServices.ExceptionBoundary.RecoverableFailurePresenter = viewModel.ShowRecoverableFailure;
            // The failure callback logs the stage name and the exception type name only, without
            // the message.
            var shutdown = new RuntimeShutdown(
                (stage, exception) => TryWriteApplicationLog(applicationLog, "RuntimeShutdownFailed", stage + ": " + exception.GetType().Name));
            // GetService instead of GetRequiredService lets telemetry be absent; the Telemetry
            // shutdown step then falls back to a completed task.
            var telemetry = _services.GetService<ISlicingTelemetryService>();
            // PrepareRuntimeShutdownAsync and the Exit handler below run the same five named steps
            // in the same order: request the update host to stop, stop telemetry, dispose the
            // update host, dispose the container, then dispose the owned exception boundary.
            desktop.MainWindow = new MainWindow
            {
                ShowActivated = !IsBackgroundWinAppRequested(desktop.Args),
                DataContext = viewModel,
                PrepareRuntimeShutdownAsync = () =>
                    shutdown.RunAsync(
                    [
                        ("UpdateStop", () =>
                        {
                            // Only signals the host to stop; the actual disposal comes in the
                            // later "UpdatePipe" step.
                            _updatePipeHost?.RequestStop();
                            return Task.CompletedTask;
                        }),
                        ("Telemetry", () => telemetry?.StopAsync() ?? Task.CompletedTask),
                        ("UpdatePipe", () => _updatePipeHost?.DisposeAsync().AsTask() ?? Task.CompletedTask),
                        ("Services", () => _services.DisposeAsync().AsTask()),
                        ("ExceptionBoundary", () =>
                        {
                            // Only the boundary this instance created is disposed; a boundary from
                            // injected runtime services is left alone.
                            _ownedRuntimeServices?.ExceptionBoundary.Dispose();
                            return Task.CompletedTask;
                        })
                    ]),
                FirstFrameShown = () =>
                {
                    // The final 100 report, made once the first frame is on screen.
                    StartupProgressReporter.Report(100, LanguageContext.Texts["Startup.WindowShown"]);
                    // The true/false result is not used here; failures have already been logged
                    // inside ReportApplicationReady.
                    ReportApplicationReady(desktop.Args, applicationLog);
                    // The command-line project opens only after the first frame, with the main
                    // window as owner of any error dialog; the task is discarded because
                    // OpenStartupProjectAsync handles its own exceptions.
                    _ = OpenStartupProjectAsync(
                        desktop.Args ?? [],
                        viewModel,
                        desktop.MainWindow);
                }
            };
            if (IsBackgroundWinAppRequested(desktop.Args))
                DebugBackgroundWindowGuard.Apply(desktop.MainWindow);
            // When the lifetime supports activation, a file activation while the app is running is
            // turned into an "--open-project=" argument for the first file. That sends it through
            // the same extension check and open path as the command line. Files without a local
            // path are ignored.
            if (this.TryGetFeature<IActivatableLifetime>() is { } activatable)
            {
                activatable.Activated += (_, activation) =>
                {
                    if (activation is FileActivatedEventArgs { Files: { } files } &&
                        files.FirstOrDefault()?.TryGetLocalPath() is { } project)
                    {
                        _ = OpenStartupProjectAsync(
                            ["--open-project=" + project],
                            viewModel,
                            desktop.MainWindow);
                    }
                };
            }
            // The update pipe host gets the view model, the lifetime, the activation store, the
            // exception boundary and a callback that opens project paths through the same route as
            // activation.
            _updatePipeHost = new DesktopUpdatePipeHost(
                viewModel,
                desktop,
                _services.GetRequiredService<ActivationStore>(),
                runtimeServices.ExceptionBoundary,
                project => _ = OpenStartupProjectAsync(
                    ["--open-project=" + project],
                    viewModel,
                    desktop.MainWindow));
            // Started only after every dependency is wired; it is stopped and disposed by the
            // shutdown steps.
            _updatePipeHost.Start();
            StartupProgressReporter.Report(88, LanguageContext.Texts["Startup.ShowWindow"]);
            // The Exit event handler is synchronous, so the shutdown sequence is blocked on with
            // GetAwaiter().GetResult() and finishes before the handler returns.
            desktop.Exit += (_, _) =>
            {
                // Written before the shutdown steps run, while the log service is still in use by
                // the app.
                TryWriteApplicationLog(applicationLog, "ApplicationStopped", "Normal desktop exit");
                shutdown.RunAsync(
                [
                    ("UpdateStop", () =>
                    {
                        _updatePipeHost?.RequestStop();
                        return Task.CompletedTask;
                    }),
                    ("Telemetry", () => telemetry?.StopAsync() ?? Task.CompletedTask),
                    ("UpdatePipe", () => _updatePipeHost?.DisposeAsync().AsTask() ?? Task.CompletedTask),
                    ("Services", () => _services.DisposeAsync().AsTask()),
                    ("ExceptionBoundary", () =>
                    {
                        _ownedRuntimeServices?.ExceptionBoundary.Dispose();
                        return Task.CompletedTask;
                    })
                ]).GetAwaiter().GetResult();
            };
        }

        // Reached on every path except the gallery, which makes its own base call before
        // returning.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// 后台预拉模板封面素材至内存。失败只写入跟踪日志，绝不抛出。
    /// </summary>
    private static async Task WarmTemplateCoverAssetsAsync()
    {
        // ConfigureAwait(false) keeps the continuation off the UI thread; on failure only the
        // exception message is traced.
        try { await TemplateCoverAssets.EnsureLoadedAsync().ConfigureAwait(false); }
        catch (Exception exception)
        { Trace.TraceError("Template cover asset: {0}", exception.Message); }
    }

    /// <summary>
    /// Null arguments give false. Otherwise an argument must equal "--design-gallery" exactly,
    /// ignoring case, so "--design-gallery=1" does not match.
    /// </summary>
    internal static bool IsDesignGalleryRequested(IEnumerable<string>? arguments)
    {
        return arguments?.Any(argument =>
            string.Equals(argument, "--design-gallery", StringComparison.OrdinalIgnoreCase)) == true;
    }

    internal static bool IsBackgroundWinAppRequested(IEnumerable<string>? arguments)
    {
        return false;
    }

    /// <summary>
    /// A null argument throws ArgumentNullException; a non-null value replaces any earlier
    /// registration.
    /// </summary>
    internal static void SetRuntimeServices(DesktopRuntimeServices runtimeServices)
    {
        s_runtimeServices = runtimeServices ?? throw new ArgumentNullException(nameof(runtimeServices));
    }

    /// <summary>
    /// Clears only when the same instance is passed, so a caller clearing an older instance does
    /// not remove a newer one set afterwards.
    /// </summary>
    internal static void ClearRuntimeServices(DesktopRuntimeServices runtimeServices)
    {
        if (ReferenceEquals(s_runtimeServices, runtimeServices))
            s_runtimeServices = null;
    }

    /// <summary>
    /// 按当前应用主题解析 Pp 语义资源；设计画廊与真实应用必须使用同一套光与暗色字典。
    /// </summary>
    private static T Resource<T>(string key)
    {
        // Throws if no Avalonia application is current yet.
        Application application = Current ?? throw new InvalidOperationException("Avalonia 应用尚未初始化。");
        // A null requested variant is treated as ThemeVariant.Default.
        ThemeVariant variant = application.RequestedThemeVariant ?? ThemeVariant.Default;
        // Looks up the key under the requested variant first, then under Default when the
        // requested variant is not Default, and requires the value to be of type T. Example: with
        // Dark requested and the key defined only in the default dictionary, the second lookup
        // finds it; a key that holds a string when a double is asked for falls through to the
        // exception.
        if ((application.TryGetResource(key, variant, out object? value)
                || (!ReferenceEquals(variant, ThemeVariant.Default)
                    && application.TryGetResource(key, ThemeVariant.Default, out value)))
            && value is T resource)
        {
            return resource;
        }
        throw new InvalidOperationException("应用窗口无法解析 Pp 资源：" + key);
    }

    private ServiceCollection ConfigureServices(DesktopRuntimeServices runtimeServices)
    {
        // Named HTTP clients below mostly share one pattern: a timeout, a user agent, and a
        // primary handler with AllowAutoRedirect turned off, so a redirect comes back as a 3xx
        // response instead of being followed.
        var services = new ServiceCollection();
        // 切片与打印服务拥有配置、进程与长连接生命周期，主窗口视图模型按应用范围共享。
        services.AddSingleton<CuraProfileCompiler>();
        services.AddSingleton<OrcaProfileCompiler>();
        services.AddSingleton<SlicerRuntimeRegistry>();
        services.AddSingleton<SlicerProfileCatalog>();
        services.AddSingleton<OrcaUserProfileConfigurationStore>();
        services.AddSingleton<SlicerSettingOverrideCompiler>();
        services.AddSingleton<SlicerParameterPresetStore>();
        services.AddSingleton<CurrentSlicerParameterStore>();
        services.AddSingleton<SlicerParameterPresetPackageService>();
        services.AddSingleton<CuraDualExtrusionSettingsCompiler>();
        services.AddSingleton<SlicerProcessHost>();
        services.AddSingleton<GCodeInspector>();
        services.AddSingleton<SliceArtifactManifestService>();
        services.AddSingleton<SliceOutputPathFactory>();
        services.AddSingleton<GCodePreviewParser>();
        services.AddSingleton<EngineSettingCatalog>();
        services.AddSingleton<PrintJobLedgerStore>();
        services.AddSingleton<ModelWorkspaceService>();
        services.AddSingleton<SlicingProjectAutoSavePathFactory>();
        services.AddSingleton<LocalDesktopContentService>();
        services.AddSingleton<AcademyCatalogService>();
        services.AddHttpClient("DesktopAcademy", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("BrinelorDesktop/0.1");
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            AllowAutoRedirect = false
        });
        // The region is read through a delegate that loads the settings store on each call, so a
        // region change in settings is seen without rebuilding the service.
        services.AddSingleton<IDesktopAcademyService>(provider =>
            new DesktopAcademyService(
                provider.GetRequiredService<IHttpClientFactory>().CreateClient("DesktopAcademy"),
        () => provider.GetRequiredService<DesktopApplicationSettingsStore>()
                    .Load().AccountRegion));
        // These three registrations are the existing objects from the shared language context, so
        // the container and the static startup text lookups use the same instances.
        services.AddSingleton(LanguageContext.SettingsStore);
        services.AddSingleton<IDesktopLocalizationService>(LanguageContext.Texts);
        services.AddSingleton(LanguageContext.Settings);
        services.AddSingleton<IDesktopAppModeService, DesktopAppModeService>();
        // The log service instance comes from the runtime services; the resolve in
        // OnFrameworkInitializationCompleted returns this same object.
        services.AddSingleton(runtimeServices.ApplicationLog);
        // 设置服务负责应用持久主题，窗口只消费其状态；避免设置页和启动阶段留下两套主题真相。
        services.AddSingleton<DesktopThemeService>();
        services.AddSingleton<FastenerStandardCatalog>();
        services.AddSingleton<DesignTemplateAssetStore>();
        services.AddSingleton<BuiltInLocalTemplateProvider>();
        // The modeling region comes first from the account session snapshot and falls back to the
        // saved settings region when the snapshot region is null; the delegate runs on each call.
        services.AddSingleton<V3OnlineTemplateProvider>(provider =>
            new V3OnlineTemplateProvider(
                provider.GetRequiredService<DesktopModelingRegionClients>(),
                provider.GetRequiredService<PriraFen.Modeling.Cache.ModelingCatalogCacheStore>(),
                () => DesktopModelingRegion.FromAccountRegion(
                    provider.GetRequiredService<DesktopAccountSession>()
                        .Snapshot.Region
                    ?? provider.GetRequiredService<DesktopApplicationSettingsStore>()
                        .Load().AccountRegion)));
        services.AddSingleton<DesignTemplateCatalogService>();
        services.AddSingleton<ParametricTemplateService>();
        services.AddSingleton<DesktopTemplateGeneratorRegistry>();
        // Both modeling clients use a 9-minute timeout; the region clients object receives one
        // client of each name.
        services.AddHttpClient("DesktopModeling", client =>
        {
            // 模型生成耗时较长：桌面等待上限须覆盖服务端生成周期，
            // 否则真在跑的任务会被提前判为失败。
            client.Timeout = TimeSpan.FromMinutes(9);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("BrinelorDesktop/0.1");
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            AllowAutoRedirect = false
        });
        services.AddHttpClient("DesktopModelingTasks", client =>
        {
            client.Timeout = TimeSpan.FromMinutes(9);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("BrinelorDesktop/0.1");
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            AllowAutoRedirect = false
        });
        services.AddSingleton<DesktopModelingRegionClients>(provider =>
            new DesktopModelingRegionClients(
                provider.GetRequiredService<IHttpClientFactory>().CreateClient("DesktopModeling"),
                provider.GetRequiredService<IHttpClientFactory>().CreateClient("DesktopModelingTasks")));
        // Shares the "DesktopModeling" client settings and takes the region clients' ChinaPolicy
        // and the cloud cache store.
        services.AddSingleton<ModelingTemplateResourceService>(provider =>
            new ModelingTemplateResourceService(
                provider.GetRequiredService<IHttpClientFactory>().CreateClient("DesktopModeling"),
                provider.GetRequiredService<DesktopModelingRegionClients>().ChinaPolicy,
                provider.GetRequiredService<DesktopCloudCacheStore>()));
        services.AddSingleton<IModelingTaskGateway, ModelingTaskGateway>();
        services.AddSingleton<ModelingTaskJournalStore>();
        services.AddSingleton<DesignTemplateExecutionCoordinator>();
        // The catalog cache lives in "modeling/catalog-v1" under the user data root.
        services.AddSingleton<PriraFen.Modeling.Cache.ModelingCatalogCacheStore>(
            _ => new PriraFen.Modeling.Cache.ModelingCatalogCacheStore(
                Path.Combine(DesktopUserDataPaths.Root, "modeling", "catalog-v1")));
        // The importer is given the region clients' AllowedResourceHosts together with the
        // modeling HTTP client.
        services.AddSingleton<OnlineGeneratedMeshImporter>(provider =>
            new OnlineGeneratedMeshImporter(
                provider.GetRequiredService<IHttpClientFactory>().CreateClient("DesktopModeling"),
                provider.GetRequiredService<DesktopModelingRegionClients>().AllowedResourceHosts));
        services.AddSingleton<IDesktopDoorOptionsResolver, DesktopDoorOptionsResolver>();
        services.AddSingleton<DesktopAccountCredentialStore>();
        // Explicit factory for the concrete session, which needs only the credential store.
        services.AddSingleton<DesktopAccountSession>(provider =>
            new DesktopAccountSession(provider.GetRequiredService<DesktopAccountCredentialStore>()));
        // The interface is forwarded to the concrete registration; a separate
        // AddSingleton<IDesktopAccountSession, DesktopAccountSession> would create a second
        // session instance.
        services.AddSingleton<IDesktopAccountSession>(
            provider => provider.GetRequiredService<DesktopAccountSession>());
        services.AddHttpClient("DesktopDoor", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("BrinelorDesktop/0.1");
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            AllowAutoRedirect = false
        });
        services.AddSingleton<IDesktopDoorAccountService>(provider =>
            new DesktopDoorAccountService(
                provider.GetRequiredService<IHttpClientFactory>().CreateClient("DesktopDoor"),
                provider.GetRequiredService<IDesktopDoorOptionsResolver>(),
                provider.GetRequiredService<DesktopAccountSession>()));
        services.AddSingleton<DesktopAiCadOptions>();
        // The account-mode check is a delegate, read from the app mode service on each call. The
        // archive loader passes null as the second argument to DesktopProjectArchive.LoadAsync.
        services.AddSingleton<IDesktopAiCadHost>(provider =>
        {
            var appMode = provider.GetRequiredService<IDesktopAppModeService>();
            return new DesktopAiCadHost(
                provider.GetRequiredService<DesktopAiCadOptions>(),
                provider.GetRequiredService<IDesktopAccountSession>(),
                provider.GetRequiredService<IDesktopDoorAccountService>(),
                () => appMode.CurrentMode == DesktopAppMode.Account)
            {
                DesktopArchiveLoader = (stream, token) =>
                    DesktopProjectArchive.LoadAsync(stream, null, token)
            };
        });
        services.AddSingleton<DesktopAiCadPrinterContext>();
        services.AddSingleton<AiCadProjectStore>();
        // Built explicitly from the options, project store, host and printer context singletons,
        // so it shares them with the other AI CAD services.
        services.AddSingleton<AiCadUnifiedWorkspace>(provider => new AiCadUnifiedWorkspace(
            provider.GetRequiredService<DesktopAiCadOptions>(),
            provider.GetRequiredService<AiCadProjectStore>(),
            provider.GetRequiredService<IDesktopAiCadHost>(),
            provider.GetRequiredService<DesktopAiCadPrinterContext>()));
        services.AddSingleton<AiCadDesignLibrary>();
        services.AddSingleton<CadOperationsRebuilder>();
        services.AddSingleton<DesktopAiCadSession>();
        services.AddSingleton<ICadEditorAiCadBridge, DesktopCadEditorAiCadBridge>();
        // Like the host, the UI service reads account mode through a delegate on each call.
        services.AddSingleton<DesktopAiCadUiService>(provider =>
        {
            var appMode = provider.GetRequiredService<IDesktopAppModeService>();
            return new DesktopAiCadUiService(
            provider.GetRequiredService<IDesktopAiCadHost>(),
            provider.GetRequiredService<DesktopAiCadSession>(),
            provider.GetRequiredService<AiCadUnifiedWorkspace>(),
            provider.GetRequiredService<AiCadDesignLibrary>(),
            provider.GetRequiredService<AiCadProjectStore>(),
            provider.GetRequiredService<IDesktopAccountSession>(),
            () => appMode.CurrentMode == DesktopAppMode.Account);
        });
        // Unlike the other named clients, this one sets no user agent.
        services.AddHttpClient("SoftwareClientTelemetry", client =>
        {
            // 遥测只属尽力而为，绝不得拖住关闭、安装或下载确认。
            client.Timeout = TimeSpan.FromSeconds(10);
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            AllowAutoRedirect = false
        });
        // Update paths, telemetry and the exception boundary are the instances created by the
        // runtime services, not new ones.
        services.AddSingleton(runtimeServices.UpdatePaths);
        services.AddSingleton(runtimeServices.Telemetry);
        // Both telemetry interfaces forward to the one concrete registration, so the slicing and
        // crash telemetry share a single instance.
        services.AddSingleton<ISlicingTelemetryService>(provider =>
            provider.GetRequiredService<CountlySlicingTelemetryService>());
        services.AddSingleton<IDesktopCrashTelemetryService>(provider =>
            provider.GetRequiredService<CountlySlicingTelemetryService>());
        services.AddSingleton(runtimeServices.ExceptionBoundary);
        // The identity and activation stores are each built on the shared UpdatePaths with their
        // own AtomicJsonFileStore.
        services.AddSingleton(provider => new SoftwareClientIdentityStore(
            provider.GetRequiredService<UpdatePaths>(),
            new AtomicJsonFileStore()));
        services.AddSingleton(provider => new ActivationStore(
            provider.GetRequiredService<UpdatePaths>(),
            new AtomicJsonFileStore()));
        // The primary handler is a signing handler wrapping a non-redirecting HttpClientHandler;
        // the provider overload lets it resolve the identity store.
        services.AddHttpClient("DesktopUpdateFeed", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(45);
        }).ConfigurePrimaryHttpMessageHandler(provider => new SoftwareClientSigningHandler(
            provider.GetRequiredService<SoftwareClientIdentityStore>(),
            SoftwareClientContext.FromAssembly(typeof(App).Assembly),
            new HttpClientHandler
            {
                AllowAutoRedirect = false
            }));
        services.AddSingleton<ISoftwareClientTelemetry>(provider =>
        {
            // BRINELOR_UPDATE_ROOT overrides the distribution default. The value is parsed when
            // the service is first resolved, so an invalid URI fails at that point and not at
            // startup.
            var updateRoot = new Uri(Environment.GetEnvironmentVariable("BRINELOR_UPDATE_ROOT")
                                     ?? DesktopDistributionPolicy.UpdateServiceRoot);
            return new SoftwareClientTelemetry(
                provider.GetRequiredService<IHttpClientFactory>().CreateClient("SoftwareClientTelemetry"),
                provider.GetRequiredService<SoftwareClientIdentityStore>(),
                updateRoot,
                SoftwareClientContext.FromAssembly(typeof(App).Assembly));
        });
        // Registered on Windows only; elsewhere GetService returns null for this interface and
        // GetRequiredService throws.
        if (OperatingSystem.IsWindows())
            services.AddSingleton<IDesktopUpdateCoordinator, DesktopUpdateCoordinator>();
        services.AddHttpClient("DesktopThingsBoard", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("BrinelorDesktop/0.1");
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            AllowAutoRedirect = false
        });
        // One printer access service instance stands behind all seven interfaces registered below;
        // its region is read from settings on each call.
        services.AddSingleton(provider => new ThingsBoardPrinterAccessService(
            provider.GetRequiredService<IHttpClientFactory>().CreateClient("DesktopThingsBoard"),
            provider.GetRequiredService<IDesktopAccountSession>(),
            () => provider.GetRequiredService<DesktopApplicationSettingsStore>().Load().AccountRegion,
            provider.GetRequiredService<DesktopApplicationLogService>()));
        services.AddSingleton<IPrinterCloudDeviceGateway>(provider =>
            provider.GetRequiredService<ThingsBoardPrinterAccessService>());
        services.AddSingleton<IRemotePrinterTransportGateway>(provider =>
            provider.GetRequiredService<ThingsBoardPrinterAccessService>());
        services.AddSingleton<IRemotePrinterDiagnosticsGateway>(provider =>
            provider.GetRequiredService<ThingsBoardPrinterAccessService>());
        services.AddSingleton<IRemotePrinterFirmwareGateway>(provider =>
            provider.GetRequiredService<ThingsBoardPrinterAccessService>());
        services.AddSingleton<IPrinterLocalAccessGateway>(provider =>
            provider.GetRequiredService<ThingsBoardPrinterAccessService>());
        services.AddSingleton<IPrinterCalibrationGateway>(provider =>
            provider.GetRequiredService<ThingsBoardPrinterAccessService>());
        services.AddSingleton<IFilamentOperationTransport>(provider =>
            provider.GetRequiredService<ThingsBoardPrinterAccessService>());
        // The filament operation service gets the filament transport forwarded just above.
        services.AddSingleton<IFilamentOperationService, FilamentOperationService>();
        services.AddSingleton<IDesktopGalleryOptionsResolver, DesktopGalleryOptionsResolver>();
        services.AddSingleton<DesktopCloudCacheStore>();
        services.AddHttpClient("DesktopGallery", client =>
        {
            client.Timeout = TimeSpan.FromMinutes(5);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("BrinelorDesktop/0.1");
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            AllowAutoRedirect = false
        });
        // The gallery service takes the library root from the local content service and reads the
        // region from settings on each call.
        services.AddSingleton<IDesktopGalleryService>(provider =>
            new DesktopGalleryService(
                provider.GetRequiredService<IHttpClientFactory>().CreateClient("DesktopGallery"),
                provider.GetRequiredService<IDesktopGalleryOptionsResolver>(),
                () => provider.GetRequiredService<DesktopApplicationSettingsStore>().Load().AccountRegion,
                provider.GetRequiredService<LocalDesktopContentService>().LibraryRoot,
                provider.GetRequiredService<IDesktopAccountSession>()));
        // The factory creates the design session and starts an empty project with a localized name
        // before returning it, so the first resolver already gets a session holding a project.
        services.AddSingleton(provider =>
        {
            IDesktopLocalizationService texts = provider.GetRequiredService<IDesktopLocalizationService>();
            var designSession = new CadDesignSession(
                provider.GetRequiredService<DesktopTemplateGeneratorRegistry>(),
                () => CadDocumentDisplayText.Resolve(texts));
            designSession.NewEmptyProject(
                texts["Cad.Display.EmptyProject"]);
            return designSession;
        });
        services.AddSingleton<RecentCadDesignStore>();
        services.AddSingleton<DesktopProjectRecoveryStore>();
        services.AddSingleton<RecentSlicingProjectStore>();
        services.AddSingleton<RecentModelStore>();
        services.AddSingleton<DesktopCadMeshCompiler>();
        services.AddSingleton<LegacyTemplateStlExportService>();
        // The editor gets the AI CAD bridge and the AI CAD workspace over the one UI service
        // (design and library interface alike).
        services.AddSingleton(provider =>
        {
            // ActivatorUtilities resolves the editor's constructor parameters from the provider.
            // The AI CAD bridge and workspace are attached before the editor is returned, and the
            // UI service is passed for both of the workspace's first two parameters.
            var editor = ActivatorUtilities.CreateInstance<CadEditorViewModel>(provider);
            editor.AttachAiCad(provider.GetRequiredService<ICadEditorAiCadBridge>());
            var aiCad = provider.GetRequiredService<DesktopAiCadUiService>();
            editor.AttachAiCadWorkspace(new AiCadWorkspaceViewModel(aiCad, aiCad,
                new CadEditorAiCadTarget(editor, provider.GetRequiredService<AiCadProjectStore>()),
                new AiCadText(provider.GetRequiredService<IDesktopLocalizationService>())));
            return editor;
        });
        services.AddSingleton<UdpPrinterDiscoveryService>();
        services.AddSingleton<IPrinterDiscoveryService>(provider =>
            provider.GetRequiredService<UdpPrinterDiscoveryService>());
        services.AddSingleton<PrinterDeviceCatalog>();
        services.AddSingleton<IBlePeripheralScanner, DesktopBlePeripheralScanner>();
        // A single unnamed HttpClient with a 15-minute timeout, registered as an instance and
        // shared by the print transport factory and the local device and firmware transports.
        services.AddSingleton(new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(15)
        });
        services.AddSingleton<PrinterConnectionCoordinator>();
        services.AddSingleton<UsbPrinterIdentityProbe>();
        services.AddSingleton<PrintPreflightService>();
        services.AddSingleton<ILegacyHttpUploadDiagnosticSink, DesktopLegacyHttpUploadDiagnosticSink>();
        // The transport factory combines that shared client, the remote transport gateway and the
        // legacy upload diagnostic sink.
        services.AddSingleton<IPrintTransportAdapterFactory>(provider =>
            new DefaultPrintTransportAdapterFactory(
                provider.GetRequiredService<HttpClient>(),
                remoteGateway:
                    provider.GetRequiredService<IRemotePrinterTransportGateway>(),
                legacyHttpUploadDiagnosticSink: provider.GetRequiredService<ILegacyHttpUploadDiagnosticSink>()));
        services.AddSingleton<PrinterStatusService>();
        services.AddSingleton<PrinterControlService>();
        services.AddSingleton<PrintDispatchService>();
        services.AddSingleton<ExternalGCodeArtifactService>();
        services.AddSingleton<IPrinterDeviceManagementTransport>(provider =>
            new LocalPrinterDeviceManagementTransport(provider.GetRequiredService<HttpClient>()));
        services.AddSingleton<ILocalPrinterFirmwareTransport>(provider =>
            new LocalPrinterFirmwareTransport(provider.GetRequiredService<HttpClient>()));
        services.AddHttpClient("DesktopPrinterFirmwareCatalog", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("BrinelorDesktop/0.1");
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            AllowAutoRedirect = false
        });
        // The firmware catalog root follows the same environment override as the update root. Its
        // key is read from the environment through a delegate on each call.
        services.AddSingleton<IPrinterFirmwareCatalog>(provider =>
            new DesktopPrinterFirmwareCatalog(
                provider.GetRequiredService<IHttpClientFactory>().CreateClient("DesktopPrinterFirmwareCatalog"),
                new Uri(Environment.GetEnvironmentVariable("BRINELOR_UPDATE_ROOT")
                        ?? DesktopDistributionPolicy.UpdateServiceRoot),
                () => Environment.GetEnvironmentVariable("BRINELOR_FIRMWARE_CATALOG_KEY")));
        services.AddSingleton<PrinterFirmwareSessionStore>();
        // The current account is taken from the session snapshot through a delegate, so the
        // coordinator sees sign-in changes.
        services.AddSingleton(provider => new PrinterFirmwareUpdateCoordinator(
            provider.GetRequiredService<IPrinterFirmwareCatalog>(),
            provider.GetRequiredService<ILocalPrinterFirmwareTransport>(),
            provider.GetRequiredService<IRemotePrinterFirmwareGateway>(),
            () => provider.GetRequiredService<IDesktopAccountSession>().Snapshot.Account,
            provider.GetRequiredService<PrinterFirmwareSessionStore>()));
        services.AddSingleton<PrinterManager>();
        // The order of registration does not affect resolution here, because each service type is
        // registered once.
        services.AddSingleton<MainWindowViewModel>();
        return services;
    }

    /// <summary>
    /// Blocks on the asynchronous write and swallows only IO and access errors; any other exception
    /// reaches the caller.
    /// </summary>
    private static void TryWriteApplicationLog(
        DesktopApplicationLogService applicationLog,
        string eventName,
        string detail)
    {
        try
        {
            applicationLog.WriteAsync("Information", eventName, detail).GetAwaiter().GetResult();
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            // 日志写入只属尽力而为，失败不得影响应用流程。
        }
    }

    /// <summary>
    /// Example: theme "Dark" and no executablePath gives "theme=Dark; version=&lt;display
    /// version&gt;; executable=&lt;process path&gt;", with "unknown" when the process path is also
    /// null.
    /// </summary>
    internal static string BuildApplicationStartedDetail(
        string theme,
        string? executablePath = null)
    {
        return $"theme={theme}; version={DesktopBuildInfo.DisplayVersionText}; " +
            $"executable={executablePath ?? Environment.ProcessPath ?? "unknown"}";
    }

    /// <summary>
    /// Does two optional tasks: marking an activation sequence healthy and writing a readiness
    /// file. Returns true when both were done or skipped. For the listed exception types it logs
    /// and returns false; other exception types propagate.
    /// </summary>
    internal static bool ReportApplicationReady(
        string[] arguments,
        DesktopApplicationLogService applicationLog)
    {
        try
        {
            string[] startupArguments = arguments ?? [];
            // Only a parseable positive value counts; "--activation-sequence=0" or a non-numeric
            // value skips the healthy mark.
            if (long.TryParse(
                    GetArgumentValue(startupArguments, "--activation-sequence"),
                    out long sequence)
                && sequence > 0)
            {
                // Builds its own ActivationStore from the install root resolved from the
                // arguments, rather than the container's store.
                string installRoot = DesktopInstallRootResolver.Resolve(startupArguments);
                new ActivationStore(new UpdatePaths(installRoot), new AtomicJsonFileStore())
                    .MarkHealthyAsync(sequence)
                    .GetAwaiter().GetResult();
            }

            // An absent, empty or whitespace value skips the readiness file.
            string? readinessFile = GetArgumentValue(startupArguments, "--application-ready-file");
            if (!string.IsNullOrWhiteSpace(readinessFile))
            {
                // A relative path is resolved against the current working directory, and the
                // parent directory is created if missing.
                string safePath = Path.GetFullPath(readinessFile);
                Directory.CreateDirectory(Path.GetDirectoryName(safePath)!);
                // The JSON holds the process id, the value of the HOME environment variable and a
                // round-trip UTC timestamp.
                var evidence = new
                {
                    ProcessId = Environment.ProcessId,
                    USERPROFILE = Environment.GetEnvironmentVariable("HOME"),
                    GeneratedAtUtc = DateTimeOffset.UtcNow.ToString("O")
                };
                // Overwrites any existing file at that path.
                File.WriteAllText(safePath, JsonSerializer.Serialize(evidence));
            }
            return true;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or JsonException
                or InvalidDataException or InvalidOperationException)
        {
            TryWriteApplicationLog(applicationLog, "ApplicationReadyFailed",
                exception.GetType().Name + ": " + exception.Message);
            return false;
        }
    }

    private async Task OpenStartupProjectAsync(
        string[] arguments,
        MainWindowViewModel viewModel,
        Window owner)
    {
        // No project argument means nothing to open.
        string? projectPath = GetStartupProjectPath(arguments);
        if (projectPath is null)
            return;
        try
        {
            // Any failure from here on, including an unsupported extension, is caught below.
            string fullPath = Path.GetFullPath(projectPath);
            string extension = Path.GetExtension(fullPath).ToLowerInvariant();
            // The extension is lower-cased first, so ".SELRITIAX" is accepted as well. Any other
            // type goes to the error dialog as invalid data.
            if (extension is not (".selritiax" or ".selritia"))
                throw new InvalidDataException("不支持的工程文件类型。");
            // Navigates to the design page before opening, and unsaved changes are not discarded.
            await viewModel.NavigateCommand.ExecuteAsync("design");
            await viewModel.OpenCadProjectAsync(fullPath, discardUnsavedChanges: false);
        }
        catch (OperationCanceledException)
        {
            // 取消时静默放弃打开工程。
        }
        catch (Exception exception)
        {
            if (IsBackgroundWinAppRequested(arguments))
            {
                GpuRuntimeDiagnostics.Report(
                    "BACKGROUND_PROJECT_OPEN_FAILED: " + exception.GetType().Name + ": " + exception.Message);
                return;
            }
            // Shows a localized error dialog over the owner window, with the exception formatted
            // through the same texts.
            await DesktopPageDialogs.ShowErrorAsync(
                owner,
                LanguageContext.Texts["Dialog.Error.Open"],
                DesktopErrorPresentation.Format(exception, LanguageContext.Texts));
        }
    }

    /// <summary>
    /// An explicit --open-project value wins. Otherwise the first argument that does not start with
    /// "-" and has a project extension is used. For example, with ["-v", "a.selritia"] the result is
    /// "a.selritia".
    /// </summary>
    internal static string? GetStartupProjectPath(string[] arguments)
    {
        // Because "--open-project=" yields an empty string and not null, the positional fallback
        // is not tried; Path.GetFullPath then throws on the empty path and the error dialog is
        // shown.
        return GetArgumentValue(arguments, "--open-project")
            ?? arguments.FirstOrDefault(argument =>
                !argument.StartsWith('-')
                && Path.GetExtension(argument).ToLowerInvariant() is ".selritia" or ".selritiax");
    }

    /// <summary>
    /// Both "--name=value" and "--name value" forms are read, and the first occurrence wins. For
    /// example, with ["--open-project", "x.selritia"] the result is "x.selritia". A bare name in last
    /// position has no value and is skipped, and "--name=" returns an empty string.
    /// </summary>
    internal static string? GetArgumentValue(
        IReadOnlyList<string> arguments,
        string name)
    {
        // At each index the "--name=value" form is checked before the "--name value" form.
        for (int index = 0; index < arguments.Count; index++)
        {
            // The "=" is part of the prefix, so "--open-projectx=a" does not match
            // "--open-project"; letter case is ignored.
            if (arguments[index].StartsWith(
                    name + "=",
                    StringComparison.OrdinalIgnoreCase))
                return arguments[index][(name.Length + 1)..];
            // A bare name takes the next element even if it starts with "-", so ["--open-project",
            // "--other"] yields "--other".
            if (index + 1 < arguments.Count &&
                string.Equals(
                    arguments[index],
                    name,
                    StringComparison.OrdinalIgnoreCase))
                return arguments[index + 1];
        }
        // No occurrence of the name, in either form, gives null.
        return null;
    }
}
