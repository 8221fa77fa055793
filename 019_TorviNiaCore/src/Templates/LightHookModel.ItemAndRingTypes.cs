namespace TorviNia.Core.Templates;

/// <summary>Sketch-33 item: one object on the top lip (monitor/speaker/…).</summary>
/// <param name="Kind">monitor | plasma | speaker | box | camera | tower.</param>
/// <param name="Shape">Sketch-33 shape name.</param>
/// <param name="Need">Horizontal span <c>Cw</c> (mm).</param>
/// <param name="Name">Display label.</param>
public sealed record LightHookItem(string Kind, LightHookShape Shape, double Need, string Name);

/// <summary>
/// One hang lug or corner notch clear of a lip TURN (sketch-17 / 19). The
/// CNC puts it on a straight, and measures the whole flat rest to check.
/// </summary>
public sealed record LightHookRingHang(
    double Zr,
    double Xc,
    double Zt,
    double YTop,
    double YEnd,
    bool TurnEndOk,
    string NearName);

/// <summary>Cross-bracket-top schedule + hang point (sketch-09).</summary>
public sealed class LightHookRest
{
    public double Yc { get; init; }
    public double Zc { get; init; }
    public double Bottom { get; init; }
    public double Top { get; init; }
    public bool Flat { get; init; }
    public double Near { get; init; }
    public double Lo { get; init; }
    public double Hi { get; init; }

    /// <summary>Hang point clear of a lip turn; null when none.</summary>
    public LightHookRingHang? Ring { get; init; }

    /// <summary>Lowest chain height (NaN = no lowest-item line).</summary>
    public double YA { get; internal set; } = double.NaN;
}

/// <summary>Sketch-05 pipe, the sign cable hole, and the sketch-11 plate mark.</summary>
public sealed class LightHookRing
{
    public double Di { get; init; }
    /// <summary>
    /// Dr counts in full toward Ro but only half toward Rc, so changing it moves the outer rim
    /// twice as far as the centerline.
    /// </summary>
    public double Dr { get; init; }
    /// <summary>
    /// Outer radius adds the full wall Dr to half of Di. For example, Di 40 and Dr 3 give Ro 23,
    /// while Rc gives 21.5.
    /// </summary>
    public double Ro => Di / 2 + Dr;

    /// <summary>Pipe centerline radius = Di/2 + Dr/2.</summary>
    public double Rc => Di / 2 + Dr / 2;

    public double DC { get; init; }

    /// <summary>Hang point outside the top rim; null when there is none.</summary>
    public LightHookRingHang? Hang { get; init; }

    /// <summary>Cable XZ plate top y (NaN = none).</summary>
    public double Plate { get; internal set; } = double.NaN;

    /// <summary>Cable (Zz, beam side).</summary>
    public double PlateZ { get; internal set; } = double.NaN;

    /// <summary>fwd | bak — which side of the hole the plate sits.</summary>
    public string PlateFace { get; internal set; } = "";
}

/// <summary>One cross-bracket gap check row (sketch-08).</summary>
/// <param name="Width">Gap width (mm).</param>
/// <param name="Z">Slot center.</param>
/// <param name="Side">left | right.</param>
/// <param name="Face">Cut face of the strips.</param>
/// <param name="Unknown">No saved height → "?".</param>
/// <param name="Need">What it must pass (mm).</param>
public sealed record LightHookPass(
    double Width,
    double Z,
    string Side,
    string Face,
    bool Unknown,
    double Need)
{
    /// <summary>
    /// Margin is negative when the gap is narrower than what it must pass. For example, Width 12
    /// and Need 14 give -2. Rows marked Unknown still compute it from the stored Width.
    /// </summary>
    public double Margin => Width - Need;
}

/// <summary>The <c>%_BODY_INFO</c> box the CNC checks the body against (sketch-24).</summary>
public sealed class LightHookBody
{
    /// <summary>
    /// These are nullable because Box falls back when they are missing: 0 for Width and Thickness,
    /// and 0.01 for Height. A body with no height still yields a box 0.01 deep below Top.
    /// </summary>
    public double? Width { get; init; }
    public double? Thickness { get; init; }
    public double? Drop { get; init; }
    public double? Height { get; init; }
    /// <summary>
    /// Box centres the thickness on Yc. For example, Yc 100 and Thickness 20 span 90 to 110.
    /// </summary>
    public double Yc { get; init; }
    /// <summary>
    /// Box measures the height down from Top, so Top 500 and Height 80 reach down to 420.
    /// </summary>
    public double Top { get; init; }

    /// <summary>
    /// CNC1 box <c>%_BODY_INFO=(drop,by1,by2,bz1,bz2)</c>: the X range is
    /// <i>half</i> the width, because the call puts the hook on
    /// <c>x = width / 2</c> and looks a half-width either side of that.
    /// </summary>
    public (double Drop, double By1, double By2, double Bz1, double Bz2) Box =>
        (Yc - (Thickness ?? 0) / 2, Yc + (Thickness ?? 0) / 2, Top - (Height ?? 0.01), Top, (Width ?? 0) / 2);

    /// <summary>
    /// The part that decides the body: <c>plate</c> whenever the cable hole
    /// or plate is above the pipe, else <c>rest</c> / <c>rail</c> / <c>pipe</c>.
    /// </summary>
    public string? Hit { get; internal set; }

    /// <summary>All four sizes are given, so the body box can be checked.</summary>
    public bool Known => Width is not null && Thickness is not null && Drop is not null && Height is not null;
}

/// <summary>A confirmed path hit (closed sketch-15: gates the request, never emits G-code).</summary>
public sealed record LightHookPathHit(
    string Key,
    int Progress,
    string Phase,
    string Message,
    string Part,
    string Field,
    string Fix);

/// <summary>A heuristic path hit the operator confirms.</summary>
public sealed record LightHookPathMaybe(
    string Key,
    int Progress,
    string Phase,
    string Message,
    string With,
    string Field);
