namespace TorviNia.Core.Templates;

/// <summary>
/// The conditions under which one output was produced, kept as data.
/// </summary>
public sealed record BushingOutputCondition(
    string Target,
    string TargetName,
    string? Device,
    string? DeviceHow,
    string? DeviceWhy,
    string? ProjectDevice,
    string Material,
    double LayerHeight,
    string Direction)
{
    /// <summary>
    /// Where the device came from. When no device was supplied, the project's
    /// device is named instead, or the text for an unrecorded one.
    /// </summary>
    public string DeviceSource => Device is null
        ? BushingParameterResolver.Phrase("out.src.devUnk", DeviceWhy, ProjectDevice ?? BushingParameterResolver.Phrase("out.unrecorded"))
        : BushingParameterResolver.Phrase("out.src.dev", DeviceWhy);

    /// <summary>
    /// Static, so every output reports the same source for material whatever its Material value;
    /// the phrase is fetched anew on each read.
    /// </summary>
    public static string MaterialSource => BushingParameterResolver.Phrase("out.src.inherit");
    /// <summary>
    /// Shares the "out.src.inherit" key with MaterialSource, so both always read the same text.
    /// </summary>
    public static string LayerHeightSource => BushingParameterResolver.Phrase("out.src.inherit");
    /// <summary>
    /// Fixed per type, unlike DeviceSource, which varies with Device.
    /// </summary>
    public static string DirectionSource => BushingParameterResolver.Phrase("out.src.dir");
}
