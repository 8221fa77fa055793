namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>
/// One typed-path issue: its level, typed code, native code, message, field,
/// gate flag, step and subject.
/// </summary>
public sealed record BearingHousingPathIssue(
    string Level,
    string Code,
    string NativeCode,
    string Message,
    string Field,
    bool Gate,
    string Step,
    string Subject)
{
    /// <summary>
    /// Being a constant, Layer is not a record member, so equality and printed output leave it out.
    /// </summary>
    public const string Layer = "P";
}
