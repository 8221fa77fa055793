/*
 * Bundles everything a bushing evaluation receives: parameter values, optional raw GUI text, and
 * optional settings for rule choice, fit profiles, fit-service status, hand-hole volume,
 * signature, diagnostic storage and internal test hooks, all set through init-only properties.
 * When no rule is given, the effective rule falls back to BushingGeometryRules.Current.
 * BushingDeviceVolume checks a three-dimensional size against the hole's X, Y and Z limits with a
 * fixed absolute tolerance. The hooks stay internal; outside code sees only whether they are
 * present, through HasTestHooks.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using System;
using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>衬套官方契约的规范化输入。</summary>
/// <param name="Values">GUI 或调用方读取后的参数值。</param>
/// <param name="Raw">GUI 原始输入文本，可为空。</param>
public sealed record BushingInputs(
    IReadOnlyDictionary<string, TemplateParameterValue> Values,
    IReadOnlyDictionary<string, string>? Raw = null)
{
    /// <summary>显式指定的规则；为空时使用当前规则。</summary>
    public int? Rule { get; init; }

    /// <summary>已解析的轴/孔配合事实。</summary>
    public IReadOnlyList<HoleShaftFitProfile> FitProfiles { get; init; } =
        Array.Empty<HoleShaftFitProfile>();

    /// <summary>IT 服务状态；默认未连接。</summary>
    public HoleShaftFitServiceStatus FitService { get; init; } =
        HoleShaftFitServiceStatus.NotConnected;

    /// <summary>适配器传入的固定手孔体积，可为空。</summary>
    public BushingDeviceVolume? Device { get; init; }

    /// <summary>审批后的固定签名，可为空。</summary>
    public string? OfficialSignature { get; init; }

    /// <summary>默认允许官方出口写入诊断；适配器探测可显式拒绝。</summary>
    public bool Store { get; init; } = true;

    /// <summary>实际生效的规则；没有显式规则时使用当前规则。</summary>
    public int EffectiveRule => Rule ?? BushingGeometryRules.Current;


    /// <summary>内部确定性验收接口。</summary>
    internal BushingEvaluationHooks? Hooks { get; init; }

    /// <summary>是否有测试接口。</summary>
    public bool HasTestHooks => Hooks is not null;

    /// <summary>由值字典和原始诊断构造官方输入。</summary>
    public static BushingInputs Of(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        // Only the value dictionary is required; a null raw dictionary is passed through as is.
        ArgumentNullException.ThrowIfNull(values);
        // The result has every init property at its default: no explicit rule (so the current rule
        // applies), no fit profiles, fit service NotConnected, no device or signature, Store true
        // and no hooks.
        return new(values, raw);
    }
}
/// <summary>固定手孔体积；三个方向装入使用固定的数值容差。</summary>
public sealed record BushingDeviceVolume(
    BushingTargetDevice Target,
    string Name,
    double X,
    double Y,
    double Z)
{
    /// <summary>固定装入容差（mm）；用于判断衬套尺寸是否超过手孔。</summary>
    public const double FitTolerance = 1e-9;

    /// <summary>手孔静态 Id。</summary>
    public string Id => Target.Id;

    /// <summary>三个方向的体积尺寸，只读列表。</summary>
    public IReadOnlyList<double> Volume => [X, Y, Z];

    /// <summary>检查三维尺寸在容差内是否放入手孔。</summary>
    public bool Fits(IReadOnlyList<double> size)
    {
        // A null size throws instead of counting as not fitting.
        ArgumentNullException.ThrowIfNull(size);
        // Sizes compare axis by axis in X, Y, Z order with no rotation, and any count other than
        // three fails. For X = 10, a size[0] of 10.0000000005 fits because it is within 1e-9,
        // while 10.01 does not.
        return size.Count is 3 &&
            size[0] <= X + FitTolerance && size[1] <= Y + FitTolerance &&
            size[2] <= Z + FitTolerance;
    }
}

/// <summary>确定性姿态诊断。</summary>
public sealed record BushingTestPose(string Id, string Name, IReadOnlyList<double> Matrix);

/// <summary>内部验收用的测试接口。</summary>
internal sealed record BushingEvaluationHooks
{
    /// <summary>主体网格的替换函数，可为空。</summary>
    public Func<CadMeshData, CadMeshData>? Mesh { get; init; }

    /// <summary>失败出口的 key。</summary>
    public string Throw { get; init; } = "";

    /// <summary>覆盖参数值的字典，可为空。</summary>
    public IReadOnlyDictionary<string, double>? Coverage { get; init; }

    /// <summary>测试姿态，可为空。</summary>
    public BushingTestPose? Pose { get; init; }

    /// <summary>附加说明。</summary>
    public string Note { get; init; } = "";
}
