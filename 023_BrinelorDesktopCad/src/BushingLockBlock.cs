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

    /// <summary>The read-only reason wins even when the member is also locked.</summary>
    public string Message => ProjectReadOnly
        ? "衬套更新被阻止：工程为只读"
        : $"衬套更新被阻止：成员「{Name}」已锁定";
}
