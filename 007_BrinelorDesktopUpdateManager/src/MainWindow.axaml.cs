/*
 * Runs a small update window. The constructor resolves install paths from the command line, builds
 * the activation and channel stores, the online client and the update service, and fills in the
 * localized texts. CheckAsync resolves the channel, fetches a verified feed and compares it with
 * the current activation. It keeps the feed as the offer only for a change that is not a
 * downgrade. Upgrade_OnClick passes that offer and the recorded activation sequence to the
 * installer, shows its progress, then closes the window. One _busy flag, set through SetBusy,
 * stops checks, installs and closing from overlapping.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Brinelor.Desktop.UpdateManager
{
    public sealed partial class MainWindow : Window
    {
        private readonly Brinelor.Desktop.Localization.IDesktopLocalizationService _texts;
        private readonly Brinelor.Desktop.Update.Core.UpdatePaths _paths;
        private readonly OnlineUpdateClient _online;
        private readonly System.Net.Http.HttpClient? _fixture;
        private readonly Brinelor.Desktop.Update.Core.SoftwareUpdateService _service;
        private readonly Brinelor.Desktop.Update.Core.ActivationStore _store;
        private readonly Brinelor.Desktop.Update.Core.UpdateChannelSelectionStore _channelStore;
        private readonly System.Threading.CancellationTokenSource _cancellation = new();
        private Brinelor.Desktop.Update.Core.VerifiedSoftwareFeed? _offer;
        /// <summary>
        /// Holds the activation sequence read during the check that produced _offer, and is passed
        /// to the installer together with that offer.
        /// </summary>
        private long _baseline;
        private bool _busy;

        public MainWindow() : this(App.Texts) { }

        internal MainWindow(Brinelor.Desktop.Localization.IDesktopLocalizationService texts)
        {
            _texts = texts;
            InitializeComponent();
            _paths = new Brinelor.Desktop.Update.Core.UpdatePaths(
                Brinelor.Desktop.Update.Contracts.DesktopInstallRootResolver.Resolve(
                    Environment.GetCommandLineArgs(), null, null));
            _store = new Brinelor.Desktop.Update.Core.ActivationStore(
                _paths, new Brinelor.Desktop.Update.Core.AtomicJsonFileStore());
            _channelStore = new Brinelor.Desktop.Update.Core.UpdateChannelSelectionStore(
                _paths, new Brinelor.Desktop.Update.Core.AtomicJsonFileStore());
            // The environment variable, when set, replaces the default service root, and a string
            // that is not an absolute URI makes the Uri constructor throw here.
            Uri root = new(Environment.GetEnvironmentVariable("BRINELOR_UPDATE_ROOT")
                ?? DesktopDistributionPolicy.UpdateServiceRoot);
            _online = OnlineUpdateClient.Create(_paths, root, TimeSpan.FromMinutes(30));
            _fixture = null;
            // With _fixture null, the service gets the online client's download client and its
            // telemetry.
            _service = new Brinelor.Desktop.Update.Core.SoftwareUpdateService(
                _fixture ?? _online.DownloadClient, _paths, root,
                new Brinelor.Desktop.Update.Core.AtomicJsonFileStore(),
                _fixture is null ? _online.Telemetry : null, null);
            Title = Heading.Text = texts["Settings.Update"];
            Summary.Text = texts["Updates.Simple.Hint"];
            Upgrade.Content = texts["Updates.Simple.Now"];
            Check.Content = texts["Settings.Update.CheckAction"];
            CloseButton.Content = texts["Common.Close"];
            Avalonia.Automation.AutomationProperties.SetName(Upgrade, texts["Updates.Simple.Now"]);
            Avalonia.Automation.AutomationProperties.SetName(Check, texts["Settings.Update.CheckAction"]);
            Avalonia.Automation.AutomationProperties.SetName(CloseButton, texts["Common.Close"]);
            Upgrade.IsEnabled = false;
            // A start message (the --rollback-app result) is the status text at start; the first
            // check would overwrite it, so it runs only without one (the Check button still runs it).
            Opened += async (_, _) => { if (App.StartupMessage.Length > 0) Status.Text = App.StartupMessage; else await CheckAsync(); };
            // While a check or install runs, closing is refused, so the window cannot go away
            // mid-operation.
            Closing += (_, args) => { if (_busy) args.Cancel = true; };
            // Cancelling first stops pending work that holds linked tokens before the source and
            // the HTTP clients are disposed.
            Closed += (_, _) => { _cancellation.Cancel(); _cancellation.Dispose(); _fixture?.Dispose(); _online.Dispose(); };
        }

        private async Task CheckAsync()
        {
            if (_busy) return;
            SetBusy(true);
            // The offer is cleared before checking, so if the check fails, SetBusy(false) leaves
            // Upgrade disabled.
            _offer = null;
            Status.Text = _texts["Settings.Update.CheckingAction"];
            try
            {
                string channel = await _channelStore.ResolveAsync(
                    Brinelor.Desktop.Update.Contracts.UpdateCommandLineOptions.GetValue(Environment.GetCommandLineArgs(), "--channel"));
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(_cancellation.Token);
                // The linked source cancels on whichever comes first, 45 seconds or the window
                // closing.
                timeout.CancelAfter(TimeSpan.FromSeconds(45));
                var feed = await _service.CheckAsync(channel, timeout.Token);
                var activation = await _store.ReadCurrentAsync(timeout.Token);
                var plan = Brinelor.Desktop.Update.Core.SoftwareUpdatePlan.Create(feed.Feed, activation);
                // An offer needs an existing activation, a plan with changes, and no downgrade; a
                // missing activation shows the reinstall hint instead of a version.
                if (activation is not null && plan.HasChanges && !plan.IsDowngrade)
                {
                    _offer = feed;
                    _baseline = activation.ActivationSequence;
                    Status.Text = _texts.Format("Updates.Found", plan.ProductVersion);
                }
                else
                {
                    Status.Text = activation is null
                        ? _texts["Updates.Simple.Reinstall"]
                        : _texts.Format("Updates.Current", channel, plan.ProductVersion);
                }
            }
            catch (Exception)
            {
                // Any failure, including the timeout's cancellation, shows one generic message and
                // leaves no offer.
                Status.Text = _texts["Updates.Simple.Failed"];
            }
            finally { SetBusy(false); }
        }

        private async void Check_OnClick(object? sender, RoutedEventArgs args) => await CheckAsync();

        private async void Upgrade_OnClick(object? sender, RoutedEventArgs args)
        {
            if (_busy || _offer is null) return;
            SetBusy(true);
            Status.Text = _texts["Updates.Simple.Working"];
            try
            {
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(_cancellation.Token);
                // Installs get a far longer limit than checks, 30 minutes, and are still cancelled
                // if the window closes.
                timeout.CancelAfter(TimeSpan.FromMinutes(30));
                await new SimpleUpdateInstaller(_service, _store,
                    new UpdateApplicationLifecycle(_paths, _store, null, null)).InstallAsync(_offer, _baseline, new Progress<double>(value =>
                {
                    Progress.Value = value;
                    // A report of 100 or more shows the restarting text, while a report such as 42
                    // is formatted into the progress message.
                    Status.Text = value >= 100
                        ? _texts["Updates.Simple.Restarting"]
                        : _texts.Format("Updates.Simple.Progress", value);
                }), timeout.Token);
                // The busy flag must be cleared before Close, because the Closing handler cancels
                // closing while _busy is true.
                SetBusy(false);
                Close();
            }
            catch (Exception) { Status.Text = _texts["Updates.Simple.Failed"]; }
            finally { SetBusy(false); }
        }

        private void Close_OnClick(object? sender, RoutedEventArgs args) => Close();

        private void SetBusy(bool value)
        {
            _busy = value;
            // Check and Close are usable only when idle.
            Check.IsEnabled = CloseButton.IsEnabled = !value;
            // Upgrade is enabled only when idle and an offer exists from the last successful
            // check.
            Upgrade.IsEnabled = !value && _offer is not null;
        }
    }
}
