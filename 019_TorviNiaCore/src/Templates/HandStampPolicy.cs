using System.Collections.Generic;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>One condition row. It records which of the four stamp kinds (ck/pr/ik/us) it applies to.</summary>
public sealed record HandStampRecordCondition(
    string Key,
    string Name,
    string Group,
    bool Ck,
    bool Pr,
    bool Ik,
    bool Us)
{
    /// <summary>
    /// The match on kind is exact and case-sensitive. Any value other than the four lowercase
    /// kinds, such as "CK" or an empty string, yields false rather than throwing, so an unknown
    /// kind reads as not covered. Adding a fifth kind needs both a new flag and a new arm here.
    /// </summary>
    public bool In(string kind) => kind switch
    {
        "ck" => Ck,
        "pr" => Pr,
        "ik" => Ik,
        "us" => Us,
        _ => false
    };
}

/// <summary>Description of one issue: its code, native code, level and the place it is attached to.</summary>
public sealed record HandStampIssueSpec(
    string Code,
    string NativeCode,
    string Level,
    string Tab,
    string Group,
    string Field,
    string Tag,
    string Source);

/// <summary>One stamp block with its native code and phrase key.</summary>
public sealed record HandStampBlockSpec(string Key, string NativeCode, string PhraseKey);

/// <summary>A note about one headphone-stand field.</summary>
public sealed record HeadphoneStandNote(string Field, string Code, string Message, string Level = "info");

/// <summary>What one issue is about: extra target fields, the fixture generation, the needed
/// height and the computed hit.</summary>
public sealed record HeadphoneStandIssueContext(
    IReadOnlyList<string>? Also = null,
    string? FixGen = null,
    double Need = double.NaN,
    HeadphoneStandHit? Hit = null);
