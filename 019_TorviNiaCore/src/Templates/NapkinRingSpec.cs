// NapkinRingSpec — the field, derived-value and record-condition descriptions
// for the Napkin Ring x8 form.
namespace TorviNia.Core.Templates;

/// <summary>A numeric Napkin Ring field.</summary>
public sealed record NapkinRingFieldSpec(string Key, string Label, string Unit, double Default,
    double Min, double Max, string Tab, string Group, string Source, double Step, string StepWhy,
    string Role, string ActiveWhen, string Manufacturing);

/// <summary>An enumerated Napkin Ring field.</summary>
public sealed record NapkinRingEnumFieldSpec(string Key, string Label, string Control,
    string Default, string Values, string Tab, string Note);

/// <summary>A derived (read-only) Napkin Ring card.</summary>
public sealed record NapkinRingDerivedSpec(string Key, string Label, string Unit,
    string Rule, string From);

/// <summary>Conditions attached to a Napkin Ring record (check / prototype / fit /
/// used).</summary>
public sealed record NapkinRingRecordCondition(string Key, string Name, string Group,
    bool Ck, bool Pr, bool Fit, bool Us)
{
    /// <summary>Membership in one of the four Check/PR/Fit/Used panels.</summary>
    public bool In(string kind) => kind switch
    {
        "ck" => Ck, "pr" => Pr, "fit" => Fit, "us" => Us, _ => false
    };
}
