/*
 * Five immutable sealed records group cookie-cutter toolpath settings for support, obstacle,
 * motion, output and trace; they hold no logic, only data.
 */
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

public sealed record CookieCutterSupportSpec(
    bool Use,
    string Source,
    bool Known,
    double Z,
    double ErrorZ);

public sealed record CookieCutterObstacleSpec(
    bool Use,
    string Source,
    bool Known,
    double X,
    double Y,
    double Z,
    double W,
    double H,
    double D,
    double ErrorX,
    double ErrorY,
    double ErrorZ);

/// <summary>
/// Record equality compares InputErrors by list reference, not by its contents, so two motion specs
/// with equal error lists can still differ.
/// </summary>
public sealed record CookieCutterMotionSpec(
    double Zc,
    double Sx,
    double Sy,
    double ErrorX,
    double ErrorY,
    double Lift,
    IReadOnlyList<string> InputErrors);

public sealed record CookieCutterOutputSpec(
    string CutterPose,
    string StampPose,
    double Rotation);

public sealed record CookieCutterTraceSpec(
    bool Use,
    bool Keep,
    CookieCutterTraceReference Reference);
