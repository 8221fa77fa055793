/*
 * Declares two immutable records for estimation results: measurements of a triangle mesh and a
 * summary of sampled layers, each with its own warnings list.
 */
using System.Numerics;

namespace PriraFen.Core.Printing.Estimation;

/// <summary>
/// Watertight is a nullable bool, so a mesh can be built with no answer for it.
/// </summary>
internal sealed record MeshGeometry(
    IReadOnlyList<Triangle3> Triangles,
    Vector3 BoundsMin,
    Vector3 BoundsMax,
    Vector3 Dimensions,
    double SurfaceArea,
    double Volume,
    double OverhangProjectedArea,
    bool? Watertight,
    int IndependentRegions,
    int RemovedDegenerateTriangles,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Record equality compares the Warnings list by reference, so two summaries with equal numbers
/// differ unless they share one list instance.
/// </summary>
internal sealed record LayerSampleSummary(
    int LayerCount,
    int SampleCount,
    int ValidSectionCount,
    int OpenSectionCount,
    double MeanArea,
    double MeanPerimeter,
    double MeanIslandCount,
    int MaxIslandCount,
    double EstimatedAreaLayerSum,
    double EstimatedPerimeterLayerSum,
    double EstimatedIslandLayerSum,
    double EstimatedVolume,
    IReadOnlyList<string> Warnings);
