using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>
/// Check on an editable authoring transform, exposed before render/export.
/// </summary>
public sealed record BushingMatrixCheck(bool Ok, string Why);

/// <summary>The output transform and physical envelope exported by the authoring path.</summary>
public sealed record BushingOutputTransform(
    string PoseId,
    string PoseName,
    IReadOnlyList<double>? Matrix,
    double? EditAngle,
    string? Why)
{
    /// <summary>Supported bed/axis pose with an exact orthogonal matrix.</summary>
    public bool Supported => Matrix is not null;

    /// <summary>Freehand numeric-drawer pose: omits bed/lock provenance in ADR-0006.</summary>
    public bool IsEdit => PoseId == "edit";

    /// <summary>The matrix axis label for exported transforms.</summary>
    public string? Direction =>
        Matrix is null ? null : BushingTemplateDefinition.DirectionOf(Matrix);
}

/// <summary>
/// Product build boundary: only a supported transform plus its local-envelope placement may be
/// rendered, exported or localized on a lid.
/// </summary>
public sealed record BushingOutputPlacement(
    BushingOutputTransform Transform,
    HandStampBox3 Box,
    CadVector3 Translation)
{
    /// <summary>Size after the orthogonal output matrix is applied to the captured local box.</summary>
    public IReadOnlyList<double> Envelope => Box.Size;
}

/// <summary>
/// Whole-build readiness using the lid centered-surplus engineering verdict. A finite, fitted,
/// supported product is never ready if any axis is over.
/// </summary>
public sealed record BushingProductCheck(
    BushingOutputTransform Transform,
    bool Unsupported,
    IReadOnlyList<double>? Envelope,
    EngineeringSizeVerdict? Size,
    IReadOnlyList<EngineeringAxisExtent> Over,
    string? Why)
{
    /// <summary>
    /// Ready only when the pose is supported, an envelope was produced and no axis is over the
    /// limit. A non-null Size verdict alone never makes the check pass, and an empty Over list with
    /// a null Envelope still fails, so an unmeasured build is never reported as ready.
    /// </summary>
    public bool Ok => !Unsupported && Envelope is not null && Over.Count == 0;
    /// <summary>
    /// Reads through to the transform so the label shown with a check always matches the pose that
    /// was measured, including the freehand "edit" pose whose Matrix may be null.
    /// </summary>
    public string PoseName => Transform.PoseName;
}

/// <summary>
/// Advisory order for a mechanically supported pose. Real bed proof is not available;
/// <see cref="NoBed"/> is therefore true on advice rows even when the transform can be applied.
/// </summary>
public sealed record BushingPoseAdvice(
    string Pose,
    string Name,
    string? Direction,
    double Overhang,
    double Bed,
    int Index,
    bool Test,
    bool NoBed,
    bool Recommended);
