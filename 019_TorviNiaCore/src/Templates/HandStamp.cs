/*
 * Immutable records describe a hand stamp template's paper, obstacle, motion, output and trace
 * settings, with small derived properties for scope labels, travel distance, input validity and
 * pose key.
 */
namespace TorviNia.Core.Templates;

public sealed record HandStampPaperSpec(bool Use, string Source, bool Known, double X, double Y, double W, double D, double Z, double ErrorZ, string UnknownReason)
{
    /// <summary>
    /// Use is checked first, so an unused spec reads "off" whatever Known says; otherwise "known"
    /// or "unk".
    /// </summary>
    public string Scope => Use ? Known ? "known" : "unk" : "off";
}

public sealed record HandStampObstacleSpec(bool Use, string Source, bool Known, double X, double Y, double Z, double W, double Depth, double Height, double ErrorX, double ErrorY, double ErrorZ, string UnknownReason)
{
    public string Scope => Use ? Known ? "known" : "unk" : "off";
}

public sealed record HandStampMotionSpec(double D0, double D1, double X, double Y, IReadOnlyList<string> InputErrors)
{
    /// <summary>
    /// Travel is D0 minus D1, clamped at zero: D0=5, D1=8 gives 0, and a NaN or infinite value also
    /// gives 0.
    /// </summary>
    public double Travel => double.IsFinite(D0) && double.IsFinite(D1) ? Math.Max(0, D0 - D1) : 0;
    /// <summary>
    /// Valid only when no input errors were recorded.
    /// </summary>
    public bool InputValid => InputErrors.Count == 0;
}

public sealed record HandStampOutputSpec(string Pose, double Rotation)
{
    public string PoseKey => HandStampTemplateDefinition.PoseKey(Pose);
}

public sealed record HandStampTraceSpec(bool Use, bool Keep, CookieCutterTraceReference Reference);
