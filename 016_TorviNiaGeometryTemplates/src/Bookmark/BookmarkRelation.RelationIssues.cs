using System.Collections.Generic;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>
/// A relation-specific issue. Extends <see cref="BookmarkBasicIssue"/>
/// with relation and root fields, and a native code
/// (<see cref="NativeCode"/>) derived from
/// <see cref="BookmarkTemplateDefinition.NativeCode"/>.
/// </summary>
public sealed record BookmarkRelationIssue(
    string Code,
    string Level,
    string Message,
    string? Field,
    string? Tab,
    string? Group,
    IReadOnlyList<string>? Args,
    string PhraseKey,
    string? RowName = null,
    string? RowId = null,
    IReadOnlyList<BookmarkRun>? Runs = null,
    string? Tier = null)
{
    /// <summary>Native form of <see cref="Code"/>.</summary>
    public string NativeCode => BookmarkTemplateDefinition.NativeCode(Code);

    /// <summary>
    /// Only the exact lowercase string "error" marks an error; any other Level, including "Error",
    /// reads as not an error.
    /// </summary>
    public bool IsError => Level == "error";

    /// <summary>The basic issue this issue extends (drops
    /// the relation-only fields, including NativeCode).</summary>
    public BookmarkBasicIssue ToBasic() => new(Code, Level, Message, Field, Tab, Group);
}

/// <summary>One binding of the spine to the target's narrow run.</summary>
public sealed record BookmarkNarrowRun(
    string RowId,
    string RowName,
    double T0,
    double T1,
    BookmarkRelationClass Class);

/// <summary>
/// How the pole joins the target at its tip and whether a root-width
/// issue fires. The minimum root width defaults to 4.
/// </summary>
public sealed record BookmarkRootResult(
    BookmarkRootConnection Connection,
    double JoinArea,
    double JoinVolume,
    double NeckWidth,
    bool NeckCapped,
    double NeckMax)
{
    /// <summary>Center of the pole profile circle, if known.</summary>
    public (double X, double Y)? PoleCenter { get; init; }

    /// <summary>Pole profile radius.</summary>
    public double PoleRadius { get; init; }

    /// <summary>Pole profile anchor.</summary>
    public (double X, double Y) From { get; init; }

    /// <summary>Minimum root width below which a narrow join is reported. Default 4.</summary>
    public double RootMinUsed { get; init; } = 4.0;

    /// <summary>
    /// Narrow applies only to an Overlap connection, and the 0.05 slack keeps a width just under
    /// the minimum from counting: with the default 4, a NeckWidth of 3.96 is not narrow but 3.94
    /// is. Raising RootMinUsed moves both the threshold and this slack.
    /// </summary>
    public bool Narrow =>
        Connection == BookmarkRootConnection.Fused && NeckWidth < RootMinUsed - 0.05;

    /// <summary>The relation issue-catalog key this result maps to,
    /// or null for a clean result (no issue); any other connection than
    /// Tangent or Gap yields an issue only when narrow.</summary>
    public string? IssueKey => Connection switch
    {
        BookmarkRootConnection.Tangent => "rootTangent",
        BookmarkRootConnection.Gap => "rootGap",
        _ => Narrow ? "rootNarrow" : null
    };
}
