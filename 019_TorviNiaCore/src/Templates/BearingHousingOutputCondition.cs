/*
 * Describes a print output condition, then pairs that condition with a fit fingerprint and its J03
 * result.
 */
namespace TorviNia.Core.Templates;

public sealed record BearingHousingOutputCondition(
    string Target,
    string Device,
    string DeviceHow,
    string DeviceWhy,
    string ProjectDevice,
    string Material,
    double LayerHeight,
    string Direction);

public sealed record BearingHousingOutputFit(
    BearingHousingOutputCondition Condition,
    string FitFingerprint,
    BearingHousingJ03Result J03);
