/*
 * Holds one nonconformity message in a single shape, whichever check produced it. FromBasic,
 * FromModel and FromRelation copy spec, shape and relation issues and stamp Source, while Of
 * builds an evaluation issue and looks up its tab and group. Display members such as Head,
 * NativeCode and Tag resolve their text at read time through the template definition and the
 * parameter resolver.
 */
using System;
using System.Collections.Generic;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>不適合メッセージ（エラーと注意）。 スペック転記(Basic)と形状検査(Model)と関係検査(Relation)が共通モデルへ合流する。</summary>
public sealed record NapkinRingIssue(string Code, string Level, string Message, string Field, string Tab, string Group)
{
    // 由来（eval／spec／model／relation）。
    public string Source { get; init; } = "eval";

    /// <summary>物品台帳の品名。台帳行なしの集計行は null。</summary>
    public string RowName { get; init; }

    /// <summary>物品台帳の行 Id。</summary>
    public string RowId { get; init; }

    /// <summary>入れ子行を含む影響先（複数）。</summary>
    public IReadOnlyList<NapkinRingRun> Runs { get; init; } = System.Array.Empty<NapkinRingRun>();

    /// <summary>関係の重症度。</summary>
    public string Tier { get; init; }

    /// <summary>表示直前に解決して言語を変えるための語録引数。</summary>
    public IReadOnlyList<string> Args { get; init; } = System.Array.Empty<string>();

    // ---- 形状由来（あれば埋まる） ----
    public (double X, double Y)? At { get; init; }
    public string Item { get; init; }
    public string Part { get; init; }
    public string Font { get; init; }
    public IReadOnlyList<HandStampMissingGlyph> Missing { get; init; } = System.Array.Empty<HandStampMissingGlyph>();
    public double? Area { get; init; }
    public double? Width { get; init; }
    public int? Count { get; init; }

    /// <summary>
    /// Level is compared as an exact lowercase string, so only "error" and "warn" count, and any
    /// other level is neither.
    /// </summary>
    public bool IsError => Level == "error";

    public bool IsWarning => Level == "warn";

    public string NativeCode => NapkinRingTemplateDefinition.NativeCode(Code);

    public (string Tab, string Group) Place => (Tab, Group);

    /// <summary>表示用の短い見出し。</summary>
    public string Head => NapkinRingParameterResolver.Head(Message);

    /// <summary>台帳注釈の型名。 未登録でも不適合は消さないよう、行名とコードだけにする。</summary>
    public string Tag
    {
        get
        {
            // The row prefix appears only for a non-empty RowName, and an unregistered code or
            // empty tag falls back to Code. For example, RowName "A" with unregistered Code "X"
            // gives "A：X".
            var row = RowName is { Length: > 0 } r ? $"{r}：" : "";
            var name = NapkinRingTemplateDefinition.Issue(Code)?.Tag;
            return row + (name is { Length: > 0 } ? name : Code);
        }
    }

    /// <summary>
    /// Only the six positional fields are copied, so the row, shape and argument members keep their
    /// defaults.
    /// </summary>
    public static NapkinRingIssue FromBasic(NapkinRingBasicIssue basic)
    {
        ArgumentNullException.ThrowIfNull(basic);
        return new NapkinRingIssue(basic.Code, basic.Level, basic.Message, basic.Field, basic.Tab, basic.Group)
        {
            Source = "spec",
        };
    }

    public static NapkinRingIssue FromModel(NapkinRingModelIssue issue)
    {
        ArgumentNullException.ThrowIfNull(issue);
        // Tab and group come from the model issue's own Place rather than from separate
        // properties.
        var (tab, group) = issue.Place;
        return new NapkinRingIssue(issue.Code, issue.Level, issue.Message, issue.Field, tab, group)
        {
            Source = "model",
            At = issue.At,
            Item = issue.Item,
            Part = issue.Part,
            Font = issue.Font,
            Missing = issue.Missing,
            Area = issue.Area,
            Width = issue.Width,
            Count = issue.Count,
        };
    }

    public static NapkinRingIssue FromRelation(NapkinRingRelationIssue issue)
    {
        ArgumentNullException.ThrowIfNull(issue);
        // A null Runs becomes empty so readers can always enumerate it, while Args is copied as
        // given.
        return new NapkinRingIssue(issue.Code, issue.Level, issue.Message, issue.Field, issue.Tab, issue.Group)
        {
            Source = "relation",
            RowName = issue.RowName,
            RowId = issue.RowId,
            Runs = issue.Runs ?? System.Array.Empty<NapkinRingRun>(),
            Tier = issue.Tier,
            Args = issue.Args,
        };
    }

    /// <summary>
    /// Source stays "eval", and the tab and group are looked up from the code and the optional
    /// field.
    /// </summary>
    public static NapkinRingIssue Of(string code, string level, string message, string field = null)
    {
        var (tab, group) = NapkinRingTemplateDefinition.IssuePlace(code, field);
        return new NapkinRingIssue(code, level, message, field, tab, group);
    }
}
