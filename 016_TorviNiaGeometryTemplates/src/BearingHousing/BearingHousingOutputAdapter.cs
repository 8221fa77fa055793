/*
 * Immutable record shapes for a bearing housing manifest: a per-file entry that nests an output
 * condition, plus a bill-of-materials record.
 */
using System.Text.Json;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>
/// Every member marked required must be set in the object initializer or the code will not compile;
/// OutputFitFp and SizePolicy are the two that may be left out.
/// </summary>
public sealed record BearingHousingManifestFile
{
    public required string Role { get; init; }
    public required string Member { get; init; }
    public required string Template { get; init; }
    public required int InstanceVersion { get; init; }
    public required int MemberVersion { get; init; }
    public required string MemberGeometrySig { get; init; }
    public required string Geometry { get; init; }
    public required string Product { get; init; }
    public required string OutputPose { get; init; }
    public required string OutputPoseId { get; init; }
    public required string OutputEnvelope { get; init; }
    public required string Device { get; init; }
    public required string TargetManufacturing { get; init; }
    public required string OutputPoseFp { get; init; }
    public required BearingHousingManifestCondition OutputCondition { get; init; }
    /// <summary>
    /// May stay null, while its companion OutputFitFpNote is still required.
    /// </summary>
    public string? OutputFitFp { get; init; }
    public required string OutputFitFpNote { get; init; }
    public required string OutputJ03 { get; init; }
    public required string PoseFp { get; init; }
    public required string FitFp { get; init; }
    public required string J03 { get; init; }
    public required string Status { get; init; }
    public required string Records { get; init; }
    public required string ConditionSources { get; init; }
    public required string FileBase { get; init; }
    /// <summary>
    /// Takes the output context's SizePolicyId unless an initializer overrides it.
    /// </summary>
    public string SizePolicy { get; init; } = BearingHousingOutputContext.SizePolicyId;
}

/// <summary>
/// Record equality compares these list references, not their contents, so two equal-looking BOMs
/// built from separate lists differ.
/// </summary>
public sealed record BearingHousingManifestBom(
    IReadOnlyList<string> PrintedMembers,
    IReadOnlyList<string> Purchased,
    string Product,
    IReadOnlyList<string> Limits);

/// <summary>
/// Positional constructor: arguments bind by order, and all nine are strings, so swapped arguments
/// still compile.
/// </summary>
public sealed record BearingHousingManifestCondition(
    string TargetDevice,
    string ProcessDevice,
    string ProcessDeviceSource,
    string ProjectProcessDevice,
    string Material,
    string LayerHeight,
    string Direction,
    string Compared,
    string Note);
