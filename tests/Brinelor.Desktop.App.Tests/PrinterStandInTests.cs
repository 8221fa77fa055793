using Avalonia.Threading;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.PrinterStandIn;

namespace Brinelor.Desktop.App.Tests;

/// <summary>A LAN printer (the printer stand-in, in-process) through the started app's view model.</summary>
public sealed class PrinterStandInTests(HeadlessApp app)
{
    [Fact]
    public void LanPrinter_IsDiscoveredAddedAndListsTheGCodeFileSentToIt() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        var deviceId = "TEST" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        var data = Directory.CreateTempSubdirectory("brinelor-app-tests-printer-").FullName;
        var printer = PrinterStandInApp.Create([$"--DataDirectory={data}", $"--DeviceId={deviceId}", "--AnnounceSeconds=1"]);
        RunUntilDone(printer.StartAsync());
        try
        {
            RunUntil(() => !viewModel.IsLanDiscoveryBusy && !viewModel.IsBusy);
            RunUntilDone(viewModel.ScanLanPrintersCommand.ExecuteAsync(null));
            viewModel.SelectedLocalDeviceCandidate = Assert.Single(viewModel.LanDeviceCandidates, candidate => candidate.SerialNumber == deviceId);
            RunUntilDone(viewModel.AddSelectedLocalDeviceCommand.ExecuteAsync(null));
            viewModel.SelectedManagedPrinter = Assert.Single(viewModel.ManagedPrinters, device => device.SerialNumber == deviceId);
            RunUntil(() => !viewModel.IsPrinterConnecting && !viewModel.IsBusy);
            RunUntilDone(viewModel.ProbeSelectedDeviceCommand.ExecuteAsync(null));
            Assert.True(viewModel.IsPrinterConnectionConfirmed);

            var gcode = Path.Combine(data, "part.gcode");
            File.WriteAllText(gcode, "M140 S60\nM104 S205\nG28\nG1 X20 Y20 Z0.3 F3000\nG1 X40 Y20 E1\n");
            RunUntilDone(viewModel.RefreshDeviceStatusCommand.ExecuteAsync(null));
            RunUntilDone(viewModel.UploadDeviceFileCommand.ExecuteAsync(gcode));

            Assert.Contains(viewModel.DeviceFiles, file => file.Name == "part.gcode");
            // The printer list of this machine is left as it was (removing takes two presses).
            RunUntilDone(viewModel.RemoveManagedPrinterCommand.ExecuteAsync(null));
            RunUntilDone(viewModel.RemoveManagedPrinterCommand.ExecuteAsync(null));
        }
        finally
        {
            RunUntilDone(printer.StopAsync());
        }
    });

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
