/*
 * Holds the image fit, orientation, crop, tone and size settings for a photo plaque and builds
 * them from generation parameters.
 */
namespace TorviNia.Core.Templates;

/// <summary>
/// 照片铭牌的图片参数（im.*、s.Wi、s.Hi、smp.d）。
/// 缺项的数值按 NaN 表达。
/// </summary>
public sealed record PhotoPlaqueImageSettings(
    string Fit = "contain",         // "cover" | "contain"
    string Background = "white",
    int Rotation = 0,
    bool MirrorH = false,
    bool MirrorV = false,
    double CropU = 0.5,
    double CropV = 0.5,
    double CropScale = 1,
    double Black = 0,
    double White = 1,
    double Gamma = 1,
    double ImageWidth = 60,
    double ImageHeight = 68,
    double Pitch = 0.3)
{
    /// <summary>
    /// True only for the exact string cover; any other Fit value acts as contain.
    /// </summary>
    public bool Cover => Fit == "cover";

    /// <summary>从生成参数建立；缺项的数值为 NaN。</summary>
    public static PhotoPlaqueImageSettings FromParameters(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return new PhotoPlaqueImageSettings(
            PhotoPlaqueParameterResolver.Fit(values),
            PhotoPlaqueParameterResolver.Background(values),
            PhotoPlaqueParameterResolver.Rotation(values),
            PhotoPlaqueParameterResolver.Flag(values, "im.mh", false),
            PhotoPlaqueParameterResolver.Flag(values, "im.mv", false),
            // 缺项按 NaN 表达。
            Number(values, "im.cu"),
            Number(values, "im.cv"),
            Number(values, "im.cs"),
            Number(values, "im.B"),
            Number(values, "im.W"),
            Number(values, "im.g"),
            Number(values, "s.Wi"),
            Number(values, "s.Hi"),
            Number(values, "smp.d"));
    }

    /// <summary>
    /// Returns a copy with Pitch replaced; the original record is unchanged.
    /// </summary>
    public PhotoPlaqueImageSettings WithPitch(double pitch) => this with { Pitch = pitch };

    /// <summary>
    /// A value counts only when it is present and of number or integer type, and anything else
    /// gives NaN. The record's defaults therefore apply only when it is constructed directly, not
    /// through FromParameters.
    /// </summary>
    private static double Number(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => values.TryGetValue(id, out var v) && v is TemplateNumberValue or TemplateIntegerValue
            ? PhotoPlaqueParameterResolver.N(values, id)
            : double.NaN;
}
