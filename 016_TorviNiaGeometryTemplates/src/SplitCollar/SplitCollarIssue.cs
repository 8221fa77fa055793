/*
 * Builds issue records for the split-collar template. Each record carries a code, a level, a
 * message and a tab/group placement, plus optional flags and measurements. The static factory
 * turns structure issues, field errors, check rows, mesh, island, congruence and readback results
 * into such records. Every factory goes through Make, which gets the placement from the template
 * definition, and then sets flags with `with` expressions. Native code, tag and spec are looked up
 * in the definition registry on each access.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>阻断/确认建议：code 是稳定机器键，message 是展示文本。</summary>
public sealed record SplitCollarIssue(
    string Code, string Level, string Message,
    string? Field, string? Layer,
    string? Tab, string? Group)
{
    public string? Check { get; init; }

    /// <summary>
    /// Copied from a structure issue or from a failed check row; the other factories leave it
    /// false.
    /// </summary>
    public bool Hard { get; init; }

    /// <summary>
    /// Set true by FromStructure, FromField, a failed FromRow, MeshInvalid, Island, a failed
    /// Congruent and a Bad readback item. GeoRule and Internal errors leave it false.
    /// </summary>
    public bool Gate { get; init; }

    public bool Required { get; init; }

    /// <summary>
    /// Only unconfirmed readback warnings set this, together with OutputGate.
    /// </summary>
    public bool Unknown { get; init; }

    public bool NotEvaluated { get; init; }

    public bool OutputGate { get; init; }

    public double? Value { get; init; }

    public double? Limit { get; init; }

    public int? Axis { get; init; }

    public string? Role { get; init; }

    public string? Part { get; init; }

    public string? Relation { get; init; }

    public string? Step { get; init; }

    public string? ReadbackKey { get; init; }

    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it without a null check unless an
    /// initializer sets null.
    /// </summary>
    public IReadOnlyList<string> Who { get; init; } = Array.Empty<string>();

    /// <summary>登记表给的 N-* 码；没登记的码按大写字母拆成 N-SCL-*。</summary>
    public string NativeCode => SplitCollarIssueCodes.NativeCode(Code);

    /// <summary>
    /// Exact, case-sensitive comparison: any level other than "error", "warn" or "info" makes all
    /// three flags false.
    /// </summary>
    public bool IsError => Level == "error";

    public bool IsWarning => Level == "warn";

    public bool IsInfo => Level == "info";

    public (string Tab, string Group) Place => (Tab, Group);

    /// <summary>消息的短题。</summary>
    public string Head => SplitCollarParameterResolver.Head(Message);

    /// <summary>登记表给的 tag；没登记的码原样当 tag 用。</summary>
    public string Tag => SplitCollarTemplateDefinition.Issue(Code)?.Tag is { Length: > 0 } mark ? mark : Code;

    /// <summary>
    /// Null when the code is not registered in the template definition.
    /// </summary>
    public SplitCollarIssueSpec? Spec => SplitCollarTemplateDefinition.Issue(Code);
}

public static class SplitCollarIssueCodes
{
    public static IReadOnlyList<SplitCollarIssueSpec> All => SplitCollarTemplateDefinition.Issues;

    public static SplitCollarIssueSpec? Spec(string code) => SplitCollarTemplateDefinition.Issue(code);

    /// <summary>
    /// Registered codes return the registry value. Otherwise every character is upper-cased, and
    /// each uppercase letter after the first gets a leading dash. For example, "rbMismatch" becomes
    /// "N-SCL-RB-MISMATCH", and "jNA" becomes "N-SCL-J-N-A".
    /// </summary>
    public static string NativeCode(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        return SplitCollarTemplateDefinition.NativeCode(code)
            ?? "N-SCL-" + string.Concat(code.Select((ch, i) => char.IsUpper(ch) && i > 0 ? "-" + ch : char.ToUpperInvariant(ch).ToString()));
    }

    /// <summary>全角冒号前的短题。</summary>
    public static string PrototypeHead(string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Looks for the full-width colon only, with an ordinal search. With no colon the whole
        // message is returned, and a leading colon gives an empty string.
        var cut = message.IndexOf('：', StringComparison.Ordinal);
        return cut < 0 ? message : message[..cut];
    }

    /// <summary>
    /// Unregistered codes, or a spec that returns null, fall back to "error". The install flag is
    /// passed through to the spec.
    /// </summary>
    public static string LevelOf(string code, bool install) => Spec(code)?.Level(install) ?? "error";

    public static (string Tab, string Group) CodeLocation(string code) =>
        SplitCollarTemplateDefinition.LocationOf(code, null);

    /// <summary>
    /// The single constructor path for issues. A null layer becomes "G", and placement depends on
    /// both code and field.
    /// </summary>
    public static SplitCollarIssue Make(string level, string code, string message, string? field = null, string? layer = null)
    {
        ArgumentNullException.ThrowIfNull(level);
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(message);
        var (tab, group) = SplitCollarTemplateDefinition.LocationOf(code, field);
        return new SplitCollarIssue(code, level, message, field, layer ?? "G", tab, group);
    }

    public static SplitCollarIssue FromStructure(SplitCollarStructureIssue issue)
    {
        ArgumentNullException.ThrowIfNull(issue);
        // The level is always "error" whatever the source says, and the issue always gates.
        return Make("error", issue.Code, issue.Message, issue.Field, issue.Layer) with
        {
            Hard = issue.Hard,
            Gate = true
        };
    }

    public static SplitCollarIssue FromField(SplitCollarFieldError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        // Field errors all share the code "range", with the field key as the field.
        return Make("error", "range", error.Message, error.Key, error.Layer) with { Gate = true };
    }

    public static SplitCollarIssue FromRow(SplitCollarCheckRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // An Ok row becomes an info without Hard or Gate. Every other state becomes a gating
        // error. Both branches copy the check id, value and limit.
        return row.State == SplitCollarCheckState.Ok
            ? Make("info", row.Code, row.Message, row.Field, row.Layer) with
            {
                Check = row.Id,
                Value = row.Value,
                Limit = row.Limit
            }
            : Make("error", row.Code, row.Message, row.Field, row.Layer) with
            {
                Check = row.Id,
                Hard = row.Hard,
                Gate = true,
                Value = row.Value,
                Limit = row.Limit
            };
    }

    /// <summary>
    /// Invariant formatting keeps the rule number free of culture-specific digits.
    /// </summary>
    public static SplitCollarIssue GeoRule(int rule) =>
        Make("error", "geoRule", SplitCollarGeometryText.T("sci.geoRule", rule.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// A null message is replaced by an empty string instead of throwing.
    /// </summary>
    public static SplitCollarIssue Internal(string message) =>
        Make("error", "internal", SplitCollarGeometryText.T("sci.internal", message ?? ""));

    public static SplitCollarIssue MeshInvalid(string role, IReadOnlyList<string> problems)
    {
        ArgumentNullException.ThrowIfNull(role);
        ArgumentNullException.ThrowIfNull(problems);
        // Only the first two problems go into the message, joined by a full-width semicolon.
        return Make("error", "meshInvalid", SplitCollarGeometryText.T(
            "sci.meshInvalid", SplitCollarTemplateDefinition.RoleName(role), string.Join("；", problems.Take(2))))
            with { Gate = true, Role = role };
    }

    public static SplitCollarIssue Island(string role, int components)
    {
        ArgumentNullException.ThrowIfNull(role);
        return Make("error", "island", SplitCollarGeometryText.T(
            "sci.island", SplitCollarTemplateDefinition.RoleName(role), components.ToString(CultureInfo.InvariantCulture)))
            with { Gate = true, Role = role };
    }

    /// <summary>
    /// The missing count is used only in the failing branch.
    /// </summary>
    public static SplitCollarIssue Congruent(bool congruent, int missing) =>
        congruent
            ? Make("info", "congruent", SplitCollarGeometryText.T("sci.congruent.ok"))
            : Make("error", "congruent", SplitCollarGeometryText.T(
                "sci.congruent.bad", missing.ToString(CultureInfo.InvariantCulture))) with { Gate = true };

    public static IReadOnlyList<SplitCollarIssue> Readback(SplitCollarReadbackVerdict verdict)
    {
        ArgumentNullException.ThrowIfNull(verdict);
        var issues = new List<SplitCollarIssue>();
        // Items whose state is neither Bad nor Unconfirmed add nothing, and the output keeps the
        // verdict's item order.
        foreach (var item in verdict.Items)
        {
            if (item.State == SplitCollarReadbackState.Bad)
            {
                // Mismatches are formatted with precision 6, and the readback key lets callers
                // match the issue back to its item.
                issues.Add(Make("error", "rbMismatch", SplitCollarGeometryText.T(
                    "sci.rbMismatch", item.Name, SplitCollarGeometryText.Fmt(item.Measured, 6), SplitCollarGeometryText.Fmt(item.Analytic, 6)))
                    with { Gate = true, ReadbackKey = item.Key });
            }
            else if (item.State == SplitCollarReadbackState.Unconfirmed)
            {
                // An unconfirmed item is a warning, not a gate. It still marks the output gate and
                // passes fixed constants into the message text.
                issues.Add(Make("warn", "rbUnk", SplitCollarGeometryText.T(
                    "sci.rbUnk", item.Name,
                    SplitCollarGeometryText.Fmt(item.Measured, 4),
                    SplitCollarGeometryText.Fmt(1.2, 2),
                    SplitCollarGeometryText.Fmt(item.Analytic, 4),
                    SplitCollarGeometryText.Js(0.005)))
                    with
                    {
                        Unknown = true,
                        OutputGate = true,
                        ReadbackKey = item.Key
                    });
            }
        }

        // Returns an empty list when no item is Bad or Unconfirmed.
        return issues;
    }

    /// <summary>J 段未接入（必须告知用户，不是缺陷）。</summary>
    public static SplitCollarIssue JNotConnected() =>
        Make("info", "jNA", SplitCollarGeometryText.T("sci.jNA"), null, "J") with { NotEvaluated = true };

    /// <summary>真机数据未确认提示。</summary>
    public static SplitCollarIssue RealUnverified() =>
        Make("info", "realUnverified", SplitCollarGeometryText.T("sci.realUnverified"), null, "R");

    /// <summary>安装绿灯。</summary>
    public static SplitCollarIssue InstallOk(bool demo) =>
        Make("info", "installOk", SplitCollarGeometryText.T(
            demo ? "sci.installOk.demo" : "sci.installOk"), null, "F");
}

/// <summary>矩阵适配断言。</summary>
public sealed record SplitCollarMatrixCheck(bool Ok, string Why);
