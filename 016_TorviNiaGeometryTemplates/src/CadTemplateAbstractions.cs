/*
 * Represents one template build result that holds exactly one kind of instance, either a nameplate
 * or a part set, and reads its identity, fingerprint, meshes and member ids from whichever one is
 * present. Validate enforces that exactly-one shape before delegating to the contained instance's
 * own check. The derived properties rely on that shape, since they fall through to PartSet with a
 * null-forgiving read whenever Nameplate is null. The build request record carries resolved
 * parameters, member ids, origin and any previous result into a build. Failures surface as a
 * field-and-code exception, and internal helpers wrap results, convert resolution issues and fill
 * member ids.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates;

/// <summary>一次模板构建结果，并恰好包含一种最终实例种类。</summary>
public sealed record CadTemplateResult(CadTemplateInstance? Nameplate, CadPartSetTemplateInstance? PartSet)
{
    /// <summary>产物标识优先取实体，其次取套件。</summary>
    public Guid InstanceId => Nameplate?.InstanceId ?? PartSet!.InstanceId;
    /// <summary>所属模板编号。</summary>
    public string TemplateId => Nameplate?.TemplateId ?? PartSet!.TemplateId;
    /// <summary>本结果绑定的输入指纹。</summary>
    public string InputFingerprint => Nameplate?.InputFingerprint ?? PartSet!.InputFingerprint;
    /// <summary>需预览和导出的可见最终网格；实体和套件只公开最终输出。</summary>
    public IEnumerable<CadMeshData> Meshes => Nameplate is { } cad ? [cad.FinalMesh] : PartSet!.Outputs.Select(o => o.Mesh);
    /// <summary>所有可见网格三角形总数。</summary>
    public int TriangleCount => Meshes.Sum(m => m.TriangleIndices.Length / 3);
    /// <summary>套件各角色成员的稳定实例标识；实体结果为空。</summary>
    public IReadOnlyDictionary<string, Guid> MemberItemIds => PartSet?.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal) ?? new Dictionary<string, Guid>();
    /// <summary>验证一对一结果形状并委派到所含稽核对象。</summary>
    public void Validate()
    {
        // The `is` tests bind tighter than `==`, so this compares the two null checks: both null
        // (true == true) or both set (false == false) throws, and only a mixed pair passes.
        if (Nameplate is null == (PartSet is null)) throw new InvalidDataException("模板结果必须恰好包含一种实例。");
        // After the shape check exactly one of these two calls does any work.
        Nameplate?.Validate();
        PartSet?.Validate();
    }
}

/// <summary>统一构建宣告提交的一组本库有限模板参数。</summary>
/// <param name="InstanceId">稳定结果标识。</param>
/// <param name="Parameters">已解析的稳定参数值。</param>
/// <param name="ItemIds">套件成员角色标识。</param>
/// <param name="Origin">坐标原点。</param>
/// <param name="SuiteName">套件名称。</param>
/// <param name="Previous">参数刷新时复用的先前结果。</param>
/// <param name="ResultVersion">写入版本。</param>
public sealed record CadTemplateBuildRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyDictionary<string, Guid> ItemIds,
    CadVector3 Origin,
    string SuiteName,
    CadTemplateResult? Previous,
    int ResultVersion);

/// <summary>模板参数、几何或稽核门禁失败的项目面向异常。</summary>
public sealed class CadTemplateBuildException(string field, string code, string message, string? correction = null, Exception? inner = null) : InvalidOperationException(message, inner)
{
    /// <summary>导致失败的参数编号。</summary>
    public string Field { get; } = field;
    /// <summary>稳定失败代码。</summary>
    public string Code { get; } = code;
    /// <summary>下一步可执行修正；无固定修正时为空。</summary>
    public string? Correction { get; } = correction;
    /// <summary>单项失败集合。</summary>
    public IReadOnlyList<TemplateValidationIssue> Issues => [new TemplateValidationIssue(Field, Code, Message)];
}

internal static class CadTemplateAdapterSupport
{
    /// <summary>
    /// Reports success with both capability flags set, no issues, and the result's triangle count,
    /// which sums index counts over the visible meshes divided by three (36 indices give 12
    /// triangles).
    /// </summary>
    internal static CadTemplateBuildOutcome<CadTemplateResult> Success(CadTemplateResult result, TimeSpan elapsed)
        => new(result, true, new TemplateResultCapabilities(true, true), [], result.TriangleCount, elapsed);
    internal static CadTemplateBuildException FromResolution(TemplateParameterResolution resolution)
    {
        // Only the first issue becomes the exception, so callers must pass a resolution with at
        // least one issue; an empty list throws on index 0.
        var first = resolution.Issues[0];
        // The correction is looked up by the failing parameter's id and stays null when no action
        // is registered for it.
        return new CadTemplateBuildException(first.ParameterId, first.Code, first.Message, resolution.CorrectionActions.GetValueOrDefault(first.ParameterId));
    }
    /// <summary>
    /// Each role keeps its given id unless it is missing or Guid.Empty, in which case a fresh Guid
    /// is drawn, so unfilled roles change on every call. Given ids for roles not listed are
    /// dropped, and duplicate roles make ToDictionary throw.
    /// </summary>
    internal static Dictionary<string, Guid> ItemIds(IReadOnlyList<string> roles, IReadOnlyDictionary<string, Guid> given)
        => roles.ToDictionary(r => r, r => given.TryGetValue(r, out var id) && id != Guid.Empty ? id : Guid.NewGuid(), StringComparer.Ordinal);
}
