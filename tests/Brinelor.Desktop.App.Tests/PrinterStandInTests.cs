/*
 * Drives the started app's MainWindowViewModel end to end against printers that PrinterStandInApp
 * runs in-process, and for firmware also against CloudStandInApp, each with its own temporary data
 * directory. Every test starts its printer and waits until the app's discovery and busy flags
 * clear. It then adds the printer by LAN scan, typed address or USB port and exercises one feature
 * through commands or the headless window's real buttons. Finally it removes the printer and stops
 * it in finally. All waiting goes through RunUntil and RunUntilDone, which pump the UI dispatcher
 * while the test holds the UI thread inside app.Run.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Controls;
using Brinelor.CloudStandIn;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.PrinterStandIn;
using CommunityToolkit.Mvvm.Input;

namespace Brinelor.Desktop.App.Tests;

/// <summary>A LAN printer (the printer stand-in, in-process) through the started app's view model.</summary>
public sealed class PrinterStandInTests(HeadlessApp app)
{
    [Fact]
    public void LanPrinter_IsDiscoveredAddedAndListsTheGCodeFileSentToIt() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        // TEST plus the first eight hex digits of a new GUID, in upper case, so the Assert.Single
        // lookups by serial number cannot match a printer from an earlier run.
        var deviceId = "TEST" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        var data = Directory.CreateTempSubdirectory("brinelor-app-tests-printer-").FullName;
        // No address is given, so this printer is found only by its announcement; the one-second
        // announce setting and the fresh id are what the scan below must pick up.
        var printer = PrinterStandInApp.Create([$"--DataDirectory={data}", $"--DeviceId={deviceId}", "--AnnounceSeconds=1"]);
        RunUntilDone(printer.StartAsync());
        try
        {
            // The scan starts only once the work the app began on its own has finished, so the
            // command runs against an idle view model.
            RunUntil(() => !viewModel.IsLanDiscoveryBusy && !viewModel.IsBusy);
            RunUntilDone(viewModel.ScanLanPrintersCommand.ExecuteAsync(null));
            // Assert.Single both proves the announcement arrived exactly once under this id and
            // returns the candidate; adding acts on whatever is selected.
            viewModel.SelectedLocalDeviceCandidate = Assert.Single(viewModel.LanDeviceCandidates, candidate => candidate.SerialNumber == deviceId);
            RunUntilDone(viewModel.AddSelectedLocalDeviceCommand.ExecuteAsync(null));
            viewModel.SelectedManagedPrinter = Assert.Single(viewModel.ManagedPrinters, device => device.SerialNumber == deviceId);
            // Any connection the add or the selection began is left to settle before the explicit
            // probe, whose outcome IsPrinterConnectionConfirmed reports.
            RunUntil(() => !viewModel.IsPrinterConnecting && !viewModel.IsBusy);
            RunUntilDone(viewModel.ProbeSelectedDeviceCommand.ExecuteAsync(null));
            Assert.True(viewModel.IsPrinterConnectionConfirmed);

            var gcode = Path.Combine(data, "part.gcode");
            // A short G-code program; only its arrival under its file name is checked.
            File.WriteAllText(gcode, "M140 S60\nM104 S205\nG28\nG1 X20 Y20 Z0.3 F3000\nG1 X40 Y20 E1\n");
            RunUntilDone(viewModel.RefreshDeviceStatusCommand.ExecuteAsync(null));
            RunUntilDone(viewModel.UploadDeviceFileCommand.ExecuteAsync(gcode));

            // Matched by base name, because the printer lists the file without the local path that
            // was uploaded.
            Assert.Contains(viewModel.DeviceFiles, file => file.Name == "part.gcode");
            // The printer list of this machine is left as it was (removing takes two presses).
            RunUntilDone(viewModel.RemoveManagedPrinterCommand.ExecuteAsync(null));
            RunUntilDone(viewModel.RemoveManagedPrinterCommand.ExecuteAsync(null));
        }
        finally
        {
            // Stopped in finally, so a failed assertion still shuts the printer down before the
            // next test starts its own.
            RunUntilDone(printer.StopAsync());
        }
    });

    [Fact]
    public void PrinterAddedByAddress_TakesAnUploadAndStaysConnectableWhenTheListIsReloaded() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var data = Directory.CreateTempSubdirectory("brinelor-app-tests-printer-").FullName;
        // It announces itself where the app does not listen, so only its typed address reaches it.
        var printer = PrinterStandInApp.Create([$"--DataDirectory={data}", "--Address=127.0.44.1", "--AnnounceTo=127.0.44.1:9"]);
        RunUntilDone(printer.StartAsync());
        try
        {
            RunUntil(() => !viewModel.IsLanDiscoveryBusy && !viewModel.IsBusy && !viewModel.IsPrinterConnecting);
            viewModel.ManualPrinterIpAddress = "127.0.44.1";
            // The typed address alone adds and connects the printer: the connection is asserted
            // straight after, with no scan and no probe.
            RunUntilDone(viewModel.AddManualPrinterCommand.ExecuteAsync(null));
            Assert.True(viewModel.IsPrinterConnectionConfirmed);

            var gcode = Path.Combine(data, "part.gcode");
            File.WriteAllText(gcode, "M140 S60\nM104 S205\nG28\nG1 X20 Y20 Z0.3 F3000\nG1 X40 Y20 E1\n");
            RunUntilDone(viewModel.RefreshDeviceStatusCommand.ExecuteAsync(null));
            RunUntilDone(viewModel.UploadDeviceFileCommand.ExecuteAsync(gcode));
            Assert.Contains(viewModel.DeviceFiles, file => file.Name == "part.gcode");

            // A scan reloads the list from the saved catalog, as a restart does: the printer is there and can connect.
            RunUntilDone(viewModel.ScanLanPrintersCommand.ExecuteAsync(null));
            // A printer added by address keeps the stable id manual: plus its address, and it is
            // still the selected one after the reload.
            Assert.Equal("manual:127.0.44.1", viewModel.SelectedManagedPrinter?.StableId);
            // True only if the reloaded entry still carries what a probe needs, not just a name in
            // the list.
            Assert.True(viewModel.CanProbeSelectedDevice);
            RunUntilDone(viewModel.RemoveManagedPrinterCommand.ExecuteAsync(null));
            RunUntilDone(viewModel.RemoveManagedPrinterCommand.ExecuteAsync(null));
        }
        finally
        {
            RunUntilDone(printer.StopAsync());
        }
    });

    [Fact]
    public void SendDialog_FileOnlyLeavesThePrinterIdleAndViewStatusSendsNothing() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var data = Directory.CreateTempSubdirectory("brinelor-app-tests-printer-").FullName;
        // The same setup as the previous test, on a loopback address of its own so that no two
        // tests share a printer.
        var printer = PrinterStandInApp.Create([$"--DataDirectory={data}", "--Address=127.0.44.2", "--AnnounceTo=127.0.44.2:9"]);
        RunUntilDone(printer.StartAsync());
        try
        {
            RunUntil(() => !viewModel.IsLanDiscoveryBusy && !viewModel.IsBusy && !viewModel.IsPrinterConnecting);
            viewModel.ManualPrinterIpAddress = "127.0.44.2";
            RunUntilDone(viewModel.AddManualPrinterCommand.ExecuteAsync(null));
            var gcode = Path.Combine(data, "only.gcode");
            // Its own content each run, so its job (named by the file's hash) is a new one.
            File.WriteAllText(gcode, $";machine_type=TP34\n; {Guid.NewGuid()}\nM140 S60\nG28\nG1 X20 Y20 Z0.3 F3000\n");
            // The external file goes straight into the send dialog with no slicing;
            // SelectSendOnlyCommand then picks the mode that stores the file without starting a
            // print.
            RunUntilDone(viewModel.OpenExternalGCodeSendDialogCommand.ExecuteAsync(gcode));
            RunUntilDone(viewModel.SelectSendOnlyCommand.ExecuteAsync(null));
            // The button is found by automation id in the live visual tree and its bound command
            // is run, so the test exercises what the dialog actually shows.
            var primary = app.Window.GetVisualDescendants().OfType<Button>()
                .Single(button => AutomationProperties.GetAutomationId(button) == "SendDialogPrimaryButton");
            RunUntilDone(Assert.IsAssignableFrom<IAsyncRelayCommand>(primary.Command).ExecuteAsync(null));

            Assert.Equal(SendDialogPhase.Success, viewModel.SendDialogPhase);
            // The printer keeps received files in the tf folder under its data directory.
            var sent = Path.Combine(data, "tf", "only.gcode");
            Assert.True(File.Exists(sent));
            using var http = new HttpClient();
            // The state is asked straight from the printer, not through the app; the match expects
            // compact JSON with no space after the colon.
            var state = http.GetStringAsync("http://127.0.44.2/api/v2/state");
            RunUntilDone(state);
            Assert.Contains("\"state\":\"idle\"", state.Result);

            // "View status" shows the Device page and sends nothing again.
            File.Delete(sent);
            // Navigating home first means that landing on the device page afterwards can only come
            // from the button.
            RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("home"));
            // The same button instance is pressed again, now while the dialog is in its Success
            // phase.
            RunUntilDone(Assert.IsAssignableFrom<IAsyncRelayCommand>(primary.Command).ExecuteAsync(null));
            Assert.False(viewModel.IsSendDialogOpen);
            Assert.Equal("device", viewModel.CurrentPage);
            Assert.False(File.Exists(sent));
            RunUntilDone(viewModel.RemoveManagedPrinterCommand.ExecuteAsync(null));
            RunUntilDone(viewModel.RemoveManagedPrinterCommand.ExecuteAsync(null));
        }
        finally
        {
            RunUntilDone(printer.StopAsync());
        }
    });

    [Fact]
    public void SendDialog_SaveToQueue_QueuesTheSlicedJobForThePrinterAndSendsItNothing() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var data = Directory.CreateTempSubdirectory("brinelor-app-tests-printer-").FullName;
        var printer = PrinterStandInApp.Create([$"--DataDirectory={data}", "--Address=127.0.44.54", "--AnnounceTo=127.0.44.54:9"]);
        RunUntilDone(printer.StartAsync());
        try
        {
            RunUntil(() => !viewModel.IsLanDiscoveryBusy && !viewModel.IsBusy && !viewModel.IsPrinterConnecting);
            // A login prompt may be open at this point; it is closed so that the dialog reached
            // below is the send dialog.
            if (viewModel.IsLoginDialogOpen)
                viewModel.CloseLoginDialogCommand.Execute(null);
            viewModel.ManualPrinterIpAddress = "127.0.44.54";
            RunUntilDone(viewModel.AddManualPrinterCommand.ExecuteAsync(null));
            Assert.True(viewModel.IsPrinterConnectionConfirmed);
            RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("slice"));
            var model = Path.Combine(data, "queued-part.stl");
            // A copy of the demo cylinder under its own name, so the queued job's model name
            // belongs to this test.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", "demo-cylinder.stl"), model);
            // Opened on its own, so models earlier tests left on the plate don't crowd it.
            RunUntilDone(viewModel.LoadModelsAsync([model]));
            // Slicing gets 120 s instead of the default 30. If the artifact is not ready, the
            // assertion message is the status text, which shows where slicing stopped.
            RunUntilDone(viewModel.SliceCommand.ExecuteAsync(null), seconds: 120);
            Assert.True(viewModel.IsArtifactReady, viewModel.StatusText);

            // Ids of jobs already queued, possibly by earlier tests in the same app, are recorded
            // so that the new job can be picked out by difference.
            var queuedBefore = viewModel.QueueJobs.Select(job => job.JobId).ToArray();
            RunUntilDone(viewModel.OpenSendDialogCommand.ExecuteAsync(null));
            var buttons = app.Window.GetVisualDescendants().OfType<Button>().ToArray();
            var queueOption = buttons.Single(button => AutomationProperties.GetAutomationId(button) == "SendDialogSaveToQueueOption");
            var primary = buttons.Single(button => AutomationProperties.GetAutomationId(button) == "SendDialogPrimaryButton");
            // The queue option must be visible for this printer before its own command is run.
            Assert.True(queueOption.IsEffectivelyVisible);
            RunUntilDone(Assert.IsAssignableFrom<IAsyncRelayCommand>(queueOption.Command).ExecuteAsync(null));
            // Waits for the primary button to become enabled once the option has been taken in.
            RunUntil(() => primary.IsEffectivelyEnabled);
            RunUntilDone(Assert.IsAssignableFrom<IAsyncRelayCommand>(primary.Command).ExecuteAsync(null));

            Assert.True(viewModel.IsQueueSaveCompleted);
            var job = Assert.Single(viewModel.QueueJobs, job => !queuedBefore.Contains(job.JobId));
            Assert.Equal("127.0.44.54", job.TargetName);
            // Directory.GetFiles throws if tf does not exist, so this also requires the printer to
            // have created the folder while holding no files in it.
            Assert.Empty(Directory.GetFiles(Path.Combine(data, "tf")));
            // "View queue" shows the Queue page with the job; its delete asks first, naming the job, and Confirm removes it.
            RunUntilDone(Assert.IsAssignableFrom<IAsyncRelayCommand>(primary.Command).ExecuteAsync(null));
            Assert.Equal("queue", viewModel.CurrentPage);
            viewModel.SelectedQueueJob = Assert.Single(viewModel.QueueJobs, queued => queued.JobId == job.JobId);
            // Cancel does not remove the job at once. RunUntil waits for the single visible
            // confirmation, and the assignment inside the lambda keeps it for the checks below.
            RunUntilDone(viewModel.CancelSelectedQueueJobCommand.ExecuteAsync(null));
            QueueDeleteConfirmationContent? confirmation = null;
            RunUntil(() => (confirmation = app.Window.GetVisualDescendants().OfType<QueueDeleteConfirmationContent>()
                .SingleOrDefault(content => content.IsEffectivelyVisible)) is not null);
            Assert.Contains(confirmation!.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == job.ModelName);
            // The job is still listed while the confirmation is open, so its removal can come only
            // from Confirm.
            Assert.Contains(viewModel.QueueJobs, queued => queued.JobId == job.JobId);
            var confirm = confirmation.GetVisualDescendants().OfType<Button>()
                .Single(button => AutomationProperties.GetAutomationId(button) == "ConfirmQueueDeleteButton");
            RunUntilDone(Assert.IsAssignableFrom<IAsyncRelayCommand>(confirm.Command).ExecuteAsync(null));
            Assert.DoesNotContain(viewModel.QueueJobs, queued => queued.JobId == job.JobId);
            // Confirming also deletes the job's artifact directory.
            Assert.False(Directory.Exists(job.QueueArtifactDirectory));
            // The Queue page's count badge follows the list.
            Assert.Contains(app.Window.GetVisualDescendants().OfType<PpBadge>(), badge => Equals(badge.Content, viewModel.LocalQueueCountText));
            RunUntilDone(viewModel.RemoveManagedPrinterCommand.ExecuteAsync(null));
            RunUntilDone(viewModel.RemoveManagedPrinterCommand.ExecuteAsync(null));
        }
        finally
        {
            RunUntilDone(printer.StopAsync());
        }
    });

    [Fact]
    public void DevicePage_HotendTargetTypedAndApplied_BecomesThePrintersTargetAndItHeats() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var data = Directory.CreateTempSubdirectory("brinelor-app-tests-printer-").FullName;
        var printer = PrinterStandInApp.Create([$"--DataDirectory={data}", "--Address=127.0.44.55", "--AnnounceTo=127.0.44.55:9"]);
        RunUntilDone(printer.StartAsync());
        try
        {
            // Discovery, busy and connecting must all be clear before the typed address is added,
            // as in the other address tests.
            RunUntil(() => !viewModel.IsLanDiscoveryBusy && !viewModel.IsBusy && !viewModel.IsPrinterConnecting);
            if (viewModel.IsLoginDialogOpen)
                viewModel.CloseLoginDialogCommand.Execute(null);
            viewModel.ManualPrinterIpAddress = "127.0.44.55";
            RunUntilDone(viewModel.AddManualPrinterCommand.ExecuteAsync(null));
            RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("device"));
            RunUntilDone(viewModel.SelectDeviceSectionCommand.ExecuteAsync("status"));
            PpNumericEditor? hotend = null;
            // Polls for a visible, enabled editor with this name, since the section's controls may
            // appear only after later dispatcher jobs; the closure keeps the match in hotend.
            RunUntil(() => (hotend = app.Window.GetVisualDescendants().OfType<PpNumericEditor>()
                .FirstOrDefault(editor => editor.Name == "DeviceHotendNumericField" && editor.IsEffectivelyVisible && editor.IsEffectivelyEnabled)) is not null);
            var apply = app.Window.GetVisualDescendants().OfType<Button>()
                .Single(button => AutomationProperties.GetAutomationId(button) == "DeviceApplyHotendButton");

            // Typed into the field, then its Apply pressed.
            hotend!.GetVisualDescendants().OfType<TextBox>().First().Focus();
            // Ctrl+A selects the field's existing text, so the digits typed next replace it
            // instead of being added to it.
            app.Window.KeyPressQwerty(PhysicalKey.A, RawInputModifiers.Control);
            // Each character goes in as its own text input, the way typing does.
            foreach (var key in "200")
                app.Window.KeyTextInput(key.ToString());
            apply.Focus();
            // Enter on the focused Apply button presses it, so the value travels through the
            // field's binding and the button's command.
            app.Window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);

            using var http = new HttpClient();
            // Reads one value under temperature_c from the printer's state JSON, pumping the
            // dispatcher while the request runs.
            double Reading(string name)
            {
                var state = http.GetStringAsync("http://127.0.44.55/api/v2/state");
                RunUntilDone(state);
                return System.Text.Json.JsonDocument.Parse(state.Result).RootElement.GetProperty("temperature_c").GetProperty(name).GetDouble();
            }
            // A target of 200 shows the typed value reached the printer; a current reading above
            // 30 then shows the hotend actually started heating.
            RunUntil(() => Reading("hotend_target") == 200);
            RunUntil(() => Reading("hotend_current") > 30);
            RunUntilDone(viewModel.RemoveManagedPrinterCommand.ExecuteAsync(null));
            RunUntilDone(viewModel.RemoveManagedPrinterCommand.ExecuteAsync(null));
        }
        finally
        {
            RunUntilDone(printer.StopAsync());
        }
    });

    [Fact]
    public void DevicePage_FirmwareUpdate_NeedsTwoPressesAndRunsToTheRestartConfirmationWithThePrinterOnTheNewVersion() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var data = Directory.CreateTempSubdirectory("brinelor-app-tests-printer-").FullName;
        // The catalog (the cloud stand-in at the update root the app started with) holds motor firmware 1.1.0.
        var images = Directory.CreateDirectory(Path.Combine(data, "cloud", "firmware", "Tina2025Legacy")).FullName;
        // 96 KiB of random bytes at the printer's 32768 bytes per second below: 98304 / 32768 = 3
        // s of download, so the update passes through its monitor states while they are being
        // recorded.
        File.WriteAllBytes(Path.Combine(images, "motor-1.1.0.bin"), System.Security.Cryptography.RandomNumberGenerator.GetBytes(96 * 1024));
        var cloud = CloudStandInApp.Create([$"--DataDirectory={data}/cloud", $"--UpdateFeed:DataDirectory={data}/cloud/update",
            $"--Urls={app.UpdateRoot.GetLeftPart(UriPartial.Authority)}"]);
        var printer = PrinterStandInApp.Create([$"--DataDirectory={data}/printer", "--Address=127.0.44.56", "--AnnounceTo=127.0.44.56:9",
            "--DeviceId=FIRMWARE56", "--FirmwareBytesPerSecond=32768"]);
        RunUntilDone(cloud.StartAsync());
        RunUntilDone(printer.StartAsync());
        using var http = new HttpClient();
        // Reads firmware.core from the printer's manifest over HTTP, so each version asserted is
        // the one the printer reports.
        string CoreVersion()
        {
            var manifest = http.GetStringAsync("http://127.0.44.56/api/v2/manifest");
            RunUntilDone(manifest);
            return System.Text.Json.JsonDocument.Parse(manifest.Result).RootElement.GetProperty("firmware").GetProperty("core").GetString()!;
        }
        try
        {
            RunUntil(() => !viewModel.IsLanDiscoveryBusy && !viewModel.IsBusy && !viewModel.IsPrinterConnecting);
            if (viewModel.IsLoginDialogOpen)
                viewModel.CloseLoginDialogCommand.Execute(null);
            viewModel.ManualPrinterIpAddress = "127.0.44.56";
            RunUntilDone(viewModel.AddManualPrinterCommand.ExecuteAsync(null));
            RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("device"));
            RunUntilDone(viewModel.SelectDeviceSectionCommand.ExecuteAsync("management"));
            // Pending UI jobs run so that the management section's buttons exist before Find looks
            // them up; Single throws if none or several match.
            Dispatcher.UIThread.RunJobs();
            Button Find(string id) => app.Window.GetVisualDescendants().OfType<Button>().Single(button => AutomationProperties.GetAutomationId(button) == id);
            // Runs the button's bound command with its CommandParameter, as a click would.
            Task Press(Button button) => Assert.IsAssignableFrom<IAsyncRelayCommand>(button.Command).ExecuteAsync(button.CommandParameter);
            var check = Find("DeviceFirmwareCheckButton");
            var update = Find("DeviceMotorFirmwareUpdateButton");
            Assert.True(check.IsEffectivelyVisible);
            RunUntilDone(Press(check));
            // The update button is enabled only after the check has offered the catalog's 1.1.0
            // against the 1.0.0 the printer reports.
            Assert.True(update.IsEffectivelyEnabled);

            // One press only asks for the confirmation, which lapses: nothing is sent to the printer.
            RunUntilDone(Press(update));
            // After one press the button shows the confirmation label instead of its usual one.
            Assert.Equal(viewModel.Texts["Device.ConfirmFirmwareUpdate"], update.Content);
            // Waits up to 20 s for the request to lapse; the label then returns and the printer is
            // still on 1.0.0.
            RunUntil(() => viewModel.PrinterFirmwareCatalogStatusText == viewModel.Texts["Device.Firmware.Runtime.ConfirmationExpired"], 20);
            Assert.Equal(viewModel.Texts["Device.UpdateMotorFirmware"], update.Content);
            Assert.Equal("1.0.0", CoreVersion());

            // Two presses update: the printer downloads the image and asks for its restart to be confirmed.
            var statuses = new List<string>();
            // Recording starts here because the awaiting-confirmation text is only passed through
            // during the second press and can be gone by the time that press returns.
            viewModel.PropertyChanged += (_, change) =>
            {
                if (change.PropertyName == nameof(MainWindowViewModel.PrinterFirmwareCatalogStatusText))
                    statuses.Add(viewModel.PrinterFirmwareCatalogStatusText);
            };
            RunUntilDone(Press(update));
            // The second press, made within the confirmation window, runs the whole download and
            // restart, so it gets 60 s.
            RunUntilDone(Press(update), seconds: 60);
            Assert.Contains(viewModel.Texts["Device.Firmware.Runtime.Monitor.AwaitingConfirmation"], statuses);
            Assert.Equal("1.1.0", CoreVersion());
            // The printer reports the new version: a new check finds it up to date and no update waiting.
            RunUntilDone(Press(check));
            Assert.Equal(viewModel.Texts["Device.Firmware.Runtime.Catalog.UpToDate"], viewModel.PrinterFirmwareCatalogStatusText);
            // With no newer image left, the update button is disabled.
            Assert.False(update.IsEffectivelyEnabled);
            RunUntilDone(viewModel.RemoveManagedPrinterCommand.ExecuteAsync(null));
            RunUntilDone(viewModel.RemoveManagedPrinterCommand.ExecuteAsync(null));
        }
        finally
        {
            RunUntilDone(printer.StopAsync());
            RunUntilDone(cloud.StopAsync());
        }
    });

    [Fact]
    public void DevicePage_Calibration_StartedAdjustedAndSaved_TheLegacyPrinterKeepsTheOffset() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var data = Directory.CreateTempSubdirectory("brinelor-app-tests-printer-").FullName;
        // A legacy (ESP) Tina2C, found on the LAN as its announcement names it.
        var printer = PrinterStandInApp.Create([$"--DataDirectory={data}", "--Address=127.0.44.57", "--Protocol=esp", "--MachineType=TINA2C",
            "--DeviceId=CALIBRATE57", "--AnnounceSeconds=1"]);
        RunUntilDone(printer.StartAsync());
        try
        {
            RunUntil(() => !viewModel.IsLanDiscoveryBusy && !viewModel.IsBusy && !viewModel.IsPrinterConnecting);
            if (viewModel.IsLoginDialogOpen)
                viewModel.CloseLoginDialogCommand.Execute(null);
            // Found by scan, not by address: the printer announces itself, and the app adds it
            // from that candidate.
            RunUntilDone(viewModel.ScanLanPrintersCommand.ExecuteAsync(null));
            viewModel.SelectedLocalDeviceCandidate = Assert.Single(viewModel.LanDeviceCandidates, candidate => candidate.SerialNumber == "CALIBRATE57");
            RunUntilDone(viewModel.AddSelectedLocalDeviceCommand.ExecuteAsync(null));
            viewModel.SelectedManagedPrinter = Assert.Single(viewModel.ManagedPrinters, device => device.SerialNumber == "CALIBRATE57");
            RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("device"));
            RunUntilDone(viewModel.SelectDeviceSectionCommand.ExecuteAsync("management"));
            RunUntil(() => !viewModel.IsPrinterConnecting && !viewModel.IsBusy);
            RunUntilDone(viewModel.ProbeSelectedDeviceCommand.ExecuteAsync(null));
            Dispatcher.UIThread.RunJobs();
            Button Find(string id) => app.Window.GetVisualDescendants().OfType<Button>().Single(button => AutomationProperties.GetAutomationId(button) == id);
            // Unlike the firmware test's Press, this one asserts the button is enabled first, so a
            // step pressed too early fails under its own id instead of running a disabled command.
            Task Press(string id)
            {
                var button = Find(id);
                Assert.True(button.IsEffectivelyEnabled, id + " is not enabled");
                return Assert.IsAssignableFrom<IAsyncRelayCommand>(button.Command).ExecuteAsync(button.CommandParameter);
            }

            // Started in two presses, its inspection position confirmed, the offset raised a step and saved.
            RunUntilDone(Press("DeviceCalibrationStartButton"));
            RunUntilDone(Press("DeviceCalibrationStartButton"));
            RunUntilDone(Press("DeviceCalibrationConfirmInspectionButton"));
            RunUntilDone(Press("DeviceCalibrationAdjustButton"));
            // One step up; 0.05 is the value then looked for in the printer's saved store.
            RunUntilDone(Press("DeviceCalibrationMoveUp005Button"));
            RunUntilDone(Press("DeviceCalibrationSaveButton"));
            // The printer keeps the saved offset (its M500 store).
            Assert.Contains("0.05", File.ReadAllText(Path.Combine(data, "eeprom.json")));
            RunUntilDone(Press("DeviceCalibrationExitButton"));
            RunUntilDone(viewModel.RemoveManagedPrinterCommand.ExecuteAsync(null));
            RunUntilDone(viewModel.RemoveManagedPrinterCommand.ExecuteAsync(null));
        }
        finally
        {
            RunUntilDone(printer.StopAsync());
        }
    });

    [Fact]
    public void UsbPrinter_AddedOnTheUsbTab_PrintsASlicedModelLineByLineThroughItsJobCard() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var data = Directory.CreateTempSubdirectory("brinelor-app-tests-usb-").FullName;
        // Serial ports are listed before the printer starts, so its port is the one that appears
        // afterwards.
        var before = System.IO.Ports.SerialPort.GetPortNames();
        // The USB printer stand-in (a TINA2S reporting no serial number of its own), plugged in while the app runs.
        var printer = PrinterStandInApp.Create(["--Protocol=usb", $"--DataDirectory={data}"]);
        RunUntilDone(printer.StartAsync());
        try
        {
            // Assert.Single fails if starting the printer added no port or more than one.
            var port = Assert.Single(System.IO.Ports.SerialPort.GetPortNames().Except(before));
            RunUntil(() => !viewModel.IsLanDiscoveryBusy && !viewModel.IsBusy && !viewModel.IsPrinterConnecting);
            if (viewModel.IsLoginDialogOpen)
                viewModel.CloseLoginDialogCommand.Execute(null);
            RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("device"));
            viewModel.OpenAddDeviceDialogCommand.Execute(null);
            // Segment 1 of the add-device dialog is the USB tab.
            viewModel.SelectedAddDeviceSegment = 1;
            // The USB tab lists the port once the app's device scan has seen it.
            RunUntil(() => viewModel.SerialPorts.Any(candidate => candidate.PortName == port), 40);
            viewModel.SelectedSerialPort = viewModel.SerialPorts.Single(candidate => candidate.PortName == port);
            viewModel.SelectedPrinter = viewModel.Printers.Single(profile => profile.DisplayName == "TINA2S");
            // A serial number is typed because the printer reports none; the assertion checks that
            // the managed entry took both it and the chosen TINA2S profile.
            viewModel.UsbPrinterSerialNumberDraft = "TS2USB0058";
            RunUntilDone(viewModel.LockSelectedUsbCommand.ExecuteAsync(null));
            Assert.Single(viewModel.ManagedPrinters, device => device.SerialNumber == "TS2USB0058" && device.MachineType == "TINA2S");
            viewModel.CloseAddDeviceDialogCommand.Execute(null);

            RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("slice"));
            var model = Path.Combine(data, "usb-block.stl");
            File.WriteAllBytes(model, BlockStl());
            RunUntilDone(viewModel.LoadModelsAsync([model]));
            RunUntilDone(viewModel.SliceCommand.ExecuteAsync(null), seconds: 120);
            Assert.True(viewModel.IsArtifactReady, viewModel.StatusText);

            RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("device"));
            RunUntilDone(viewModel.OpenSendDialogCommand.ExecuteAsync(null));
            var primary = app.Window.GetVisualDescendants().OfType<Button>()
                .Single(button => AutomationProperties.GetAutomationId(button) == "SendDialogPrimaryButton");
            RunUntil(() => primary.IsEffectivelyEnabled);
            // Percents are recorded as they change, so an intermediate value can be checked after
            // the print has finished.
            var percents = new List<double>();
            viewModel.PropertyChanged += (_, change) =>
            {
                if (change.PropertyName == nameof(MainWindowViewModel.UsbPrintPercent))
                    percents.Add(viewModel.UsbPrintPercent);
            };
            // The print is started but not awaited yet, so the job card can be opened and
            // inspected while it runs.
            var print = Assert.IsAssignableFrom<IAsyncRelayCommand>(primary.Command).ExecuteAsync(null);
            RunUntil(() => viewModel.IsUsbPrintActive);
            // The Device page's button opens the job card, which follows the print.
            var details = app.Window.GetVisualDescendants().OfType<Button>()
                .Single(button => AutomationProperties.GetAutomationId(button) == "DeviceUsbPrintDetailsButton");
            details.Command!.Execute(null);
            // Pending jobs run so that the job card opened by the command is in the visual tree
            // before it is looked up.
            Dispatcher.UIThread.RunJobs();
            var progress = app.Window.GetVisualDescendants().OfType<UsbPrintJobCard>().Single()
                .GetVisualDescendants().OfType<PpProgressBar>().Single(bar => AutomationProperties.GetAutomationId(bar) == "UsbPrintProgress");
            Assert.True(progress.IsEffectivelyVisible);
            // The printer's heaters take their time (M190, M109: over a minute), then the lines go.
            RunUntilDone(print, seconds: 150);
            Assert.Equal(100, progress.Value);
            // At least one value strictly between 0 and 100 shows that progress was reported
            // during the print, not only at its ends.
            Assert.Contains(percents, percent => percent is > 0 and < 100);
            // Every G-code line of the sliced file reached the printer, in order.
            var job = Assert.Single(viewModel.HistoryJobs, record => record.TargetName == port);
            // Each line loses its ; comment and surrounding whitespace, and empty lines are
            // dropped; for example "G1 X1 ; move" becomes "G1 X1".
            var lines = File.ReadLines(job.GCodePath).Select(line => line.Split(';')[0].Trim()).Where(line => line.Length > 0);
            // The string overload of Assert.Contains takes the expected substring first. The
            // joined sliced lines must therefore appear, in order, inside what the printer
            // recorded, which may hold extra lines of its own.
            Assert.Contains(string.Join('\n', lines), string.Join('\n', File.ReadAllLines(Path.Combine(data, "usb-received.gcode"))));
            viewModel.AcknowledgeUsbPrintResultCommand.Execute(null);
            RunUntilDone(viewModel.RemoveManagedPrinterCommand.ExecuteAsync(null));
            RunUntilDone(viewModel.RemoveManagedPrinterCommand.ExecuteAsync(null));
        }
        finally
        {
            RunUntilDone(printer.StopAsync());
        }
    });

    // A 10 x 10 x 2 mm block (binary STL, its normals left for the reader): a print of a few hundred lines.
    private static byte[] BlockStl()
    {
        // Corners are numbered by bits: bit 0 puts x at 10, bit 1 puts y at 10 and bit 2 puts z at
        // 2, so corner 5 (binary 101) is (10, 0, 2). The first face, 0 2 3 1, is the bottom at z
        // 0.
        int[][] faces = [[0, 2, 3, 1], [4, 5, 7, 6], [0, 1, 5, 4], [2, 6, 7, 3], [0, 4, 6, 2], [1, 3, 7, 5]];
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // The binary STL header is 80 bytes, left zeroed.
        writer.Write(new byte[80]);
        // The triangle count as a 32-bit int: 6 faces of 2 triangles each.
        writer.Write(12);
        foreach (var face in faces)
            foreach (int[] triangle in new[] { new[] { face[0], face[1], face[2] }, [face[0], face[2], face[3]] })
            {
                // A zero normal: three 4-byte floats.
                writer.Write(new byte[12]);
                foreach (var corner in triangle)
                {
                    writer.Write((corner & 1) * 10f);
                    writer.Write((corner >> 1 & 1) * 10f);
                    writer.Write((corner >> 2 & 1) * 2f);
                }
                // Each triangle record ends with a 2-byte attribute count, here zero.
                writer.Write((ushort)0);
            }
        return stream.ToArray();
    }

    /// <summary>
    /// Waits on a task without blocking the dispatcher its continuations may need.
    /// </summary>
    private static void RunUntilDone(Task task, int seconds = 30)
    {
        RunUntil(() => task.IsCompleted, seconds);
        // IsCompleted is also true for a faulted task, so GetResult rethrows the command's own
        // exception instead of hiding it behind a timeout.
        task.GetAwaiter().GetResult();
    }

    private static void RunUntil(Func<bool> condition, int seconds = 30)
    {
        // Measured in UTC, so local clock changes do not shorten or stretch the wait.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < deadline)
        {
            // The tests run on the UI thread, so without RunJobs nothing queued on the dispatcher,
            // including the awaited commands' continuations, would advance; the 5 ms sleep lets
            // other threads run.
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(5);
        }
        // One last pump and check after the loop, so a condition met by the final jobs still
        // passes; otherwise the message names the timeout in seconds.
        Dispatcher.UIThread.RunJobs();
        Assert.True(condition(), $"the app did not get there in {seconds} s");
    }
}
