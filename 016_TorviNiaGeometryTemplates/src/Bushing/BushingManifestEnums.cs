/*
 * Holds one manifest entry describing a produced bushing output file, together with the device and
 * process condition it was made under. Both types are immutable records with value equality; they
 * carry data only and do no validation or computation. Callers must fill every required property
 * in the object initializer, which the compiler enforces.
 */
using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>
/// Every property is `required` except `Instance`, `OutputFitFp` and `SizePolicy`, so an
/// initializer that omits any other property does not compile.
/// </summary>
public sealed record BushingManifestFile
{
    public required string Role
    {
        get;
        init;
    }

    public string? Instance
    {
        get;
        init;
    }

    public required string Member
    {
        get;
        init;
    }

    public required string Template
    {
        get;
        init;
    }

    public required int InstanceVersion
    {
        get;
        init;
    }

    public required int MemberVersion
    {
        get;
        init;
    }

    public required string MemberGeometrySig
    {
        get;
        init;
    }

    public required string Geometry
    {
        get;
        init;
    }

    public required string Product
    {
        get;
        init;
    }

    public required string OutputPose
    {
        get;
        init;
    }

    public required string OutputPoseId
    {
        get;
        init;
    }

    /// <summary>
    /// Record equality compares these lists by reference, so two manifests with identical numbers
    /// held in different list instances are not equal; the row and column counts are not checked.
    /// </summary>
    public required IReadOnlyList<IReadOnlyList<double>> OutputMatrix
    {
        get;
        init;
    }

    public required string OutputDirection
    {
        get;
        init;
    }

    public required string OutputEnvelope
    {
        get;
        init;
    }

    public required string OutputProduct
    {
        get;
        init;
    }

    public required string Device
    {
        get;
        init;
    }

    public required string TargetManufacturing
    {
        get;
        init;
    }

    public required string OutputPoseFp
    {
        get;
        init;
    }

    /// <summary>
    /// Set as a whole nested record, so it has to be built before this manifest.
    /// </summary>
    public required BushingManifestCondition OutputCondition
    {
        get;
        init;
    }

    /// <summary>
    /// Optional and left null when not set, unlike the required `FitFp` and `OutputFitFpNote`.
    /// </summary>
    public string? OutputFitFp
    {
        get;
        init;
    }

    public required string OutputFitFpNote
    {
        get;
        init;
    }

    public required string OutputJ01
    {
        get;
        init;
    }

    public required string Readback
    {
        get;
        init;
    }

    public required string PoseFp
    {
        get;
        init;
    }

    public required string FitFp
    {
        get;
        init;
    }

    public required string J01
    {
        get;
        init;
    }

    public required string Status
    {
        get;
        init;
    }

    public required string Records
    {
        get;
        init;
    }

    public required string ConditionSources
    {
        get;
        init;
    }

    public required string FileBase
    {
        get;
        init;
    }

    /// <summary>
    /// Takes `BushingOutputContext.SizePolicyId` when the initializer omits it; an initializer can
    /// still set it to null explicitly.
    /// </summary>
    public string? SizePolicy
    {
        get;
        init;
    } = BushingOutputContext.SizePolicyId;
}

/// <summary>
/// Positional record whose equality compares all nine strings, so it matches only when every field
/// is equal.
/// </summary>
public sealed record BushingManifestCondition(
    string TargetDevice,
    string ProcessDevice,
    string ProcessDeviceSource,
    string ProjectProcessDevice,
    string Material,
    string LayerHeight,
    string Direction,
    string Compared,
    string Note)
{
}
