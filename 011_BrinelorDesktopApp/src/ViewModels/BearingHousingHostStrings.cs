/*
 * Builds a single read-only lookup from ordinal keys to Chinese host texts. It does this by
 * copying the Core and Panel tables, then View, Output and Lock, into one new dictionary.
 * OwnTables and Extras only choose which tables take part and in what order. The Lazy Merged field
 * does the copying on the first read of All or Find, and both members then share that one
 * dictionary. Each pair is written with the indexer, so on equal keys the table read later wins.
 * Reordering the yields or the Add calls therefore changes which text a duplicated key shows.
 */
using System;
using System.Collections.Generic;
using Brinelor.Desktop.Resources;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// BL-06 E01 轴承座宿主表面（卡片、成员树、视口标注）的宿主结构文本。
///
/// <para><b>目录按命名空间切分：</b><c>Panel.*</c>（面板段落）、<c>View.*</c>（视口标注、剖面与装入路径）、
/// <c>Output.*</c>（输出包络与逐件清单）、<c>Lock.*</c>（成员锁定与解锁、J03 配合档与记录）各有自己的文件；
/// <c>Design.BearingHousing.*</c> 节自身与跨切的小节放在 <c>BearingHousingHostStrings.cs</c>。
/// <see cref="All"/> 与 <see cref="Find"/> 用懒初始化合并出完整的一份目录。</para>
/// </summary>
internal static partial class BearingHousingHostStrings
{
    /// <summary>
    /// Yields Core and then Panel, and the merge reads these before any extra table. Any key they
    /// share with View, Output or Lock therefore ends up with the extra table's text. Because this
    /// is an iterator, the fields are read only when it is enumerated, and that happens only inside
    /// the Lazy factory.
    /// </summary>
    private static IEnumerable<IReadOnlyDictionary<string, string>> OwnTables()
    {
        yield return Core;
        yield return Panel;
    }

    /// <summary>
    /// Returns a new list on every call, filled by ExtraTables. The merge enumerates it once.
    /// Unlike OwnTables, it reads the fields at once, which is still fine because it is only called
    /// from the Lazy factory after type initialization.
    /// </summary>
    private static IEnumerable<IReadOnlyDictionary<string, string>> Extras()
    {
        var tables = new List<IReadOnlyDictionary<string, string>>();
        ExtraTables(tables);
        return tables;
    }

    /// <summary>
    /// Appends in the fixed order View, Output, Lock. Lock, added last, has the final say on any
    /// key collision with every other table. For example, if Core and Lock both held
    /// "Design.BearingHousing.Lock.Member", the merged catalog would show Lock's text.
    /// </summary>
    private static void ExtraTables(List<IReadOnlyDictionary<string, string>> tables)
    {
        tables.Add(View);
        tables.Add(Output);
        tables.Add(Lock);
    }

    /// <summary>
    /// The Lazy wrapper delays the merge until All or Find first reads Value. Static field
    /// initializers run in textual order, and this field comes before Core in this file. Building
    /// eagerly here would therefore walk a Core that is still null and throw. The factory instead
    /// runs after type initialization has finished. The default Lazy constructor is thread-safe
    /// (ExecutionAndPublication), so concurrent first reads still build the dictionary only once.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> Merged = new(() =>
    {
        // The ordinal comparer keeps lookups in the merged catalog exact and case-sensitive, the
        // same as in every source table.
        var merged = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var table in OwnTables())
        {
            foreach (var pair in table)
            {
                // This uses the indexer instead of Add, so a repeated key overwrites the earlier
                // text and does not throw ArgumentException. The result is last-writer-wins across
                // the tables.
                merged[pair.Key] = pair.Value;
            }
        }

        // This second pass runs after Core and Panel, so View, Output and Lock override them on
        // equal keys. Among the three, the order given by ExtraTables decides.
        foreach (var table in Extras())
        {
            foreach (var pair in table)
            {
                merged[pair.Key] = pair.Value;
            }
        }

        // All returns this same instance under a read-only interface, and Find looks keys up in
        // it. Find("Design.BearingHousing.Title") returns "轴承座".
        // Find("design.bearinghousing.title") returns null, because the ordinal match fails on
        // case. A null key throws from the dictionary lookup and does not return null.
        return merged;
    });

    /// <summary>完整目录快照。</summary>
    public static IReadOnlyDictionary<string, string> All => Merged.Value;

    /// <summary>以键查文本；查不到返回 <c>null</c>。</summary>
    public static string? Find(string key) => Merged.Value.GetValueOrDefault(key);

    /// <summary>
    /// Holds the top-level and cross-cutting texts. Values are composite format strings. Where a
    /// text writes "v{n}", the "v" is literal, so only the number fills the slot: Card.Detail with
    /// "A", "B", "C" and 3 gives "A · B · C · v3". Entries under the Lock and Output prefixes live
    /// here alongside the separate Output and Lock tables. Those two tables are merged later, so an
    /// equal key there replaces the Core text.
    /// </summary>
    private static readonly Dictionary<string, string> Core = new(StringComparer.Ordinal)
    {
        ["Design.BearingHousing.Arg.ClauseSeparator"] = "；",           // 两个条件并列时的内部分隔
        ["Design.BearingHousing.Arg.ColonSeparator"] = "：",           // 键值对内部的冒号（宿主语法符号）
        ["Design.BearingHousing.Arg.ListSeparator"] = "、",           // 并列列表的宿主分隔符
        ["Design.BearingHousing.Arg.PlusSeparator"] = "＋",           // 算式里相加的宿主符号
        ["Design.BearingHousing.Arg.ReadingSeparator"] = " · ",        // 读数条目之间的宿主分隔符
        ["Design.BearingHousing.Title"] = "轴承座",
        ["Design.BearingHousing.DefaultName"] = "轴承座",
        ["Design.BearingHousing.PendingTitle"] = "轴承座有未处理的输入",
        ["Design.BearingHousing.Kept"] = "轴承座保持 v{0}",
        ["Design.BearingHousing.Target.New"] = "新建轴承座",
        ["Design.BearingHousing.Target.Edit"] = "编辑轴承座",
        ["Design.BearingHousing.Target.Switch"] = "切换",
        ["Design.BearingHousing.Switch.Body"] = "「{0}」的这次切换会按下面的计划写入草稿；确认后一次生成提交、一步撤销，取消保持原样。",
        ["Design.BearingHousing.Switch.Confirm"] = "切换为{0}",
        ["Design.BearingHousing.Switch.On"] = "开启{0}",
        ["Design.BearingHousing.Switch.Off"] = "关闭{0}",
        ["Design.BearingHousing.Switch.Line"] = "变化",
        ["Design.BearingHousing.Switch.Members"] = "成员",
        ["Design.BearingHousing.Switch.MembersValue"] = "{0} → {1}",
        ["Design.BearingHousing.Switch.Retired"] = "退役",
        ["Design.BearingHousing.Switch.RetiredValue"] = "{0}（编号不再使用；撤销恢复原编号与版本）",
        ["Design.BearingHousing.Switch.Added"] = "新增",
        ["Design.BearingHousing.Switch.AddedValue"] = "{0}（新编号，不复用任何退役编号）",
        ["Design.BearingHousing.Switch.AddedValueRetToCap"] = "{0}（新编号；退役的轴向限位盖不会被改名冒充分体上盖）",
        ["Design.BearingHousing.Switch.Dropped"] = "不带入",
        ["Design.BearingHousing.Switch.DroppedValue"] = "{0} 里未处理的输入切换后休眠，确认后放弃这些原文（参数值保留）",
        ["Design.BearingHousing.Switch.Verify"] = "验证影响",
        ["Design.BearingHousing.Switch.VerifyValue"] = "切换后按新组合重新检查几何、配合、路径与产品尺寸；已链接的记录按新条件重新判断，不自动重新链接",
        ["Design.BearingHousing.Host.Switched"] = "已从{0}切换为{1}",
        ["Design.BearingHousing.Host.SwitchedDraft"] = "已切换为{0}，当前组合有问题：{1}",
        ["Design.BearingHousing.Host.MembersAdded"] = "新增 {0}（新编号）",
        ["Design.BearingHousing.Host.MembersRetired"] = "退役 {0}（编号不再使用）",
        ["Design.BearingHousing.Host.RawDropped"] = "未处理的输入不带入：{0}",
        ["Design.BearingHousing.Host.PlanApplied"] = "已按计划换为{0}",
        ["Design.BearingHousing.Host.Waiting"] = "等待输入稳定后生成…",
        ["Design.BearingHousing.Host.Building"] = "正在生成全部成员…",
        ["Design.BearingHousing.Host.Updated"] = "已更新为 v{0}",
        ["Design.BearingHousing.Host.PreviewValid"] = "预览有效：应用后写入工程",
        ["Design.BearingHousing.Host.SameInput"] = "输入与已提交结果相同：保持 v{0}，不重建、不升版本",
        ["Design.BearingHousing.Host.SyncedDraftDropped"] = "工程里的这个轴承座已被其它操作更新为 v{0}；本次未处理的草稿已放弃",
        ["Design.BearingHousing.Host.Removed"] = "这个轴承座已从工程中移除，编辑已结束",
        ["Design.BearingHousing.Host.RemovedPending"] = "这个轴承座已从工程中移除，未处理的草稿已放弃",
        ["Design.BearingHousing.Host.PreviewSwitchBlocked"] = "新建预览尚未应用：先应用或取消预览，再选择其它物品",
        ["Design.BearingHousing.Host.SwitchBody"] = "这个轴承座有未处理的输入。继续修改，或放弃本次草稿后切换。",
        ["Design.BearingHousing.Host.FinishAnd"] = "完成编辑并{0}",
        ["Design.BearingHousing.Host.Copied"] = "已复制为新实例「{0}」（新编号、按当前规则重新生成、不继承记录）",
        ["Design.BearingHousing.Host.FixAdopted"] = "已采用修正：{0}（作为一个可撤销步骤写入草稿，正在按完整组合复核）",
        ["Design.BearingHousing.Host.RegionPicked"] = "已定位到：{0}",
        ["Design.BearingHousing.Host.OutputNoSaved"] = "这个轴承座还没有已保存的有效结果",
        ["Design.BearingHousing.Host.MeshFailed"] = "轴承座的成员网格没有通过生成自检，未写入",
        ["Design.BearingHousing.Host.Member.Added"] = "{0} v{1}（新增）",
        ["Design.BearingHousing.Host.Member.Changed"] = "{0} v{1}（几何变化）",
        ["Design.BearingHousing.Host.Member.IdentityOnly"] = "{0} v{1}（几何签名未变，生成身份已确认）",
        ["Design.BearingHousing.Host.Member.Retired"] = "{0}已退役（编号不再使用）",
        ["Design.BearingHousing.Host.Member.Same"] = "成员未变 · 已更新条件（实例 v{0}）",
        ["Design.BearingHousing.State.Evaluating"] = "正在求值（显示上次结果）",
        ["Design.BearingHousing.State.AwaitMigration"] = "待确认迁移",
        ["Design.BearingHousing.State.Locked"] = "成员已锁定（整套更新被阻止）",
        ["Design.BearingHousing.Preset.Same"] = "与当前参数相同：没有变化",
        ["Design.BearingHousing.Preset.Stale"] = "确认期间输入已改变：本次切换未写入，保留新输入",
        ["Design.BearingHousing.Identity.Label"] = "生成身份",
        ["Design.BearingHousing.Identity.Rule"] = "生成规则 {0}",
        ["Design.BearingHousing.Identity.RuleMissing"] = "未记录规则",
        ["Design.BearingHousing.Identity.RuleUnknown"] = "未知规则 {0}",
        ["Design.BearingHousing.Identity.NormalValue"] = "正常（{0}）",
        ["Design.BearingHousing.Identity.BlockedValue"] = "{0}：{1}（记录 {2}，当前 {3}）——编号、版本、签名、历史输出与旧记录保留，不能输出，也不能借复制或解除关联绕过",
        ["Design.BearingHousing.Identity.InvalidValue"] = "{0}：{1}（记录 {2}，当前 {3}）——不能作为当前有效结果输出、冻结或复制为普通物品",
        ["Design.BearingHousing.Identity.CurrentBlocked"] = "按当前规则与检查口径重新校验不通过：{0}",
        ["Design.BearingHousing.Identity.ConsistentRecheckFailed"] = "生成身份一致；按当前规则与检查口径重新校验不通过：{0}",
        ["Design.BearingHousing.Identity.FreezeBlocked"] = "「{0}」不能解除模板关联或复制为普通物品：{1}",
        ["Design.BearingHousing.Identity.CurrentRule"] = "当前资格与历史结论分开：先在模板里修正当前问题，再输出或冻结",
        ["Design.BearingHousing.Identity.BannerRule"] = "不静默填默认、不自动迁移：需要按当前规则重新生成并确认迁移",
        ["Design.BearingHousing.Identity.DraftAwaiting"] = "本次修改已生成隔离结果（不提交、不进入输出）：完成编辑时一并确认迁移",
        ["Design.BearingHousing.Identity.UnchangedPending"] = "未修改 · 几何仍待确认（完成编辑不代替迁移确认；实例与成员版本、签名都未改变）",
        ["Design.BearingHousing.Identity.ConfirmAction"] = "按当前规则重新生成并确认迁移…",
        ["Design.BearingHousing.Identity.Confirm.Title"] = "按当前规则重新生成并确认迁移？",
        ["Design.BearingHousing.Identity.Confirm.Body"] = "「{0}」的生成身份不正常。确认后按当前规则重新生成全部成员并提交（一个撤销步骤）；取消则参数、版本、签名与编号都不变。",
        ["Design.BearingHousing.Identity.Confirm.Action"] = "确认迁移",
        ["Design.BearingHousing.Identity.Confirm.Rule"] = "当前身份",
        ["Design.BearingHousing.Identity.Confirm.SignatureOf"] = "{0}签名",
        ["Design.BearingHousing.Identity.Confirm.NewMember"] = "新增成员（新编号）",
        ["Design.BearingHousing.Identity.Confirm.SignatureSame"] = "签名不变",
        ["Design.BearingHousing.Identity.Confirm.SignatureChanged"] = "{0} → {1}",
        ["Design.BearingHousing.Identity.Confirm.AfterBuild"] = "生成后确定",
        ["Design.BearingHousing.Identity.Confirm.Versions"] = "版本计划",
        ["Design.BearingHousing.Identity.Confirm.VersionsValue"] = "实例 v{0} → v{1} · {2}",
        ["Design.BearingHousing.Identity.Confirm.MemberVersion"] = "{0} v{1} → v{2}",
        ["Design.BearingHousing.Identity.Confirm.MemberIdentity"] = "{0} v{1} → v{2}（只确认身份）",
        ["Design.BearingHousing.Identity.Confirm.Records"] = "记录",
        ["Design.BearingHousing.Identity.Confirm.RecordsValue"] = "旧记录保留；按新条件重新判断，不自动重新链接，新口径不把旧记录改写成已通过",
        ["Design.BearingHousing.Identity.Confirm.Stale"] = "确认期间草稿或生成身份已变化：未提交，请重新确认",
        ["Design.BearingHousing.Save.Building"] = "轴承座正在生成：等生成完成后再保存",
        ["Design.BearingHousing.Save.Draft"] = "轴承座有未处理的输入：先修正或放弃，再保存",
        ["Design.BearingHousing.Save.InputChanged"] = "保存等待期间轴承座的输入已改变：本次没有写盘，请重新保存",
        ["Design.BearingHousing.Save.Invalid"] = "轴承座当前组合有问题：先在面板里修正或放弃本次草稿，再保存",
        ["Design.BearingHousing.Save.Locked"] = "轴承座的整套更新被成员锁定阻止，本次没有写盘：{0}",
        ["Design.BearingHousing.Save.Blocked"] = "不能保存：{0}",
        ["Design.BearingHousing.Save.MemberMissing"] = "「{0}」{1}",
        ["Design.BearingHousing.Save.AwaitingMigration"] = "生成身份待确认：完成编辑并确认迁移后再保存",
        ["Design.BearingHousing.Card.LockedMembers"] = "已锁定的成员：{0}。进入后可用“解锁成员…”逐件解锁",
        ["Design.BearingHousing.Card.LockedMember"] = "「{0} {1}」",
        ["Design.BearingHousing.Identity.CopyBlocked"] = "「{0}」不能复制为新实例：{1}",
        ["Design.BearingHousing.OutputBlock.Head"] = "{0}所属的轴承座未就绪：",
        ["Design.BearingHousing.OutputBlock.TailKept"] = "或在轴承座设置里明确放弃本次草稿，输出已保存的完整结果 v{0}；",
        ["Design.BearingHousing.Output.IdentityBlocked"] = "当前不能输出：{0}",
        ["Design.BearingHousing.Output.DeviceBlock"] = "「{0}」本次输出姿态的包络 {1} 放不进设备 {2}（{3}）",
        ["Design.BearingHousing.Output.DeviceBlockDetail"] = "；只阻止该设备的切片与发送，不阻止编辑、保存与普通导出；不会自动缩放（产品尺寸与目标制造是两行结论）",
        ["Design.BearingHousing.Output.DeviceChanged"] = "目标设备在确认期间从「{0}」变为「{1}」：本次输出确认已失效，请重新预检",
        ["Design.BearingHousing.Output.DeviceUnmapped"] = "当前切片目标在打印机配置列表里找不到唯一可用的配置",
        ["Design.BearingHousing.Output.DeviceNoProfile"] = "当前切片目标没有打印机配置身份",
        ["Design.BearingHousing.Output.DeviceReferenceOnly"] = "设计参考设备只有空间信息",
        ["Design.BearingHousing.Output.DesignReference"] = "设计参考设备",
        ["Design.BearingHousing.Output.EvidencePending"] = "求值中",
        ["Design.BearingHousing.Output.Member"] = "{0} v{1} · 签名 {2} · {3} · {4} · 工程配置条件：{5}",
        ["Design.BearingHousing.Output.Partial"] = "本次只补打 {0}",
        ["Design.BearingHousing.Output.PurchasedNotOutput"] = "轴承、螺钉、螺母是另备件，不输出；参考对象不进生产文件",
        ["Design.BearingHousing.Output.ProcessUnconfirmed"] = "未确认",
        ["Design.BearingHousing.Pose.NotRecommended"] = "按{0}输出（未使用推荐姿态）",
        ["Design.BearingHousing.Card.Title"] = "轴承座「{0}」",
        ["Design.BearingHousing.Card.Detail"] = "{0} · {1} · {2} · v{3}",
        ["Design.BearingHousing.Card.BearingValue"] = "轴承 D {0} × d {1} × B {2}",
        ["Design.BearingHousing.Card.BearingSpec"] = "规格快照 {0}",
        ["Design.BearingHousing.Card.SourceValue"] = "E01 轴承座 · {0}",
        ["Design.BearingHousing.Card.RoleValue"] = "{0} · {1} · v{2}",
        ["Design.BearingHousing.Card.LastOutput"] = "上次输出",
        ["Design.BearingHousing.Card.RealUnverified"] = "名义几何通过不等于实物通过：压装、转动、保持与承载未经实物验证",
        ["Design.BearingHousing.Card.LayerSingle"] = "整件层：一个打印成员（座体）；轴承、螺钉、螺母是另备件，安装基面、轴段与工具包络是参考，不是物品",
        ["Design.BearingHousing.Card.LayerSuite"] = "整套：座体与盖件是同一模板来源的打印成员；轴承、螺钉、螺母是另备件，安装基面、轴段与工具包络是参考，不是物品",
        ["Design.BearingHousing.Card.Output"] = "输出此件",
        ["Design.BearingHousing.Card.OutputSuite"] = "输出整套",
        ["Design.BearingHousing.Card.OutputMember"] = "只补打{0}",
        ["Design.BearingHousing.Card.Copy"] = "复制为新实例",
        ["Design.BearingHousing.Card.Copied"] = "已复制为新实例「{0}」（新编号、不继承记录）",
        ["Design.BearingHousing.Card.Delete"] = "删除整套轴承座",
        ["Design.BearingHousing.Card.Deleted"] = "已删除整套轴承座（可撤销）",
        ["Design.BearingHousing.Card.DeleteTitle"] = "删除整套轴承座？",
        ["Design.BearingHousing.Card.DeleteBody"] = "「{0}」的全部成员是同一模板来源：删除任一成员即删除整个实例。",
        ["Design.BearingHousing.Card.DeleteMembers"] = "将删除",
        ["Design.BearingHousing.Card.DeleteKeeps"] = "其它",
        ["Design.BearingHousing.Card.DeleteKeepsValue"] = "不影响其它物品与其它实例；可撤销，编号不复用",
        ["Design.BearingHousing.Card.DetachBody"] = "解除「{0}」的模板关联：成员冻结为普通物品，保留当前几何，不再能按模板重建。",
        ["Design.BearingHousing.Card.NotReadyTitle"] = "轴承座有未处理的输入",
        ["Design.BearingHousing.Card.NotReadyBody"] = "{0}之前需要先处理正在编辑的轴承座：继续修正，或放弃本次草稿恢复上次有效版本后继续。",
        ["Design.BearingHousing.Card.Action.Copy"] = "复制",
        ["Design.BearingHousing.Card.Action.Detach"] = "解除模板关联",
        ["Design.BearingHousing.Card.Action.Delete"] = "删除",
        ["Design.BearingHousing.Frozen.Banner"] = "历史几何无效：这个由轴承座冻结的物品保存的网格没有通过合法性门禁，只能诊断，不能输出",
        ["Design.BearingHousing.Frozen.SourceValue"] = "E01 轴承座冻结件 · {0} · 签名 {1}",
        ["Design.BearingHousing.Frozen.State"] = "几何状态",
        ["Design.BearingHousing.Tree.Suite"] = "{0} · {1} · v{2} · {3} 件",
        ["Design.BearingHousing.Tree.Member"] = "{0} · v{1}",
        ["Design.BearingHousing.Tree.MemberSingle"] = "{0} · v{1}",
        ["Design.BearingHousing.Tree.Tag.MembersIncomplete"] = "成员不完整",
        ["Design.BearingHousing.Tree.Tag.SigMismatch"] = "签名不符",
        ["Design.BearingHousing.Tree.Tag.Pending"] = "几何待迁移",
        ["Design.BearingHousing.Tree.Tag.Invalid"] = "当前检查不通过",
        ["Design.BearingHousing.Tree.Tag.Unknown"] = "几何身份无法确定",
        ["Design.BearingHousing.Tree.Tag.HistoricInvalid"] = "历史几何无效",
        ["Design.BearingHousing.View.Picker"] = "{0} · {1} · {2}",
        ["Design.BearingHousing.Lock.Member"] = "{0} {1}",
        ["Design.BearingHousing.Lock.Status"] = "整套更新被阻止：{0} 已锁定 · 未写入，草稿保留（零半提交）——用“解锁成员…”逐件解锁后再完成编辑",
        ["Design.BearingHousing.Lock.UnlockedOne"] = "已解锁 {0} {1}（只解锁这一件；同套还有成员保持锁定）· 草稿保留",
        ["Design.BearingHousing.Lock.UnlockedAll"] = "已解锁 {0} {1}（只解锁这一件）· 草稿保留——点“完成编辑”整套提交，会重新检查成员、几何与全部门禁",
        ["Design.BearingHousing.Unlock.Open"] = "解锁成员…",
        ["Design.BearingHousing.Unlock.NotUnlockable"] = "工程只读或成员内含锁定内容：解锁物品不能解除这次阻止",
    };
}
