/*
 * Records describing a split-collar output: a transform with an optional pose and matrix, its
 * placed box and translation, a product check against size limits, a test pose, and a device whose
 * build volume sizes are tested against. A transform counts as supported only when it carries a
 * matrix, and its direction is derived from that matrix by the template definition.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.SplitCollar;

public sealed record SplitCollarOutputTransform(
    string Role,
    string? PoseId,
    string? PoseName,
    IReadOnlyList<double>? Matrix,
    double? EditAngle,
    string Why)
{
    public bool Supported => Matrix is not null;
    /// <summary>
    /// Only the exact, case-sensitive pose id "edit" marks an edit transform.
    /// </summary>
    public bool IsEdit => PoseId == "edit";
    public string? Direction => Matrix is null
        ? null
        : SplitCollarTemplateDefinition.DirectionOf(Matrix);
}

public sealed record SplitCollarOutputPlacement(
    SplitCollarOutputTransform Transform,
    HandStampBox3 Box,
    CadVector3 Translation)
{
    public IReadOnlyList<double> Envelope => Box.Size;
}

public sealed record SplitCollarProductCheck(
    SplitCollarOutputTransform Transform,
    bool Unsupported,
    IReadOnlyList<double>? Envelope,
    EngineeringSizeVerdict Size,
    IReadOnlyList<EngineeringAxisExtent> Over,
    string Why)
{
    /// <summary>
    /// All three conditions must hold: supported, an envelope present, and no axis over the limit.
    /// </summary>
    public bool Ok => !Unsupported && Envelope is not null && Over.Count == 0;
    public string? PoseName => Transform.PoseName;
}

public sealed record SplitCollarTestPose(
    string? Id,
    string Name,
    IReadOnlyList<double> Matrix)
{
    /// <summary>
    /// Both trailing pose flags are set false for every test pose.
    /// </summary>
    public SplitCollarPose AsPose => new(Id, Name, Matrix, false, false);
}

public sealed record SplitCollarDevice(
    string Id,
      string Name,
      string ProcessId,
      string ProcessSource,
      double X,
      double Y,
      double Z)
{
    /// <summary>
    /// Lets a size exceed an axis by up to 1e-9, so 100.0000000005 still fits X = 100.
    /// </summary>
    public const double FitTolerance = 1e-9;

    public IReadOnlyList<double> Volume => [X, Y, Z];

    public bool Fits(IReadOnlyList<double> size)
    {
        ArgumentNullException.ThrowIfNull(size);
        // A null size throws, but a size with any count other than three simply does not fit.
        return size.Count == 3
            && size[0] <= X + FitTolerance
            && size[1] <= Y + FitTolerance
            && size[2] <= Z + FitTolerance;
    }
}
