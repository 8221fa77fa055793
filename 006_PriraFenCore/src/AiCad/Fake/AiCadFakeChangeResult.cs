/*
 * ParseChange returns this record filled in one of four ways: appearance rejected, dimension
 * unclear, height overflow, or an updated spec with its change rows.
 */
using System.Collections.Generic;

namespace PriraFen.Core.AiCad.Fake;

/// <summary>
/// <paramref name="Overflow"/> 形如 <c>Next / Inc / From</c>。
/// </summary>
public sealed record AiCadFakeChangeResult(
    bool RejectAppearance,
    bool NeedsWhich,
    (double Next, double Inc, double From)? Overflow,
    AiCadModelSpec? Spec,
    IReadOnlyList<AiCadChange> Changes);

/// <summary>
/// Plain settable switches with no logic of their own here.
/// </summary>
public sealed class AiCadServerFlags
{
    public bool UploadFail { get; set; }
    public bool ServiceDown { get; set; }
    public bool LateResult { get; set; }
    public bool UnknownStuck { get; set; }
}
