using System;
using System.Numerics;

namespace TorviNia.Rendering.Diagnostics;

/// <summary>Immutable material values. No TelraBex type is exposed to the content layer.</summary>
public sealed record CadStudioPlasticSettings(
    Vector3 MaterialSpecularColor,
    float SpecularPower,
    Vector3 HighlightDiffuseColor,
    Vector3 HighlightSpecularColor,
    float HighlightHorizontalOffset,
    float HighlightVerticalOffset);

/// <summary>
/// Suggested key and fill offsets are view-relative because both TelraBex's
/// constructor and AddLight bind every non-orthogonal light to Camera.
/// </summary>
public sealed record CadStudioLightRig(
    float AmbientIntensity,
    Vector3 KeyLightOffset,
    Vector3 KeyLightColor,
    Vector3 KeyLightSpecularColor,
    Vector3 FillLightOffset,
    Vector3 FillLightColor,
    Vector3 FillLightSpecularColor)
{
    /// <summary>Analytic maximum of all line-of-sight diffuse lights for one opaque sRGB color.</summary>
    public float MaximumDiffuseIntensity =>
        AmbientIntensity +
        (Vector3.Normalize(KeyLightOffset) * MaxChannel(KeyLightColor) +
            Vector3.Normalize(FillLightOffset) * MaxChannel(FillLightColor)).Length();

    /// <summary>
    /// Using the brightest channel keeps the bound an upper limit for any color.
    /// </summary>
    private static float MaxChannel(Vector3 color) => MathF.Max(color.X, MathF.Max(color.Y, color.Z));
}

/// <summary>Pure OrcaSlicer parity policy: values and direction mathematics only.</summary>
public static class CadStudioMaterialPolicy
{
    public static CadStudioPlasticSettings OrcaInspiredPlastic { get; } = new(
        MaterialSpecularColor: new Vector3(0.52f, 0.54f, 0.56f), // #848A8F
        SpecularPower: 20,
        HighlightDiffuseColor: new Vector3(0.01f, 0.012f, 0.015f),
        HighlightSpecularColor: new Vector3(0.38f, 0.40f, 0.42f),
        HighlightHorizontalOffset: 0.18f,
        HighlightVerticalOffset: 0.24f);

    /// <summary>
    /// Offsets are view-relative. The key light (-0.6, 0.6, 1) has length of about 1.31, and the
    /// fill light (1, 0.2, 1) about 1.43. Both are normalized before use.
    /// </summary>
    public static CadStudioLightRig OrcaInspiredRig { get; } = new(
        AmbientIntensity: 0.34f,
        KeyLightOffset: new Vector3(-0.6f, 0.6f, 1f),
        KeyLightColor: new Vector3(0.56f),
        KeyLightSpecularColor: new Vector3(0.15f, 0.15f, 0.16f),
        FillLightOffset: new Vector3(1f, 0.2f, 1f),
        FillLightColor: new Vector3(0.19f, 0.20f, 0.22f),
        FillLightSpecularColor: new Vector3(0.04f, 0.04f, 0.045f));

    /// <summary>
    /// Calculates a normalized world-space LightDirection from TelraBex camera
    /// basis vectors and a view-space OrcaSlicer offset.
    /// </summary>
    public static Vector3 CalculateLightDirection(
        Vector3 cameraLookDirection,
        Vector3 cameraUpDirection,
        Vector3 viewSpaceLightOffset)
    {
        // The squared-length limit of 1e-6 rejects vectors shorter than 0.001.
        if (cameraLookDirection.LengthSquared() < 1e-6f)
            throw new ArgumentException("摄像机观察方向不能为零向量。", nameof(cameraLookDirection));
        Vector3 lookDirection = Vector3.Normalize(cameraLookDirection);

        // Resolve the supplied Up hint into a true Camera.Up vector; it may
        // legitimately differ from Camera.Up by its view-direction component.
        Vector3 orthogonalUp = cameraUpDirection - Vector3.Dot(cameraUpDirection, lookDirection) * lookDirection;
        // An Up hint parallel to the look direction projects to zero, and the cross product below
        // would then be zero and could not be normalized.
        if (orthogonalUp.LengthSquared() < 1e-6f)
            throw new ArgumentException("摄像机上方向不能为零向量或与观察方向平行。", nameof(cameraUpDirection));
        // A zero offset would leave no direction to normalize.
        if (viewSpaceLightOffset.LengthSquared() < 1e-6f)
            throw new ArgumentException("灯位偏移不能为零向量。", nameof(viewSpaceLightOffset));

        Vector3 up = Vector3.Normalize(orthogonalUp);
        // The cross product of two orthogonal unit vectors is already unit length. This normalize
        // only absorbs rounding.
        Vector3 right = Vector3.Normalize(Vector3.Cross(lookDirection, up));
        // Offset Z runs along the look direction, while positive X and Y are subtracted along
        // right and up. An offset of (0, 0, 1) returns the look direction itself.
        Vector3 world =
            lookDirection * viewSpaceLightOffset.Z -
            right * viewSpaceLightOffset.X -
            up * viewSpaceLightOffset.Y;
        // Look, right and up form an orthonormal basis, so a nonzero offset always gives a nonzero
        // world vector here.
        return Vector3.Normalize(world);
    }

    /// <summary>Convenience helper for the (+H,+V) top-right highlight light.</summary>
    public static Vector3 CalculateHighlightDirection(
        Vector3 cameraLookDirection,
        Vector3 cameraUpDirection,
        CadStudioPlasticSettings? settings = null)
    {
        // A null argument falls back to the shared plastic preset.
        settings ??= OrcaInspiredPlastic;
        return CalculateLightDirection(cameraLookDirection, cameraUpDirection,
            new Vector3(settings.HighlightHorizontalOffset, settings.HighlightVerticalOffset, 1f));
    }
}
