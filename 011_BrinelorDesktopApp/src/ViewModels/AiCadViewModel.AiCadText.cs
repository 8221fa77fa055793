/*
 * Turns fixed source-language messages, backend error codes, workflow stages, timestamps and byte
 * counts into localized display text for the AI CAD screens. Every string comes from the injected
 * localization service. T and F add the "AiCad." prefix to short keys. Key and the lookup tables
 * use full keys as they stand. Localize tries two exact-match tables, then two quota patterns, and
 * otherwise returns its input unchanged. Error and Reject check backend codes before message text,
 * so a code and its matching message resolve to the same string.
 */
using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.AiClient;
using TorviNia.AiClient.Unified;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.AiCad.Models;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>Localized UX copy and a backend-code bridge.</summary>
public sealed partial class AiCadText
{
    private readonly IDesktopLocalizationService _texts;
    public AiCadText(IDesktopLocalizationService texts) { _texts = texts; }
    /// <summary>
    /// Short keys only: T("Quota.DailyUnlimited") reads "AiCad.Quota.DailyUnlimited". The table
    /// values already hold full keys, so they go straight to the indexer instead of through T.
    /// </summary>
    public string T(string key) => _texts["AiCad." + key];
    public string F(string key, params object[] args) => _texts.Format("AiCad." + key, args);
    public string Key(string fullKey) => _texts[fullKey];
    /// <summary>
    /// Matching is exact and ordinal. SourceKeys is checked before CandidateSourceKeys, so
    /// SourceKeys wins for any text in both. Text matching nothing is returned as given, so unknown
    /// messages still show rather than fail.
    /// </summary>
    public string Localize(string source)
    {
        if (SourceKeys.TryGetValue(source, out var key)) return _texts[key];
        if (CandidateSourceKeys.TryGetValue(source, out key)) return _texts[key];
        var daily = DailyQuotaPattern().Match(source);
        // Group 1 is either the unlimited literal or a digit run. The digits are passed on as a
        // string, so a source ending in "5 次" gives F("Quota.Daily", "5").
        if (daily.Success) return daily.Groups[1].Value == "不限次数" ? T("Quota.DailyUnlimited") : F("Quota.Daily", daily.Groups[1].Value);
        var structural = StructureQuotaPattern().Match(source);
        // This has the same shape as the daily case but maps to Review.* keys, which are the
        // per-model structural-edit quota texts.
        if (structural.Success) return structural.Groups[1].Value == "不限次数" ? T("Review.QuotaUnlimited") : F("Review.QuotaLeft", structural.Groups[1].Value);
        return source;
    }
    /// <summary>
    /// Only SourceKeys is checked. A check or qualification string from CandidateSourceKeys reports
    /// false here even though Localize translates it.
    /// </summary>
    public static bool IsRegistered(string source) => SourceKeys.ContainsKey(source);
    public static IReadOnlyDictionary<string, string> RegisteredSources => SourceKeys;
    public string StageLabel(AiCadStage stage) => _texts[StageKey(stage)];
    /// <summary>
    /// The stage label key is taken from AiCadStageRules with false as its second argument, then
    /// underscores become dots, so a result shaped A_B_C is read as A.B.C.
    /// </summary>
    public static string StageKey(AiCadStage stage) => AiCadStageRules.LabelKey(stage, false).Replace('_', '.');
    /// <summary>Maps domain states only; it does not interpret context or execution evidence.</summary>
    public static Brinelor.Desktop.App.Controls.PpSemanticTone Tone(AiCadStage stage) => AiCadStageRules.Tone(stage) switch { AiCadTone.Blue => Brinelor.Desktop.App.Controls.PpSemanticTone.Brand, AiCadTone.Amber => Brinelor.Desktop.App.Controls.PpSemanticTone.Warning, AiCadTone.Green => Brinelor.Desktop.App.Controls.PpSemanticTone.Success, AiCadTone.Rose => Brinelor.Desktop.App.Controls.PpSemanticTone.Danger, _ => Brinelor.Desktop.App.Controls.PpSemanticTone.Neutral };
    /// <summary>
    /// Amber maps to Warning and Rose to Danger. Every other tone, Blue and Green included, falls
    /// to Info.
    /// </summary>
    public static Brinelor.Desktop.App.Controls.PpNoticeKind NoticeKind(AiCadStage stage) => AiCadStageRules.Tone(stage) == AiCadTone.Amber ? Brinelor.Desktop.App.Controls.PpNoticeKind.Warning : AiCadStageRules.Tone(stage) == AiCadTone.Rose ? Brinelor.Desktop.App.Controls.PpNoticeKind.Danger : Brinelor.Desktop.App.Controls.PpNoticeKind.Info;
    /// <summary>
    /// The arms are tried in order and the first match wins. Codes come first: a
    /// CadUnifiedException's Code, or an InvalidOperationException whose Message is a code. Next,
    /// that message is tried as registered SourceKeys text. Candidate-check text is not registered
    /// there and falls through. An InvalidDataException matches only on the exact message
    /// CONTEXT_STALE. Anything else uses fallbackKey, which goes through T and must therefore be a
    /// short key without the "AiCad." prefix.
    /// </summary>
    public string Error(Exception error, string fallbackKey = "Error.Generic") => error switch { CadUnifiedException { Code: { } code } when CodeKeys.TryGetValue(code, out var key) => _texts[key], InvalidOperationException { Message: { } code } when CodeKeys.TryGetValue(code, out var key) => _texts[key], InvalidOperationException { Message: { } message } when SourceKeys.ContainsKey(message) => Localize(message), InvalidDataException { Message: "CONTEXT_STALE" } => T("Error.ContextStale"), _ => T(fallbackKey) };
    /// <summary>
    /// Null, empty or whitespace gives the generic rejection. Otherwise the reason is tried as a
    /// backend code, then through Localize, so an unknown reason is shown raw.
    /// </summary>
    public string Reject(string? reason) => string.IsNullOrWhiteSpace(reason) ? T("Error.Rejected") : (CodeKeys.TryGetValue(reason, out var key) ? _texts[key] : Localize(reason));
    public string When(DateTimeOffset at)
    {
        // The time is compared with the local current time. The third argument is passed as null.
        var when = AiCadTimeFormat.Describe(at, DateTimeOffset.Now, null);
        // Today and Yesterday show hour and minute. Any other kind shows only month and day.
        return when.Kind switch { AiCadWhenKind.Today => F("Time.Today", when.HourMinute), AiCadWhenKind.Yesterday => F("Time.Yesterday", when.HourMinute), _ => F("Time.MonthDay", when.Month, when.Day) };
    }
    /// <summary>
    /// Dividing by 1048576 (2^20) gives binary mebibytes, and "0.#" keeps at most one decimal:
    /// 1572864 becomes "1.5 MiB" and 1100000 becomes "1 MiB". The invariant culture always uses a
    /// dot separator.
    /// </summary>
    public static string Size(long bytes) => (bytes / 1048576.0).ToString("0.#", CultureInfo.InvariantCulture) + " MiB";
    /// <summary>
    /// These are check, goal and qualification texts. Entries holding {0}, {1} or {2} map to a
    /// localized template, which Localize returns unformatted for the caller to fill.
    /// </summary>
    private static readonly Dictionary<string, string> CandidateSourceKeys = new(StringComparer.Ordinal)
    {
        ["B-rep有效实体校验通过"] = "AiCad.Check.BrepPassed", ["STL水密与体积校验通过"] = "AiCad.Check.StlPassed", ["STEP精确导出/回读未完成，预览草稿保留"] = "AiCad.Check.StepFailed", ["STEP导出与回读校验通过"] = "AiCad.Check.StepPassed", ["STEP精确导出待完成"] = "AiCad.Check.StepPending",
        ["已核验："] = "AiCad.Check.Verified", ["目标冲突："] = "AiCad.Check.Conflicting", ["未核验："] = "AiCad.Check.Unverified", ["当前为有效主体检查点；后续执行未完成，具体目标以实测判断。"] = "AiCad.Check.Checkpoint", ["必要检查记录缺失，待核实"] = "AiCad.Check.ChecksMissing", ["必要检查待完成"] = "AiCad.Check.ChecksPending", ["宽度"] = "AiCad.Check.WidthLabel", ["深度"] = "AiCad.Check.DepthLabel", ["高度"] = "AiCad.Check.HeightLabel", ["通过"] = "AiCad.Check.Passed", ["未通过/待核实"] = "AiCad.Check.NotPassed", ["（实际{0}，期望{1}）"] = "AiCad.Check.ActualExpected",
        ["历史用户重点尚未绑定。"] = "AiCad.Check.GoalContext", ["候选没有保持用户明确指定的参数值。"] = "AiCad.Check.GoalValue", ["圆形通孔测量超出范围或尚不可用。"] = "AiCad.Check.GoalMeasurement", ["指定圆形通孔的有界实体贯通测量满足目标。"] = "AiCad.Check.GoalBorePassed", ["实际圆形贯通孔的数量或直径不满足明确目标。"] = "AiCad.Check.GoalBoreFailed",
        ["参数已整理，原用户值的对应关系需要核对。"] = "AiCad.Check.GoalBinding", ["本次组合中单项回退未改变几何；不能据此判断联动目标失败，请查看候选。"] = "AiCad.Check.GoalNoEffect", ["已测到该项改变了几何，但对应局部目标尚未核验，需结合模型判断。"] = "AiCad.Check.GoalEffect",
        ["该项几何作用未能在预算内独立确认。"] = "AiCad.Check.GoalBudget", ["明确数值已保持，其实际几何作用尚未独立核验。"] = "AiCad.Check.GoalValueOnly", ["目标尚无可靠几何绑定。"] = "AiCad.Check.GoalUnbound", ["设计要求保留在用户动作中，尚无可自动核验的重点。"] = "AiCad.Check.GoalRequest", ["整体 {0} 尺寸 {1} mm；用户目标 {2} mm。"] = "AiCad.Check.GoalExtent",
        ["独立实体检查"] = "AiCad.Qualification.Independent0", ["用户已采用试制；实物使用未核验"] = "AiCad.Qualification.Adopted0", ["实物使用需判断"] = "AiCad.Qualification.PhysicalUse0", ["几何检查通过"] = "AiCad.Qualification.GeometryPassed0", ["已执行几何检查通过"] = "AiCad.Qualification.ExecutedPassed0", ["附加检查或约束未通过"] = "AiCad.Qualification.ExecutedPassed1", ["几何检查未通过"] = "AiCad.Qualification.GeometryFailed0", ["几何检查待完成"] = "AiCad.Qualification.GeometryPending0", ["实体与水密网格已检查"] = "AiCad.Qualification.SolidChecked0", ["来源已核实"] = "AiCad.Qualification.SourcesVerified0", ["来源待核实"] = "AiCad.Qualification.SourcesPending0", ["需求已核验"] = "AiCad.Qualification.RequirementsVerified0", ["需求待核验"] = "AiCad.Qualification.RequirementsPending0", ["符合当前AI设备范围"] = "AiCad.Qualification.PrinterWithin0", ["超出或尚未核实当前AI设备范围"] = "AiCad.Qualification.PrinterOutside0", ["图片已初审"] = "AiCad.Qualification.ImageReviewed0", ["图片初审发现问题"] = "AiCad.Qualification.ImageIssues0", ["图片初审无法判断"] = "AiCad.Qualification.ImageUncertain0", ["图片初审未完成（失败）"] = "AiCad.Qualification.ImageFailed0", ["图片初审回执待核实"] = "AiCad.Qualification.ImageUnknown0", ["图片初审中"] = "AiCad.Qualification.ImageQueued0", ["图片未初审"] = "AiCad.Qualification.ImageUnreviewed0", ["图片初审未报告明显核心结构问题；实物适配和使用性能仍需判断。"] = "AiCad.Qualification.PhysicalReviewSummary0",
    };
    /// <summary>
    /// Some values sit under "Design.AiCad." rather than "AiCad.", which T cannot reach. This table
    /// also drives IsRegistered, RegisteredSources and the message arm of Error.
    /// </summary>
    private static readonly Dictionary<string, string> SourceKeys = new(StringComparer.Ordinal)
    {
        ["跟随当前打印机"] = "AiCad.BuildSpace.Follow", ["20 × 20 × 20 cm"] = "AiCad.BuildSpace.Size20", ["30 × 30 × 30 cm"] = "AiCad.BuildSpace.Size30",
        ["登录已失效"] = "AiCad.Error.LoginExpired", ["请先处理正在进行的设计，再移出列表。"] = "AiCad.Library.ActiveCannotRemove", ["部分缓存无法读取，本机工程仍保留。"] = "AiCad.Library.CacheInvalid", ["已取消"] = "AiCad.Library.Cancelled", ["云端工程已删除，不能继续恢复。已保存到本机的文件仍保留。"] = "AiCad.Library.CloudDeleted", ["云端工程已到期，不能继续恢复。已保存到本机的文件仍保留。"] = "AiCad.Library.CloudExpired", ["服务暂未开放兼容的下载协议，请稍后再试。"] = "AiCad.Library.DownloadUnavailable", ["未完成修改，请检查名称或稍后重试；原设计保留。"] = "AiCad.Library.EditFailed", ["模型已过期"] = "AiCad.Library.Expired", ["正在生成"] = "AiCad.Library.Generating", ["暂时无法读取修改记录，请稍后重试。"] = "AiCad.Library.HistoryFailed", ["暂时无法读取云端设计，已显示内容仍保留。"] = "AiCad.Library.LoadFailed", ["本机设计"] = "AiCad.Library.LocalDesign", ["名称请输入 1–80 个字符。"] = "AiCad.Library.NameInvalid", ["待补充要求"] = "AiCad.Library.NeedInfo", ["未生成模型 · 可查看记录"] = "AiCad.Library.NoModel", ["文件仍在发布，请稍后重试下载，无需重新生成。"] = "AiCad.Library.ObjectPublishing", ["暂时无法打开这个设计，原文件仍保留。可稍后重试。"] = "AiCad.Library.OpenFailed", ["部分完成 · "] = "AiCad.Library.PartialPrefix", ["云端工程名额已满。请删除不需要的云端工程；隐藏或删除单个版本不会释放名额。"] = "AiCad.Library.ProjectLimitReached", ["暂时无法读取，请重试。"] = "AiCad.Library.ReadFailed", ["暂时无法读取，请稍后刷新。本机工程已保留。"] = "AiCad.Library.ReadLater", ["可查看 · 剩余 {0} 天"] = "AiCad.Library.Remaining", ["待保存"] = "AiCad.Library.SavePending", ["已保存"] = "AiCad.Library.Saved", ["暂无可打开的保存版本"] = "AiCad.Library.SavedUnavailable", ["有未保存的修改"] = "AiCad.Library.Unsaved",
        ["比例，无量纲"] = "Design.AiCad.Parameters.UnitRatio", ["源参数"] = "Design.AiCad.Parameters.SourceValue", ["更新模型"] = "Design.AiCad.Parameters.Update", ["模型参数"] = "Design.AiCad.Parameters.Title", ["修改参数后联网更新模型，保存后可继续编辑。"] = "Design.AiCad.Parameters.Description", ["返回模型"] = "Design.AiCad.Parameters.Close", ["应用全部参数并更新模型"] = "Design.AiCad.Parameters.ApplyAll", ["源工程参数"] = "AiCad.Parameters.SourceProject", ["修改参数后联网重建，源代码随工程一起保存。"] = "AiCad.Parameters.SourceRebuild",
        ["登录后查看剩余额度。"] = "AiCad.Quota.LoginFirst", ["剩余次数：暂时无法获取，请联网重试。"] = "AiCad.Quota.Retry", ["暂时无法读取剩余额度，请联网刷新；以服务器核验结果为准。"] = "AiCad.Quota.ReadFailed", ["今日新建模型可用次数已用完，请查看剩余额度或次日继续。"] = "AiCad.Error.DailyQuota", ["当前模型的 3 次结构修改已用完或正在处理中；参数修改额度独立计算。"] = "AiCad.Error.StructureQuota", ["当前模型的 10 次参数修改已用完或正在处理中。"] = "AiCad.Error.ParameterQuota", ["当前账号的执行或等待任务已达上限，请等待已有任务结束后重试原请求。本次没有扣次。"] = "AiCad.Error.UserQueueFull", ["此方案包含新版需求说明，请更新 App 后继续。原任务已保留，不会重新建模。"] = "AiCad.Error.ClientUpdate", ["此云端工程已到期，不能继续恢复或修改。已保存到本机的工程仍保留；重试不会延长期限。"] = "AiCad.Error.ProjectExpired", ["此云端工程已删除，不能恢复或继续提交。已保存到本机的工程仍保留。"] = "AiCad.Error.ProjectDeleted", ["登录已失效，请重新登录后重试原请求。"] = "AiCad.Error.LoginRequired", ["服务器暂时暂停接收新的建模需求。本次需求已保存在本机，未调用模型、未扣次数；恢复后可重试原请求。"] = "AiCad.Error.Paused", ["服务器未接受原请求，请核对需求或联系管理员。"] = "AiCad.Error.Rejected",
    };
    /// <summary>
    /// Several codes share one key, such as USER_QUEUE_FULL and USER_ADMISSION_FULL, and
    /// PROJECT_EXPIRED and PROJECT_FILE_EXPIRED. Its Error.* keys match the ones SourceKeys uses
    /// for the same situations.
    /// </summary>
    private static readonly Dictionary<string, string> CodeKeys = new(StringComparer.Ordinal)
    {
        ["DAILY_QUOTA_EXHAUSTED"] = "AiCad.Error.DailyQuota", ["MODEL_STRUCTURE_QUOTA_EXHAUSTED"] = "AiCad.Error.StructureQuota", ["MODEL_PARAMETER_QUOTA_EXHAUSTED"] = "AiCad.Error.ParameterQuota", ["USER_QUEUE_FULL"] = "AiCad.Error.UserQueueFull", ["USER_ADMISSION_FULL"] = "AiCad.Error.UserQueueFull", ["CLIENT_UPDATE_REQUIRED"] = "AiCad.Error.ClientUpdate", ["PROJECT_EXPIRED"] = "AiCad.Error.ProjectExpired", ["PROJECT_FILE_EXPIRED"] = "AiCad.Error.ProjectExpired", ["PROJECT_DELETED"] = "AiCad.Error.ProjectDeleted", ["LOGIN_REQUIRED"] = "AiCad.Error.LoginRequired", ["MODEL_NEW_INTERACTIONS_PAUSED"] = "AiCad.Error.Paused", ["MODEL_MAINTENANCE"] = "AiCad.Error.Paused", ["PROJECT_COUNT_LIMIT"] = "AiCad.Library.ProjectLimitReached", ["OBJECT_NOT_READY"] = "AiCad.Library.ObjectPublishing", ["OBJECT_DOWNLOADS_UNAVAILABLE"] = "AiCad.Library.DownloadUnavailable", ["OBJECT_DOWNLOAD_PROTOCOL_UNSUPPORTED"] = "AiCad.Library.DownloadUnavailable",
        ["CONTEXT_STALE"] = "AiCad.Error.ContextStale",
    };
    /// <summary>
    /// The pattern is anchored at both ends, so only the whole string matches. The optional suffix
    /// group is ignored, and only group 1 is read.
    /// </summary>
    [GeneratedRegex(@"^今日可新建模型：(不限次数|\d+)( 次)?$")] private static partial Regex DailyQuotaPattern();
    /// <summary>
    /// This follows the daily pattern's structure but with a different fixed prefix. It must match
    /// the full string too, or Localize returns the text untranslated.
    /// </summary>
    [GeneratedRegex(@"^本模型 AI 修改剩余：(不限次数|\d+)( 次)?$")] private static partial Regex StructureQuotaPattern();
}
/// <summary>
/// Immutable positional record of title, body and automation id. Its generated equality compares
/// all three values.
/// </summary>
public sealed record AiCadGuideSection(string Title, string Body, string AutomationId);
