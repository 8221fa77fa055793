/*
 * Builds one process-wide lookup of the split-collar editor's display strings, keyed by
 * case-sensitive ordinal localization keys, from six static tables. OwnTables supplies Core,
 * Panel, Lock and Fix in that order, and Extras, through ExtraTables, then supplies View and
 * Output. The Lazy field Merged copies all six into a single dictionary the first time All or Find
 * reads it, and caches it from then on. HostOwn works differently: it rebuilds a fresh dictionary
 * from the four own tables on every access. The code here never modifies a table after its
 * initializer has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Host copy for the split collar, keyed by localization key. The host's own tables are merged first,
/// then the extra view and output tables; a later table overwrites an earlier entry with the same key.
/// </summary>
internal static class SplitCollarHostStrings
{
    /// <summary>
    /// This is an iterator, so nothing runs until the sequence is enumerated, and each enumeration
    /// starts again from the first yield. It yields the static table references themselves, in
    /// merge-precedence order, not copies. Both Merged and HostOwn consume it, but they handle a
    /// key repeated across these four tables differently. Merged overwrites, so the later table
    /// wins. HostOwn goes through ToDictionary, which throws ArgumentException on a duplicate key,
    /// so the same overlap would make HostOwn fail while All keeps working.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<System.Collections.Generic.IReadOnlyDictionary<string, string>> OwnTables()
    {
        // Core comes first, so it has the lowest precedence of all six tables. Any later table
        // that defines the same key replaces Core's value. For example, if Panel also held
        // "Design.SplitCollar.Title", All and Find would return Panel's text.
        yield return Core;
        // Panel is second. Its entries override Core's on a shared key and are overridden by Lock,
        // Fix, View and Output. This order is set by these yields, not by where the fields are
        // declared.
        yield return Panel;
        // Lock is third, so its dialog texts win over Core and Panel for any key they share.
        // Core's "Unlock.*" and "Lock.*" keys differ from the keys in this table, so both sets
        // appear in the merged catalog.
        yield return Lock;
        // Fix is yielded last among the own tables, so it takes precedence over Core, Panel and
        // Lock. It still ranks below View and Output, which Merged applies afterwards.
        yield return Fix;
    }

    /// <summary>
    /// Returns the extra tables in the order ExtraTables adds them. Unlike OwnTables, this is
    /// eager: the list is fully built before the caller sees it. In the shown code only Merged's
    /// factory calls this, and it does so once.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<System.Collections.Generic.IReadOnlyDictionary<string, string>> Extras()
    {
        // A new list is created on every call because ExtraTables appends rather than replaces.
        // Reusing a shared list would add View and Output again on each call. That would double
        // the merge work, although the overwrite rule would leave the result the same.
        var tables = new System.Collections.Generic.List<System.Collections.Generic.IReadOnlyDictionary<string, string>>();
        // After this call the list holds View at index 0 and Output at index 1. That order is what
        // makes Output the final writer in the merge.
        ExtraTables(tables);
        // Callers receive the list typed as an IEnumerable. In the shown code it has exactly two
        // elements.
        return tables;
    }

    /// <summary>
    /// Appends to whatever the caller's list already contains and never clears it. Because Output
    /// is added after View, it is the very last table Merged applies, so it wins over every other
    /// table on a shared key. The list must be non-null, otherwise Add throws
    /// NullReferenceException. If this ran before View and Output were assigned, it would append
    /// null references, which the merge loop would then fail on.
    /// </summary>
    private static void ExtraTables(System.Collections.Generic.List<System.Collections.Generic.IReadOnlyDictionary<string, string>> tables)
    {
        // View labels (mode captions, section/path copy, dimension labels) — one table.
        tables.Add(View);
        // Output stage (gates, manifest and record copy) — one table.
        tables.Add(Output);
    }

    /// <summary>All host tables merged into one catalog.</summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, string> All => Merged.Value;

    /// <summary>
    /// The host's own tables alone, without the extra view and output tables.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, string> HostOwn =>
        OwnTables().SelectMany(t => t).ToDictionary(p => p.Key, p => p.Value, System.StringComparer.Ordinal);

    /// <summary>Looks the key up in the merged catalog. Missing key → null → caller's default wins.</summary>
    public static string? Find(string key) => Merged.Value.GetValueOrDefault(key);

    /// <summary>
    /// The Lazy wrapper is needed here. Static field initializers run in textual order, and Core,
    /// Fix, Lock, Output, Panel and View are all declared below this line. An eager initializer at
    /// this point would enumerate null tables and throw, which would surface as a
    /// TypeInitializationException. With Lazy's default thread-safe mode the factory runs at most
    /// once, even if several threads read All or Find at the same moment. If the factory throws,
    /// that exception is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> Merged = new(() =>
    {
        // Uses the same ordinal comparer as the source tables, so matching is exact and
        // case-sensitive. For example, Find("Design.SplitCollar.Mode.Whole") misses the stored
        // "…Mode.whole" and returns null. The caller's fallback is then used.
        var merged = new Dictionary<string, string>(StringComparer.Ordinal);
        // Walks the own tables in OwnTables order: Core, Panel, Lock, Fix. Each KeyValuePair is
        // deconstructed into key and value. The writes below happen in the same order, which is
        // what gives later tables precedence.
        foreach (var table in OwnTables())
            foreach (var (key, value) in table)
            {
                // Assigning through the indexer overwrites an existing entry, whereas Add would
                // throw. That is why overlapping keys across tables are tolerated here. For
                // example, if Core wrote "Design.SplitCollar.Title" and Fix later wrote the same
                // key, the merged value is Fix's.
                merged[key] = value;
            }

        // Extra tables (View / Output) are merged after the host's own tables.
        foreach (var table in Extras())
            foreach (var (key, value) in table)
            {
                // The same overwrite rule applies, but this loop runs after all own tables. As a
                // result, View and then Output override any own-table value. For example, if Core
                // and Output both defined "Design.SplitCollar.Output.Member", the merged catalog
                // holds Output's string.
                merged[key] = value;
            }

        // The Lazy caches this dictionary, and All and Find share it. All exposes it typed as
        // IReadOnlyDictionary. Find uses GetValueOrDefault, so an absent key yields null instead
        // of throwing KeyNotFoundException.
        return merged;
    });

    /// <summary>
    /// Uses indexer-style collection initialization, so a key written twice inside this table
    /// silently keeps the later value instead of throwing, as an Add-style initializer would. Many
    /// values are composite-format templates with numbered placeholders.
    /// "Design.SplitCollar.Identity.InvalidValue" uses {0} to {3}, so formatting it with composite
    /// formatting needs four arguments; fewer raise FormatException. The Arg separator keys are
    /// distinct from View's "View.ClauseSep", "View.ListSep" and "View.ReadingSep", even where the
    /// texts match, so neither set replaces the other.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> Core = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
    {
        // ---- Argument separators ------------------------------------------------------------------------
        ["Design.SplitCollar.Arg.ClauseSeparator"] = "；",
        ["Design.SplitCollar.Arg.ColonSeparator"] = "：",
        ["Design.SplitCollar.Arg.ListSeparator"] = "、",
        ["Design.SplitCollar.Arg.PlusSeparator"] = "＋",
        ["Design.SplitCollar.Arg.ReadingSeparator"] = " · ",
        // ---- Editing session / tabs ---------------------------------------------------------------------
        ["Design.SplitCollar.Title"] = "分体轴环与限位环",
        ["Design.SplitCollar.DefaultName"] = "轴环",
        ["Design.SplitCollar.PendingTitle"] = "轴环有未处理的输入",
        ["Design.SplitCollar.Kept"] = "轴环保持 v{0}",
        ["Design.SplitCollar.Target.New"] = "新建轴环",
        ["Design.SplitCollar.Target.Edit"] = "编辑轴环",
        ["Design.SplitCollar.Target.Switch"] = "切换",
        // ---- Host action outcomes -----------------------------------------------------------------------
        ["Design.SplitCollar.Host.Building"] = "正在生成整套轴环…",
        ["Design.SplitCollar.Host.Waiting"] = "等输入稳定后生成…",
        ["Design.SplitCollar.Host.SameInput"] = "输入与已提交结果相同，保持 v{0}（不升版本、不写撤销）",
        ["Design.SplitCollar.Host.Updated"] = "已整套更新为 v{0}",
        ["Design.SplitCollar.Host.PreviewValid"] = "预览有效：点“应用并结束”才写入工程",
        ["Design.SplitCollar.Host.Switched"] = "已切换：{0} → {1}",
        ["Design.SplitCollar.Host.SwitchedDraft"] = "已切换为“{0}”：当前组合有问题——{1}",
        ["Design.SplitCollar.Host.RawDormant"] = "休眠保留的原文：{0}（当前不使用；重新启用时需要修正）",
        ["Design.SplitCollar.Host.PlanApplied"] = "已写入草稿：{0}",
        ["Design.SplitCollar.Host.FixAdopted"] = "已采用修正：{0}",
        ["Design.SplitCollar.Host.FinishAnd"] = "完成编辑并{0}",
        ["Design.SplitCollar.Host.SwitchBody"] = "轴环有未处理的输入：继续修改，或放弃本次草稿后切换。",
        ["Design.SplitCollar.Host.PreviewSwitchBlocked"] = "新建预览期间不能切到其它物品：先应用或放弃预览",
        ["Design.SplitCollar.Host.Removed"] = "轴环已被删除或解除关联，编辑会话已结束",
        ["Design.SplitCollar.Host.RemovedPending"] = "轴环已被删除或解除关联，未提交的草稿已放弃",
        ["Design.SplitCollar.Host.SyncedDraftDropped"] = "工程已由撤销、重做或其它入口改变（v{0}）：未提交的草稿已放弃",
        ["Design.SplitCollar.Host.Copied"] = "已复制为新实例「{0}」（新编号、休眠表清空、不继承记录）",
        ["Design.SplitCollar.Host.OutputNoSaved"] = "轴环还没有已应用的结果：先应用预览",
        ["Design.SplitCollar.Host.MeshFailed"] = "轴环生成失败：网格没有通过导出级门禁",
        ["Design.SplitCollar.Host.RegionPicked"] = "已定位：{0}（只定位，不改参数）",
        // ---- Member lines -------------------------------------------------------------------------------
        ["Design.SplitCollar.Host.Member.Added"] = "{0} {1} v{2}（新增）",
        ["Design.SplitCollar.Host.Member.Restored"] = "{0} {1} v{2}（恢复原编号）",
        ["Design.SplitCollar.Host.Member.Changed"] = "{0} v{1}（几何变化）",
        ["Design.SplitCollar.Host.Member.IdentityOnly"] = "{0} v{1}（几何签名未变，生成身份已确认）",
        ["Design.SplitCollar.Host.Member.Dormant"] = "{0} {1} 停用（编号保留，切回时恢复）",
        ["Design.SplitCollar.Host.Member.Same"] = "成员未变 · 已更新条件（实例 v{0}）",
        // ---- Switch dialog ------------------------------------------------------------------------------
        ["Design.SplitCollar.Switch.Body"] = "「{0}」：确认后写入草稿，按完整组合重新检查；可以撤销。",
        ["Design.SplitCollar.Switch.Confirm"] = "确认：{0}",
        ["Design.SplitCollar.Switch.Line"] = "变化",
        ["Design.SplitCollar.Switch.Verify"] = "取消",
        ["Design.SplitCollar.Switch.Blocked"] = "不能提交",
        ["Design.SplitCollar.Switch.ScopeConflict"] = "轴仍计入本套成品：关闭轴参考会造成范围冲突（阻止提交）。请先把轴移出成品范围，再关闭轴参考",
        ["Design.SplitCollar.Switch.On"] = "开启{0}",
        ["Design.SplitCollar.Switch.Off"] = "关闭{0}",
        // ---- Preset picker ------------------------------------------------------------------------------
        ["Design.SplitCollar.Preset.Same"] = "参数已与该预设一致：不产生修改",
        ["Design.SplitCollar.Preset.Stale"] = "确认期间输入已改变：本次没有写入，请重新选择",
        ["Design.SplitCollar.Preset.Recommended"] = "（推荐 · 操作起点）",
        ["Design.SplitCollar.Preset.Caption"] = "候选预设（演示尺寸，不是标准型号或实物通过）",
        ["Design.SplitCollar.Preset.Rule"] = "换预设是整体赋值：先列出预设、结构、尺寸、紧固件配套与成员变化，确认后写入草稿；有限轴开关与来源、检查目标、装入方向、工艺条件、四类记录与成员编号保留",
        // ---- Member state tokens ------------------------------------------------------------------------
        ["Design.SplitCollar.State.Locked"] = "成员已锁定",
        ["Design.SplitCollar.State.Evaluating"] = "求值中",
        ["Design.SplitCollar.State.AwaitMigration"] = "待确认迁移",
        // ---- Generation identity ------------------------------------------------------------------------
        ["Design.SplitCollar.Identity.Label"] = "生成身份",
        ["Design.SplitCollar.Identity.NormalValue"] = "正常 · {0}",
        ["Design.SplitCollar.Identity.InvalidValue"] = "{0}：{1}（记录 {2}；当前 {3}）",
        ["Design.SplitCollar.Identity.BlockedValue"] = "{0}：{1}（记录 {2}；当前 {3}）——确认迁移前不能输出或冻结",
        ["Design.SplitCollar.Identity.CurrentBlocked"] = "生成身份正常；按当前规则与检查口径重新校验不通过：{0}",
        ["Design.SplitCollar.Identity.ConsistentRecheckFailed"] = "生成身份一致；按当前规则与检查口径重新校验不通过：{0}",
        ["Design.SplitCollar.Identity.CopyBlocked"] = "「{0}」不能复制为新实例：{1}",
        ["Design.SplitCollar.Identity.DraftAwaiting"] = "当前草稿只作隔离结果显示：生成身份待迁移或无法确定，完成编辑时一并确认迁移",
        ["Design.SplitCollar.Identity.UnchangedPending"] = "未修改 · 几何仍待确认",
        ["Design.SplitCollar.Identity.ConfirmAction"] = "按当前规则重新生成并确认迁移…",
        ["Design.SplitCollar.Identity.BannerRule"] = "问题对象保留编号、版本、签名、历史输出与旧记录；确认迁移前不能输出、冻结或复制",
        ["Design.SplitCollar.Identity.CurrentRule"] = "当前资格与历史结论分开：先在模板里修正，不能借冻结或复制绕过当前检查",
        ["Design.SplitCollar.Identity.ConflictRule"] = "编号冲突：不改号、不合并、不丢引用；先撤销或显式处理冲突对象（照常可以离开、不保存关闭）",
        ["Design.SplitCollar.Identity.Confirm.Title"] = "确认生成身份迁移",
        ["Design.SplitCollar.Identity.Confirm.Body"] = "「{0}」将按当前规则重新生成：先看差异，确认后一次提交（可以撤销）。",
        ["Design.SplitCollar.Identity.Confirm.Action"] = "确认迁移",
        ["Design.SplitCollar.Identity.Confirm.Rule"] = "身份",
        ["Design.SplitCollar.Identity.Confirm.SignatureOf"] = "{0} 几何签名",
        ["Design.SplitCollar.Identity.Confirm.NewMember"] = "新成员（v1）",
        ["Design.SplitCollar.Identity.Confirm.SignatureSame"] = "签名不变",
        ["Design.SplitCollar.Identity.Confirm.SignatureChanged"] = "{0} → {1}",
        ["Design.SplitCollar.Identity.Confirm.AfterBuild"] = "重建后确定",
        ["Design.SplitCollar.Identity.Confirm.Versions"] = "版本",
        ["Design.SplitCollar.Identity.Confirm.VersionsValue"] = "实例 v{0} → v{1}；{2}",
        ["Design.SplitCollar.Identity.Confirm.MemberIdentity"] = "{0} v{1} → v{2}（只确认身份）",
        ["Design.SplitCollar.Identity.Confirm.MemberVersion"] = "{0} v{1} → v{2}",
        ["Design.SplitCollar.Identity.Confirm.Members"] = "成员与编号（迁移不改号）",
        ["Design.SplitCollar.Identity.Confirm.Records"] = "记录",
        ["Design.SplitCollar.Identity.Confirm.RecordsValue"] = "四类记录与不可变历史保留；按新签名重新判断是否仍对应（不自动重新链接）",
        ["Design.SplitCollar.Identity.Confirm.Stale"] = "确认期间生成身份或草稿已改变：本次没有提交，请重新确认",
        // ---- Pre-write save barrier ---------------------------------------------------------------------
        ["Design.SplitCollar.Save.Building"] = "轴环正在生成：等生成完成后再保存",
        ["Design.SplitCollar.Save.Draft"] = "轴环有未处理的输入：先修正或放弃，再保存",
        ["Design.SplitCollar.Save.InputChanged"] = "保存等待期间轴环的输入已改变：本次没有写盘，请重新保存",
        ["Design.SplitCollar.Save.Invalid"] = "轴环当前组合有问题：先在面板里修正或放弃本次草稿，再保存",
        ["Design.SplitCollar.Save.Locked"] = "轴环的整套更新被成员锁定阻止，本次没有写盘：{0}",
        ["Design.SplitCollar.Save.Blocked"] = "不能保存：{0}",
        ["Design.SplitCollar.Save.AwaitingMigration"] = "生成身份待确认：完成编辑并确认迁移后再保存",
        ["Design.SplitCollar.Save.IdentityBlocked"] = "「{0}」{1}：{2}——不能保存工程（不写盘、原档不被覆盖）；先撤销或在模板里显式处理",
        ["Design.SplitCollar.Output.IdentityBlocked"] = "按当前规则与检查口径不能输出：{0}",
        // ---- Output stage texts -------------------------------------------------------------------------
        ["Design.SplitCollar.Output.DesignReference"] = "设计参考平台",
        ["Design.SplitCollar.Output.DeviceMapped"] = "本次目标设备在打印机配置列表里恰好一项可用配置",
        ["Design.SplitCollar.Output.DeviceUnmapped"] = "打印机配置列表里没有与本次目标设备一一对应的可用配置：本次工艺身份未确认",
        ["Design.SplitCollar.Output.DeviceNoProfile"] = "本次目标设备没有打印机配置身份：本次工艺身份未确认",
        ["Design.SplitCollar.Output.DeviceReferenceOnly"] = "只有设计参考平台的空间：本次工艺身份未确认（不回退到工程工艺设备）",
        ["Design.SplitCollar.OutputBlock.Head"] = "{0}不能输出：",
        ["Design.SplitCollar.OutputBlock.TailKept"] = "；可改用已保存的 v{0}",
        ["Design.SplitCollar.Members.Print"] = "打印：{0}",
        ["Design.SplitCollar.Members.Purchased"] = "另备：{0}",
        ["Design.SplitCollar.Members.Dormant"] = "停用（编号保留）：{0}",
        // ---- Lock alert ---------------------------------------------------------------------------------
        ["Design.SplitCollar.Lock.Member"] = "{0} {1}",
        ["Design.SplitCollar.Lock.Status"] = "轴环整套更新被阻止：{0} 已锁定 · 未写入，草稿保留（零半提交）——用“解锁成员…”解锁后再完成编辑",
        ["Design.SplitCollar.Lock.UnlockedOne"] = "已解锁 {0} {1} · 仍有锁定成员，草稿保留",
        ["Design.SplitCollar.Lock.UnlockedAll"] = "已解锁 {0} {1} · 草稿保留——点“完成编辑”整套提交，会重新检查成员、几何与全部门禁",
        ["Design.SplitCollar.Unlock.Open"] = "解锁成员…",
        ["Design.SplitCollar.Unlock.NotUnlockable"] = "工程只读或成员内含锁定内容：解锁物品不能解除这次阻止",
        ["Design.SplitCollar.Unlock.FooterNote"] = "{0} 已锁定：完成编辑会被整体阻止，先逐件解锁（草稿保留）",
        ["Design.SplitCollar.Unlock.None"] = "没有锁定的成员",
        // ---- Card ---------------------------------------------------------------------------------------
        ["Design.SplitCollar.Card.Title"] = "分体轴环「{0}」",
        ["Design.SplitCollar.Card.SourceValue"] = "E03 分体轴环与限位环 · {0}",
        ["Design.SplitCollar.Card.RoleValue"] = "编号 {0} · {1} · v{2}",
        ["Design.SplitCollar.Card.Members"] = "成员与编号",
        ["Design.SplitCollar.Card.SizeValue"] = "净孔 {0} × 外径 {1} × 环宽 {2} mm",
        ["Design.SplitCollar.Card.Detail"] = "{0} · {1} · v{2}",
        ["Design.SplitCollar.Card.LastOutput"] = "上次输出",
        ["Design.SplitCollar.Card.LockedMembers"] = "{0} 已锁定：可以进入编辑；完成编辑前在面板底部“解锁成员…”逐件解锁",
        ["Design.SplitCollar.Card.RealUnverified"] = "实物夹紧、保持与寿命未验证（本轮只做名义几何检查）",
        ["Design.SplitCollar.Card.LayerSuite"] = "两件是同一模板来源：只输出一半也按整套成品判断",
        ["Design.SplitCollar.Card.LayerSingle"] = "单件：输出此件",
        ["Design.SplitCollar.Card.OutputSuite"] = "输出整套",
        ["Design.SplitCollar.Card.OutputMember"] = "只输出{0}",
        ["Design.SplitCollar.Card.Output"] = "输出",
        ["Design.SplitCollar.Card.Copy"] = "复制为新实例",
        ["Design.SplitCollar.Card.Swap"] = "交换两半打印排布",
        ["Design.SplitCollar.Card.Delete"] = "删除整套",
        ["Design.SplitCollar.Card.DeleteTitle"] = "删除整套轴环",
        ["Design.SplitCollar.Card.DeleteBody"] = "删除「{0}」的全部成员（同一模板来源，不留半套）；其它物品不受影响，可撤销。",
        ["Design.SplitCollar.Card.DeleteMembers"] = "将删除",
        ["Design.SplitCollar.Card.DeleteKeeps"] = "不受影响",
        ["Design.SplitCollar.Card.DeleteKeepsValue"] = "其它物品与模板；撤销可恢复成员与编号",
        ["Design.SplitCollar.Card.Deleted"] = "已删除整套轴环「{0}」",
        ["Design.SplitCollar.Card.DetachBody"] = "「{0}」将解除模板关联：成员冻结为普通物品（带来源条件；不能再按模板重建）。",
        ["Design.SplitCollar.Card.Copied"] = "已复制为新实例「{0}」",
        ["Design.SplitCollar.Card.Swapped"] = "已交换「{0}」两半的打印排布（角色、编号、版本与输出资格不变）",
        ["Design.SplitCollar.Card.NotReadyTitle"] = "轴环有未处理的输入",
        ["Design.SplitCollar.Card.NotReadyBody"] = "{0}之前需要先处理正在编辑的轴环：继续修正，或放弃本次草稿恢复上次有效版本后继续。",
        ["Design.SplitCollar.Card.Action.Copy"] = "复制",
        ["Design.SplitCollar.Card.Action.Detach"] = "解除模板关联",
        ["Design.SplitCollar.Card.Action.Delete"] = "删除",
        ["Design.SplitCollar.Card.Action.Swap"] = "交换两半",
        // ---- Frozen member ------------------------------------------------------------------------------
        ["Design.SplitCollar.Frozen.Banner"] = "历史几何无效：这个由轴环冻结的物品保存的网格没有通过合法性门禁，只能诊断，不能输出",
        ["Design.SplitCollar.Frozen.SourceValue"] = "E03 轴环冻结件 · {0} · {1} · 签名 {2}",
        ["Design.SplitCollar.Frozen.State"] = "几何状态",
        ["Design.SplitCollar.Frozen.StateFrozen"] = "已冻结（独立几何副本，不能再按模板重建）",
        ["Design.SplitCollar.Frozen.Rule"] = "冻结件保留冻结时的来源条件与制造输出限制；输出前按来源成品范围再核一次",
        // ---- Object tree --------------------------------------------------------------------------------
        ["Design.SplitCollar.Tree.Suite"] = "{0} · {1} · v{2} · {3} 件",
        ["Design.SplitCollar.Tree.Member"] = "{0} · v{1}",
        ["Design.SplitCollar.Tree.MemberSingle"] = "{0} · v{1}",
        ["Design.SplitCollar.Tree.Tag.MembersIncomplete"] = "成员不完整",
        ["Design.SplitCollar.Tree.Tag.Conflict"] = "编号冲突",
        ["Design.SplitCollar.Tree.Tag.MemberTable"] = "成员编号表无法读取",
        ["Design.SplitCollar.Tree.Tag.SigMismatch"] = "签名不符",
        ["Design.SplitCollar.Tree.Tag.Pending"] = "几何待迁移",
        ["Design.SplitCollar.Tree.Tag.Invalid"] = "当前检查不通过",
        ["Design.SplitCollar.Tree.Tag.Unknown"] = "几何身份无法确定",
        ["Design.SplitCollar.Tree.Tag.HistoricInvalid"] = "历史几何无效",
    };

    /// <summary>
    /// Despite its field name, this table holds summary, fastener-detail, spec-snapshot, BOM-row,
    /// pose and card-summary texts. It is the last own table merged, so it outranks Core, Panel and
    /// Lock on a shared key. Some keys end in lowercase or mixed-case tokens such as "Spec.screwId"
    /// or "Region.out", and a lookup must match that spelling exactly.
    /// "Design.SplitCollar.Summary.BoreGapValue" uses {0} to {5}, so it needs six format arguments.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> Fix = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
    {
        ["Design.SplitCollar.Summary.IdealVolume"] = "理想体积（解析，每件）",
        ["Design.SplitCollar.Summary.IdealVolumeValue"] = "{0} mm³（不含离散误差；上面各成员的体积是网格体积）",
        ["Design.SplitCollar.Summary.Budget"] = "首样板预算",
        ["Design.SplitCollar.Summary.BudgetIn"] = "{0}（含固定件外伸；默认设计目标，不是限制）· 在预算内",
        ["Design.SplitCollar.Summary.BudgetOver"] = "{0}（含固定件外伸；默认设计目标，不是限制）· 超出预算（仍按 100 mm 判断）",
        ["Design.SplitCollar.Summary.BoreGap"] = "净孔与缝",
        ["Design.SplitCollar.Summary.BoreGapValue"] = "Dh {0}（d0 {1}{2}{3}）· 自由缝 g {4}（{5}）",
        ["Design.SplitCollar.Summary.GapS01"] = "+X 一处",
        ["Design.SplitCollar.Summary.GapS02"] = "两处",
        ["Design.SplitCollar.Summary.Joint"] = "名义连接",
        ["Design.SplitCollar.Summary.JointValue"] = "G＝2q {0} · 杆端外伸 e {1} · {2}",
        ["Design.SplitCollar.Panel.DormantFields"] = "休眠字段里有 {0} 处待处理输入（{1}）：当前不使用，重新启用时需要修正",
        ["Design.SplitCollar.Region.out"] = "输出",
        ["Design.SplitCollar.Bore.ViewDia"] = "直径增量 ΔD",
        ["Design.SplitCollar.Bore.ViewRad"] = "单边径向 Δr",
        ["Design.SplitCollar.Bore.RadialInput"] = "单边径向补偿 Δr（＝ΔD/2，显示换算）",
        // ---- Fastener panel details ---------------------------------------------------------------------
        ["Design.SplitCollar.Fast.BearingSide"] = "{0} 承压",
        ["Design.SplitCollar.Fast.BearingSideValue"] = "头下 {0} · 螺母 {1}",
        ["Design.SplitCollar.Fast.PartFullPi"] = "完整 · {0} mm²（{1}π）",
        ["Design.SplitCollar.Fast.PartFull"] = "完整 · {0} mm²",
        ["Design.SplitCollar.Fast.PartNone"] = "无完整有效承压 · {0}",
        ["Design.SplitCollar.Fast.PartOver"] = "超界（{0}）· 真实接触 {1} mm²",
        ["Design.SplitCollar.Fast.Relations"] = "有限三维关系（静态终态）",
        ["Design.SplitCollar.Fast.RelationsValue"] = "共 {0} 对；分离且远离的成对关系不逐行列出，下面列 {1} 对",
        ["Design.SplitCollar.Fast.RelationValue"] = "{0} · {1} · {2}",
        // ---- Component spec snapshot --------------------------------------------------------------------
        ["Design.SplitCollar.Spec.screwId"] = "螺钉身份",
        ["Design.SplitCollar.Spec.nutId"] = "螺母身份",
        ["Design.SplitCollar.Spec.IdValue"] = "{0} · v{1} · 确认 {2}",
        ["Design.SplitCollar.Spec.Unrecorded"] = "未记录",
        ["Design.SplitCollar.Spec.NotConfirmed"] = "未确认",
        ["Design.SplitCollar.Spec.Snapshot"] = "尺寸快照",
        ["Design.SplitCollar.Spec.SnapshotSame"] = "（与当前一致）",
        ["Design.SplitCollar.Spec.SnapshotEdited"] = "（当前尺寸已手改，见下方提示；快照保留）",
        ["Design.SplitCollar.Spec.SnapshotNone"] = "没有快照",
        ["Design.SplitCollar.Spec.SourceChip"] = "{0}：{1}",
        // ---- BOM rows -----------------------------------------------------------------------------------
        ["Design.SplitCollar.Bom.PrintValueFull"] = "编号 {0} · v{1} · {2} · {3}",
        ["Design.SplitCollar.Bom.PurchasedValueFull"] = "编号 {0} · {1} · {2}",
        ["Design.SplitCollar.Bom.InProduct"] = "计入成品",
        ["Design.SplitCollar.Bom.NotInProduct"] = "不计入成品",
        // ---- Print-pose advice --------------------------------------------------------------------------
        ["Design.SplitCollar.Pose.AxisOf"] = "{0} 本次环轴",
        ["Design.SplitCollar.Pose.LocalFit"] = "局部试配",
        ["Design.SplitCollar.Pose.AssemblyFp"] = "装配指纹（整件）",
        // ---- Card summary lines -------------------------------------------------------------------------
        ["Design.SplitCollar.Card.Shaft"] = "有限轴",
        ["Design.SplitCollar.Card.ShaftValue"] = "Ds {0} · Z {1}…{2} · {3}",
        ["Design.SplitCollar.Card.ShaftOff"] = "未启用（配合与轴向装入未评估）",
        ["Design.SplitCollar.Card.Target"] = "检查目标",
        ["Design.SplitCollar.Card.LocalFit"] = "局部试配",
        ["Design.SplitCollar.Card.OutputPose"] = "输出姿态",
        ["Design.SplitCollar.Card.OutputPoseValue"] = "{0} → {1} mm",
        ["Design.SplitCollar.Card.Device"] = "目标设备",
        ["Design.SplitCollar.Card.DeviceFits"] = "放得下 · {0} · 工艺身份 {1}",
        ["Design.SplitCollar.Card.DeviceNotFits"] = "放不下（不改设计尺寸）· {0} · 工艺身份 {1}",
        ["Design.SplitCollar.Card.ProcessUnknown"] = "未确认",
        ["Design.SplitCollar.Card.SizePolicy"] = "尺寸政策",
        ["Design.SplitCollar.Card.SizePolicyValue"] = "{0} v{1}（E/J 产品 100 mm 硬上限）",
        ["Design.SplitCollar.Card.DetachNoExempt"] = "不免检",
        ["Design.SplitCollar.Card.DetachNoExemptValue"] = "解除关联不免除检查：冻结件按来源条件与尺寸政策照常检查，问题对象不能借解除关联绕过",
        ["Design.SplitCollar.Card.DetachUndo"] = "可撤销",
        ["Design.SplitCollar.Card.DetachUndoValue"] = "解除关联是一步操作，可以撤销恢复模板关联",
    };

    /// <summary>
    /// Holds the lock-block and unlock dialog texts. Core carries further "Unlock.*" keys such as
    /// "Unlock.Open", "Unlock.NotUnlockable" and "Unlock.None", so the unlock copy is split across
    /// two tables. Both parts reach All and HostOwn, since both tables are own tables.
    /// "LockBlock.Unlock" and Core's "Unlock.Open" are separate keys, so they are looked up
    /// independently.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> Lock = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
    {
        ["Design.SplitCollar.LockBlock.Title"] = "轴环整套更新被阻止：{0} 已锁定",
        ["Design.SplitCollar.LockBlock.TitleMember"] = "「{0} {1}」",
        ["Design.SplitCollar.LockBlock.Close"] = "关闭（保持锁定，草稿保留）",
        ["Design.SplitCollar.LockBlock.Unlock"] = "解锁成员…",
        ["Design.SplitCollar.LockBlock.Closed"] = "已关闭提示：{0} 仍锁定，草稿保留、未写入；底部“解锁成员…”可逐件解锁",
        ["Design.SplitCollar.Unlock.Title"] = "解锁成员（宿主编辑锁）",
        ["Design.SplitCollar.Unlock.Body"] = "只解锁你选的那一件，不会顺带解锁其它成员；草稿保留。解锁后仍需点“完成编辑”整套提交（重新检查成员、几何与全部门禁）。",
        ["Design.SplitCollar.Unlock.MemberLine"] = "· {0} {1} — 已锁定",
        ["Design.SplitCollar.Unlock.MemberContent"] = "· {0} {1} — 含锁定内容或所在分组已锁定（解锁物品后仍阻止，需另行解除）",
        ["Design.SplitCollar.Unlock.Member"] = "解锁 {0} {1}",
        ["Design.SplitCollar.Unlock.Cancel"] = "取消（保持锁定）",
        ["Design.SplitCollar.Unlock.Cancelled"] = "已取消解锁：{0} 仍锁定，草稿保留、未写入",
    };

    /// <summary>
    /// Output is the final table applied by Merged, so its entries take precedence over every other
    /// table. It belongs to the extras, so none of these keys appear in HostOwn. HostOwn lookups
    /// for output, manifest or record keys miss even though All contains them.
    /// "Design.SplitCollar.Output.RecLine" uses {0} to {10}, so formatting it needs eleven
    /// arguments. The "Record.Scope.*", "Record.Depends.*" and "Record.Hint.*" keys end in
    /// lowercase tokens, and any key assembled from such a token must match that case exactly.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> Output = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
    {
        ["Design.SplitCollar.Output.Member"] = "{0} v{1} · 签名 {2} · {3} · {4} · 工程配置条件：{5}",
        ["Design.SplitCollar.Output.FrozenMember"] = "{0}（冻结件）· 签名 {1} · {2} · 来源成品范围：{3}",
        ["Design.SplitCollar.Output.ReferenceNotOutput"] = "另备螺钉、螺母、有限轴、装入路径与尺寸剖面辅助物都不输出、不进生产文件",
        ["Design.SplitCollar.Output.PartialSuite"] = "只选了部分打印成员：另一半本次不输出、仍属整套来源，成品门禁按整套判定",
        ["Design.SplitCollar.Output.EvidencePending"] = "求值中",
        ["Design.SplitCollar.Output.ThisCondition"] = "本次目标设备 {0} · 本次工艺设备 {1} · 方向 {2}",
        ["Design.SplitCollar.Output.ProcessUnconfirmed"] = "未确认",
        ["Design.SplitCollar.Output.TargetMfg"] = "本次目标制造：{0}",
        ["Design.SplitCollar.Output.TargetPending"] = "预检后按本次实际输出网格判定",
        ["Design.SplitCollar.Output.TargetFits"] = "放得下",
        ["Design.SplitCollar.Output.TargetOutSlice"] = "放不下（制造限制：{0} mm）· 不能按此设备切片",
        ["Design.SplitCollar.Output.TargetOutExport"] = "放不下（制造限制：{0} mm）· 可导出模型，但该设备放不下",
        ["Design.SplitCollar.Output.TargetSizeOver"] = "超过 E/J 产品硬上限 100（本次实际输出 {0} mm）· 不能输出",
        ["Design.SplitCollar.Output.TargetUnsupported"] = "不支持本次姿态（{0}）· 不能输出",
        ["Design.SplitCollar.Output.SizeBlock"] = "本次实际输出包络 {0} mm：{1}",
        ["Design.SplitCollar.Output.SizeBlockDetail"] = "；按本次输出姿态的实际网格判定，与设备是否放得下无关：换大设备、改用编辑摆放或复制为独立几何副本都不能绕过，不会自动缩放；本批不输出、不写记录。",
        ["Design.SplitCollar.Output.ProductBlock"] = "E03 产品硬限制：整套成品 {0} mm，{1} mm 超过 100（只选一半也按整套成品判定）",
        ["Design.SplitCollar.Output.MemberBlock"] = "E03 产品硬限制：打印成员「{0}」{1} mm，{2} mm 超过 100",
        ["Design.SplitCollar.Output.ProductBlockDetail"] = "；成品＝打印成员装配坐标 ∪ 另备紧固件真实外形 ∪ 显式计入成品的轴，按真实包络判定、不按显示舍入：换大设备、只选一半、隐藏或改称参考都不能绕过；本批不输出、不写记录。",
        ["Design.SplitCollar.Output.PoseUnsupported"] = "不支持本次姿态：{0}",
        ["Design.SplitCollar.Output.PoseUnsupportedDetail"] = "；本次输出矩阵必须是有限的纯旋转（不含缩放、剪切或镜像）：不会静默复位为 0°，也不借用工程输出姿态的资格；本批不输出、不写记录。请在场景里重新摆放该物品，或改用推荐姿态。",
        ["Design.SplitCollar.Output.PoseFrozen"] = "冻结时的推荐姿态",
        ["Design.SplitCollar.Output.DeviceBlock"] = "「{0}」本次输出姿态的包络 {1} mm 放不进设备 {2}（{3} mm）",
        ["Design.SplitCollar.Output.DeviceBlockDetail"] = "；只阻止该设备的切片与发送，不阻止编辑、保存与普通导出；不会自动缩放（产品尺寸与目标设备是两行结论）。",
        ["Design.SplitCollar.Output.DeviceChanged"] = "目标设备在确认期间从「{0}」变为「{1}」：本次输出确认已失效，请重新预检",
        ["Design.SplitCollar.Output.ProcessChanged"] = "本次工艺设备身份在确认期间从「{0}」变为「{1}」：本次输出确认已失效，请重新预检",
        ["Design.SplitCollar.Output.ManufacturingBlocked"] = "不能作为合格制造结果输出：{0}（可以完成、保存与复制；需要合格制造输出时请修正后重新生成）",
        // ---- Output BOM ---------------------------------------------------------------------------------
        ["Design.SplitCollar.Output.BomMembers"] = "打印成员：{0}",
        ["Design.SplitCollar.Output.BomMemberOut"] = "{0} {1}（本次输出）",
        ["Design.SplitCollar.Output.BomMemberKept"] = "{0} {1}（本次未选，仍属整套来源）",
        ["Design.SplitCollar.Output.BomPurchased"] = "另备件：{0}",
        ["Design.SplitCollar.Output.BomPurchasedLine"] = "{0} {1} · {2}（{3}）",
        ["Design.SplitCollar.Output.BomLine"] = "{0} · {1}（{2}）",
        ["Design.SplitCollar.Output.BomNoNumber"] = "编号未分配",
        ["Design.SplitCollar.Output.BomDormant"] = "停用（休眠）编号：{0}",
        ["Design.SplitCollar.Output.BomDormantPrint"] = "{0} {1}（打印成员 · 休眠 v{2}）",
        ["Design.SplitCollar.Output.BomDormantPurchased"] = "{0} {1}（另备件 · 休眠）",
        ["Design.SplitCollar.Output.BomReferences"] = "参考：{0}",
        ["Design.SplitCollar.Output.BomAux"] = "装入路径、尺寸与剖面辅助物（参考，不输出、不计件数）",
        ["Design.SplitCollar.Output.BomProduct"] = "产品尺寸：{0}",
        ["Design.SplitCollar.Output.BomProductValue"] = "{0} mm（{1}）",
        ["Design.SplitCollar.Output.BomPlanInstall"] = "检查目标（政策）：核对安装方案——已启用的有限轴配合、杆孔、承压、接缝与装入路径是必要条件；必要条件失败或未评估时不放行",
        ["Design.SplitCollar.Output.BomPlanDesign"] = "检查目标（政策）：仅设计环体——自身制造几何与 E03 产品范围合格即可完成与输出；安装／夹紧未验证",
        ["Design.SplitCollar.Output.BomLimits"] = "限制：{0}",
        ["Design.SplitCollar.Output.LimitInstall"] = "安装／夹紧未验证（软件检查不是安装或夹紧通过）",
        ["Design.SplitCollar.Output.LimitThread"] = "有效螺纹啮合未确认（名义杆长覆盖螺母厚度不等于旋合通过）",
        ["Design.SplitCollar.Output.Unrecorded"] = "未记录",
        ["Design.SplitCollar.Output.ActionExport"] = "导出",
        ["Design.SplitCollar.Output.ActionSlice"] = "发送到切片",
        ["Design.SplitCollar.Output.RecLine"] = "{0} 实例 v{1} · {2} v{3} · 签名 {4} · {5} · 本次包络 {6} · 目标设备 {7}（{8}）· 本次工艺设备 {9} · {10}",
        ["Design.SplitCollar.Output.RecNotFits"] = "放不下",
        ["Design.SplitCollar.Output.RecPoseMatrix"] = "{0}（实际编辑变换）",
        ["Design.SplitCollar.Output.RecPoseRotUnrecorded"] = "{0} 转角未记录",
        ["Design.SplitCollar.Output.RecSource"] = "来源条件标识 {0}",
        ["Design.SplitCollar.Output.RecAssembly"] = "本次装配指纹 {0}",
        ["Design.SplitCollar.Output.ConfirmMigration"] = "确认迁移…",
        ["Design.SplitCollar.Output.LastOutput"] = "上次输出：{0}",
        ["Design.SplitCollar.Pose.NotRecommended"] = "按{0}输出（未使用推荐姿态）",
        // ---- Frozen member output -----------------------------------------------------------------------
        ["Design.SplitCollar.Frozen.Scope"] = "来源成品范围",
        ["Design.SplitCollar.Frozen.ScopeOk"] = "合格（ok）：来源成品 {0} mm",
        ["Design.SplitCollar.Frozen.ScopeOver"] = "超限（over）：{0}",
        ["Design.SplitCollar.Frozen.ScopeUnknown"] = "无法确认（unknown）：{0}",
        ["Design.SplitCollar.Frozen.ScopeRestricted"] = "受限：{0}",
        ["Design.SplitCollar.Frozen.ScopeLine"] = "来源成品范围：{0}",
        ["Design.SplitCollar.Frozen.Parts"] = "成品组成",
        ["Design.SplitCollar.Frozen.Basis"] = "依据",
        ["Design.SplitCollar.Frozen.Policy"] = "尺寸政策",
        ["Design.SplitCollar.Frozen.PolicyLine"] = "尺寸政策：{0}",
        ["Design.SplitCollar.Frozen.EditPose"] = "编辑摆放",
        ["Design.SplitCollar.Frozen.EditPoseValue"] = "{0} · {1}（冻结保留原物品的实际编辑变换）",
        ["Design.SplitCollar.Frozen.Digest"] = "来源条件标识",
        ["Design.SplitCollar.Frozen.OverBlock"] = "来源成品范围超限：{0}",
        ["Design.SplitCollar.Frozen.UnknownBlock"] = "来源成品范围无法确认：{0}",
        ["Design.SplitCollar.Frozen.PolicyBlock"] = "尺寸政策受限：{0}",
        ["Design.SplitCollar.Frozen.BlockDetail"] = "；冻结件仍受 E03 产品政策约束：导出、切片与混选整批拒绝、不写记录，保存重开后照样；不会自动改输入、隐藏另备件或缩放网格。需要输出时撤销冻结回到模板修正后再冻结。",
        ["Design.SplitCollar.Frozen.SourceChanged"] = "「{0}」的来源条件已变化：本次输出确认已失效，请重新预检（未输出、未写记录）",
        ["Design.SplitCollar.Frozen.ManufacturingBlocked"] = "不能作为合格制造结果输出：这个由分体轴环冻结的物品在冻结时{0}；冻结只保留几何、不修复几何（可以保存与复制；需要合格制造输出时请用模板修正后重新生成）",
        ["Design.SplitCollar.Frozen.Restriction.rbUnk"] = "导出级回读未确认（rbUnk）",
        // ---- Output manifest ----------------------------------------------------------------------------
        ["Design.SplitCollar.Manifest.Note"] = "E03 输出清单：只输出所选打印成员；另备螺钉、螺母、有限轴、装入路径与尺寸剖面辅助物不进生产文件；本次输出条件与工程配置条件分列",
        ["Design.SplitCollar.Manifest.Action.Slice"] = "发送到切片（{0}）",
        ["Design.SplitCollar.Manifest.Action.3mf"] = "导出 3MF",
        ["Design.SplitCollar.Manifest.Action.Stl"] = "导出 STL",
        ["Design.SplitCollar.Manifest.Pose.Recommended"] = "推荐姿态（工程输出姿态的逐成员矩阵）",
        ["Design.SplitCollar.Manifest.Pose.Edit"] = "编辑摆放（本次编辑矩阵）",
        ["Design.SplitCollar.Manifest.Layout.3mf"] = "3MF 内逐件",
        ["Design.SplitCollar.Manifest.Layout.Separate"] = "逐件 STL",
        ["Design.SplitCollar.Manifest.Layout.Merged"] = "合并 STL",
        ["Design.SplitCollar.Manifest.Excluded"] = "另备件、轴、路径、工具、尺寸与剖面辅助物：零混入 STL／制造 3MF／切片",
        ["Design.SplitCollar.Manifest.NotExported"] = "{0}（本次未勾选，未输出）",
        ["Design.SplitCollar.Manifest.File.3mf"] = "{0} 中的「{1}」",
        ["Design.SplitCollar.Manifest.File.Merged"] = "{0}（合并文件）",
        ["Design.SplitCollar.Manifest.File.Slice"] = "（发送到切片，没有用户文件）",
        ["Design.SplitCollar.Manifest.TargetFits"] = "{0} · 放得下",
        ["Design.SplitCollar.Manifest.TargetOut"] = "{0} · 放不下（制造限制：{1} mm）",
        ["Design.SplitCollar.Manifest.TargetNone"] = "目标设备未确认",
        ["Design.SplitCollar.Manifest.ProductOk"] = "E03 本次姿态产品门禁：各轴 ≤100（与目标设备资格分开）",
        ["Design.SplitCollar.Manifest.ProjectNote"] = "工程配置条件（工程保存的输出姿态、工艺设备、材料与层高），不代表本次输出",
        ["Design.SplitCollar.Manifest.Sources"] = "outputPose／outputMatrix／outputPoseFp／outputCondition／targetManufacturing＝本次输出条件：变换与方向来自本次输出矩阵，工艺设备来自本次目标设备的工艺身份（未确认时如实标注、不回退到工程设备），材料与层高继承工程配置；poseFp／projectCondition＝工程配置条件",
        // ---- Records ------------------------------------------------------------------------------------
        ["Design.SplitCollar.Record.State"] = "状态",
        ["Design.SplitCollar.Record.Why"] = "原因",
        ["Design.SplitCollar.Record.Compared"] = "比较项数",
        ["Design.SplitCollar.Record.ComparedValue"] = "{0} 项（实际比较）",
        ["Design.SplitCollar.Record.Change"] = "{0} · {1}",
        ["Design.SplitCollar.Record.Changed"] = "已改变",
        ["Design.SplitCollar.Record.FromTo"] = "记录时 {0} → 当前 {1}",
        ["Design.SplitCollar.Record.MissingItem"] = "缺失：{0}",
        ["Design.SplitCollar.Record.MissingNoItem"] = "快照没有这一项（历史条件不完整）",
        ["Design.SplitCollar.Record.Link"] = "链接信息",
        ["Design.SplitCollar.Record.NoLink"] = "链接信息不可读",
        ["Design.SplitCollar.Record.LinkGeo"] = "几何 {0}",
        ["Design.SplitCollar.Record.LinkCount"] = "{0} 项条件",
        ["Design.SplitCollar.Record.LinkSum"] = "当时结论：{0}",
        ["Design.SplitCollar.Record.Conditions"] = "链接时条件",
        ["Design.SplitCollar.Record.Version"] = "版本",
        ["Design.SplitCollar.Record.VersionValue"] = "v{0}（历史 {1} 版）",
        ["Design.SplitCollar.Record.VersionRevised"] = "v{0}（{1} 修订；历史 {2} 版）",
        ["Design.SplitCollar.Record.VersionDormant"] = "未链接（休眠 v{0}；历史 {1} 版）",
        ["Design.SplitCollar.Record.LinkContent"] = "链接时内容",
        ["Design.SplitCollar.Record.ContentItem"] = "{0}：{1}",
        ["Design.SplitCollar.Record.History"] = "历史",
        ["Design.SplitCollar.Record.HistoryBroken"] = "{0}的历史无法读取：不能链接或修订（原文保留）",
        ["Design.SplitCollar.Record.Scope"] = "适用范围",
        ["Design.SplitCollar.Record.Scope.ck"] = "软件检查：整件几何、紧固件、有限轴、检查目标与检查口径",
        ["Design.SplitCollar.Record.Scope.pr"] = "实际打印：只看打印成员几何与打印条件（只改外部轴或螺钉长度不失效）",
        ["Design.SplitCollar.Record.Scope.as"] = "实际装配／试配：整件（打印成员、紧固件、有限轴与装入方向）",
        ["Design.SplitCollar.Record.Scope.us"] = "使用／保持：整件（不推导夹紧力、保持力或寿命）",
        ["Design.SplitCollar.Record.Rule"] = "记录只由明确操作链接；链接、重新链接、修订与解除都生成新版本，旧版本不可变地进入历史；复制不继承实物结论",
        ["Design.SplitCollar.Record.Separate"] = "使用／保持观察与打印、装配分开记录",
        ["Design.SplitCollar.Record.LinkAction"] = "链接到当前几何与条件",
        ["Design.SplitCollar.Record.Relink"] = "重新链接到当前条件",
        ["Design.SplitCollar.Record.Unlink"] = "解除链接",
        ["Design.SplitCollar.Record.NoGeometry"] = "{0}：当前没有有效几何（草稿有未处理输入、待迁移、有错误或成员未生成），不能链接",
        ["Design.SplitCollar.Record.Pending"] = "{0}：求值中，求值完成后才能链接",
        ["Design.SplitCollar.Record.AlreadyCurrent"] = "{0}已对应当前条件，不改版本",
        ["Design.SplitCollar.Record.Linked"] = "{0}已链接（v{1}；{2}）",
        ["Design.SplitCollar.Record.Relinked"] = "{0}已重新链接（v{1}；上一版进入历史）",
        ["Design.SplitCollar.Record.Unlinked"] = "{0}已解除链接（这一版进入历史）",
        ["Design.SplitCollar.Record.Revised"] = "{0}内容已修订：v{1} 进入历史，当前 v{2}",
        ["Design.SplitCollar.Record.Depends.ck"] = "依赖整件几何、紧固件、有限轴与检查口径",
        ["Design.SplitCollar.Record.Depends.pr"] = "只依赖打印成员几何与打印条件",
        ["Design.SplitCollar.Record.Depends.as"] = "依赖整件与装入方向",
        ["Design.SplitCollar.Record.Depends.us"] = "依赖整件",
        ["Design.SplitCollar.Record.Hint.unverified"] = "未链接",
        ["Design.SplitCollar.Record.Hint.record"] = "适用",
        ["Design.SplitCollar.Record.Hint.oldrule"] = "旧检查口径",
        ["Design.SplitCollar.Record.Hint.stale"] = "不适用（条件已变）",
        ["Design.SplitCollar.Record.Hint.incomplete"] = "历史条件不完整",
        ["Design.SplitCollar.Record.Hint.badsig"] = "签名不符",
        ["Design.SplitCollar.Record.Hint.fmtUnsup"] = "格式不支持",
        ["Design.SplitCollar.Record.Hint.nosrc"] = "来源缺失",
        ["Design.SplitCollar.Record.Hint.na"] = "不适用",
    };

    /// <summary>
    /// Holds panel status, region navigator, summary, structure, parameter, lug, hole, material,
    /// shaft, fastener, spec, target, process-device, check, BOM, pose and fix-proposal texts.
    /// Related keys are spread over several tables. Panel has "Region.bore" through "Region.path",
    /// while Fix has "Region.out". Panel has "Bore.Radial" while Fix has "Bore.ViewDia" and
    /// "Bore.RadialInput". Since all of these are own tables, both All and HostOwn contain the full
    /// set. "Design.SplitCollar.Panel.Header" uses {0} to {3}, so it needs four arguments.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> Panel = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
    {
        ["Design.SplitCollar.Panel.Custom"] = "自定义",
        ["Design.SplitCollar.Panel.DraftFirst"] = "先处理未完成的输入",
        ["Design.SplitCollar.Panel.SuiteLine"] = "{0} · {1} · {2}",
        ["Design.SplitCollar.Panel.Header"] = "成品 {0} · 打印 {1} 件 · v{2} · {3}",
        ["Design.SplitCollar.Panel.MemberNew"] = "新",
        ["Design.SplitCollar.Panel.ReadCurrentConflict"] = "读数来自当前草稿（未应用）：当前组合有问题",
        ["Design.SplitCollar.Panel.ReadLastValid"] = "读数来自上次有效结果 v{0}（当前输入有问题或未处理）",
        ["Design.SplitCollar.Panel.MoreIssues"] = "另有 {0} 条错误（先处理上面的）",
        ["Design.SplitCollar.Panel.FixSearching"] = "正在复核修正候选…",
        ["Design.SplitCollar.Panel.Evaluating"] = "正在求值（显示上次结果）…",
        ["Design.SplitCollar.Panel.Locate"] = "去修正",
        ["Design.SplitCollar.Panel.LocateAt"] = "去修正：{0}",
        ["Design.SplitCollar.Panel.MemberPlace"] = "{0} · {1}",
        ["Design.SplitCollar.Panel.OutputGate"] = "只阻止合格制造输出（可以完成与保存）：{0}",
        ["Design.SplitCollar.Panel.Dormant"] = "休眠字段里有 {0} 处待处理输入：当前不使用，重新启用时需要修正",
        ["Design.SplitCollar.Panel.FixCaption"] = "经复核的修正候选（按修改后的完整组合重新求值）",
        ["Design.SplitCollar.Panel.FixNone"] = "没有经复核能消除该问题的修正候选：请按问题手动修改",
        // ---- Region navigator ---------------------------------------------------------------------------
        ["Design.SplitCollar.Region.bore"] = "内孔",
        ["Design.SplitCollar.Region.body"] = "外径与环宽",
        ["Design.SplitCollar.Region.split"] = "自由缝",
        ["Design.SplitCollar.Region.lug"] = "夹紧耳",
        ["Design.SplitCollar.Region.hole"] = "螺钉孔",
        ["Design.SplitCollar.Region.fast"] = "紧固件",
        ["Design.SplitCollar.Region.shaft"] = "有限轴",
        ["Design.SplitCollar.Region.path"] = "装入通路",
        // ---- Summary ------------------------------------------------------------------------------------
        ["Design.SplitCollar.Summary.Product"] = "成品包络",
        ["Design.SplitCollar.Summary.ProductValue"] = "{0} · 实例 v{1}",
        ["Design.SplitCollar.Summary.MemberSize"] = "编号 {0} · v{1} · {2} · 体积 {3} mm³",
        ["Design.SplitCollar.Summary.MemberValue"] = "编号 {0} · v{1}",
        ["Design.SplitCollar.Summary.Bore"] = "最终净孔 Dh",
        ["Design.SplitCollar.Summary.SignatureOf"] = "{0} 几何签名",
        ["Design.SplitCollar.Summary.Structure"] = "结构",
        ["Design.SplitCollar.Summary.LimitRule"] = "成品、打印成员与输出姿态执行 E/J 产品 100 mm 硬上限（含另备紧固件外伸与计入成品的轴）",
        ["Design.SplitCollar.Summary.Candidate"] = "全部尺寸与阈值是本轮设计候选；夹紧力、预紧、扭矩、轴向保持与寿命未经实物验证",
        // ---- Structure ----------------------------------------------------------------------------------
        ["Design.SplitCollar.Style.Current"] = "当前结构",
        ["Design.SplitCollar.Style.CurrentValue"] = "{0} · {1}",
        ["Design.SplitCollar.Style.Members"] = "成员",
        ["Design.SplitCollar.Style.MembersValue"] = "打印：{0}；另备：{1}",
        ["Design.SplitCollar.Style.RuleS01"] = "S01 单开口：一件打印环体，另备螺钉、螺母各一；切到 S02 时这件休眠（编号保留，切回时恢复）",
        ["Design.SplitCollar.Style.RuleS02"] = "S02 两半式：正 Y、负 Y 两件打印半环（几何相同也各有独立编号），另备螺钉、螺母各二；切到 S01 时两半休眠（编号保留，切回时恢复）",
        ["Design.SplitCollar.Style.MemberPicker"] = "选择半环",
        ["Design.SplitCollar.Style.MemberOption"] = "{0} · {1}",
        // ---- Parameter fields ---------------------------------------------------------------------------
        ["Design.SplitCollar.Bore.Radial"] = "单边径向补偿 Δr（显示）",
        ["Design.SplitCollar.Bore.RadialValue"] = "{0} mm（＝ΔD/2；权威值 ΔD＝{1} mm）",
        ["Design.SplitCollar.Bore.Diametral"] = "直径补偿 ΔD",
        ["Design.SplitCollar.Bore.DiametralValue"] = "{0} mm",
        ["Design.SplitCollar.Bore.Rule"] = "补偿只有一份权威值 ΔD（直径语义）：径向视图只换显示，不重复补偿、不改变 Dh、不进草稿",
        ["Design.SplitCollar.Bore.ViewPending"] = "补偿输入还没完成（原文「{0}」）：先改成有效数值或撤回，再切换补偿表示",
        ["Design.SplitCollar.Body.OuterRadius"] = "外半径 R",
        ["Design.SplitCollar.Body.BoreRadius"] = "内半径 r",
        ["Design.SplitCollar.Body.tRing"] = "环壁 tRing",
        ["Design.SplitCollar.Body.Rule"] = "外圆内接、内孔外切离散；环壁 tRing＝R−r ≥1.20（本模板候选阈值，含端点）",
        ["Design.SplitCollar.Split.a"] = "半缝 a",
        ["Design.SplitCollar.Split.RuleS01"] = "真实切缝 |Y|＜g/2（不是弹性压缩量，不按 g/π 推算夹紧后孔径）；零缝、负缝不融合",
        ["Design.SplitCollar.Split.RuleS02"] = "两处接缝各为 g；两半之间按平行缝面解析",
        // ---- Lug ----------------------------------------------------------------------------------------
        ["Design.SplitCollar.Lug.x0"] = "耳根 x0",
        ["Design.SplitCollar.Lug.x1"] = "耳外端 x1",
        ["Design.SplitCollar.Lug.tRoot"] = "耳根 tRoot",
        ["Design.SplitCollar.Lug.tEar"] = "耳厚 tEar",
        ["Design.SplitCollar.Lug.G"] = "名义夹持跨距 G",
        ["Design.SplitCollar.Lug.Rule"] = "耳区 X＝R−uRoot…R＋eOut；tRoot 为负时按真实并集画出缺口，耳根完全不连接时不生成",
        // ---- Hole ---------------------------------------------------------------------------------------
        ["Design.SplitCollar.Hole.xb"] = "孔轴 X",
        ["Design.SplitCollar.Hole.zb"] = "孔轴 Z",
        ["Design.SplitCollar.Hole.tEnd"] = "孔到耳端 tEnd",
        ["Design.SplitCollar.Hole.tInner"] = "孔到内侧 tInner",
        ["Design.SplitCollar.Hole.tZ"] = "孔到端面 tZ",
        ["Design.SplitCollar.Hole.Rule"] = "通孔沿 Y、只切耳，不钻入主圆环；孔外切多边形（最小通径不小于名义）",
        // ---- Material workbench -------------------------------------------------------------------------
        ["Design.SplitCollar.Material.Analytic"] = "解析 {0}",
        ["Design.SplitCollar.Material.Rule"] = "解析读数只作本支持域的必要检查；导出级回读对最终网格按截面读出，跨阈值的离散结果写“导出级未确认”（可以完成与保存，制造输出被拦）",
        ["Design.SplitCollar.Readback.Ok"] = "回读 {0} · 解析 {1} · 通过",
        ["Design.SplitCollar.Readback.Unconfirmed"] = "回读 {0} · 解析 {1} · 导出级未确认",
        ["Design.SplitCollar.Readback.Low"] = "回读 {0} · 解析 {1} · 解析也低于阈值（由解析检查报告）",
        ["Design.SplitCollar.Readback.Bad"] = "回读 {0} · 解析 {1} · 不符",
        // ---- Shaft --------------------------------------------------------------------------------------
        ["Design.SplitCollar.Shaft.Rule"] = "有限轴段：只在真实轴向重叠处评估；Ds 直接用实测或演示值，不叠加打印试件补偿；不输出",
        ["Design.SplitCollar.Shaft.Off"] = "轴参考已关闭（未计入成品）：轴尺寸与来源保留但休眠，配合未评估",
        ["Design.SplitCollar.Shaft.ScopeConflict"] = "范围冲突：轴参考已关闭但轴仍计入本套成品（阻止提交）——先把轴移出成品范围，或重新开启轴参考",
        ["Design.SplitCollar.Shaft.Source"] = "轴来源",
        ["Design.SplitCollar.Shaft.SourceValue"] = "{0} · {1}",
        ["Design.SplitCollar.Shaft.Scope"] = "成品范围",
        ["Design.SplitCollar.Shaft.ScopeIn"] = "计入本套成品（另备件，计入成品尺寸）",
        ["Design.SplitCollar.Shaft.ScopeOut"] = "外部环境参考（不计入成品，不输出）",
        ["Design.SplitCollar.Shaft.Cd"] = "名义直径差 Cd",
        ["Design.SplitCollar.Shaft.Cr"] = "单边 Cr",
        ["Design.SplitCollar.Shaft.Coverage"] = "轴向覆盖",
        ["Design.SplitCollar.Shaft.Result"] = "本次结论",
        // ---- Fastener -----------------------------------------------------------------------------------
        ["Design.SplitCollar.Fast.e"] = "杆端外伸 e",
        ["Design.SplitCollar.Fast.Hole"] = "杆孔",
        ["Design.SplitCollar.Fast.Length"] = "名义长度",
        ["Design.SplitCollar.Fast.Support"] = "安装支持域",
        ["Design.SplitCollar.Fast.SupportOk"] = "在支持域内（ds≤h＜dk、h＜s）",
        ["Design.SplitCollar.Fast.Bearing"] = "头下与螺母承压",
        ["Design.SplitCollar.Fast.BearingFull"] = "头下与螺母承压面完整（局部名义面积，不是承载力）",
        ["Design.SplitCollar.Fast.BearingPartial"] = "承压面不完整或未确认",
        ["Design.SplitCollar.Fast.Rule"] = "螺钉与螺母按真实外形计入成品尺寸与装配检查；名义长度合格不等于有效螺纹啮合通过",
        ["Design.SplitCollar.Spec.Pair"] = "配套",
        ["Design.SplitCollar.Spec.screw"] = "螺钉",
        ["Design.SplitCollar.Spec.nut"] = "螺母",
        ["Design.SplitCollar.Spec.PartValue"] = "{0} · {1}",
        ["Design.SplitCollar.Spec.Rule"] = "不凭“M3”等名称自动填尺寸；杆径相同不代表螺钉与螺母相配；手改尺寸后标“与来源快照不一致”，不抹掉追溯",
        ["Design.SplitCollar.Spec.Differs"] = "尺寸与来源快照不一致：{0}",
        ["Design.SplitCollar.Spec.PairUnknown"] = "配套关系未确认",
        ["Design.SplitCollar.Spec.ThreadMissing"] = "有效牙区为空：有效螺纹啮合未确认",
        ["Design.SplitCollar.Spec.UseDemo"] = "采用{0}",
        ["Design.SplitCollar.Spec.Clear"] = "清空规格快照",
        // ---- Install target policy ----------------------------------------------------------------------
        ["Design.SplitCollar.Target.Policy"] = "检查目标",
        ["Design.SplitCollar.Target.PolicyValue"] = "{0} · {1}",
        ["Design.SplitCollar.Target.NeedOk"] = "满足 · {0}",
        ["Design.SplitCollar.Target.NeedFail"] = "不满足 · {0}",
        ["Design.SplitCollar.Target.Result"] = "本次结果",
        ["Design.SplitCollar.Target.RuleInstall"] = "核对安装方案：必要条件失败或缺数据时阻止应用与输出；近距与名义接触是提示，不是失败",
        ["Design.SplitCollar.Target.RuleDesign"] = "仅设计环体：自身制造几何与产品范围合格即可完成、保存和普通输出；安装／夹紧持续标为未验证（不会后台自动切回）",
        // ---- Processing device --------------------------------------------------------------------------
        ["Design.SplitCollar.Proc.Device"] = "工程工艺设备",
        ["Design.SplitCollar.Proc.Unset"] = "未选择（本次输出另按目标设备判断）",
        ["Design.SplitCollar.Proc.Unlisted"] = "「{0}」不在当前打印机配置列表里：未确认",
        ["Design.SplitCollar.Proc.Clear"] = "清除",
        ["Design.SplitCollar.Proc.Rule"] = "工艺设备存宿主打印机配置身份；列表里找不到＝未确认（不静默换成当前机型）；材料与层高只进记录与本次条件，不改几何",
        // ---- Verification layers ------------------------------------------------------------------------
        ["Design.SplitCollar.Check.Readback"] = "导出级回读",
        ["Design.SplitCollar.Check.ReadbackValue"] = "{0} 项 · 未确认 {1} · 不符 {2}",
        ["Design.SplitCollar.Check.Rule"] = "分层报告，不合成总绿灯；“未检查／未评估”不折算成通过",
        // ---- BOM ----------------------------------------------------------------------------------------
        ["Design.SplitCollar.Bom.PrintValue"] = "打印 · 编号 {0} · v{1}",
        ["Design.SplitCollar.Bom.PurchasedValue"] = "另备 · 编号 {0}（不输出）",
        ["Design.SplitCollar.Bom.DormantPrintValue"] = "停用 · 编号 {0} · v{1}（保留，切回时恢复）",
        ["Design.SplitCollar.Bom.DormantPurchasedValue"] = "停用 · 编号 {0}（保留，切回时恢复）",
        ["Design.SplitCollar.Bom.ShaftIn"] = "计入本套成品（另备件，不输出）",
        ["Design.SplitCollar.Bom.ShaftOut"] = "外部环境参考（不计件、不输出）",
        ["Design.SplitCollar.Bom.Rule"] = "只输出打印成员；另备件、轴与辅助物零混入",
        ["Design.SplitCollar.Bom.DraftStructure"] = "草稿结构与已提交结构不同：提交后按切换规则新增、休眠或恢复成员（编号不变）",
        // ---- Print pose ---------------------------------------------------------------------------------
        ["Design.SplitCollar.Pose.AdviceOf"] = "{0} · {1}",
        ["Design.SplitCollar.Pose.Star"] = "★ ",
        ["Design.SplitCollar.Pose.AdviceValue"] = "悬空下表面 {0} mm² · 贴床 {1} mm²",
        ["Design.SplitCollar.Pose.AdviceRecommended"] = "（候选推荐）",
        ["Design.SplitCollar.Pose.EnvelopeOf"] = "{0} 工程姿态包络",
        ["Design.SplitCollar.Pose.EnvelopeValue"] = "{0} mm · {1} · {2}",
        ["Design.SplitCollar.Pose.ProductOk"] = "产品 ≤100",
        ["Design.SplitCollar.Pose.ProductOver"] = "超过 100（不能输出）",
        ["Design.SplitCollar.Pose.DeviceFits"] = "{0} 放得下",
        ["Design.SplitCollar.Pose.DeviceNotFits"] = "{0} 放不下（不改设计尺寸）",
        ["Design.SplitCollar.Pose.Layout"] = "打印排布",
        ["Design.SplitCollar.Pose.LayoutValue"] = "{0} mm · {1} 件",
        ["Design.SplitCollar.Pose.Condition"] = "本次条件",
        ["Design.SplitCollar.Pose.Edit"] = "编辑摆放",
        ["Design.SplitCollar.Pose.Rule"] = "推荐姿态是候选，待切片确认；实际输出矩阵是唯一依据",
        ["Design.SplitCollar.Pose.SeamS01"] = "缝面贴床只给 S02：S01 按轴线竖直输出",
        // ---- Fix proposals ------------------------------------------------------------------------------
        ["Design.SplitCollar.Fix.Title"] = "采用修正候选",
        ["Design.SplitCollar.Fix.Body"] = "采用“{0}”：确认后写入草稿，按完整组合重新复核；可以撤销。",
        ["Design.SplitCollar.Fix.Confirm"] = "采用",
        ["Design.SplitCollar.Fix.Line"] = "改动",
        ["Design.SplitCollar.Fix.Solved"] = "原问题",
        ["Design.SplitCollar.Fix.Eligibility"] = "采用后",
        ["Design.SplitCollar.Fix.Separator"] = " · ",
    };

    /// <summary>
    /// View is applied after every own table but before Output, so Output wins over it on any
    /// shared key. Being an extra table, its keys are absent from HostOwn. For example,
    /// "Design.SplitCollar.Mode.whole" resolves through All or Find but not through HostOwn. The
    /// table also holds keys whose prefixes belong to other groups, such as "Card.Now" and the two
    /// "Await" entries placed at its end. Where an entry sits has no effect on lookup; only the key
    /// string and the merge order matter.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> View = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
    {
        // ---- View modes ---------------------------------------------------------------------------------
        ["Design.SplitCollar.Mode.whole"] = "整体",
        ["Design.SplitCollar.Mode.apart"] = "爆炸",
        ["Design.SplitCollar.Mode.path"] = "装入过程",
        ["Design.SplitCollar.Mode.section"] = "剖面",
        ["Design.SplitCollar.Mode.print"] = "输出姿态",
        ["Design.SplitCollar.Mode.solo"] = "只看所选",
        ["Design.SplitCollar.View.Picker"] = "{0} · {1} · {2}",
        ["Design.SplitCollar.View.Current"] = "当前观察",
        ["Design.SplitCollar.View.Back3D"] = "返回 3D",
        ["Design.SplitCollar.View.ClauseSep"] = "；",
        ["Design.SplitCollar.View.ListSep"] = "、",
        ["Design.SplitCollar.View.ReadingSep"] = " · ",
        ["Design.SplitCollar.View.Size3"] = "{0} × {1} × {2} mm",
        ["Design.SplitCollar.View.Note.whole"] = "正常装配：环体或两半是打印成员（实体）；螺钉与螺母是另备件、有限轴是参考，都按线框显示、不打印、不进入 STL／3MF",
        ["Design.SplitCollar.View.Note.apart"] = "爆炸观察：两半、紧固件与轴按显示位移拉开——只改观察，不写回装配位置，不改检查基准、产品尺寸或打印排布",
        ["Design.SplitCollar.View.Note.path"] = "装入过程（{0}%）：按装入步骤推进（S01 轴向套入／S02 两半径向接近 → 螺钉 → 螺母）；未安装的件不显示、已安装的不消失；位置来自同一份路径解析，不进入输出",
        ["Design.SplitCollar.View.Note.section"] = "剖面：过螺钉孔轴的水平截面、孔外水平截面与过耳中面截面都读最终网格（与导出级回读同一函数）；只改观察",
        ["Design.SplitCollar.View.Note.print"] = "输出姿态：{0}（各成员先旋转全部真实顶点再取包络、落床并排；另备件与参考不输出；不改工程中的装配摆放）",
        ["Design.SplitCollar.View.PrintMember"] = "{0} {1} → {2}",
        ["Design.SplitCollar.View.Source.Draft"] = "当前草稿／未应用：视口显示当前输入的诊断几何（不提交、不进入输出）",
        ["Design.SplitCollar.View.Source.LastValid"] = "上次有效结果 v{0}：当前输入未生成，视口仍显示上次有效结果",
        ["Design.SplitCollar.View.Source.NoResult"] = "当前输入未生成：还没有有效结果",
        // ---- Sections -----------------------------------------------------------------------------------
        ["Design.SplitCollar.Section.axis"] = "过孔轴（Z＝W/2）",
        ["Design.SplitCollar.Section.body"] = "孔外（缝与背桥）",
        ["Design.SplitCollar.Section.lug"] = "耳中面（孔留边）",
        ["Design.SplitCollar.Section.Title.axis"] = "过螺钉孔轴的水平截面 Z＝{0}（网格回读；XY 面；等比例 · 单位 mm；截线 {1} 环）",
        ["Design.SplitCollar.Section.Title.body"] = "孔外水平截面 Z＝{0}（网格回读；XY 面；等比例 · 单位 mm；截线 {1} 环）",
        ["Design.SplitCollar.Section.Title.lug"] = "过耳中面 Y＝{0} 的截面（XZ 面，网格回读；等比例 · 单位 mm；截线 {1} 环）",
        ["Design.SplitCollar.Section.Cut"] = "截到：{0}（打印）· 剖面只改观察",
        ["Design.SplitCollar.Section.CutShaft"] = "截到：{0}（打印）、有限轴（参考，浅色）· 剖面只改观察",
        ["Design.SplitCollar.Section.CutFast"] = "截到：{0}（打印）、螺钉与螺母（另备件，提醒色）· 剖面只改观察",
        ["Design.SplitCollar.Section.CutFastShaft"] = "截到：{0}（打印）、螺钉与螺母（另备件，提醒色）、有限轴（参考，浅色）· 剖面只改观察",
        ["Design.SplitCollar.Section.Bore"] = "① 剩余圆弧共同圆心偏移 {0}，共同直径 {1}（切线拟合）· 最小通径 {2}",
        ["Design.SplitCollar.Section.GapBridge"] = "② 自由缝（网格量）+X {0}；−X 背桥连通",
        ["Design.SplitCollar.Section.GapBridgeOpen"] = "② 自由缝（网格量）+X {0}；−X 背桥断开",
        ["Design.SplitCollar.Section.GapS02"] = "② 自由缝（网格量）+X {0}、−X {1}",
        ["Design.SplitCollar.Section.Relation"] = "！{0}：{1} {2}",
        ["Design.SplitCollar.Section.LugNote"] = "孔只切耳：孔内缘在外圆半径 R 以外；缝中的空气不重复扣除",
        ["Design.SplitCollar.Section.Hole"] = "① 孔 1：轴 X {0}、Z {1} · 实际通道 {2}（外切多边形 {3} 段）",
        ["Design.SplitCollar.Section.HoleEdge"] = "② 孔到耳端（离散）{0}（解析 tEnd {1}）· 到上下端面 {2}（解析 tZ {3}）· 内缘到 R {4}（候选 ≥ {5}）",
        ["Design.SplitCollar.Section.HoleEdgeThin"] = "② 孔到耳端（离散）{0}（解析 tEnd {1}）· 到上下端面 {2}（解析 tZ {3}）· 内缘到 R {4}——低于候选 {5}",
        ["Design.SplitCollar.Section.HoleMissing"] = "该平面没有读到孔（回读未确认）",
        ["Design.SplitCollar.Section.LugEmpty"] = "该平面没有截到打印成员",
        ["Design.SplitCollar.Section.Foot"] = "主体＝打印成员的网格截线；浅色是参考、提醒色是另备件，都不打印",
        // ---- Insertion path -----------------------------------------------------------------------------
        ["Design.SplitCollar.Path.Whole"] = "全程",
        ["Design.SplitCollar.Path.WholeNone"] = "未检查（没有装入路径结果）",
        ["Design.SplitCollar.Path.WholeValue"] = "{0} 步（{1} 步已全程检查）· 最严重：{2}；结论来自凸体平移与同轴解析，不是动画帧",
        ["Design.SplitCollar.Path.WholeValueOff"] = "{0} 步（{1} 步未启用、{2} 步已全程检查）· 最严重：{3}；结论来自凸体平移与同轴解析，不是动画帧",
        ["Design.SplitCollar.Path.WorstSteps"] = "{0}（{1}）",
        ["Design.SplitCollar.Path.WholeBody"] = "全程：{0}",
        ["Design.SplitCollar.Path.ProgressHead"] = "{0}% · {1}",
        ["Design.SplitCollar.Path.ProgressLabel"] = "装入进度 {0}%",
        ["Design.SplitCollar.Path.NotGenerated"] = "实体未生成：装入路径未检查（不按旧值计算）",
        ["Design.SplitCollar.Path.NotRun"] = "紧固件尺寸无效：装入路径未执行（不是通过）",
        ["Design.SplitCollar.Path.NoSteps"] = "没有可检查的装入步骤",
        ["Design.SplitCollar.Path.NowLabel"] = "当前时刻（{0}%）",
        ["Design.SplitCollar.Path.RelationLabel"] = "此刻 {0}",
        ["Design.SplitCollar.Path.RelationSepLabel"] = "此刻其余关系",
        ["Design.SplitCollar.Path.RelationSep"] = "{0} 对分离",
        ["Design.SplitCollar.Path.RowLabel"] = "{0} {1}",
        ["Design.SplitCollar.Path.RowOff"] = "未启用：{0}",
        ["Design.SplitCollar.Path.RowIncomplete"] = "（{0}）",
        ["Design.SplitCollar.Path.PenWho"] = "（穿透：{0}）",
        ["Design.SplitCollar.Path.RowValue"] = "{0}{1}{2} · 方向 {3} · 行程 {4} mm · 对象 {5} 对 · {6} · 时间分区：{7}",
        ["Design.SplitCollar.Path.Run"] = "{0}％～{1}％ {2}",
        ["Design.SplitCollar.Path.RunMore"] = " 等 {0} 段",
        ["Design.SplitCollar.Path.Narrow"] = "窄区间",
        ["Design.SplitCollar.Path.NarrowItem"] = "{0} {1} 步内 {2}％～{3}％（全程 {4}％～{5}％）",
        ["Design.SplitCollar.Path.NarrowMore"] = " 等 {0} 段",
        ["Design.SplitCollar.Path.NarrowCaption"] = "窄区间（图中加宽，真实进度范围）：{0}",
        ["Design.SplitCollar.Path.FigureCaption"] = "时间轴：危险色＝穿透、提醒色＝近距或未解析、提示色＝名义接触／承压到位／名义结合区、细线＝分离、浅色＝未启用；末行放大当前步",
        ["Design.SplitCollar.Path.ShowPath"] = "在视口看装入过程",
        ["Design.SplitCollar.Path.ShowApart"] = "爆炸观察",
        ["Design.SplitCollar.Path.OrderS01"] = "S01：连体环沿装入方向套入有限轴 → 螺钉沿 −Y 穿孔 → 螺母沿 +Y 到位。没有安装的件不提前当障碍，已安装的件后续不隐藏",
        ["Design.SplitCollar.Path.OrderS02"] = "S02：正 Y 半环沿 −Y 接近 → 负 Y 半环沿 +Y 接近 → 两颗螺钉沿 −Y 穿孔 → 两颗螺母沿 +Y 到位。没有安装的件不提前当障碍，已安装的件后续不隐藏；不用两半对穿作为路径",
        ["Design.SplitCollar.Path.Separate"] = "螺钉头、杆和螺母都有有限外形；路径覆盖进入、经过与到位。螺母在简化外形中沿轴接近，只证明包络与到位空间；真实旋合与工具操作没有模拟（未评估）。拖动进度只改观察，不重算、不进撤销",
        ["Design.SplitCollar.Card.Now"] = "此刻（{0}%）",
        // ---- Dimension labels ---------------------------------------------------------------------------
        ["Design.SplitCollar.Dim.Group.dim"] = "环体尺寸",
        ["Design.SplitCollar.Dim.Group.fit"] = "连接与配合",
        ["Design.SplitCollar.Dim.Group.env"] = "成品包络",
        ["Design.SplitCollar.Dim.Group.out"] = "输出包络",
        ["Design.SplitCollar.Dim.Group.Path"] = "装入过程读数",
        ["Design.SplitCollar.Dim.Banner.Conflict"] = "当前草稿／未应用：标注读当前输入的诊断几何",
        ["Design.SplitCollar.Dim.Banner.Evaluating"] = "求值中 · 显示上次结果",
        ["Design.SplitCollar.Dim.Banner.Building"] = "生成中 · 标注为上次有效结果",
        ["Design.SplitCollar.Dim.Banner.Committed"] = "当前输入未生成 · 标注为上次有效结果 v{0}（不把失败草稿的数值标在旧模型上）",
        ["Design.SplitCollar.Dim.Banner.Preview"] = "当前输入未生成 · 标注为预览结果",
        ["Design.SplitCollar.Dim.D"] = "D {0}",
        ["Design.SplitCollar.Dim.W"] = "W {0}",
        ["Design.SplitCollar.Dim.DhPlus"] = "净孔 Dh {0}＝d0 {1}＋{2}",
        ["Design.SplitCollar.Dim.DhMinus"] = "净孔 Dh {0}＝d0 {1}−{2}",
        ["Design.SplitCollar.Dim.Split"] = "自由缝 g {0} · 耳外伸至 X {1} · q {2} · 孔 h {3} @ X {4}",
        ["Design.SplitCollar.Dim.ThinOk"] = "最紧的材料读数 {0} {1} ≥ 候选 {2}",
        ["Design.SplitCollar.Dim.ThinLow"] = "最紧的材料读数 {0} {1} ＜ 候选 {2}",
        ["Design.SplitCollar.Dim.Shaft"] = "Ds {0} · Cd {1} · Cr {2} · 重叠 {3}/{4}",
        ["Design.SplitCollar.Dim.FitNone"] = "轴参考未启用：配合未评估（不是通过）",
        ["Design.SplitCollar.Dim.Fastener"] = "{0} G＝2q {1} · e {2} · 头下 {3}",
        ["Design.SplitCollar.Dim.BearingFull"] = "{0}π",
        ["Design.SplitCollar.Dim.BearingNoEffective"] = "无有效承压（{0} mm²）",
        ["Design.SplitCollar.Dim.BearingOut"] = "支承超界",
        ["Design.SplitCollar.Dim.BearingNone"] = "承压未确认",
        ["Design.SplitCollar.Dim.EnvelopeX"] = "X {0}",
        ["Design.SplitCollar.Dim.EnvelopeY"] = "Y {0}",
        ["Design.SplitCollar.Dim.EnvelopeZ"] = "Z {0}（成品，含另备紧固件）",
        ["Design.SplitCollar.Dim.EnvelopeZShaft"] = "Z {0}（成品，含另备紧固件与计入成品的轴）",
        ["Design.SplitCollar.Dim.OutValue"] = "{0} 输出 {1} {2}（真实旋转后）",
        ["Design.SplitCollar.Dim.PrintValue"] = "输出排布（{0}）· 各件 {1}（真实旋转后；排布间距不计入产品尺寸）",
        ["Design.SplitCollar.Dim.NowSuffix"] = "（此刻；全程结论见右栏）",
        ["Design.SplitCollar.Dim.ApartNote"] = "爆炸观察：位移只是显示，不写回装配位置，不改检查基准、产品尺寸或打印排布",
        ["Design.SplitCollar.View.Source.Await"] = "当前草稿／未应用：生成身份待确认，视口显示按当前规则生成的几何（不进入输出）",
        ["Design.SplitCollar.Dim.Banner.Await"] = "生成身份待确认：标注读按当前规则生成的几何（只显示，不进入输出）",
    };
}
