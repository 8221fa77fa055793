/*
 * Maps a machine type to a calibration model. The registry's canonical type is reduced to
 * upper-case letters and digits, then matched against a fixed set of names, returning false with
 * Unknown for anything else.
 */
using PriraFen.Core.Printers.Calibration;
using PriraFen.Core.Printers.Legacy.Belraren;

namespace Brinelor.Desktop.Devices;

internal static class PrinterCalibrationModelResolver
{
    internal static bool TryResolve(
        string machineType,
        out CalibrationPrinterModel model)
    {
        var canonicalMachineType = BelrarenPrinterRegistry.ResolveCanonicalMachineType(machineType);
        // Stripping everything but letters and digits makes both "Tina2 S" and "tina2-s" become
        // TINA2S.
        var normalized = new string(
                canonicalMachineType.Where(char.IsLetterOrDigit)
                    .ToArray())
            .ToUpperInvariant();
        model = normalized switch
        {
            "TINA2S" => CalibrationPrinterModel.Tina2S,
            "TINA2C" => CalibrationPrinterModel.Tina2C,
            "TINA2PLUS" or "TINA2PLUSV4" or "TINA2SPLUS" or "TINA2SV14"
                => CalibrationPrinterModel.Tina2PlusV4,
            _ => CalibrationPrinterModel.Unknown
        };
        return model != CalibrationPrinterModel.Unknown;
    }
}
