using System.Buffers;
using System.Globalization;
using System.IO.Ports;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using SIPSorcery.Media;
using SIPSorcery.Net;
using RTCPeerConnection = SIPSorcery.Net.RTCPeerConnection;

namespace Brinelor.Desktop.Devices;

/// <summary>A Wi‑Fi Creality Print setting value: Boolean, Number or String.</summary>
public sealed record WpcpSettingValue(string Key, bool? BooleanValue, double? NumberValue, string? StringValue = null);

/// <summary>
/// Describes one WPCP setting: label, unit, range, allowed values and the command used to commit it.
/// </summary>
public sealed record WpcpSettingDescriptor(
    string Key,
    string Label,
    string LabelEnglish,
    string Group,
    WpcpSettingType Type,
    string Unit,
    double Minimum,
    double Maximum,
    double Step,
    IReadOnlyList<string> Options,
    double? NumberValue,
    string? StringValue,
    string Apply,
    bool WhilePrinting,
    IReadOnlyList<string>? OptionLabels = null,
    IReadOnlyList<string>? OptionLabelsEnglish = null,
    string GroupEnglish = "")
{
    /// <summary>
    /// The display label of <paramref name="option"/> for the requested language, or null when no
    /// matching label list is present or the option is unknown.
    /// </summary>
    public string? FindOptionLabel(string option, bool english)
    {
        var source = english ? OptionLabelsEnglish : OptionLabels;
        // Labels are matched to options by position, so a list whose length differs from Options
        // is ignored rather than risking a misaligned label.
        if (source is null || source.Count != Options.Count) return null;
        for (var i = 0; i < Options.Count; i++)
            if (string.Equals(Options[i], option, StringComparison.Ordinal)) return source[i];
        return null;
    }

    /// <summary>
    /// Number of decimal places a numeric setting is handled with. Derived from <see cref="Step"/> and
    /// <see cref="Minimum"/>, capped at 6. 0 for non-numeric settings.
    /// </summary>
    public int DecimalPlaces => Type == WpcpSettingType.Number
        ? Math.Max(CountDecimals(Step), CountDecimals(Minimum))
        : 0;

    /// <summary>
    /// Returns a numeric setting value that lies on this setting's grid: clamped to
    /// <see cref="Minimum"/>/<see cref="Maximum"/>, snapped to the nearest <c>Minimum + k * Step</c> and
    /// rounded to <see cref="DecimalPlaces"/>.
    /// </summary>
    public double AlignNumber(double value)
    {
        if (Type != WpcpSettingType.Number)
            throw new InvalidOperationException("Only numeric settings can be aligned.");
        if (!double.IsFinite(value)) throw new ArgumentOutOfRangeException(nameof(value));
        var clamped = Math.Clamp(value, Minimum, Maximum);
        // Snapping counts whole steps from Minimum, not from zero. With Minimum 0.2 and Step 0.5,
        // an input of 1.0 gives (0.8 / 0.5) = 1.6, rounded to 2 steps, so the result is 1.2.
        var steps = Math.Round((clamped - Minimum) / Step, MidpointRounding.AwayFromZero);
        var aligned = Minimum + steps * Step;
        // Rounding to the nearest step can land above Maximum; step back onto the grid.
        if (aligned > Maximum + Step * 1e-9) aligned -= Step;
        return Math.Round(aligned, DecimalPlaces, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Whether <paramref name="value"/> is on this setting's grid: a finite number inside
    /// <see cref="Minimum"/>/<see cref="Maximum"/> that is a whole number of <see cref="Step"/>s away from
    /// <see cref="Minimum"/>, allowing only for tiny representation error.
    /// </summary>
    public bool IsAlignedNumber(double value)
    {
        if (Type != WpcpSettingType.Number || !double.IsFinite(value)) return false;
        // The range tolerance scales with Step, so that values read back with representation error
        // just outside the bounds still count as in range.
        var tolerance = Step * 1e-6;
        if (value < Minimum - tolerance || value > Maximum + tolerance) return false;
        var steps = (value - Minimum) / Step;
        // The whole-step test uses a fixed 1e-6 fraction of a step, because the steps value is
        // already measured in units of Step.
        return Math.Abs(steps - Math.Round(steps)) <= 1e-6;
    }

    private static int CountDecimals(double value)
    {
        if (!double.IsFinite(value)) return 0;
        // The "0.######" format drops trailing zeros and keeps at most six places. So 0.25 gives
        // "0.25" and 2 decimals, and 5 gives "5" and 0 decimals.
        var text = Math.Abs(value).ToString("0.######", CultureInfo.InvariantCulture);
        var point = text.IndexOf('.');
        return point < 0 ? 0 : Math.Min(6, text.Length - point - 1);
    }
}

/// <summary>One entry of a directory listing.</summary>
public sealed record WpcpFileEntry(string Name, long Size);

/// <summary>Progress of a batch delete: files done so far out of all requested.</summary>
public sealed record DeviceDeleteProgress(int Completed, int Total);

/// <summary>
/// Outcome of a batch delete: files removed, and requested files not removed because they were
/// blank, repeated or already gone from the printer.
/// </summary>
public sealed record DeviceDeleteResult(int DeletedCount, int SkippedCount);

/// <summary>Progress of a file upload.</summary>
public sealed record DeviceTransferProgress(long BytesSent, long TotalBytes)
{
    /// <summary>
    /// A TotalBytes of zero, such as an empty file, reports 0 instead of dividing by zero.
    /// </summary>
    public double Percent => TotalBytes > 0 ? BytesSent * 100d / TotalBytes : 0;
}

/// <summary>A camera published by the printer.</summary>
public sealed record WpcpCameraSession(string SessionId, string OfferSdp, TimeSpan KeepAliveInterval);
