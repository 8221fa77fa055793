/*
 * Maps printer fault events to localized help text and log lines. Resolve picks a help key family
 * from the fault code and reads its title, summary, three steps, verification and
 * prohibited-action entries. Log uses Resolve for entries that carry a fault and falls back to raw
 * entry data otherwise.
 */
using System.Text.Json;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Devices;
using PriraFen.Core.Printers.Wpcp;

namespace Brinelor.Desktop.App.Services;

internal static class PrinterFaultDisplayText
{
    internal static LocalizedPrinterFaultHelp Resolve(
        WpcpV2FaultEvent? fault,
        IDesktopLocalizationService texts,
        string? legacyCode = null,
        bool restartOnPrinterScreen = false)
    {
        var code = fault?.Code ?? string.Empty;
        // The first matching test wins, so order matters: "CORE.THERMAL.FILAMENT_X" gets Thermal
        // help, not Filament. The firmware-restart key needs no structured fault, the restart flag
        // and a legacy code of exactly "PRINTER_ERROR"; otherwise a null fault gives an empty code
        // and Generic help.
        var key = fault is null && restartOnPrinterScreen &&
            string.Equals(legacyCode, "PRINTER_ERROR", StringComparison.Ordinal)
                ? "Device.Fault.Help.FirmwareRestart"
                : code.StartsWith("CORE.THERMAL.", StringComparison.Ordinal)
                    ? "Device.Fault.Help.Thermal"
                    : code.StartsWith("CORE.MOTION.", StringComparison.Ordinal) ||
                      code.StartsWith("CORE.DRIVER.", StringComparison.Ordinal)
                        ? "Device.Fault.Help.Motion"
                        : code.StartsWith("CORE.PROBE.", StringComparison.Ordinal) ||
                          code.StartsWith("CORE.CALIBRATION.", StringComparison.Ordinal)
                            ? "Device.Fault.Help.Calibration"
                            : code.StartsWith("CORE.PRINT.RECOVERY_", StringComparison.Ordinal)
                                ? "Device.Fault.Help.Recovery"
                                : code.Contains("FILAMENT", StringComparison.Ordinal)
                                    ? "Device.Fault.Help.Filament"
                                    : code.Contains("STORAGE", StringComparison.Ordinal) ||
                                      code.Contains("EEPROM", StringComparison.Ordinal)
                                        ? "Device.Fault.Help.Storage"
                                        : code.StartsWith("DOWNLOAD.", StringComparison.Ordinal) ||
                                          code.StartsWith("UPDATE.", StringComparison.Ordinal)
                                            ? "Device.Fault.Help.Download"
                                            : "Device.Fault.Help.Generic";
        return new(
            texts[key + ".Title"],
            texts[key + ".Summary"],
            [texts[key + ".Step1"], texts[key + ".Step2"], texts[key + ".Step3"]],
            texts[key + ".Verification"],
            texts[key + ".Prohibited"]);
    }

    internal static string Log(
        PrinterDeviceLogEntry entry,
        string kind,
        IDesktopLocalizationService texts)
    {
        var fault = entry.FaultEvent;
        // Without a fault, a non-blank payload yields the entry summary for the "Title" kind and
        // the raw payload JSON for any other kind; a blank payload yields the no-content text for
        // every kind.
        if (fault is null)
        {
            return !string.IsNullOrWhiteSpace(entry.PayloadJson)
                ? kind == "Title" ? entry.Summary : entry.PayloadJson
                : texts["Device.Log.NoContent"];
        }
        var help = Resolve(fault, texts);
        if (kind == "Title") return help.Title;
        // Lifecycle is compared lower-cased, and any value other than cleared or updated is shown
        // as raised.
        var lifecycle = texts[fault.Lifecycle.ToLowerInvariant() switch
        {
            "cleared" => "Device.Log.Lifecycle.Cleared",
            "updated" => "Device.Log.Lifecycle.Updated",
            _ => "Device.Log.Lifecycle.Raised"
        }];
        // Only the first help step goes into the detail line, together with the lifecycle text,
        // the code and the verification text.
        return texts.Format(
            "Device.Log.FaultDetail",
            lifecycle,
            fault.Code,
            help.Steps[0],
            help.Verification);
    }

    internal sealed record LocalizedPrinterFaultHelp(
        string Title, string Summary, IReadOnlyList<string> Steps,
        string Verification, string ProhibitedAction);
}
