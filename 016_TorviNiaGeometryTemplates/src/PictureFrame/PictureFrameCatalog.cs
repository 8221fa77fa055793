/*
 * Data shapes for picture-frame template results: issues with a message and a head derived from
 * it, a device envelope with a fit test, per-item rows, a set of engagement measurements, and a
 * fastener summary. The summary groups items with a state, a reason and a list of missing entries.
 * Only the device and the issue's Head hold logic; the other types carry values set by other code.
 */
using System.Collections.Generic;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PictureFrame;

public sealed record PictureFrameIssue(
    string Level,
    string Proto,
    string Code,
    string Message,
    string Field,
    string Tab,
    string Group,
    string Dependency = "",
    string Proc = null,
    bool Dormant = false,
    bool Fixture = false,
    string Role = null)
{
    /// <summary>
    /// Computed on each read from Message, so it always follows the current message text rather
    /// than a stored copy.
    /// </summary>
    public string Head => PictureFrameParameterResolver.Head(Message);
}

/// One device: its name and its working envelope.
public sealed record PictureFrameDevice(string Name, double X, double Y, double Z)
{
    public static PictureFrameDevice Default { get; } = new(
        PictureFrameParameterResolver.Phrase(
            "device.name",
            "100",
            "100",
            "100"),
        100d,
        100d,
        100d);
    /// <summary>
    /// The R format writes each dimension so it round-trips, so devices that differ only by small
    /// fractions get distinct keys.
    /// </summary>
    public string Key => $"{Name}|{X:R}|{Y:R}|{Z:R}";
    /// The envelope in either orientation of the plate.
    public bool Fits(IReadOnlyList<double> size) =>
        size.Count >= 3 && size[2] <= Z + 1e-9 &&
        ((size[0] <= X + 1e-9 && size[1] <= Y + 1e-9) ||
         (size[0] <= Y + 1e-9 && size[1] <= X + 1e-9));
}

public sealed class PictureFrameItem
{
    public required string K { get; init; }
    public required string Name { get; init; }
    public double? G { get; init; }
    public required string State { get; init; }
    public double? Nom { get; init; }
    public string Src { get; init; } = "design";
    public string Why { get; init; } = "";
    public double? Ts { get; init; }
    public PictureFrameCoverage Cov { get; init; }
    public PictureFrameCornerFit Cf { get; init; }
}

public sealed record PictureFrameEngagement(
    double Yhu,
    double YEnd,
    double YNt,
    double YNb,
    double Eng,
    double Tail,
    double Bottom,
    double Need);

public sealed class PictureFrameFasteners
{
    public double? HeadArea { get; set; }
    public double? NutArea { get; set; }
    public PictureFrameEngagement Eng { get; set; }
    public double Clamp { get; init; }
    public List<PictureFrameItem> Items { get; } = new();
    /// <summary>
    /// Starts as "na" and stays settable, while Clamp is fixed once the object is built.
    /// </summary>
    public string State { get; set; } = "na";
    public string Why { get; set; } = "";
    public List<string> Missing { get; } = new();
}
