/*
 * Records describing a photo plaque's member identity check, the version plan for a migration and
 * the record a finished migration leaves, with members keyed by role name. Ready is true only for
 * the "normal" state, while Migratable also accepts "pending" or "unknown", but only when the
 * structure is valid.
 */
namespace TorviNia.Core.Templates;

/// <summary>
/// 成员身份互证的结果。<c>State</c>：normal、pending、unknown、invalid、corrupt。
/// 正规化与重建对照要按<b>同一条规则</b>比较，所以记录里带规则号：规则
/// 升版之后、迁移把身份写进工程之前，新写入的记录语义已经变了。
/// </summary>
public sealed record PhotoPlaqueIdentityState(
    string State,
    int Rule,
    string Reason,
    bool StructureInvalid,
    IReadOnlyDictionary<string, string> Saved,
    IReadOnlyDictionary<string, string> Rebuilt,
    IReadOnlyDictionary<string, string> Current)
{
    public string? Detail { get; init; }

    public bool Ready => State == "normal";
    /// <summary>可补迁：身份不确定但结构上合法（含无身份的旧工程）。</summary>
    public bool Migratable =>
        (State is "pending" or "unknown") && !StructureInvalid;

    /// <summary>
    /// True only when Saved has a signature for the role and Current holds the same string; a role
    /// absent from Saved gives false even if Current also lacks it, and a null Current gives false.
    /// </summary>
    public bool SameSignature(string role) =>
        Saved.GetValueOrDefault(role) is { } saved
        && Current?.GetValueOrDefault(role) == saved;
}

/// <summary>
/// 迁移的版本覆盖面：本次迁移会重写的角色，各自的旧版本号。
/// 多图时相机角色以第一张为代表，其余随渲染图被重写。
/// </summary>
public sealed record PhotoPlaqueVersionPlan(
    int InstanceFrom, int InstanceTo,
    IReadOnlyDictionary<string, (int From, int To, bool Admitted)> Members);

/// <summary>
/// 一次成功的迁移留下的可见痕迹。身份在此之前一直悬空（pending）：
/// 设置池保存的那份成员签名与当前工程状态对不上，加载会一直提示回填
/// 身份、用户无从知道出了什么事。迁移在本地重建了旧工程认领的同一份
/// 网格并逐角色核了签名之后，由保存路径落这条记录。<c>How</c> 可取：
/// reproven（规则升版后按指纹重证，<c>RuleFrom</c> 是旧规则与证据版本）、
/// back_written（补写了磁盘上没有的身份）、ledger（pending 换出 ledger 确认的
/// 规则）。
/// </summary>
public sealed record PhotoPlaqueMigration(
    string At, string How, int? RuleFrom, int RuleTo,
    int InstanceFrom, int InstanceTo,
    IReadOnlyDictionary<string, (string From, string To, bool Admitted, int SigV, int CompV)> Members);
