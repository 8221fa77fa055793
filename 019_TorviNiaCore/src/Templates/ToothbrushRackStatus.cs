/*
 * Immutable value records describing a toothbrush rack's check status, conflicts, and per-step
 * pull and clean poses.
 */
namespace TorviNia.Core.Templates;
using System.Collections.Generic;
using TorviNia.Core.Models;

/// <summary>
/// Real is "unverified" unless a caller passes another value.
/// </summary>
public sealed record ToothbrushRackStatus(
    string Structure, string Pass, IReadOnlyList<string> PassWhy,
    string Heads, IReadOnlyList<string> HeadsWhy,
    string Water, IReadOnlyList<string> WaterWhy,
    string Fit, string Real = "unverified");

/// <summary>
/// Only Tag is required; every other member defaults to null or false when omitted.
/// </summary>
public sealed record ToothbrushRackConflict(
    string Tag, string? Position = null, string? With = null,
    IReadOnlyList<string>? Holes = null, bool Low = false);

public sealed record ToothbrushRackPullPose(int Step, CadVector3 Move);

public sealed record ToothbrushRackCleanPose(
    int Step, double BrushProgress, CadVector3 Rack, CadVector3 Tray);
