/*
 * Declares the settings and result records of a print-time estimate, plus a three-corner triangle
 * value; the file holds data shapes with no logic.
 */
using System.Collections.Generic;
using System.Numerics;

namespace PriraFen.Core.Printing.Estimation;

/// <summary>
/// Record equality is member-wise, so the jagged MeshMatrix array compares by reference, not
/// contents.
/// </summary>
public sealed record PrintEstimateSettings(
    string Key,
    string DeviceId,
    string PrinterType,
    string Material,
    string PrintProfile,
    string PrintMode,
    float NozzleSize,
    string SupportType,
    string AdhesionType,
    float Temperature,
    float? BedTemperature,
    float? InfillDensity,
    float? PrintSpeed,
    bool? Gcode83Name,
    float[][] MeshMatrix,
    float MinSize,
    bool FuzzySkin,
    int Duplicate,
    float? PauseAtHeight,
    string SupportStructure);

public sealed record PrintEstimateResult(
    int EstimatedSeconds,
    double RoundedHours,
    int LowerSeconds,
    int UpperSeconds,
    string Confidence,
    double LayerHeight,
    int EstimatedLayerCount,
    int TriangleCount,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Compared by its three Vector3 corners.
/// </summary>
internal readonly record struct Triangle3(Vector3 A, Vector3 B, Vector3 C);
