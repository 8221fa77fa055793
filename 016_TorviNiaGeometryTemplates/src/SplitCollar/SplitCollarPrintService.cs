using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>Eligibility of a selected device for the product's renditions.</summary>
public sealed record SplitCollarDeviceEligibility(
    bool ProductOk,
    bool? Fits,
    string DeviceId)
{
    public bool CanExport => ProductOk;
    /// <summary>
    /// Slicing requires a confirmed fit: a null Fits (fit not known) blocks slicing just as false
    /// does, while export still depends only on ProductOk.
    /// </summary>
    public bool CanSlice => ProductOk && Fits == true;
}

/// <summary>
/// Print advice for one pose of the part. <c>Direction</c> is the prose hint and
/// <c>Role</c> is the semantic key.
/// </summary>
public sealed record SplitCollarPoseAdvice(
    string Role,
    string Pose,
    string Name,
    string Direction,
    double Overhang,
    double Bed,
    int Index,
    bool Test,
    bool NoBed,
    bool Recommended);

/// <summary>
/// One placed half on the build plate: its transform, extent, X centre and the
/// translation. <c>Role</c> is the semantic key.
/// </summary>
public sealed record SplitCollarLayoutItem(
    string Role,
    SplitCollarOutputTransform Transform,
    IReadOnlyList<double> Size,
    double CenterX,
    CadVector3 Translation);

/// <summary>
/// Total is the overall size of the layout.
/// </summary>
public sealed record SplitCollarPrintLayout(
    IReadOnlyList<SplitCollarLayoutItem> Items,
    IReadOnlyList<double> Total)
{
    /// <summary>
    /// Roles are taken in the same order as Items, so the order follows plate placement; a new list
    /// is built on each read.
    /// </summary>
    public IReadOnlyList<string> Order => [.. Items.Select(i => i.Role)];
}
