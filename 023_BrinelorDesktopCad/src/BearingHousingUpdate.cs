/*
 * Describes a bearing housing suite write-back: what goes in, a version snapshot, a stale-result
 * exception, and a blocked-write-back record that turns its locked members and roles into a title,
 * explanation lines and one joined message. The user-facing text in BearingHousingLockBlock comes
 * only from Members, MembersAfter and ProjectReadOnly.
 */
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// 轴承座「整套写回」被成员锁或只读工程阻止时的说明：零半提交，草稿保留。
/// </summary>
public sealed record BearingHousingLockBlock(
    Guid InstanceId,
    string SuiteName,
    IReadOnlyList<BearingHousingLockedMember> Members,
    IReadOnlyList<string> MembersAfter,
    bool ProjectReadOnly) {
    public const string DataKey = "Brinelor.BearingHousing.LockBlock";

    public const string Code = "B-LOCKED-MEMBER";

    /// <summary>
    /// Fixed true whatever the state, because the block record itself claims nothing was partly
    /// committed.
    /// </summary>
    public bool ZeroPartialCommit => true;

    /// <summary>输入/视图草稿必留。</summary>
    public bool DraftKept => true;

    /// <summary>工程可写、且所有被阻止的成员都只有物品锁（无内容锁）时，才可逐件解锁。</summary>
    public bool Unlockable => !ProjectReadOnly
        && Members.Count > 0
        && Members.All(m => m.ItemLocked && !m.ContentLocked);

    /// <summary>
    /// Read-only wording wins whenever ProjectReadOnly is set, even if members are also locked.
    /// </summary>
    public string Title => ProjectReadOnly
        ? "整套更新被阻止：工程为只读"
        : "整套更新被阻止：成员已锁定";

    public IReadOnlyList<string> Lines {
        get {
            // Each role in MembersAfter takes the RoleName of the first locked member with that
            // role, or else the template's RoleName(role, null). For example, with roles A and B
            // where only B is locked, the result is the template name for A, then ＋, then B's
            // member RoleName.
            var after = string.Join("＋", MembersAfter.Select(role =>
                Members.FirstOrDefault(m => m.Role == role)?.RoleName
                ?? BearingHousingTemplateDefinition.RoleName(role, null)));
            var locked = string.Join("、", Members.Select(m => $"「{m.RoleName} {m.Number}」"));
            var lines = new List<string>();
            if (ProjectReadOnly) {
                lines.Add($"工程为只读，本次修改不能整套写回 {after}。");
            }
            // With a read-only project and no locked members, only the read-only line and the
            // fixed zero-partial-commit line appear.
            if (Members.Count > 0) {
                lines.Add($"本次修改要整套写回 {after}，其中 {locked} 已锁定（宿主编辑锁）。");
            }
            // Content-locked members are listed again because unlocking the item alone does not
            // clear them. This is the same condition that makes Unlockable false.
            if (Members.Any(m => m.ContentLocked)) {
                var contentLocked = string.Join("、", Members
                    .Where(m => m.ContentLocked)
                    .Select(m => $"「{m.RoleName} {m.Number}」"));
                lines.Add($"其中 {contentLocked} 含锁定内容或所在分组已锁定，解锁物品后仍需解除这些锁定。");
            }
            lines.Add("不会只更新其它成员组成半新半旧装配：实例版本、各成员版本、签名与物品都保持不变（零半提交）；草稿保留。");
            // The unlock recovery hint is left out for read-only projects, where unlocking members
            // cannot help.
            if (!ProjectReadOnly) {
                lines.Add("恢复：点“解锁成员…”选择要解锁的那一件（只解锁你选的，不会顺带解锁其它成员），草稿不变；之后再点“完成编辑”整套提交，会重新检查成员、几何与全部门禁。");
            }
            return lines;
        }
    }

    /// <summary>
    /// The title and the lines are joined with a full-width colon after the title and no separator
    /// between lines, since each line already ends in its own punctuation.
    /// </summary>
    public string Message => $"{Title}：" + string.Join("", Lines);
}

/// <summary>
/// 轴承座「整套写回」的输入：实例主键、用户输入参数与输入快照代次；其余为可选附加项。
/// </summary>
/// <param name="InstanceId">实例 InstanceId（主键）。</param>
/// <param name="Parameters">用户输入参数。</param>
/// <param name="InputRevision">输入快照的代次。</param>
public sealed record BearingHousingUpdate(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    long InputRevision) {
    /// <summary>原始视图输入；null = 调用方未提供。</summary>
    public IReadOnlyDictionary<string, string>? Raw { get; init; }

    /// <summary>整套共享名；null 则沿用既有记录。</summary>
    public string? SuiteName { get; init; }

    /// <summary>固定定位原点；null = 自由定位。</summary>
    public TorviNia.Core.Models.CadVector3? Origin { get; init; }

    /// <summary>预览时的成员主键：指纹 → 成员 Id。</summary>
    public IReadOnlyDictionary<string, Guid>? PreviewMemberIds { get; init; }

    /// <summary>指纹 → 规范 stableName 映射；null 时由调用方回退。</summary>
    public IReadOnlyDictionary<string, string>? MemberNames { get; init; }

    public BearingHousingFitProfile? FitProfile { get; init; }

    public BearingHousingFitServiceStatus? FitService { get; init; }

    public string? MigrationHow { get; init; }

    /// <summary>是否遵循自动命名约定；默认 true。</summary>
    public bool FollowAutoNames { get; init; } = true;

    /// <summary>本次写回的视图版本基线；null = 调用方未提供。</summary>
    public CadPartSetTemplateInstance? VersionBase { get; init; }
}

/// <summary>轴承座「整套更新」的版本快照。</summary>
public sealed record BearingHousingTicket(
    long ProjectGeneration,
    Guid ProjectId,
    Guid InstanceId,
    long InputRevision,
    string MemberMap);

/// <summary>
/// Thrown when a bearing housing result no longer matches the current project, input or members.
/// </summary>
public sealed class BearingHousingStaleResultException(string message) : InvalidOperationException(message);
