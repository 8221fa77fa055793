namespace TorviNia.Core.Templates;

/// <summary>
/// 结构化失败：错误码、说明，可附取样网格、建议步距与裁切规划。
/// </summary>
public sealed record PhotoPlaqueFieldError(
    string Code,
    string Message,
    PhotoPlaqueSampleGrid? Grid = null,
    double? SuggestedPitch = null,
    PhotoPlaqueCropPlan? Crop = null);

/// <summary>
/// 信号场统计：最小值、最大值、均值与源图像素面积。
/// </summary>
public sealed record PhotoPlaqueFieldStats(float Min, float Max, double Mean, double SourcePixelArea);
