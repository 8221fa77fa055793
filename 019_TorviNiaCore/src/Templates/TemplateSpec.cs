/*
 * Three immutable records hold the inputs for emboss tool checks: a support position, a collision
 * obstacle and the motion parameters. Each constructor copies its arguments unchanged into
 * init-only properties, and each Deconstruct returns them in the same order, so positional
 * patterns and tuple deconstruction line up with construction. The support and obstacle records
 * derive a three-way Scope from Use and Known, and the motion record derives validity and
 * manual-mode flags. Nothing is validated on construction, so checks happen only where those
 * derived properties are read.
 */
namespace TorviNia.Core.Templates;

/// <summary>
/// 浮雕工具支撑位置条件。Use 是参与开关，Show 只控制显示；
/// Use 关闭时范围为 Off，已知时为 Known，否则为 Unknown。
/// </summary>
public sealed record EmbossToolSupportSpec
{
    public EmbossToolSupportSpec(
        bool Use, bool Show, string Source, bool Known,
        double Cx, double Cy, double W, double D, double Z, double Ez,
        string UnknownReason)
    {
        // Parameters share the property names, so the this. qualifier is what makes each line
        // assign the property instead of the parameter to itself.
        this.Use = Use;
        this.Show = Show;
        this.Source = Source;
        this.Known = Known;
        this.Cx = Cx;
        this.Cy = Cy;
        this.W = W;
        this.D = D;
        this.Z = Z;
        this.Ez = Ez;
        this.UnknownReason = UnknownReason;
    }

    public bool Use { get; init; }
    public bool Show { get; init; }
    public string Source { get; init; }
    public bool Known { get; init; }
    public double Cx { get; init; }
    public double Cy { get; init; }
    public double W { get; init; }
    public double D { get; init; }
    public double Z { get; init; }
    public double Ez { get; init; }
    public string UnknownReason { get; init; }

    /// <summary>
    /// Use is tested before Known, so Use=false gives Off even when Known is true; Use=true with
    /// Known=false gives Unknown.
    /// </summary>
    public EmbossToolScope Scope => !Use ? EmbossToolScope.Off
        : Known ? EmbossToolScope.Known : EmbossToolScope.Unknown;

    /// <summary>
    /// The out parameters must stay in constructor order; adding a property means updating the
    /// constructor, the property list and this method together, or positional patterns will bind
    /// the wrong values.
    /// </summary>
    public void Deconstruct(
        out bool Use, out bool Show, out string Source, out bool Known,
        out double Cx, out double Cy, out double W, out double D, out double Z, out double Ez,
        out string UnknownReason)
    {
        Use = this.Use;
        Show = this.Show;
        Source = this.Source;
        Known = this.Known;
        Cx = this.Cx;
        Cy = this.Cy;
        W = this.W;
        D = this.D;
        Z = this.Z;
        Ez = this.Ez;
        UnknownReason = this.UnknownReason;
    }
}

/// <summary>
/// 工具碰撞检查障碍的纯数据描述。
/// </summary>
public sealed record EmbossToolObstacleSpec
{
    /// <summary>
    /// Same layout as the support record, with a box given by X, Y, Z, W, Depth and Height plus
    /// per-axis error values, all stored as given.
    /// </summary>
    public EmbossToolObstacleSpec(
        bool Use, bool Show, string Source, bool Known,
        double X, double Y, double Z, double W,
        double Depth, double Height,
        double ErrorX, double ErrorY, double ErrorZ,
        string UnknownReason)
    {
        this.Use = Use;
        this.Show = Show;
        this.Source = Source;
        this.Known = Known;
        this.X = X;
        this.Y = Y;
        this.Z = Z;
        this.W = W;
        this.Depth = Depth;
        this.Height = Height;
        this.ErrorX = ErrorX;
        this.ErrorY = ErrorY;
        this.ErrorZ = ErrorZ;
        this.UnknownReason = UnknownReason;
    }

    public bool Use { get; init; }
    public bool Show { get; init; }
    public string Source { get; init; }
    public bool Known { get; init; }
    public double X { get; init; }
    public double Y { get; init; }
    public double Z { get; init; }
    public double W { get; init; }
    public double Depth { get; init; }
    public double Height { get; init; }
    public double ErrorX { get; init; }
    public double ErrorY { get; init; }
    public double ErrorZ { get; init; }
    public string UnknownReason { get; init; }

    /// <summary>
    /// Uses the same precedence as the support record, so both kinds of condition report Off, Known
    /// and Unknown consistently.
    /// </summary>
    public EmbossToolScope Scope => !Use ? EmbossToolScope.Off
        : Known ? EmbossToolScope.Known : EmbossToolScope.Unknown;

    /// <summary>
    /// Order matches the constructor, so deconstructed values map one-to-one onto the constructor
    /// arguments.
    /// </summary>
    public void Deconstruct(
        out bool Use, out bool Show, out string Source, out bool Known,
        out double X, out double Y, out double Z, out double W,
        out double Depth, out double Height,
        out double ErrorX, out double ErrorY, out double ErrorZ,
        out string UnknownReason)
    {
        Use = this.Use;
        Show = this.Show;
        Source = this.Source;
        Known = this.Known;
        X = this.X;
        Y = this.Y;
        Z = this.Z;
        W = this.W;
        Depth = this.Depth;
        Height = this.Height;
        ErrorX = this.ErrorX;
        ErrorY = this.ErrorY;
        ErrorZ = this.ErrorZ;
        UnknownReason = this.UnknownReason;
    }
}

/// <summary>
/// 浮雕工具的运动输入。InputErrors 为空时输入有效；RadiusMode 为 "manual" 时为手动半径模式。
/// </summary>
public sealed record EmbossToolMotionSpec
{
    public EmbossToolMotionSpec(
        string Process, double P, double D0, double Y0, double N,
        string RadiusMode, double Rk, IReadOnlyList<string> InputErrors)
    {
        this.Process = Process;
        this.P = P;
        this.D0 = D0;
        this.Y0 = Y0;
        this.N = N;
        this.RadiusMode = RadiusMode;
        this.Rk = Rk;
        // Stores the caller's list reference, so InputValid reflects whatever Count that list has
        // when it is read.
        this.InputErrors = InputErrors;
    }

    public string Process { get; init; }
    public double P { get; init; }
    public double D0 { get; init; }
    public double Y0 { get; init; }
    public double N { get; init; }
    public string RadiusMode { get; init; }
    public double Rk { get; init; }
    public IReadOnlyList<string> InputErrors { get; init; }
    /// <summary>
    /// InputErrors must be non-null, because Count is read on every access; an empty list means
    /// valid.
    /// </summary>
    public bool InputValid => InputErrors.Count == 0;
    /// <summary>
    /// Ordinal, case-sensitive comparison: "Manual" or a null RadiusMode both give false.
    /// </summary>
    public bool Manual => RadiusMode == "manual";

    /// <summary>
    /// Order matches the constructor, so a positional pattern binds Process first and InputErrors
    /// last.
    /// </summary>
    public void Deconstruct(
        out string Process, out double P, out double D0, out double Y0, out double N,
        out string RadiusMode, out double Rk, out IReadOnlyList<string> InputErrors)
    {
        Process = this.Process;
        P = this.P;
        D0 = this.D0;
        Y0 = this.Y0;
        N = this.N;
        RadiusMode = this.RadiusMode;
        Rk = this.Rk;
        InputErrors = this.InputErrors;
    }
}
