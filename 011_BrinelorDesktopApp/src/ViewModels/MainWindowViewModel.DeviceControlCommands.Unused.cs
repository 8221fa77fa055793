// Left out of the build (listed in /work/notes/011_remove.txt): members and lines of MainWindowViewModel
// written against features no part has and that nothing in the program reaches. Kept unchanged.
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    // From MainWindowViewModel.DeviceControlCommands.cs: no view binds it, and no part has a printer capability for a
    // simulated (dry-run) layer print behind DeviceSupportsSimulatedLayerPrint.
    public string DeviceJogHintText =>
        DeviceSupportsSimulatedLayerPrint
            ? Texts["Device.Jog.DryRunUnavailable"]
            : Texts["Device.Jog.HomeRequired"];

    /* From MainWindowViewModel.DeviceControlCommands.cs (device runtime notifications, after IsDeviceJogHintVisible):
        OnPropertyChanged(nameof(DeviceJogHintText));
    */

    /* From MainWindowViewModel.DebugScenarios.cs (debug presentation scenarios): the v6 quick-print page exists nowhere.
            case var current when current.StartsWith("quick-print-v6-", StringComparison.Ordinal):
                // The prefix "quick-print-v6-" is 15 characters long, so current[15..] passes only
                // the suffix; for "quick-print-v6-ready" it passes "ready". Changing the prefix
                // means changing this offset too.
                ShowDebugQuickPrintV6(current[15..]);
                break;
    */

    /* From MainWindowViewModel.QuickPrintReadiness.cs NotifyQuickPrintPresentation (no v6 page, no v6 properties):
        NotifyQuickPrintV6Presentation();
    */
}
