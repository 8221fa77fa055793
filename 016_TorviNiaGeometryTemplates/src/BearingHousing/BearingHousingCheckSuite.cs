/*
 * Carries the input and output data for bearing housing checks: a check input bundles the chain,
 * the keys already marked invalid, optional field labels, fit mode, shaft reference, mount scope
 * and tool availability, and each result comes back as a check row. Rows report a layer, state,
 * code and message, and can also carry a value, field, subject and optional hole or stop-zone
 * geometry.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.BearingHousing;

public sealed record BearingHousingShaftReference(bool Use, bool Product, double D, double L, double Y0)
{
    /// <summary>
    /// The disabled reference has both flags false and NaN for every dimension.
    /// </summary>
    public static BearingHousingShaftReference Off { get; } = new(false, false, double.NaN, double.NaN, double.NaN);
}

public sealed record BearingHousingMountScope(bool Out, string? Why)
{
    /// <summary>
    /// The default scope is not excluded and gives no reason.
    /// </summary>
    public static BearingHousingMountScope In { get; } = new(false, null);
}

public sealed record BearingHousingCheckInput
{
    public required BearingHousingChain Chain { get; init; }
    /// <summary>
    /// The default is an empty set with ordinal comparison, so key lookups are case-sensitive.
    /// </summary>
    public IReadOnlySet<string> InvalidKeys { get; init; } = new HashSet<string>(StringComparer.Ordinal);
    public Func<string, string?>? FieldLabel { get; init; }
    public string? FitMode { get; init; }
    public BearingHousingShaftReference Shaft { get; init; } = BearingHousingShaftReference.Off;
    public BearingHousingMountScope MountScope { get; init; } = BearingHousingMountScope.In;
    public bool ToolKnown { get; init; } = true;

    /// <summary>
    /// Falls back to the raw key when no labeller is set or it returns null or empty, so key "d"
    /// with no FieldLabel gives "d".
    /// </summary>
    public string LabelOf(string key)
    {
        var label = FieldLabel?.Invoke(key);
        return string.IsNullOrEmpty(label) ? key : label;
    }
}

public sealed record BearingHousingParallelHole(
    double CenterDistance,
    double HoleRadius,
    double BoreRadius,
    double Margin,
    double Y0,
    double Y1);

public sealed record BearingHousingCheckRow
{
    public required string Id { get; init; }
    public required BearingHousingCheckLayer Layer { get; init; }
    public required BearingHousingCheckState State { get; init; }
    public required string Code { get; init; }
    /// <summary>
    /// Computed from Code on every read rather than stored.
    /// </summary>
    public string NativeCode => BearingHousingChecks.NativeCodeOf(Code);
    public required string Message { get; init; }
    public string? Field { get; init; }
    public bool Gate { get; init; }
    public bool Hard { get; init; }
    public bool Diagnostic { get; init; }
    public double? Value { get; init; }
    public string? Subject { get; init; }
    public BearingHousingParallelHole? ParallelHole { get; init; }
    public BearingHousingStopZones? Zones { get; init; }

    /// <summary>
    /// Any state outside the four named ones yields "unk".
    /// </summary>
    public string StateKey => State switch
    {
        BearingHousingCheckState.Ok => "ok",
        BearingHousingCheckState.Fail => "fail",
        BearingHousingCheckState.Warn => "warn",
        BearingHousingCheckState.Info => "info",
        _ => "unk",
    };
}
