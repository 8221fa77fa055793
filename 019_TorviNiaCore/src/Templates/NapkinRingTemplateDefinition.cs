/*
 * Immutable value-equal records for template field states, validation issues, and bore and plaque
 * dimensions; issues map their Code through NapkinRingTemplateDefinition.NativeCode.
 */
namespace TorviNia.Core.Templates;

public sealed record NapkinRingFieldState(string Key, bool Active, string? Dependency, double Value, string? Raw, string? Error)
{
    /// <summary>
    /// True only when the field is inactive yet has a non-null Error.
    /// </summary>
    public bool DormantError => !Active && Error is not null;
}

public sealed record NapkinRingBasicIssue(string Code, string Level, string Message, string? Field, string? Tab, string? Group)
{
    /// <summary>
    /// Recomputed from Code on each read, not stored.
    /// </summary>
    public string NativeCode => NapkinRingTemplateDefinition.NativeCode(Code);
}

public sealed record NapkinRingBoreSpec(string Shape, bool Ellipse, double? Diameter, double? MajorAxis, double? MinorAxis, double A, double B, double L, double T, bool Round, double R);

public sealed record NapkinRingPlaqueSpec(double W, double H, double Tp, double Ov, double Rw, double Rh, double Bn, double? Rc, double? Nt, double M);
