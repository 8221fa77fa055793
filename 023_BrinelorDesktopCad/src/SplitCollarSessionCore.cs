/*
 * Holds a keyed table of Chinese text for the split-collar editing session, and a record
 * explaining why a whole-set update was blocked by a read-only project or locked members.
 * SplitCollarLockBlock turns its member lists and read-only flag into an ordered list of phrase
 * keys with arguments. Each key is then resolved through SplitCollarSessionText.T into the title,
 * the individual lines and one combined message. Lookup is a linear scan of the table, and an
 * unregistered key throws instead of falling back to any default text.
 */
using System.Globalization;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Cad;

/// <summary>分体轴环编辑会话的界面原文（E03 会话层登记）。</summary>
public static class SplitCollarSessionText
{
    /// <summary>
    /// Returns the registered text for key, formatted with the invariant culture when arguments are
    /// given.
    /// </summary>
    public static string T(string key, params object[] args)
    {
        // Linear scan in table order, so if a key were listed twice, the first entry would win.
        foreach (var (k, v) in Phrases)
        {
            if (k == key)
            {
                // With no arguments the text is returned as stored: calling "ses.lock.member"
                // without arguments yields the literal placeholders {0} and {1} rather than a
                // FormatException.
                return args.Length == 0 ? v : string.Format(CultureInfo.InvariantCulture, v, args);
            }
        }
        // A missing key is a hard failure; callers get no silent fallback text.
        throw new KeyNotFoundException($"E03 会话层原文未登记：{key}");
    }

    /// <summary>会话层原文单表。</summary>
    public static IReadOnlyList<(string Key, string Text)> Phrases { get; } =
    [
        ("ses.lock.title.readonly", "分体轴环整套更新被阻止：工程为只读"),
        ("ses.lock.title.locked", "分体轴环整套更新被阻止：成员已锁定"),
        ("ses.lock.member", "「{0} {1}」"),
        ("ses.lock.line.readonly", "工程为只读，本次修改不能整套写回 {0}。"),
        ("ses.lock.line.item", "本次修改要整套写回 {0}，其中 {1} 已锁定（宿主编辑锁）。"),
        ("ses.lock.line.dormant", "本次结构切换会让 {0} 停用（编号保留，切回时恢复）；停用也是整套写回的一部分。"),
        ("ses.lock.line.content", "其中 {0} 含锁定内容或所在分组已锁定，解锁物品后仍需解除这些锁定。"),
        ("ses.lock.line.zero", "不会只更新其它成员组成半新半旧装配：实例版本、各成员版本、签名、成员编号表与物品都保持不变（零半提交）；草稿保留。"),
        ("ses.lock.line.recover", "恢复：点“解锁成员…”选择要解锁的那一件（只解锁你选的，不会顺带解锁其它成员），草稿不变；之后再点“完成编辑”整套提交，会重新检查成员、几何与全部门禁。"),
        ("ses.member.missing", "「{0}」缺少成员物品（{1}）——不能保存或输出该实例（不静默重建，先撤销或重新打开该模板）"),
        ("ses.member.extra", "「{0}」多出不属于当前结构的成员（{1}）——不能保存或输出该实例（不静默重建，先撤销或重新打开该模板）"),
        ("ses.member.mismatch", "「{0}」成员与当前结构不一致（{1}）——不能保存或输出该实例（不静默重建，先撤销或重新打开该模板）"),
        ("ses.member.purchased", "「{0}」成员编号表缺少另备件编号（{1}）——不能保存或输出该实例（不静默补号，先撤销或重新打开该模板）"),
        ("ses.id.state.table", "成员编号表无法读取"),
        ("ses.id.table", "{0}（格式 1 以外或损坏的成员编号表不比较、不改写、不补号；这一实例不能输出、冻结、复制或保存，同工程其它对象照常）"),
        ("ses.id.blocked", "「{0}」{1}（{2}）：不能解除模板关联或复制为普通物品——{3}"),
        ("ses.id.tail.invalid", "先修正当前问题（不借冻结绕过当前检查）"),
        ("ses.id.tail.history", "当前资格与历史结论分开：编号、版本、签名、历史输出与旧记录保留，不静默填默认、不自动迁移"),
        ("ses.id.recheck", "「{0}」{1}：不能解除模板关联或复制为普通物品——独立副本会冻结当前几何，它按当前条件检查不通过（不借冻结绕过检查）；先在模板中修正"),
        ("ses.save.identity", "「{0}」{1}（{2}）：不能保存工程——不写盘、原档不被覆盖；先撤销或在模板里显式处理"),
        ("ses.commit.identity", "「{0}」{1}（{2}）：本次整套更新不能提交（不改号、不合并、不丢引用）；先撤销或显式处理"),
        ("ses.commit.migration", "「{0}」生成身份不正常（{1}）：本次结果只作隔离结果显示，确认迁移后才提交（不静默迁移）"),
        ("ses.instance.collide", "新建分体轴环的实例编号 {0} 与工程里已有对象相同：不能新建（不改号、不合并）"),
        ("ses.copy.collide", "「{0}」复制得到的新编号与工程里已有对象相同：不能复制（不改号、不合并）"),
        ("ses.copy.incomplete", "「{0}」成员不完整，不能复制"),
        ("ses.stale.project", "工程已经替换或重新打开，本次分体轴环结果已作废，未写入。"),
        ("ses.stale.input", "生成期间输入已经改变，本次分体轴环结果已作废，未写入。"),
        ("ses.stale.members", "生成期间实例的成员、成员编号表或版本已经改变（撤销、删除、休眠或另一事务），本次分体轴环结果已作废，未写入。"),
        ("ses.stale.session", "编辑会话已经结束或换成另一会话（取消、放弃或重新打开），本次分体轴环结果已作废，未写入。"),
        ("ses.arg.instance", "分体轴环实例编号不能为空。"),
        ("ses.arg.notE03", "实例不是分体轴环。"),
        ("ses.arg.suite", "新建分体轴环需要套件名。"),
        ("ses.gone", "分体轴环实例已不存在。"),
        ("ses.unlock.notMember", "所选物品不是这一套分体轴环的成员。"),
        ("ses.unlock.gone", "成员物品已不存在。"),
        ("ses.claim.item", "「{0}」（物品）"),
        ("ses.halves.missing", "「{0}」不是两半式或缺少半环成员：不能交换两半的打印排布"),
    ];
}

/// <summary>整套更新被锁定/只读拦住时的说明（不写任何物品）。</summary>
public sealed record SplitCollarLockedMember(
    string Role, string RoleName, Guid ItemId, string Number, string Name, bool ItemLocked, bool ContentLocked);

/// <summary>
/// Unlockable is true only when the project is writable, at least one member is listed, and every
/// listed member is item-locked without content locks. For example, two item-locked members where
/// one also has ContentLocked make it false.
/// </summary>
public sealed record SplitCollarLockBlock(
    Guid InstanceId, string SuiteName,
    IReadOnlyList<SplitCollarLockedMember> Members,
    IReadOnlyList<string> MembersAfter,
    IReadOnlyList<string> Dormant,
    bool ProjectReadOnly)
{
    /// <summary>工程数据键（持久数据，不随界面语言变）。</summary>
    public const string DataKey = "Brinelor.SplitCollar.LockBlock";
    public const string Code = "B-LOCKED-MEMBER";
    /// <summary>零半提交：被拦时不动任何成员物品。</summary>
    public bool ZeroPartialCommit => true;
    /// <summary>被拦时草稿保留。</summary>
    public bool DraftKept => true;
    /// <summary>只有成员离开编辑锁（或工程可写）才能整套提交。</summary>
    public bool Unlockable => !ProjectReadOnly && Members.Count > 0 &&
        Members.All(m => m.ItemLocked && !m.ContentLocked);

    /// <summary>标题原文键。</summary>
    public string TitleKey => ProjectReadOnly ? "ses.lock.title.readonly" : "ses.lock.title.locked";

    /// <summary>逐条原文键。</summary>
    public IReadOnlyList<(string Key, object[] Args)> LineKeys
    {
        // Each read rebuilds the list, so it always reflects the current member lists and flag.
        get
        {
            // For each role after the change, uses the RoleName of a locked member with that role
            // if one exists, otherwise the template's role name. For example, MembersAfter
            // ["a","b"] with only "a" locked gives that member's name, then "＋", then
            // RoleName("b").
            var newApex = string.Join("＋", MembersAfter.Select(r =>
                Members.FirstOrDefault(m => m.Role == r)?.RoleName
                    ?? SplitCollarTemplateDefinition.RoleName(r)));
            // Formats each member through the registered member phrase and joins them with an
            // ideographic comma.
            static string Listed(IEnumerable<SplitCollarLockedMember> members) =>
                string.Join("、", members.Select(m => SplitCollarSessionText.T("ses.lock.member", m.RoleName, m.Number)));
            var lines = new List<(string, object[])>();
            // Lines are added in a fixed order: read-only, locked items, dormant roles, content
            // locks, the zero-partial-commit note, then recovery.
            if (ProjectReadOnly)
            {
                lines.Add(("ses.lock.line.readonly", new object[] { newApex }));
            }
            if (Members.Count > 0)
            {
                lines.Add(("ses.lock.line.item", new object[] { newApex, Listed(Members) }));
            }
            if (Dormant.Count > 0)
            {
                lines.Add(("ses.lock.line.dormant", new object[] { string.Join("、", Dormant.Select(SplitCollarTemplateDefinition.RoleName)) }));
            }
            // Only the content-locked subset is named here, even though the line before already
            // lists every locked member.
            if (Members.Any(m => m.ContentLocked))
            {
                lines.Add(("ses.lock.line.content", new object[] { Listed(Members.Where(m => m.ContentLocked)) }));
            }
            // The zero-partial-commit line is always added, so the list is never empty.
            lines.Add(("ses.lock.line.zero", []));
            // Recovery advice via unlocking is omitted for read-only projects, where unlocking
            // members alone cannot allow the commit.
            if (!ProjectReadOnly)
            {
                lines.Add(("ses.lock.line.recover", []));
            }
            return lines;
        }
    }

    /// <summary>已登记会话原文的格式化（键不存在即失败）。</summary>
    public static string Phrase(string key, params object[] args) => SplitCollarSessionText.T(key, args);

    /// <summary>界面/工程数据里的原文（登记表）。</summary>
    public string Title => Phrase(TitleKey);
    /// <summary>逐条原文（登记表）。</summary>
    public IReadOnlyList<string> Lines
    {
        get
        {
            var strings = new List<string>();
            // Every key in LineKeys must be registered, or this throws through Phrase.
            strings.AddRange(LineKeys.Select(l => Phrase(l.Key, l.Args)));
            return strings.AsReadOnly();
        }
    }
    /// <summary>
    /// Joins the title and all lines with a full-width colon after the title and no separator
    /// between lines.
    /// </summary>
    public string Message => Title + "：" + string.Join("", Lines);
}
