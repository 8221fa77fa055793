namespace PriraFen.Core.Printing.Estimation;

/// <summary>
/// AIGC 模型的变换状态快照。
/// </summary>
public sealed record AigcModelTransformSnapshot(
    System.Numerics.Vector3 RotationDegrees,
    System.Numerics.Vector3 Scale,
    float ResetScale,
    bool IsAspectRatioLocked,
    float RotationSnapDegrees);
