namespace TorviNia.Core.Templates;

/// <summary>
/// One expected path with its endpoints and optional split points.
/// </summary>
public sealed record StencilPathSpec(
    bool Use,
    string Kind,
    string Reference,
    string Target,
    double X0,
    double Y0,
    double X1,
    double Y1,
    IReadOnlyList<(double X, double Y)> Split,
    bool SplitReadable);

/// <summary>
/// Position, size, tolerance and known/unknown state for one obstacle.
/// The use flag decides whether the scope is "off".
/// </summary>
public sealed record StencilObstacleSpec(
    bool Use,
    string Source,
    bool Known,
    double X,
    double Y,
    double Z,
    double W,
    double Depth,
    double Height,
    double ErrorX,
    double ErrorY,
    double ErrorZ,
    string UnknownReason)
{
    /// <summary>
    /// Use is checked before Known, so a disabled obstacle reports "off" even when Known is true.
    /// Only an enabled obstacle can be "known" or "unk".
    /// </summary>
    public string Scope => !Use ? "off" : Known ? "known" : "unk";
}

/// <summary>
/// Motion heights and the validation errors found for their input.
/// </summary>
public sealed record StencilMotionSpec(
    double Lift,
    double Approach,
    double PlaceHeight,
    IReadOnlyList<string> InputErrors)
{
    /// <summary>
    /// Valid means the error list is empty. A null InputErrors list throws here instead of counting
    /// as valid.
    /// </summary>
    public bool InputValid => InputErrors.Count == 0;
}

/// <summary>
/// Output pose identity and declared rotation.
/// </summary>
public sealed record StencilOutputSpec(string Pose, double Rotation)
{
    /// <summary>
    /// Recomputed from Pose on every read rather than stored, so records that differ only in Pose
    /// formatting can share a key.
    /// </summary>
    public string PoseKey => StencilTemplateDefinition.PoseKey(Pose);
}

/// <summary>
/// One optional document trace and its keep flag.
/// </summary>
public sealed record StencilTraceSpec(
    bool Use,
    bool Keep,
    CookieCutterTraceReference Reference);
