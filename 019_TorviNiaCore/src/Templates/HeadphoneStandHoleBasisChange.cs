namespace TorviNia.Core.Templates;

/// <summary>
/// A hole-datum change: the draft parameters, the target datum, the two datum heights and the two
/// offsets.
/// </summary>
public sealed record HeadphoneStandHoleBasisChange(IReadOnlyDictionary<string, TemplateParameterValue> Draft,
    string To, double Z1, double Z2, double First, double Second);
