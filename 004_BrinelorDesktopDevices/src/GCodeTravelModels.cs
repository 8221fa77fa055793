using System.Globalization;

namespace Brinelor.Desktop.Devices;

/// <summary>Machine travel of one axis in millimetres; Home is where G28 leaves the axis.</summary>
public sealed record PrinterAxisTravel(double Minimum, double Maximum, double Home);

/// <summary>X, Y and Z travel of one printer model, indexed 0 = X, 1 = Y, 2 = Z.</summary>
public sealed record PrinterTravelEnvelope(PrinterAxisTravel X, PrinterAxisTravel Y, PrinterAxisTravel Z)
{
    public PrinterAxisTravel this[int axis] => axis switch
    {
        0 => X,
        1 => Y,
        2 => Z,
        _ => throw new ArgumentOutOfRangeException(nameof(axis)),
    };

    /// <summary>
    /// The envelope of a known machine type, or null when the model's travel is not known, so the
    /// travel check is skipped. Sizes follow the build volumes of the program's printer profiles.
    /// </summary>
    public static PrinterTravelEnvelope? ForMachineType(string? machineType)
    {
        var canonical = BelrarenPrinterRegistry.ResolveCanonicalMachineType(machineType).ToUpperInvariant();
        return canonical switch
        {
            "TINA2S" or "TINA2C" or "TINA2SV14" => Cube(100),
            "TINA3" or "TINA3PRO" => Cube(150),
            _ => null,
        };
    }

    private static PrinterTravelEnvelope Cube(double size)
        => new(new(0, size, 0), new(0, size, 0), new(0, size, 0));
}

/// <summary>The first G-code line whose target leaves the printer's travel.</summary>
public sealed record GCodeTravelViolation(
    long LineNumber,
    string Line,
    char Axis,
    double Position,
    double Minimum,
    double Maximum);

/// <summary>Raised when a file is refused because a move leaves the printer's travel.</summary>
public sealed class GCodeTravelException(GCodeTravelViolation violation)
    : Exception(string.Format(
        CultureInfo.InvariantCulture,
        "G-code 第 {0} 行的 {1} 轴目标 {2:0.###} mm 超出打印机行程 {3:0.###}–{4:0.###} mm，已拒绝发送。",
        violation.LineNumber,
        violation.Axis,
        violation.Position,
        violation.Minimum,
        violation.Maximum))
{
    public GCodeTravelViolation Violation { get; } = violation;
}
