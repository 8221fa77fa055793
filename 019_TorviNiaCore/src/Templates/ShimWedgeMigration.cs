namespace TorviNia.Core.Templates;

/// <summary>斜楔土石方自身身份的识别结论：识别状态、规则、原因、结构完整性与保存／重建／当前三个签名。
/// 本类型纯装载，不判定。
/// </summary>
public sealed record ShimWedgeIdentityState(
    string State,
    int Rule,
    string Reason,
    bool StructureInvalid,
    string Saved,
    string Rebuilt,
    string Current)
{
    /// <summary>身份状态为 normal。</summary>
    public bool Ready => State == "normal";

    /// <summary>状态为 pending/unknown 且结构完整——唯一允许执行迁移的状态。</summary>
    public bool Migratable => State is "pending" or "unknown" && !StructureInvalid;

    /// <summary>存在保存签名，且与当前身份签名一致。</summary>
    public bool SameSignature => Saved is not null && Saved == Current;
}

/// <summary>单个版本的迁移计划：实例与主体各自的起止版本，以及是否只涉及身份。</summary>
public sealed record ShimWedgeVersionPlan(int InstanceFrom, int InstanceTo, int BodyFrom, int BodyTo, bool IdentityOnly);

/// <summary>一次斜楔身份迁移的记录：迁移位置与方式、规则与几何签名的前后值，以及实例与主体的版本变化。</summary>
public sealed record ShimWedgeMigration(
    string At,
    string How,
    int? RuleFrom,
    int RuleTo,
    string GeometryFrom,
    string GeometryTo,
    bool SameSignature,
    int InstanceFrom,
    int InstanceTo,
    int BodyFrom,
    int BodyTo);
