namespace Brinelor.Desktop.Cad;

/// <summary>
/// Why a bushing's write-back is blocked: its member item is locked, something on it is locked
/// (indirect), or the project is read-only. Nothing is half committed.
/// </summary>
public sealed record BushingLockBlock(
    Guid InstanceId,
    string SuiteName,
    Guid ItemId,
    string Number,
    string Name,
    bool MemberLocked,
    bool IndirectLocked,
    bool ProjectReadOnly)
{
    /// <summary>Only a writable project whose member carries just the item lock can be unlocked member by member.</summary>
    public bool Unlockable => !ProjectReadOnly && MemberLocked && !IndirectLocked;

    /// <summary>Phrase key of the title (SplitCollarLockBlock form): read-only wins over the member lock.</summary>
    public string TitleKey => ProjectReadOnly ? "lock.title.readonly" : "lock.title.locked";

    /// <summary>Phrase keys of the lines, one per reason, with the suite or member they name.</summary>
    public IReadOnlyList<(string Key, object[] Hosts)> LineKeys
    {
        get
        {
            var lines = new List<(string, object[])>();
            if (ProjectReadOnly) lines.Add(("lock.line.readonly", [SuiteName]));
            if (MemberLocked) lines.Add(("lock.line.item", [Name, Number]));
            if (IndirectLocked) lines.Add(("lock.line.indirect", [Name, Number]));
            return lines;
        }
    }

    /// <summary>The texts of the keys above (SplitCollarLockBlock form); {n} are the hosts of the line.</summary>
    public static IReadOnlyList<(string Key, string Text)> Phrases { get; } =
    [
        ("lock.title.readonly", "衬套更新被阻止：工程为只读"),
        ("lock.title.locked", "衬套更新被阻止：成员已锁定"),
        ("lock.line.readonly", "工程为只读，本次修改不能写回 {0}。"),
        ("lock.line.item", "成员「{0} {1}」已锁定（宿主编辑锁），本次修改不能写回。"),
        ("lock.line.indirect", "成员「{0} {1}」含锁定内容或所在分组已锁定，解锁物品后仍需解除这些锁定。"),
    ];

    /// <summary>The read-only reason wins even when the member is also locked.</summary>
    public string Message => ProjectReadOnly
        ? "衬套更新被阻止：工程为只读"
        : $"衬套更新被阻止：成员「{Name}」已锁定";
}
