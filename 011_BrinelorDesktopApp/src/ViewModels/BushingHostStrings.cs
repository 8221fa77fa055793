/*
 * Serves the E02 bushing host's interface text as one case-sensitive lookup keyed by stable dotted
 * IDs. Seven static dictionaries hold the texts. On the first read of All or Find, a Lazy factory
 * copies Core and Panel, then View, Output, Lock, Readouts and FixB, into one new dictionary. A
 * key present in more than one table therefore ends up with the value from the table copied last.
 * The merged dictionary is built once and reused for every later lookup. Values come back exactly
 * as stored, including {0}-style placeholders, so filling them in is up to the caller.
 */
using global::Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// E02 衬套与带肩轴套宿主文案：按稳定 ID 查找的界面字符串表。
/// </summary>
internal static class BushingHostStrings
{
    /// <summary>
    /// The merge must be lazy. Static field initializers run in textual order, and Core, Panel and
    /// the other tables are declared below this field, so an eager build here would read them while
    /// they are still null. Wrapping the build in Lazy postpones it to the first Merged.Value read,
    /// after type initialization has filled every table. The Lazy constructor that takes only a
    /// factory uses ExecutionAndPublication mode, so concurrent first callers see the factory run
    /// once and all receive the same dictionary.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> Merged = new(() =>
    {
        // The merged table is a fresh dictionary, so merging never alters the source tables. Its
        // Ordinal comparer makes every lookup an exact, culture-free, case-sensitive match. For
        // example, "Design.Bushing.Mode.whole" finds 整体, while "Design.Bushing.Mode.Whole" misses
        // and Find returns null. The lowercase suffixes used by several groups (Mode.*,
        // Section.ax, Record.Hint.stale, Region.bore) must be spelled exactly as written here.
        Dictionary<string, string> merged = new(StringComparer.Ordinal);
        // First pass: the host's own tables, which end up with the lowest precedence because
        // everything copied afterwards can overwrite them.
        foreach (IReadOnlyDictionary<string, string> table in OwnTables())
        {
            // Entry order inside one table has no effect on the result, because a dictionary
            // cannot hold the same key twice. Precedence is decided only by the order in which
            // whole tables are visited.
            foreach (KeyValuePair<string, string> pair in table)
            {
                // This uses indexer assignment, not Add. A key seen in an earlier table is
                // replaced silently instead of raising ArgumentException, and that is what
                // implements "the later table wins". For example, if Panel defined a key that Core
                // also defines, the merged entry would hold Panel's text and Core's would be gone.
                merged[pair.Key] = pair.Value;
            }
        }

        // Second pass, run strictly after the own tables. On any shared key, text from View,
        // Output, Lock, Readouts or FixB replaces what Core or Panel put in.
        foreach (IReadOnlyDictionary<string, string> table in Extras())
        {
            // Entries of one extra table. The same rule as the first pass applies: order within a
            // table is irrelevant, and only the table sequence from Extras matters.
            foreach (KeyValuePair<string, string> pair in table)
            {
                // The same overwrite rule applies inside the extras. Because Extras yields FixB
                // last, a key in FixB beats the same key in View, Output, Lock or Readouts.
                // Because the own tables ran first, it also beats Core and Panel.
                merged[pair.Key] = pair.Value;
            }
        }

        // This dictionary becomes the Lazy's cached value and is never rebuilt. Entries were
        // copied, so All and Find keep answering from this snapshot rather than from the source
        // dictionaries.
        return merged;
    });

    /// <summary>
    /// Defines the first tier of the merge. Tables returned here are copied before every extra
    /// table, so they lose on any key that an extra table also defines.
    /// </summary>
    private static IEnumerable<IReadOnlyDictionary<string, string>> OwnTables()
    {
        // Core comes before Panel. Swapping them would flip which text survives if the two ever
        // share a key.
        return [
            Core,
            Panel];
    }

    // 其余表按固定顺序接入；重复键以后出现的表为准。
    private static IEnumerable<IReadOnlyDictionary<string, string>> Extras()
    {
        // A new list is created on every call. In the shown code the only caller is the Merged
        // factory, which runs once, so in practice the list is built a single time.
        List<IReadOnlyDictionary<string, string>> tables = [];
        // ExtraTables only appends to the list it is given. The sequence of its Add calls becomes
        // the override order of the second merge pass.
        ExtraTables(tables);
        // The list is returned as a plain sequence in insertion order, which the merge loop walks
        // from first to last.
        return tables;
    }


    /// <summary>
    /// This method fixes the order of the extra tables: each Add places a table after all earlier
    /// ones and so gives it precedence over them. It appends to whatever list it receives and does
    /// not clear it first, so existing entries stay ahead. A dictionary field that is added neither
    /// here nor in OwnTables is never copied, so none of its keys can be reached through All or
    /// Find. All seven tables declared in this class are wired in, either here or in OwnTables.
    /// </summary>
    private static void ExtraTables(List<IReadOnlyDictionary<string, string>> tables)
    {
        // View holds viewing-mode, section, path and dimension-label texts. It is copied first
        // among the extras, so any of the later tables can override it.
        tables.Add(View);
        // Output (export summary, manifest and output-gate texts) is copied after View, so it wins
        // over View on a shared key.
        tables.Add(Output);
        // Lock is copied here. Despite its name, it also carries the J01 and verification-record
        // texts, so moving this line changes the precedence of all of those keys, not only the
        // lock dialogs.
        tables.Add(Lock);
        // Readouts is copied after Lock, so its J01.AdoptCheck* and Stop.Path* texts would
        // override any same-named keys in Lock, Output or View.
        tables.Add(Readouts);
        // FixB is added last, which gives its keys the highest precedence of all seven tables. It
        // wins over every other table on any shared key.
        tables.Add(FixB);
    }

    /// <summary>合并后的全部宿主串。</summary>
    public static IReadOnlyDictionary<string, string> All => Merged.Value;

    /// <summary>
    /// Reading Merged.Value here triggers the one-time merge on the first call. GetValueOrDefault
    /// returns null for a missing key instead of throwing, which is why the return type is
    /// nullable. A null key still throws ArgumentNullException from the underlying Dictionary. The
    /// result is the raw template: Find("Design.Bushing.Kept") returns 轴套保持 v{0} with the
    /// placeholder unfilled, so the caller must supply the version number. All exposes the same
    /// merged dictionary read-only, for code that needs to enumerate every key.
    /// </summary>
    public static string? Find(string key) => Merged.Value.GetValueOrDefault(key);

    /// <summary>
    /// The base table, copied first, so every other table can override its entries. Entries use the
    /// indexer form ["key"] = value. That means a key repeated inside this initializer keeps the
    /// last value instead of failing type initialization, as the {"key", value} Add form would. Its
    /// own Ordinal comparer is consulted only while the initializer runs, because the merge re-keys
    /// every entry into the merged dictionary. Templates carry positional placeholders that callers
    /// must fill in full. For example, Identity.BlockedValue uses {0} through {3}, so a caller
    /// supplying only three values would leave {3} unresolved or fail formatting, depending on how
    /// it formats.
    /// </summary>
    private static readonly Dictionary<string, string> Core = new(StringComparer.Ordinal)
    {
        // 句子参数内部分隔符
        ["Design.Bushing.Arg.ClauseSeparator"] = "；",
        ["Design.Bushing.Arg.ColonSeparator"] = "：",
        ["Design.Bushing.Arg.ListSeparator"] = "、",
        ["Design.Bushing.Arg.PlusSeparator"] = "＋",
        // 读数分隔（值内部的 · ）
        ["Design.Bushing.Arg.ReadingSeparator"] = " · ",
        // ── 节标题与通用 ──
        ["Design.Bushing.Title"] = "衬套与带肩轴套",
        ["Design.Bushing.DefaultName"] = "轴套",
        ["Design.Bushing.PendingTitle"] = "轴套有未处理的输入",
        ["Design.Bushing.Kept"] = "轴套保持 v{0}",

        // ── 目标 ──
        ["Design.Bushing.Target.New"] = "新建轴套",
        ["Design.Bushing.Target.Edit"] = "编辑轴套",
        ["Design.Bushing.Target.Switch"] = "切换",
        ["Design.Bushing.Switch.Body"] = "「{0}」的这次修改会按下面的计划写入草稿；确认后一次生成提交、一步撤销，取消保持原样。",
        ["Design.Bushing.Switch.Confirm"] = "确认：{0}",
        ["Design.Bushing.Switch.On"] = "开启{0}",
        ["Design.Bushing.Switch.Off"] = "关闭{0}",
        ["Design.Bushing.Switch.Line"] = "变化",
        ["Design.Bushing.Switch.Member"] = "成员",
        ["Design.Bushing.Switch.MemberValue"] = "同一个轴套成员（物品与编号不变，不新增、不退役成员）",
        ["Design.Bushing.Switch.Verify"] = "取消",
        ["Design.Bushing.Host.Switched"] = "已从{0}切换为{1}",
        ["Design.Bushing.Host.SameMember"] = "同一个轴套成员（物品与编号不变）",
        ["Design.Bushing.Host.SwitchedDraft"] = "已切换为{0}，当前组合有问题：{1}",
        ["Design.Bushing.Host.RawDormant"] = "休眠字段里的原文保留（不参与当前生成，恢复启用时重新校验）：{0}",
        ["Design.Bushing.Host.PlanApplied"] = "已按计划写入：{0}",

        // ── 求值反馈 ──
        ["Design.Bushing.Host.Waiting"] = "等待输入稳定后生成…",
        ["Design.Bushing.Host.Building"] = "正在生成轴套…",
        ["Design.Bushing.Host.Updated"] = "已更新为 v{0}",
        ["Design.Bushing.Host.PreviewValid"] = "预览有效：应用后写入工程",
        ["Design.Bushing.Host.SameInput"] = "输入与已提交结果相同：保持 v{0}，不重建、不升版本",
        // 编辑已过期
        ["Design.Bushing.Host.SyncedDraftDropped"] = "工程里的这个轴套已被其它操作更新为 v{0}；本次未处理的草稿已放弃",
        ["Design.Bushing.Host.Removed"] = "这个轴套已从工程中移除，编辑已结束",
        ["Design.Bushing.Host.RemovedPending"] = "这个轴套已从工程中移除，未处理的草稿已放弃",
        ["Design.Bushing.Host.PreviewSwitchBlocked"] = "新建预览尚未应用：先应用或取消预览，再选择其它物品",
        // 切换宿主拦截
        ["Design.Bushing.Host.SwitchBody"] = "这个轴套有未处理的输入。继续修改，或放弃本次草稿后切换。",
        ["Design.Bushing.Host.FinishAnd"] = "完成编辑并{0}",
        // 复制为新实例
        ["Design.Bushing.Host.Copied"] = "已复制为新实例「{0}」（新编号、按当前规则重新生成、不继承记录）",
        // 采用修正
        ["Design.Bushing.Host.FixAdopted"] = "已采用修正：{0}（作为一个可撤销步骤写入草稿，正在按完整组合复核）",
        ["Design.Bushing.Host.RegionPicked"] = "已定位到：{0}",

        // 输出：上次有效结果缺失时明确拒绝
        ["Design.Bushing.Host.OutputNoSaved"] = "这个轴套还没有已保存的有效结果",
        ["Design.Bushing.Host.MeshFailed"] = "轴套网格没有通过生成自检，未写入",

        // ── 列表行与详情 ──
        ["Design.Bushing.Host.Member.Changed"] = "{0} v{1}（几何变化）",
        ["Design.Bushing.Host.Member.IdentityOnly"] = "{0} v{1}（几何签名未变，生成身份已确认）",
        ["Design.Bushing.Host.Member.Same"] = "成员未变 · 已更新条件（实例 v{0}）",
        ["Design.Bushing.State.Evaluating"] = "求值中（显示上次结果）",
        ["Design.Bushing.State.AwaitMigration"] = "待确认迁移",
        ["Design.Bushing.State.Locked"] = "成员已锁定（更新被阻止）",
        // 候选预设
        ["Design.Bushing.Preset.Same"] = "与当前参数相同：没有变化",
        ["Design.Bushing.Preset.Stale"] = "确认期间输入已改变：本次修改未写入，保留新输入",

        // 生成身份
        ["Design.Bushing.Identity.Label"] = "生成身份",
        ["Design.Bushing.Identity.Rule"] = "生成规则 {0}",
        ["Design.Bushing.Identity.RuleMissing"] = "未记录规则",
        ["Design.Bushing.Identity.RuleUnknown"] = "未知规则 {0}",
        ["Design.Bushing.Identity.NormalValue"] = "正常（{0}）",
        ["Design.Bushing.Identity.BlockedValue"] = "{0}：{1}（记录 {2}，当前 {3}）——编号、版本、签名、历史输出与旧记录保留，不能输出，也不能借复制或解除关联绕过",
        ["Design.Bushing.Identity.InvalidValue"] = "{0}：{1}（记录 {2}，当前 {3}）——不能作为当前有效结果输出、冻结或复制为普通物品",
        ["Design.Bushing.Identity.CurrentBlocked"] = "按当前规则与检查口径重新校验不通过：{0}",
        ["Design.Bushing.Identity.ConsistentRecheckFailed"] = "生成身份一致；按当前规则与检查口径重新校验不通过：{0}",
        ["Design.Bushing.Identity.FreezeBlocked"] = "「{0}」不能解除模板关联或复制为普通物品：{1}",
        ["Design.Bushing.Identity.CurrentRule"] = "当前资格与历史结论分开：先在模板里修正当前问题，再输出或冻结",
        ["Design.Bushing.Identity.BannerRule"] = "不静默填默认、不自动迁移：需要按当前规则重新生成并确认迁移",
        // banner：已生成但尚未确认迁移
        ["Design.Bushing.Identity.DraftAwaiting"] = "本次修改已生成隔离结果（不提交、不进入输出）：完成编辑时一并确认迁移",
        ["Design.Bushing.Identity.UnchangedPending"] = "未修改 · 几何仍待确认（完成编辑不代替迁移确认；实例与成员版本、签名都未改变）",
        // 明确动作与显式确认
        ["Design.Bushing.Identity.ConfirmAction"] = "按当前规则重新生成并确认迁移…",
        ["Design.Bushing.Identity.Confirm.Title"] = "按当前规则重新生成并确认迁移？",
        ["Design.Bushing.Identity.Confirm.Body"] = "「{0}」的生成身份不正常。确认后按当前规则重新生成轴套并提交（一个撤销步骤）；取消则参数、版本、签名与编号都不变。",
        ["Design.Bushing.Identity.Confirm.Action"] = "确认迁移",
        ["Design.Bushing.Identity.Confirm.Rule"] = "当前身份",
        ["Design.Bushing.Identity.Confirm.SignatureOf"] = "{0}签名",
        ["Design.Bushing.Identity.Confirm.NewMember"] = "新成员（新编号）",
        ["Design.Bushing.Identity.Confirm.SignatureSame"] = "签名不变",
        ["Design.Bushing.Identity.Confirm.SignatureChanged"] = "{0} → {1}",
        ["Design.Bushing.Identity.Confirm.AfterBuild"] = "生成后确定",
        ["Design.Bushing.Identity.Confirm.Versions"] = "版本计划",
        ["Design.Bushing.Identity.Confirm.VersionsValue"] = "实例 v{0} → v{1} · {2}",
        ["Design.Bushing.Identity.Confirm.MemberVersion"] = "{0} v{1} → v{2}",
        ["Design.Bushing.Identity.Confirm.MemberIdentity"] = "{0} v{1} → v{2}（只确认身份）",
        ["Design.Bushing.Identity.Confirm.Records"] = "记录",
        ["Design.Bushing.Identity.Confirm.RecordsValue"] = "旧记录保留；按新条件重新判断，不自动重新链接，新口径不把旧记录改写成已通过",
        ["Design.Bushing.Identity.Confirm.Stale"] = "确认期间草稿或生成身份已变化：未提交，请重新确认",
        // 复制为新实例
        ["Design.Bushing.Identity.CopyBlocked"] = "「{0}」不能复制为新实例：{1}",

        // ── 保存 / 输出门禁 ──
        ["Design.Bushing.Save.Building"] = "轴套正在生成：等生成完成后再保存",
        ["Design.Bushing.Save.Draft"] = "轴套有未处理的输入：先修正或放弃，再保存",
        ["Design.Bushing.Save.InputChanged"] = "保存等待期间轴套的输入已改变：本次没有写盘，请重新保存",
        ["Design.Bushing.Save.Invalid"] = "轴套当前组合有问题：先在面板里修正或放弃本次草稿，再保存",
        ["Design.Bushing.Save.Locked"] = "轴套的更新被成员锁定阻止，本次没有写盘：{0}",
        ["Design.Bushing.Save.Blocked"] = "不能保存：{0}",
        ["Design.Bushing.Save.MemberMissing"] = "「{0}」{1}",
        ["Design.Bushing.Save.AwaitingMigration"] = "生成身份待确认：完成编辑并确认迁移后再保存",
        ["Design.Bushing.OutputBlock.Head"] = "{0}所属的轴套未就绪：",
        ["Design.Bushing.OutputBlock.TailKept"] = "或在轴套设置里明确放弃本次草稿，输出已保存的完整结果 v{0}；",
        ["Design.Bushing.Output.IdentityBlocked"] = "当前不能输出：{0}",
        // 制造输出放行
        ["Design.Bushing.Output.ManufacturingBlocked"] = "不能作为合格制造结果输出：{0}（可以完成与保存；先按问题区修正后再做制造输出）",
        ["Design.Bushing.Output.DeviceUnmapped"] = "当前切片目标在打印机配置列表里找不到唯一可用的配置",
        ["Design.Bushing.Output.DeviceNoProfile"] = "当前切片目标没有打印机配置身份",
        ["Design.Bushing.Output.DeviceReferenceOnly"] = "设计参考设备只有空间信息",
        ["Design.Bushing.Output.DesignReference"] = "设计参考设备",

        // ── 列表与卡片文案 ──
        ["Design.Bushing.Card.Title"] = "轴套「{0}」",
        ["Design.Bushing.Card.Detail"] = "{0} · {1} · v{2}",
        ["Design.Bushing.Card.SizeValue"] = "净孔 {0} × 外径 {1} × 总长 {2}",
        ["Design.Bushing.Card.FlangeValue"] = " · 法兰 {0} × {1}",
        ["Design.Bushing.Card.SourceValue"] = "E02 衬套与带肩轴套 · {0}",
        ["Design.Bushing.Card.RoleValue"] = "{0} · {1} · v{2}",
        ["Design.Bushing.Card.LastOutput"] = "上次输出",
        ["Design.Bushing.Card.RealUnverified"] = "名义几何通过不等于实物通过：压装、滑动、保持、承载、磨损与寿命未经实物验证",
        ["Design.Bushing.Card.LayerSingle"] = "整件层：一个打印成员（轴套）；配合轴与安装孔座是参考，显式计入成品的轴是另备件，都不是物品、不输出",
        ["Design.Bushing.Card.LockedMember"] = "轴套「{0} {1}」已锁定。进入后可用“解锁成员…”解锁",
        // 卡片动作
        ["Design.Bushing.Card.Output"] = "输出此件",
        ["Design.Bushing.Card.Copy"] = "复制为新实例",
        ["Design.Bushing.Card.Copied"] = "已复制为新实例「{0}」（新编号、不继承记录）",
        ["Design.Bushing.Card.Delete"] = "删除轴套",
        ["Design.Bushing.Card.Deleted"] = "已删除轴套（可撤销）",
        ["Design.Bushing.Card.DeleteTitle"] = "删除轴套？",
        ["Design.Bushing.Card.DeleteBody"] = "「{0}」只有一个打印成员：删除它即删除整个实例（不影响其它物品与其它实例；可撤销）。",
        ["Design.Bushing.Card.DetachBody"] = "解除「{0}」的模板关联：轴套冻结为普通物品，保留当前几何，不再能按模板重建。",
        ["Design.Bushing.Card.NotReadyTitle"] = "轴套有未处理的输入",
        ["Design.Bushing.Card.NotReadyBody"] = "{0}之前需要先处理正在编辑的轴套：继续修正，或放弃本次草稿恢复上次有效版本后继续。",
        ["Design.Bushing.Card.Action.Copy"] = "复制",
        ["Design.Bushing.Card.Action.Detach"] = "解除模板关联",
        ["Design.Bushing.Card.Action.Delete"] = "删除",

        // ── 冻结件卡片（与活实例区分）──
        ["Design.Bushing.Frozen.Banner"] = "历史几何无效：这个由轴套冻结的物品保存的网格没有通过合法性门禁，只能诊断，不能输出",
        ["Design.Bushing.Frozen.SourceValue"] = "E02 轴套冻结件 · {0} · 签名 {1}",
        ["Design.Bushing.Frozen.State"] = "几何状态",
        ["Design.Bushing.Frozen.ManufacturingBlocked"] = "不能作为合格制造结果输出：这个由轴套冻结的物品在冻结时{0}；冻结只保留几何、不修复几何（可以保存与复制；需要合格制造输出时请用模板修正后重新生成）",
        ["Design.Bushing.Frozen.Restriction.rbWallUnk"] = "导出级最薄材料未确认（rbWallUnk）",

        // ── 工程树 ──
        ["Design.Bushing.Tree.MemberSingle"] = "{0} · v{1}",
        ["Design.Bushing.Tree.Tag.MemberMissing"] = "成员缺失",
        ["Design.Bushing.Tree.Tag.SigMismatch"] = "签名不符",
        ["Design.Bushing.Tree.Tag.Pending"] = "几何待迁移",
        ["Design.Bushing.Tree.Tag.Invalid"] = "当前检查不通过",
        ["Design.Bushing.Tree.Tag.Unknown"] = "几何身份无法确定",
        ["Design.Bushing.Tree.Tag.HistoricInvalid"] = "历史几何无效",

        // ── 编辑别的物品时被阻止 ──
        ["Design.Bushing.Lock.Member"] = "{0} {1}",
        ["Design.Bushing.Lock.Status"] = "轴套更新被阻止：{0} 已锁定 · 未写入，草稿保留（零半提交）——用“解锁成员…”解锁后再完成编辑",
        ["Design.Bushing.Lock.UnlockedOne"] = "已解锁 {0} {1} · 仍有锁定内容，草稿保留",
        ["Design.Bushing.Lock.UnlockedAll"] = "已解锁 {0} {1} · 草稿保留——点“完成编辑”提交，会重新检查几何与全部门禁",

        // ── 统一解锁 ──
        ["Design.Bushing.Unlock.Open"] = "解锁成员…",
        ["Design.Bushing.Unlock.NotUnlockable"] = "工程只读或成员内含锁定内容：解锁物品不能解除这次阻止",
        ["Design.Bushing.Unlock.FooterNote"] = "{0} 已锁定：完成编辑会被整体阻止，先解锁（草稿保留）",
        ["Design.Bushing.Unlock.None"] = "没有锁定的成员",

        // ── J01 ──
        ["Design.Bushing.J01.Unlink"] = "解除 J01 关联",
        // 配合适用性（工程配置条件）
        ["Design.Bushing.J01.State"] = "J01 适用性（工程配置条件）",
        ["Design.Bushing.J01.Rule"] = "J01 只针对“内孔—配合轴”选档；外圆—孔座、法兰止挡、整件长度不因 J01 匹配而通过；关联档位与采用补偿是两个显式动作",
    };

    // ── FixB 补入的键 ──
    private static readonly Dictionary<string, string> FixB = new(StringComparer.Ordinal)
    {
        // 读数带里「本次姿态」的含方向
        ["Design.Bushing.Pose.Matrix"] = "输出矩阵",
        ["Design.Bushing.Pose.Direction"] = "孔轴相对床面",
        ["Design.Bushing.Pose.DirectionValue"] = "{0}（由矩阵算出，不看相机或标签）",
        // 读数带「本次工艺设备」
        ["Design.Bushing.Pose.ProcessDevice"] = "本次工艺设备",
        ["Design.Bushing.Pose.ProcessDeviceValue"] = "{0} · {1}",
        ["Design.Bushing.Pose.J01"] = "本次 J01（预览）",
        ["Design.Bushing.Pose.J01Value"] = "{0} · {1}",
        ["Design.Bushing.Pose.FitFingerprint"] = "本次配合指纹",
        // 卡片「装入过程」本步全程
        ["Design.Bushing.Path.RowValueFull"] = "本步全程：{0}{1} · 行程 {2} mm · 已检查 {3} · 起点：{4} · 方向 {5} · 终点：{6} · 方法：{7} · {8}",
        ["Design.Bushing.Path.PenWho"] = "（{0}）",
    };

    // ── Lock 补入的键 ──
    private static readonly Dictionary<string, string> Lock = new(StringComparer.Ordinal)
    {
        // 锁定点拦截覆盖层
        ["Design.Bushing.LockBlock.Title"] = "轴套更新被阻止：{0} 已锁定",
        ["Design.Bushing.LockBlock.TitleMember"] = "「{0} {1}」",
        ["Design.Bushing.LockBlock.Close"] = "关闭（保持锁定，草稿保留）",
        ["Design.Bushing.LockBlock.Unlock"] = "解锁成员…",
        ["Design.Bushing.LockBlock.Closed"] = "已关闭提示：{0} 仍锁定，草稿保留、未写入；底部“解锁成员…”可解锁",
        // 底部「解锁成员…」对话
        ["Design.Bushing.Unlock.Title"] = "解锁成员（宿主编辑锁）",
        ["Design.Bushing.Unlock.Body"] = "只解锁这件轴套；草稿保留。解锁后仍需点“完成编辑”提交（重新检查几何与全部门禁）。",
        ["Design.Bushing.Unlock.MemberLine"] = "· {0} {1} — 已锁定",
        ["Design.Bushing.Unlock.MemberContent"] = "· {0} {1} — 含锁定内容或所在分组已锁定（解锁物品后仍阻止，需另行解除）",
        ["Design.Bushing.Unlock.Member"] = "解锁 {0} {1}",
        ["Design.Bushing.Unlock.Cancel"] = "取消（保持锁定）",
        ["Design.Bushing.Unlock.Cancelled"] = "已取消解锁：{0} 仍锁定，草稿保留、未写入",
        // J01（工程配置条件）
        ["Design.Bushing.J01.PickName"] = "J01 配合档（测试夹具）",
        ["Design.Bushing.J01.PickNameOff"] = "J01 配合档（依赖服务尚未接入，不能选择）",
        ["Design.Bushing.J01.PickNone"] = "（未关联）",
        ["Design.Bushing.J01.PickStale"] = "{0}（当前档位库找不到：保留引用原文）",
        ["Design.Bushing.J01.Option"] = "{0} · 第 {1} 档 · {2}",
        // 第 N 档 · 补偿语义显式（直径补偿 = 2 × 单边径向补偿）
        ["Design.Bushing.J01.GradeRad"] = "单边径向 ＋{0} → 直径补偿 ＋{1}",
        ["Design.Bushing.J01.GradeDia"] = "直径补偿 ＋{0}",
        ["Design.Bushing.J01.GradeValue"] = "第 {0} 档 · {1}",
        ["Design.Bushing.J01.GradeNone"] = "未选定档号",
        ["Design.Bushing.J01.Reference"] = "关联档位",
        ["Design.Bushing.J01.None"] = "未关联（未试配）",
        ["Design.Bushing.J01.Why"] = "说明",
        // 条件快照 / 匹配 / 采用补偿
        ["Design.Bushing.J01.Project"] = "属性栏（工程配置条件）",
        ["Design.Bushing.J01.Profile"] = "档位",
        ["Design.Bushing.J01.ProfileValue"] = "{0} · {1} · 试片 {2}",
        ["Design.Bushing.J01.Snapshot"] = "条件快照",
        ["Design.Bushing.J01.SnapshotNone"] = "没有保存（不比较）",
        ["Design.Bushing.J01.SnapshotUnknown"] = "格式 {0} 不支持（原文保留，不按当前格式解读、不比较）",
        ["Design.Bushing.J01.SnapshotKnown"] = "{0} · {1} 项",
        ["Design.Bushing.J01.FormatQuoted"] = "「{0}」",
        ["Design.Bushing.J01.FormatUnrecorded"] = "未记录",
        ["Design.Bushing.J01.Diffs"] = "差异（尺寸／配合对象）",
        ["Design.Bushing.J01.ProcDiffs"] = "差异（工艺／方向）",
        ["Design.Bushing.J01.DiffItem"] = "{0}：档位 {1} → 当前 {2}",
        ["Design.Bushing.J01.Unchecked"] = "未核对（缺项不默认一致）",
        ["Design.Bushing.J01.UncheckedItem"] = "{0}（{1}）",
        ["Design.Bushing.J01.Scope"] = "比较范围",
        ["Design.Bushing.J01.NotCovered"] = "J01 匹配也不代表",
        ["Design.Bushing.J01.Fingerprint"] = "配合适用指纹",
        ["Design.Bushing.J01.FingerprintValue"] = "{0}（只含内孔—轴条件；轴段长度与起点、名称、相机不进）",
        ["Design.Bushing.J01.NotConnected"] = "依赖服务尚未接入：{0}",
        ["Design.Bushing.J01.FixtureSource"] = "{0}：{1}。单有测试夹具不算完成 K05a 的真实联动",
        ["Design.Bushing.J01.Adopt"] = "采用补偿 ΔD＝{0}…",
        ["Design.Bushing.J01.AdoptPending"] = "先处理未提交的输入，再采用补偿",
        ["Design.Bushing.J01.AdoptDh"] = "净孔径 Dh：{0} → {1} mm",
        ["Design.Bushing.J01.AdoptWall"] = "最小径向材料：{0} → {1} mm（采用后按完整组合重新检查）",
        // J01 试片请求（尚未接入，不显示成功）
        ["Design.Bushing.J01.TrialAction"] = "请求 J01 试片（待接入）…",
        ["Design.Bushing.J01.TrialTitle"] = "请求 J01 试片（待接入）",
        ["Design.Bushing.J01.TrialBody"] = "真实 J01 生成器、试片输出与档位读写尚未接入（K05a）：这里不生成试片，也不显示“生成成功”。下面是接入后要发送的请求条件（来自当前配合适用条件）。",
        ["Design.Bushing.J01.TrialNote"] = "试片身份",
        ["Design.Bushing.J01.TrialIndependent"] = "试片是独立实例与独立输出身份：不拼进轴套、不随轴套导出；录入实际试配结果后才会出现已试配的档位。",
        ["Design.Bushing.J01.TrialClose"] = "关闭",

        // ── 验证记录：状态 / 原因 / 适用范围 ──
        // 记录块的字段行
        ["Design.Bushing.Record.State"] = "状态",
        ["Design.Bushing.Record.Why"] = "原因",
        ["Design.Bushing.Record.Change"] = "{0}：{1}",
        ["Design.Bushing.Record.Changed"] = "已变化（记录时 → 当前）",
        ["Design.Bushing.Record.FromTo"] = "{0} → {1}",
        ["Design.Bushing.Record.MissingItem"] = "记录缺少：{0}",
        ["Design.Bushing.Record.Broken"] = "快照校验",
        // 记录块（链接信息 / 链接时条件 / 版本与历史）
        ["Design.Bushing.Record.Link"] = "链接信息",
        ["Design.Bushing.Record.NoLink"] = "没有链接信息",
        ["Design.Bushing.Record.LinkGeo"] = "几何 {0}",
        ["Design.Bushing.Record.LinkCount"] = "{0} 项条件",
        ["Design.Bushing.Record.LinkSum"] = "当时结论 {0}",
        ["Design.Bushing.Record.Conditions"] = "链接时条件",
        ["Design.Bushing.Record.Version"] = "版本",
        ["Design.Bushing.Record.VersionValue"] = "v{0} · 历史 {1} 版",
        ["Design.Bushing.Record.VersionRevised"] = "v{0}（内容修订于 {1}）· 历史 {2} 版",
        ["Design.Bushing.Record.VersionDormant"] = "未链接（最近一版 v{0} 已进入历史）· 历史 {1} 版",
        ["Design.Bushing.Record.LinkContent"] = "链接时内容",
        ["Design.Bushing.Record.ContentItem"] = "{0}：{1}",
        ["Design.Bushing.Record.History"] = "历史",
        ["Design.Bushing.Record.HistoryBroken"] = "{0}的版本历史无法读取：不改写、不再追加（链接、重新链接、解除与修订暂不可用）",
        // 记录适用范围
        ["Design.Bushing.Record.Scope"] = "适用范围",
        ["Design.Bushing.Record.Scope.ck"] = "只说明链接时软件检查的条件与结论；不是实物证据",
        ["Design.Bushing.Record.Scope.pr"] = "按轴套签名与打印条件判断",
        ["Design.Bushing.Record.Scope.as"] = "只适用于链接时的几何、配合与参考轴条件；只改相机或名称不失效",
        ["Design.Bushing.Record.Scope.us"] = "只适用于链接时的几何与参考轴条件；没有填写的条件保持未知",
        // 规则与用户操作
        ["Design.Bushing.Record.Rule"] = "缺少某项历史条件时写“历史条件不完整”并写明缺哪一项：不用当前值倒填，当前开关、保存重开与撤销重做都不能补足",
        ["Design.Bushing.Record.Separate"] = "软件检查与四类记录分开：默认没有实物结果，不预填通过；条件改变只把记录标为失效或待确认——不重写历史、不倒填；复制的新实例不继承记录",
        // 记录动作（显式链接 / 重新链接 / 解除 / 修订）
        ["Design.Bushing.Record.LinkAction"] = "链接到当前几何与条件",
        ["Design.Bushing.Record.Relink"] = "重新链接到当前条件",
        ["Design.Bushing.Record.Unlink"] = "解除链接",
        ["Design.Bushing.Record.NoGeometry"] = "当前草稿有未处理的问题或最终结果尚未生成：不能把{0}链接到无效或过期几何",
        ["Design.Bushing.Record.Pending"] = "{0}：当前输入的检查还没算完，算完后再链接",
        ["Design.Bushing.Record.AlreadyCurrent"] = "{0}已对应当前条件：无需重新链接（不改版本）",
        ["Design.Bushing.Record.Linked"] = "已把{0}链接到当前几何与条件（v{1}）：{2}",
        ["Design.Bushing.Record.Relinked"] = "已按你的明确选择把{0}重新链接为 v{1}：上一版（当时条件、日期、原观察与限制）完整保留在历史中",
        ["Design.Bushing.Record.Unlinked"] = "已解除{0}链接：这一版完整保留在历史中（填写内容保留为休眠）",
        ["Design.Bushing.Record.Revised"] = "{0}的内容已修订：v{1} 原样进入历史，当前为 v{2}（这次编辑里继续修改不再升版本）",
        // 四类依赖声明
        ["Design.Bushing.Record.Depends.ck"] = "轴套几何、配合指纹、参考轴条件、检查口径与阈值改变时标为失效或旧口径；只说明当时的软件检查，不是实物证据",
        ["Design.Bushing.Record.Depends.pr"] = "轴套几何或打印条件改变时失效；只改来源说明或相机不影响它",
        ["Design.Bushing.Record.Depends.as"] = "轴套几何、配合指纹、参考轴或孔座条件改变时失效；只改名称或相机不失效",
        ["Design.Bushing.Record.Depends.us"] = "轴套几何、配合指纹或参考轴条件改变时失效；没有填写的条件保持未知",
        // 记录状态短句
        ["Design.Bushing.Record.Hint.record"] = "适用",
        ["Design.Bushing.Record.Hint.stale"] = "已失效",
        ["Design.Bushing.Record.Hint.incomplete"] = "历史条件不完整",
        ["Design.Bushing.Record.Hint.unverified"] = "无记录",
        ["Design.Bushing.Record.Hint.na"] = "不适用",
        ["Design.Bushing.Record.Hint.oldrule"] = "旧检查口径",
    };

    // ── Output 补入的键 ──
    private static readonly Dictionary<string, string> Output = new(StringComparer.Ordinal)
    {
        // 输出摘要（标注本次条件）
        ["Design.Bushing.Output.Member"] = "{0} v{1} · 签名 {2} · {3} · {4} · 工程配置条件：{5}",
        // 输出摘要的排除句
        ["Design.Bushing.Output.ReferenceNotOutput"] = "配合轴、安装孔座与观察辅助物是参考，计入成品的轴是另备件：都不输出、不进生产文件",
        ["Design.Bushing.Output.EvidencePending"] = "求值中",
        ["Design.Bushing.Pose.NotRecommended"] = "按{0}输出（未使用推荐姿态）",
        // 输出摘要行采用同一集合
        ["Design.Bushing.Output.ThisCondition"] = "本次目标设备 {0} · 本次工艺设备 {1} · 方向 {2}",
        ["Design.Bushing.Output.ProcessUnconfirmed"] = "未确认",
        ["Design.Bushing.Output.FitUse"] = "本次 J01 适用性：{0}",
        // 本次目标制造推导
        ["Design.Bushing.Output.TargetMfg"] = "本次目标制造：{0}",
        ["Design.Bushing.Output.TargetPending"] = "预检后按本次实际输出网格判定",
        ["Design.Bushing.Output.TargetFits"] = "放得下",
        ["Design.Bushing.Output.TargetOutSlice"] = "放不下（制造限制：{0}）· 不能按此设备切片",
        ["Design.Bushing.Output.TargetOutExport"] = "放不下（制造限制：{0}）· 可导出模型，但该设备放不下",
        // 产品硬门禁
        ["Design.Bushing.Output.TargetSizeOver"] = "超过 E/J 产品硬上限 100（本次实际输出 {0}）· 不能输出",
        // 姿态不支持（不静默复位为 0°）
        ["Design.Bushing.Output.TargetUnsupported"] = "不支持本次姿态（{0}）· 不能输出",
        ["Design.Bushing.Output.SizeBlock"] = "本次实际输出包络 {0}：{1}",
        // 产品硬门禁阻止句
        ["Design.Bushing.Output.SizeBlockDetail"] = "；按本次输出姿态的实际网格判定，与设备是否放得下无关：换大设备、改用编辑摆放或复制为独立几何副本都不能绕过，不会自动缩放；本批不输出、不写记录。",
        ["Design.Bushing.Output.PoseUnsupported"] = "不支持本次姿态：{0}",
        // 姿态不支持的操作路径
        ["Design.Bushing.Output.PoseUnsupportedDetail"] = "；本次输出矩阵必须是有限的纯旋转（不含缩放、剪切或镜像）：不会静默复位为 0°，也不借用工程输出姿态的资格；本批不输出、不写记录。请在场景里重新摆放该物品，或改用推荐姿态。",
        ["Design.Bushing.Output.PoseFrozen"] = "冻结时的推荐姿态",
        // 设备阻止
        ["Design.Bushing.Output.DeviceBlock"] = "「{0}」本次输出姿态的包络 {1} 放不进设备 {2}（{3}）",
        ["Design.Bushing.Output.DeviceBlockDetail"] = "；只阻止该设备的切片与发送，不阻止编辑、保存与普通导出；不会自动缩放（产品尺寸与目标设备是两行结论）。",
        // 确认期间目标/工艺身份变化 → 旧确认失效
        ["Design.Bushing.Output.DeviceChanged"] = "目标设备在确认期间从「{0}」变为「{1}」：本次输出确认已失效，请重新预检",
        ["Design.Bushing.Output.ProcessChanged"] = "本次工艺设备身份在确认期间从「{0}」变为「{1}」：本次输出确认已失效，请重新预检",
        // J01 条件待读回
        ["Design.Bushing.Output.ConditionPending"] = "「{0}」的 J01 档位还没读回，本次输出条件不完整：本次确认已失效，请重新预检（未输出、未写记录）",

        // 输出前分组清单
        ["Design.Bushing.Output.BomPurchased"] = "另备件：{0}",
        ["Design.Bushing.Output.BomReferences"] = "参考：{0}",
        ["Design.Bushing.Output.BomProduct"] = "产品尺寸：{0}",
        ["Design.Bushing.Output.BomLimits"] = "限制：{0}",

        // 逐件清单卡片
        ["Design.Bushing.Manifest.Note"] = "逐件清单：与输出预览同一最终结果与姿态；工程中记录了每件的输出版本、签名、姿态与设备",
        ["Design.Bushing.Manifest.Action.Stl"] = "导出 STL",
        ["Design.Bushing.Manifest.Action.3mf"] = "导出 3MF（制造）",
        ["Design.Bushing.Manifest.Action.Slice"] = "发送到切片 · {0}",
        ["Design.Bushing.Manifest.Pose.Recommended"] = "工程输出姿态（本次输出覆盖，不改工程中的摆放）",
        ["Design.Bushing.Manifest.Pose.Edit"] = "编辑摆放（本次输出矩阵＝物品的实际编辑变换）",
        ["Design.Bushing.Manifest.Layout.Separate"] = "每件轴套独立一个文件",
        // 合并输出：同一文件、各件独立的三角面组
        ["Design.Bushing.Manifest.Layout.Merged"] = "所选物品写进同一个文件，各件仍是独立的三角面组（不融合为一个物品）",
        ["Design.Bushing.Manifest.Layout.3mf"] = "每件轴套是 3MF 里的一个独立对象",
        // 排除说明
        ["Design.Bushing.Manifest.Excluded"] = "配合轴、安装孔座、接触示意、路径／尺寸／剖面辅助物（参考）与计入成品的轴（另备件）零混入 STL／制造 3MF／切片；STL 不保存参数或重编辑能力",
        ["Design.Bushing.Manifest.NotExported"] = "{0}（本次未勾选）",
        // 输出文件名
        ["Design.Bushing.Manifest.File.Merged"] = "{0}（合并文件）",
        ["Design.Bushing.Manifest.File.3mf"] = "{0} · 对象「{1}」",
        ["Design.Bushing.Manifest.File.Slice"] = "切片交接文件（应用私有目录，不写用户文件）",
    };

    // ── View 补入的键 ──
    private static readonly Dictionary<string, string> View = new(StringComparer.Ordinal)
    {
        // 观察模式（mode.*）
        ["Design.Bushing.Mode.whole"] = "整体",
        ["Design.Bushing.Mode.apart"] = "拆分",
        ["Design.Bushing.Mode.path"] = "装入过程",
        ["Design.Bushing.Mode.section"] = "剖面",
        ["Design.Bushing.Mode.print"] = "输出姿态",
        ["Design.Bushing.Mode.solo"] = "只看所选",
        ["Design.Bushing.View.Picker"] = "{0} · {1} · {2}",
        ["Design.Bushing.View.Current"] = "当前观察",
        ["Design.Bushing.View.Back3D"] = "返回 3D",
        // 场景视口模式说明
        ["Design.Bushing.View.Note.whole"] = "正常装配：局部 Z＝孔轴；轴套是唯一打印成员（实体）；配合轴与孔座是参考线框，法兰接触环带只作解释——都不打印、不进入输出",
        ["Design.Bushing.View.Note.apart"] = "拆分：配合轴与孔座按显示位移拉开——只改观察，不写回参考位置；成品尺寸与检查基准仍按正常装配",
        ["Design.Bushing.View.Note.path"] = "装入过程（{0}%）：每步沿孔轴直线平移，当前位置来自同一份路径解析；只改观察，不进入输出",
        ["Design.Bushing.View.Note.section"] = "剖面：过轴线剖面读解析轮廓，最薄处横截面读最终网格（与导出级回读同一函数）；只改观察",
        ["Design.Bushing.View.Note.print"] = "输出姿态：{0} {1} → {2}（先旋转全部真实顶点再取包络、落床居中；参考不输出；不改工程中的装配摆放）",
        // 绘制几何来源
        ["Design.Bushing.View.Source.Draft"] = "当前草稿／未应用：视口显示当前输入的诊断几何（不提交、不进入输出）",
        ["Design.Bushing.View.Source.Await"] = "当前草稿／未应用：生成身份待确认，视口显示按当前规则生成的几何（不进入输出）",
        ["Design.Bushing.View.Source.LastValid"] = "上次有效结果 v{0}：当前输入未生成，视口仍显示上次有效结果",
        ["Design.Bushing.View.Source.NoResult"] = "当前输入未生成：还没有有效结果",
        // 剖面
        ["Design.Bushing.Section.ax"] = "过轴线",
        ["Design.Bushing.Section.zmin"] = "最薄处横截面（网格）",
        ["Design.Bushing.Section.Title.ax"] = "过轴线剖面（XZ 面，Y＝0）：解析轮廓 · 等比例 · 单位 mm · 局部 Z＝孔轴",
        // 标题行的 S02 变体
        ["Design.Bushing.Section.Title.ax.S02"] = "过轴线剖面（XZ 面，Y＝0）：解析轮廓 · 等比例 · 单位 mm · 局部 Z＝孔轴 · 法兰工作肩面 Z＝0",
        ["Design.Bushing.Section.Dims"] = "Dh {0} · D {1} · L {2}",
        // 尺寸带的 S02 变体（tf/Lb/Df 是 S02 字段）
        ["Design.Bushing.Section.Dims.S02"] = "Dh {0} · D {1} · L {2}（含法兰 tf {3}，套筒段 Lb {4}）· Df {5}",
        ["Design.Bushing.Section.Chamfer"] = "孔口倒角 cA {0} · cB {1}",
        ["Design.Bushing.Section.WallThin"] = "① 最薄 {0} ＜ 候选 {1} · {2}",
        ["Design.Bushing.Section.WallOk"] = "① 最小径向材料 {0} ≥ 候选 {1} · {2}",
        ["Design.Bushing.Section.StopRing"] = "② 法兰止挡：{0} · 环带 r {1}…{2} · A＝{3}π",
        ["Design.Bushing.Section.StopGap"] = "② 法兰止挡：{0} · 间隔 {1}",
        ["Design.Bushing.Section.Stop"] = "② 法兰止挡：{0}",
        ["Design.Bushing.Section.Shaft"] = "③ 配合轴 Ds {0} · Cd {1} · {2}",
        // 重叠模式文本
        ["Design.Bushing.Section.Overlap.none"] = "无轴向重叠（未评估）",
        ["Design.Bushing.Section.Overlap.partial"] = "部分重叠",
        ["Design.Bushing.Section.Overlap.through"] = "贯穿",
        ["Design.Bushing.Section.Part.shaft"] = "配合轴（参考）",
        ["Design.Bushing.Section.Part.shaftProd"] = "配合轴（计入成品的另备件）",
        ["Design.Bushing.Section.Part.mount"] = "安装孔座（参考）",
        ["Design.Bushing.Section.Parts"] = "切到：轴套（打印成员）",
        ["Design.Bushing.Section.PartsRefs"] = "切到：轴套（打印成员）、{0}（浅色，不打印）",
        ["Design.Bushing.Section.Foot.ax"] = "读解析轮廓（与网格同一份尺寸链与轮廓点）；剖面只改观察",
        ["Design.Bushing.Section.Title.zmin.Ring"] = "网格水平截面 Z＝{0}（最薄处附近）：{1} 个环（外环＋孔环，孔贯通）· 等比例 · 单位 mm",
        ["Design.Bushing.Section.Title.zmin.Other"] = "网格水平截面 Z＝{0}（最薄处附近）：{1} 个环（不是外环＋孔环）· 等比例 · 单位 mm",
        ["Design.Bushing.Section.Readback"] = "回读：最薄材料 {0}（解析 {1}，离散弦高 ≤{2}）· 外圆顶点半径 {3} · 形心偏移 {4}",
        ["Design.Bushing.Section.Pass"] = "最小通径（孔环边到轴线 ×2）{0}",
        ["Design.Bushing.Section.Where"] = "最薄位置：{0}",
        ["Design.Bushing.Section.Segments"] = "圆周 {0} 段：内孔多边形外切于净孔圆（边到轴线＝Dh/2），外圆多边形内接于外径圆；顶点外接直径不等于最小通径",
        ["Design.Bushing.Section.Foot.zmin"] = "读最终网格的水平截面（与导出级回读同一函数，不是解析值）；剖面只改观察",
        // 装入路径
        ["Design.Bushing.Path.Whole"] = "全程结论",
        ["Design.Bushing.Path.WholeNone"] = "未检查（参考未启用）",
        ["Design.Bushing.Path.WholeValue"] = "{0} 步 · 最严重：{1}；全程结论来自解析区间，不是动画帧",
        ["Design.Bushing.Path.WholeValueSteps"] = "{0} 步 · 最严重：{1}（{2}）；全程结论来自解析区间，不是动画帧",
        ["Design.Bushing.Path.WholeBody"] = "全程：{0}",
        ["Design.Bushing.Path.NowLabel"] = "当前时刻（{0}%）",
        ["Design.Bushing.Path.ProgressHead"] = "{0}% · {1}",
        ["Design.Bushing.Path.ProgressLabel"] = "装入进度 {0}%（只改观察）",
        ["Design.Bushing.Path.RelationLabel"] = "此刻 · {0}",
        ["Design.Bushing.Path.RelationUnresolved"] = "数值不可用（未确认）",
        ["Design.Bushing.Path.RowLabel"] = "{0} {1}",
        ["Design.Bushing.Path.RowValue"] = "本步全程：{0} · 行程 {1} mm · 已检查 {2} · 起点：{3} · 终点：{4} · {5}",
        ["Design.Bushing.Path.Run"] = "步内 {0}％～{1}％ {2}",
        ["Design.Bushing.Path.RunMore"] = " 等 {0} 段",
        ["Design.Bushing.Path.Narrow"] = "窄区间（图中加宽）",
        ["Design.Bushing.Path.NarrowItem"] = "{0} {1}：步内 {2}％～{3}％（全程 {4}％～{5}％）",
        ["Design.Bushing.Path.NarrowMore"] = " 等 {0} 段",
        ["Design.Bushing.Path.NarrowCaption"] = "窄区间（图中加宽）：{0}",
        ["Design.Bushing.Path.FigureCaption"] = "时间轴（危险色＝确定干涉、提醒色＝近距、部分检查或未确认、提示色＝名义过盈区与名义接触、细线＝分离；窄于 3 像素的非分离区间加宽显示，真实进度范围见读数；末行放大当前步）",
        ["Design.Bushing.Path.NoSteps"] = "没有可检查的装入步骤（参考未启用）",
        ["Design.Bushing.Path.NotGenerated"] = "实体未生成：装入路径未检查（不按旧值计算）",
        ["Design.Bushing.Path.Separate"] = "端点通过或少量动画帧通过不能写成全路径无干涉：当前时刻与全程结论分开。法兰套从孔座外侧（−Z 方）沿 +Z 插入，肩面到达 Z＝0 后受限的是继续 +Z 平移；沿 −Z 退出并未因此被锁止。装入动画只是观察",
        ["Design.Bushing.Path.ShowPath"] = "在视口看装入过程",
        ["Design.Bushing.Path.ShowApart"] = "拆分观察",
        ["Design.Bushing.Card.Now"] = "当前时刻（{0}%）",
        // 尺寸标注
        ["Design.Bushing.Dim.Group.dim"] = "轴套尺寸",
        ["Design.Bushing.Dim.Group.fit"] = "配合与止挡",
        ["Design.Bushing.Dim.Group.env"] = "成品包络",
        ["Design.Bushing.Dim.Group.out"] = "输出包络",
        ["Design.Bushing.Dim.Group.Path"] = "当前读数",
        ["Design.Bushing.Dim.D"] = "D {0}",
        ["Design.Bushing.Dim.L"] = "L {0}",
        ["Design.Bushing.Dim.LFlange"] = "L {0}（含法兰）",
        ["Design.Bushing.Dim.DhPlus"] = "净孔 Dh {0}＝d0 {1}＋{2}",
        ["Design.Bushing.Dim.DhMinus"] = "净孔 Dh {0}＝d0 {1}−{2}",
        ["Design.Bushing.Dim.Df"] = "Df {0}",
        ["Design.Bushing.Dim.Tf"] = "tf {0} · 套筒段 Lb {1}",
        ["Design.Bushing.Dim.WallThin"] = "最薄 {0}（{1}）",
        ["Design.Bushing.Dim.WallOk"] = "最小径向材料 {0}（{1}）",
        ["Design.Bushing.Dim.Shaft"] = "Ds {0} · Cd {1} · Cr {2} · {3}",
        ["Design.Bushing.Dim.Mount"] = "Db {0} · Cb {1} · Cbr {2}",
        ["Design.Bushing.Dim.StopContact"] = "止挡 {0} · {1}…{2} · A {3}π",
        ["Design.Bushing.Dim.Stop"] = "止挡 {0}",
        ["Design.Bushing.Dim.FitNone"] = "配合与安装参考未启用：配合未评估（不是通过）",
        ["Design.Bushing.Dim.EnvelopeX"] = "X {0}",
        ["Design.Bushing.Dim.EnvelopeY"] = "Y {0}",
        ["Design.Bushing.Dim.EnvelopeZ"] = "Z {0}（成品）",
        ["Design.Bushing.Dim.EnvelopeZShaft"] = "Z {0}（成品，含计入成品的轴）",
        ["Design.Bushing.Dim.OutValue"] = "输出 {0} {1}（真实旋转后）",
        ["Design.Bushing.Dim.PrintValue"] = "{0} · {1} · {2}（真实旋转后）",
        ["Design.Bushing.Dim.NowSuffix"] = "（当前时刻；全程结论见右栏）",
        ["Design.Bushing.Dim.ApartNote"] = "拆分观察：位移只是显示，不写回参考位置，不改检查基准",
        ["Design.Bushing.Dim.Banner.Await"] = "生成身份待确认：标注为按当前规则生成的草稿几何（不进入输出）",
        ["Design.Bushing.Dim.Banner.Conflict"] = "当前草稿／未应用：标注为当前输入的诊断几何",
        ["Design.Bushing.Dim.Banner.Evaluating"] = "求值中 · 显示上次结果",
        ["Design.Bushing.Dim.Banner.Building"] = "正在生成：标注为上次有效结果",
        ["Design.Bushing.Dim.Banner.Committed"] = "当前输入未生成，标注为上次有效结果 v{0}",
        ["Design.Bushing.Dim.Banner.Preview"] = "当前输入未生成，标注为上次有效预览",
    };

    // ── Readouts 补入的键 ──
    private static readonly Dictionary<string, string> Readouts = new(StringComparer.Ordinal)
    {
        // 读数带
        ["Design.Bushing.Stop.Path"] = "声明路径",
        ["Design.Bushing.Stop.PathValue"] = "终点（t＝1）{0}{1} · 途中最差 {2}{3}",
        ["Design.Bushing.Stop.PathConsistent"] = "（与静态一致）",
        ["Design.Bushing.Stop.PathInconsistent"] = "（与静态不一致：请报告）",
        ["Design.Bushing.Stop.PathDiffers"] = "（途中与终点不同，见“装入路径”）",
        ["Design.Bushing.Body.WallPoints"] = "逐点（rout−rin）",
        ["Design.Bushing.Body.WallPointItem"] = "Z{0}{1} {2}",
        // 采用补偿后的重新校验
        ["Design.Bushing.J01.AdoptCheckOk"] = "应用后重新校验净孔、孔口、法兰根部、成品与输出条件：没有阻止项",
        ["Design.Bushing.J01.AdoptCheckErrors"] = "应用后重新校验净孔、孔口、法兰根部、成品与输出条件：有 {0} 个问题（{1}）——不能采用，草稿与档位原文都不变",
        ["Design.Bushing.J01.AdoptCheckFailed"] = "应用后重新校验未能完成——不能采用，草稿与档位原文都不变",
    };

    // ── 面板文案 ──
    private static readonly Dictionary<string, string> Panel = new(StringComparer.Ordinal)
    {
        ["Design.Bushing.Panel.SuiteLine"] = "{0} · {1} · {2}",
        ["Design.Bushing.Panel.Header"] = "成品包络 {0} · v{1} · {2}",
        ["Design.Bushing.Panel.MemberNew"] = "新建",
        ["Design.Bushing.Panel.Custom"] = "自定义",
        ["Design.Bushing.Panel.DraftFirst"] = "先处理未提交的输入",
        ["Design.Bushing.Panel.Evaluating"] = "求值中（显示上次结果）…",
        ["Design.Bushing.Panel.FixCaption"] = "修正候选（已按完整组合重新校验；点击后先列出影响再确认，作为一个可撤销步骤写入草稿）",
        ["Design.Bushing.Panel.FixNone"] = "没有能在不新增错误的前提下消除问题的修正候选；请手动调整",
        ["Design.Bushing.Panel.FixSearching"] = "正在按完整组合复核修正候选…",
        ["Design.Bushing.Panel.Locate"] = "去修正",
        ["Design.Bushing.Panel.LocateAt"] = "去修正：{0}",
        ["Design.Bushing.Panel.MoreIssues"] = "另有 {0} 个问题（修正上面的问题后再看）",
        ["Design.Bushing.Panel.Dormant"] = "{0} 个休眠字段里有待处理的输入：当前不使用，不影响生成与检查；重新启用时需要修正",
        ["Design.Bushing.Panel.OutputGate"] = "可以完成与保存，但不能作为合格制造结果输出：{0}",
        ["Design.Bushing.Panel.ReadCurrentConflict"] = "当前草稿／未应用：读数按当前输入（有冲突），不是已提交结果",
        ["Design.Bushing.Panel.ReadLastValid"] = "当前输入未生成：读数为上次有效结果 v{0}",
        // 修正候选确认
        ["Design.Bushing.Fix.Separator"] = " · ",
        ["Design.Bushing.Fix.Title"] = "采用这条修正候选？",
        ["Design.Bushing.Fix.Body"] = "{0}：先列出采用后的影响，确认才写入草稿（一个可撤销步骤），之后按完整组合重新复核；取消不改。",
        ["Design.Bushing.Fix.Confirm"] = "采用修正",
        ["Design.Bushing.Fix.Line"] = "影响",
        ["Design.Bushing.Fix.Solved"] = "原问题",
        ["Design.Bushing.Fix.Eligibility"] = "采用后资格",
        // 候选预设与场景
        ["Design.Bushing.Preset.Caption"] = "候选预设（本模板候选，演示尺寸；换预设先列出变化再确认）",
        ["Design.Bushing.Preset.Recommended"] = " · 推荐 · 操作起点",
        ["Design.Bushing.Preset.Rule"] = "换预设只整体赋值尺寸与结构：尺寸来源、参考、安装方案、工艺条件、四类记录与 J01 关联保留，按新几何重新判断，不自动重新链接",
        ["Design.Bushing.Scene.Action"] = "安装关系演示…",
        ["Design.Bushing.Scene.Sub"] = "开启演示用的配合轴（法兰套另开安装孔座）参考；不改安装方案、不改尺寸、不把外部件纳入成品；先列出变化再确认",
        // 结构
        ["Design.Bushing.Style.Current"] = "当前结构",
        ["Design.Bushing.Style.CurrentValue"] = "{0}：{1}",
        ["Design.Bushing.Style.RuleS01"] = "S01 直套：实体 Z＝0…L；法兰字段休眠（保留原值，不参与尺寸、几何、检查或输出身份），切回 S02 重新校验",
        ["Design.Bushing.Style.RuleS02"] = "S02 法兰套：法兰工作肩面 Z＝0，法兰 Z＝−tf…0，套筒 Z＝0…Lb；总长 L 恒含法兰（Lb＝L−tf）",
        // 内孔补偿
        ["Design.Bushing.Bore.Radial"] = "单边径向补偿 Δr（＝ΔD/2，显示换算）",
        ["Design.Bushing.Bore.Authority"] = "直径补偿 ΔD（权威值）",
        ["Design.Bushing.Bore.RadialHint"] = "写入直径补偿 ΔD＝2Δr＝{0} mm（只换算一次，不同时存两份）",
        ["Design.Bushing.Bore.ViewPending"] = "补偿输入还没有完成（「{0}」）：先改成有效数值或撤回，再切换表示",
        ["Design.Bushing.Bore.Rule"] = "最终净孔 Dh＝d0＋ΔD；补偿只有一份权威值 ΔD（直径语义），补偿表示只换显示；实测配合轴不施加 J01 打印轴试件补偿",
        ["Design.Bushing.Body.WallAt"] = "最薄处",
        ["Design.Bushing.Body.Rule"] = "最小径向材料在全部转折点两侧求值（孔口、倒角终点、S02 的 Z＝0 两侧），阈值是本模板候选",
        ["Design.Bushing.Flange.Rule"] = "法兰外径必须大于套筒外径；伸出与厚度阈值是本模板候选；法兰只证明 +Z 单向定位",
        ["Design.Bushing.Chamfer.Rule"] = "孔口倒角为 45°；超出可行域时保留原输入并报错，不静默截小",
        // 配合轴与孔座
        ["Design.Bushing.Shaft.Off"] = "配合轴参考未开启：内孔—轴配合未评估（不是通过）",
        ["Design.Bushing.Shaft.Rule"] = "配合轴是有限轴段，只在真实轴向重叠段评估；参考不输出",
        ["Design.Bushing.Shaft.Cr"] = "单边径向间隙 Cr",
        ["Design.Bushing.Shaft.Result"] = "静态配合",
        ["Design.Bushing.Mount.Off"] = "安装孔座参考未开启：外圆—孔座配合与止挡未评估（不是通过）",
        ["Design.Bushing.Mount.Rule"] = "外圆—孔座与内孔—轴是两个界面，不串用；D 直接是套筒最终外径，不暗加外圆补偿；孔座是参考，不输出",
        ["Design.Bushing.Mount.Cbr"] = "单边径向间隙 Cbr",
        ["Design.Bushing.Mount.Result"] = "静态配合",
        // 止挡
        ["Design.Bushing.Stop.Kind"] = "到位静态关系",
        ["Design.Bushing.Stop.Why"] = "依据",
        ["Design.Bushing.Stop.Rule"] = "法兰止挡＝两真实端面交集；只证明衬套相对孔座 +Z 单向定位，不证明轴被轴向锁定、双向保持、压力或寿命",
        ["Design.Bushing.Stop.RuleS01"] = "直套没有法兰：不判止挡",
        // 安装方案
        ["Design.Bushing.Plan.Policy"] = "安装方案（政策）",
        ["Design.Bushing.Plan.Result"] = "本次结果",
        ["Design.Bushing.Plan.RuleBushing"] = "仅设计轴套：参考结果是诊断提示（安装未评估），不阻止完成与输出",
        ["Design.Bushing.Plan.RuleInstall"] = "安装方案：已启用参考的配合、止挡与路径是必要条件，失败或缺资料阻止合格应用与对应输出；过盈模式本轮未实施",
        // 工艺设备
        ["Design.Bushing.Proc.Device"] = "工程工艺设备",
        ["Design.Bushing.Proc.Unset"] = "未选择（本次输出另按目标设备的工艺身份判断）",
        ["Design.Bushing.Proc.Unlisted"] = "{0}（不在当前打印机配置列表里：工艺设备不可用，未确认）",
        ["Design.Bushing.Proc.Clear"] = "清除",
        ["Design.Bushing.Proc.Rule"] = "工程工艺条件只参与 J01 适用性、记录与工程配置条件，不改几何；本次输出条件另按目标设备判断，不回退到这里",
        ["Design.Bushing.Check.Rule"] = "G 制造几何、F 配合与定位、P 装入路径、S 产品尺寸、D 目标制造、J J01 配合档、R 实物证据分开报告；不合成总绿灯，“未检查”不折算成通过",
        // 回读
        ["Design.Bushing.Readback.Ok"] = "导出级 {0} · 解析 {1}",
        ["Design.Bushing.Readback.Unconfirmed"] = "导出级 {0} · 解析 {1}（导出级未确认）",
        ["Design.Bushing.Readback.Bad"] = "导出级 {0} · 解析 {1}（不符）",
        // 清单
        ["Design.Bushing.Bom.PrintedValue"] = "打印 · 计入成品 · 输出",
        ["Design.Bushing.Bom.PurchasedValue"] = "另备件 ×{0} · {1} · 不输出",
        ["Design.Bushing.Bom.RefValue"] = "参考 · {0} · 不输出、不计件数",
        ["Design.Bushing.Bom.In"] = "计入成品",
        ["Design.Bushing.Bom.Out"] = "不计入成品",
        ["Design.Bushing.Bom.Rule"] = "输出只含轴套；配合轴、孔座、接触示意与路径辅助物是参考，零混入 STL、制造 3MF 与切片",
        // 姿态
        ["Design.Bushing.Pose.Star"] = "★ ",
        ["Design.Bushing.Pose.AdviceValue"] = "悬空下表面 {0} mm² · 贴床 {1} mm²",
        ["Design.Bushing.Pose.AdviceRecommended"] = " · 候选推荐（待切片确认）",
        ["Design.Bushing.Pose.Envelope"] = "本次包络",
        ["Design.Bushing.Pose.EnvelopeValue"] = "{0} mm · {1} · {2}",
        ["Design.Bushing.Pose.ProductOk"] = "产品 ≤100",
        ["Design.Bushing.Pose.ProductOver"] = "产品超过 100（不能输出）",
        ["Design.Bushing.Pose.DeviceFits"] = "{0} 放得下",
        ["Design.Bushing.Pose.DeviceNotFits"] = "{0} 放不下（不改设计尺寸）",
        ["Design.Bushing.Pose.Edit"] = "编辑摆放",
        ["Design.Bushing.Pose.Rule"] = "推荐姿态是候选，待切片确认；本次输出按最终输出矩阵与真实顶点包络再判一次产品 100 mm 门禁",
        // 摘要
        ["Design.Bushing.Summary.Product"] = "成品",
        ["Design.Bushing.Summary.ProductValue"] = "包络 {0} · v{1}",
        ["Design.Bushing.Summary.MemberValue"] = "v{0}",
        ["Design.Bushing.Summary.MemberSize"] = "v{0} · {1} · 体积 {2} mm³",
        ["Design.Bushing.Summary.Bore"] = "净孔与材料",
        ["Design.Bushing.Summary.BoreValue"] = "Dh {0} mm · 最小径向材料 {1} mm",
        ["Design.Bushing.Summary.Signature"] = "几何签名",
        ["Design.Bushing.Summary.Structure"] = "结构",
        ["Design.Bushing.Summary.LimitRule"] = "E/J 产品硬上限 100 mm：成品、打印件与每个输出姿态各轴都不能超过；换大设备、隐藏或改参考都不能绕过",
        ["Design.Bushing.Summary.Candidate"] = "全部尺寸与阈值是本模板候选（演示尺寸），不是行业标准、材料允许值或已试打结论",
        // 问题区域
        ["Design.Bushing.Region.bore"] = "内孔",
        ["Design.Bushing.Region.body"] = "外径与总长",
        ["Design.Bushing.Region.flange"] = "法兰",
        ["Design.Bushing.Region.chamfer"] = "孔口倒角",
        ["Design.Bushing.Region.shaft"] = "配合轴",
        ["Design.Bushing.Region.mount"] = "孔座",
        ["Design.Bushing.Region.stop"] = "止挡",
        ["Design.Bushing.Region.path"] = "装入路径",
    };
}
