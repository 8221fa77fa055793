/*
 * Builds bearing housing issue records from check rows and generation-path issues, and supplies
 * the fixed phrases, native codes and prototype heads those records show. Make is the shared
 * constructor: it asks the template definition for the Tab and Group of a code and field, and
 * FromRow and FromPath then add their own init properties with a `with` copy. Phrases are looked
 * up by key through T and formatted with invariant culture. The file also holds the output device
 * record that tests whether a model size fits a printer's volume.
 */
using System.Globalization;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>
/// 轴承座视图的问题登记表入口：登记表、原生代码、原型头、固定措辞与问题记录的构造。
/// </summary>
public static class BearingHousingIssueCodes
{
    /// <summary>登记表（代码、级别、做什么、为什么错、怎么改）。</summary>
    public static IReadOnlyList<BearingHousingIssueSpec> All => BearingHousingTemplateDefinition.Issues;

    /// <summary>不在登记表内的自动代码。</summary>
    public static IReadOnlyList<BearingHousingIssueSpec> Unlisted => BearingHousingTemplateDefinition.UnlistedIssues;

    /// <summary>按键取固定措辞；有参数时按不变区域格式化。</summary>
    public static string T(string key, params object[] args) =>
        args.Length == 0
            ? Phrases.First(p => p.Key == key).Text
            : string.Format(CultureInfo.InvariantCulture, Phrases.First(p => p.Key == key).Text, args);

    /// <summary>登记表单项。</summary>
    public static BearingHousingIssueSpec? Spec(string code) =>
        BearingHousingTemplateDefinition.Issue(code);

    /// <summary>
    /// 代码按钮显示的原生代码。
    /// 表内代码登记了对应原生码时按登记走；未登记的退回检查表给出的原生码。
    /// </summary>
    public static string NativeCode(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        // A code registered in the template definition takes its registered native code; only when
        // that lookup returns null does the checks table answer.
        return BearingHousingTemplateDefinition.NativeCode(code) ?? BearingHousingChecks.NativeCodeOf(code);
    }

    /// <summary>问题的原型头（消息取至第一个全角冒号；没有冒号时取整段）。</summary>
    public static string PrototypeHead(string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Ordinal search for the full-width colon only, so a half-width ':' does not split; for
        // example "孔距：3mm" gives "孔距".
        var index = message.IndexOf('：', StringComparison.Ordinal);
        return index >= 0 ? message[..index] : message;
    }

    /// <summary>按登记表造一条问题记录。</summary>
    public static BearingHousingIssue Make(string level, string code, string message, string? field = null, string? layer = null)
    {
        ArgumentNullException.ThrowIfNull(level);
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(message);
        // Placement comes from the definition by code and field, so the same code can land in
        // different groups depending on the field.
        var location = BearingHousingTemplateDefinition.LocationOf(code, field);
        // A null layer becomes "G", the default diagnostic layer; FromRow and FromPath always pass
        // their own layer.
        return new BearingHousingIssue(code, level, message, field, layer ?? "G", location.tab, location.group);
    }

    /// <summary>检查行的 Fail／Warn／Info 记录（Unknown 标出"未得出"而非"尺寸不合适"）。</summary>
    public static BearingHousingIssue? FromRow(BearingHousingCheckRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Fail maps to error and Warn to warn, while Info and Unknown both map to info; the
        // Unknown flag set below keeps the two info cases apart.
        var level = row.State switch
        {
            BearingHousingCheckState.Fail => "error",
            BearingHousingCheckState.Warn => "warn",
            BearingHousingCheckState.Info => "info",
            BearingHousingCheckState.Unknown => "info",
            _ => null,
        };
        // Any other state produces no issue, so callers must skip a null result.
        if (level is null)
        {
            return null;
        }

        // Rows on the S layer carry no Check id, which matches the Check property's rule.
        var isS = row.Layer == BearingHousingCheckLayer.S;
        // Hard, Diagnostic and Gate are true only on a Fail row, so a Warn row with the Hard flag
        // set is not marked hard; the axis is read only for sizeOver messages longer than three
        // characters.
        return Make(level, row.Code, row.Message, row.Field, row.Layer.ToString()) with
        {
            Check = isS ? null : row.Id,
            Hard = row.State == BearingHousingCheckState.Fail && row.Hard,
            Diagnostic = row.State == BearingHousingCheckState.Fail && row.Diagnostic,
            Gate = row.State == BearingHousingCheckState.Fail && row.Gate,
            Unknown = row.State == BearingHousingCheckState.Unknown,
            Subject = row.Subject,
            Value = row.Value,
            Axis = row.Code == "sizeOver" && row.Message.Length > 3 ? AxisOf(row.Message) : null,
            Row = row,
        };
    }

    /// <summary>生成路线问题记录（层为 P）。</summary>
    public static BearingHousingIssue FromPath(BearingHousingPathIssue issue)
    {
        ArgumentNullException.ThrowIfNull(issue);
        // Path issues use layer P, and their subject fills both Target and Subject; Hard and
        // Unknown stay false.
        return Make(issue.Level, issue.Code, issue.Message, issue.Field, "P") with
        {
            Gate = issue.Gate,
            Target = issue.Subject,
            Step = issue.Step,
            Subject = issue.Subject,
        };
    }

    private static int? AxisOf(string message)
    {
        // Only the first four characters are scanned, and X is tested before Y before Z, so a head
        // containing both X and Y gives 0; "Y向超出" gives 1, and a head with no axis letter gives
        // null.
        var head = message.Length > 4 ? message[..4] : message;
        if (head.Contains('X', StringComparison.Ordinal))
        {
            return 0;
        }

        if (head.Contains('Y', StringComparison.Ordinal))
        {
            return 1;
        }

        return head.Contains('Z', StringComparison.Ordinal) ? 2 : null;
    }

    /// <summary>固定措辞表。</summary>
    public static IReadOnlyList<(string Key, string Text)> Phrases { get; } =
    [
        ("bhi.geoRule", "生成规则 {0} 未知：不按当前规则猜测、不重建"),
        ("bhi.brgUnk", "轴承尺寸不可用：不生成实体"),
        ("bhi.geomUnsupported", "{0}：{1} 段的倒角圆锥与其它边界相交或对应不成立——本轮不生成（不改尺寸、不截小）"),
        ("bhi.meshInvalid", "{0}网格自检不通过：{1}"),
        ("bhi.island", "{0}网格有 {1} 个分离实体（一个打印成员必须是一个连续实体；不填缝、不删小块）"),
        ("bhi.memberMissing", "结构要求的成员 {0} 没有生成"),
        ("bhi.j03", "J03 配合档：{0}——{1}"),
        ("bhi.j03Svc", "{0}：{1}（单有测试夹具不算完成 K05a／K04 的真实联动）"),
        ("bhi.realUnverified", "实物待验证：实际打印、压装／手推装入、转动、保持、重复拆装、承载与寿命都不在软件检查范围（没有实物记录不阻止合法完成、保存与普通输出）"),
        ("bhi.internal", "内部错误：{0}（请报告此组合）"),
        ("bhi.gateFail", "成员网格未通过导出级门禁或成员与物品身份不符：本次不提交，保持上次有效结果（不填缝、不删小块）"),
        ("bhi.tag.fallback", "需要处理的问题"),
    ];
}

/// <summary>
/// 目标打印机及其可用打印体积；体积是判断模型能否整体放入的唯一判据。
/// </summary>
public sealed record BearingHousingOutputDevice(BearingHousingTargetDevice Target, string Name, double X, double Y, double Z)
{
    public string Id => Target.Id;

    /// <summary>长宽高（与模板用户模型映射使用的向量同序）。</summary>
    public IReadOnlyList<double> Volume => [X, Y, Z];

    /// <summary>给定用户模型范围是否整体进入这件机的体积。</summary>
    public bool Fits(IReadOnlyList<double> size)
    {
        ArgumentNullException.ThrowIfNull(size);
        // The tolerance of 1e-9 lets a size equal to the volume pass despite rounding; for
        // example, 220.0000000001 still fits within X = 220.
        const double epsilon = 1e-9;
        // A size that does not have exactly three entries never fits.
        return size.Count == 3 && size[0] <= X + epsilon && size[1] <= Y + epsilon && size[2] <= Z + epsilon;
    }
}
