using Avalonia;
using Avalonia.Input;
using Clipper2Lib;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.SplitCollar;
using Brinelor.Desktop.Workspace;
using System.Globalization;
using System.Numerics;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Builds one output block per selected frozen split collar that is not in a suite; a policy
    /// failure adds a blocking block and skips the scope block.
    /// </summary>
    internal IReadOnlyList<TemplateOutputBlock> SplitCollarFrozenScopeBlocks(IReadOnlySet<Guid> selected)
    {
        var document = _session.Document;
        var blocks = new List<TemplateOutputBlock>();
        foreach (var item in document.Items ?? Array.Empty<CadDesignItem>())
        {
            if (!selected.Contains(item.Id)) continue;
            if (item.FrozenTemplate?.TemplateId != "engineering-parts.split-collar") continue;
            // Items that still belong to a suite are handled by the suite path, not here.
            if (SplitCollarSuiteOf(document, item.Id) is not null) continue;
            var scope = SplitCollarFrozenScopeOf(document, item);
            if (!scope.Policy.Ok)
            {
                var why = SclF("Design.SplitCollar.Frozen.PolicyBlock", SplitCollarArgumentText(scope.Policy.Why));
                blocks.Add(SplitCollarOutputBlockFor(
                    item.Id,
                    item.Name,
                    null,
                    why,
                    why + SclT("Design.SplitCollar.Frozen.BlockDetail"),
                    false));
                continue;
            }
            var frozen = SplitCollarFrozenScopeBlock(item, scope);
            if (frozen is not null)
                blocks.Add(frozen);
        }
        return blocks;
    }

    /// <summary>
    /// 单件智能件打印姿态；未使用建议位姿时按编辑姿态解释。
    /// </summary>
    internal TorviNia.Geometry.Templates.SplitCollar.SplitCollarOutputTransform SplitCollarFrozenTransformOf(
        CadDocument document,
        CadDesignItem item,
        bool recommended)
    {
        var role = item.FrozenTemplate?.Role ?? "collarBody";
        var pose = recommended ? item.PrintPose : null;
        // Without a recommended print pose, the edit pose is used.
        if (pose is null)
            return SplitCollarEditTransformOf(document, item.Id, role);
        IReadOnlyList<double>? composedEdit;
        try
        {
            composedEdit = TorviNia.Geometry.Templates.SplitCollar.SplitCollarOutput.EditMatrixOf(
                pose.Compose(item.SourceFrame.Inverse()));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or InvalidDataException)
        {
            // A NaN matrix makes the check below fail, so a pose that cannot be composed ends up
            // with a null matrix and the check's reason.
            composedEdit = [double.NaN, 0, 0, 0, 1, 0, 0, 0, 1];
        }

        var matrixCheck = TorviNia.Geometry.Templates.SplitCollar.SplitCollarOutput.CheckMatrix(composedEdit);
        var editMatrix = matrixCheck.Ok
            ? new List<double>(composedEdit!).ToArray()
            : null;
        return new TorviNia.Geometry.Templates.SplitCollar.SplitCollarOutputTransform(
            role,
            FrozenRecommendedPoseId,
            SclT("Design.SplitCollar.Output.PoseFrozen"),
            editMatrix,
            matrixCheck.Ok ? 0d : null,
            matrixCheck.Why);
    }

    private static TorviNia.Geometry.Templates.SplitCollar.SplitCollarOutputCondition SplitCollarFrozenCondition(
        TorviNia.Geometry.Templates.SplitCollar.SplitCollarDevice device,
        string direction)
    {
        // Material and layer come from the device process, so a null device still passes through
        // with the "none" target name.
        var (material, layer) = TorviNia.Geometry.Templates.SplitCollar.SplitCollarOutputContext.DeviceProcess(device);
        return new TorviNia.Geometry.Templates.SplitCollar.SplitCollarOutputCondition(
            device?.Id ?? null,
            device?.Name ?? TorviNia.Geometry.Templates.SplitCollar.SplitCollarGeometryText.T("scc.target.none"),
            material,
            layer,
            null,
            null,
            double.NaN,
            direction);
    }

    internal string SplitCollarFrozenConditionNote(CadDocument document, CadDesignItem item)
    {
        // The recommended pose counts only while output is in prepare mode with recommended poses
        // turned on.
        var recommended = UseRecommendedPrintPose && ItemOutputUse == Brinelor.Desktop.Cad.DesktopItemOutputUse.Manufacturing;
        // 输出准备换过设备时整套输出换设备；局部选择意见也必须读同一份活设备。
        var device = _cadOutputPreparedSplitCollarDevice ?? SplitCollarOutputDevice();
        var pose = SplitCollarFrozenTransformOf(document, item, recommended);
        var condition = SplitCollarFrozenCondition(device, pose.Direction);
        var frozenScope = SplitCollarFrozenScopeOf(document, item);
        var separator = SclT("Design.SplitCollar.Arg.ReadingSeparator");
        var prefix = new List<string>
        {
            SplitCollarTargetText(document, item.Id, device, pose),
            SclF("Design.SplitCollar.Output.ThisCondition", device.Name, condition.Device ?? SclT("Design.SplitCollar.Output.ProcessUnconfirmed"), SplitCollarArgumentText(SplitCollarTemplateDefinition.DirectionName(pose.Direction))),
            SclF(
                "Design.SplitCollar.Frozen.ScopeLine",
                SplitCollarFrozenScopeText(frozenScope)),
            SclF(
                "Design.SplitCollar.Frozen.PolicyLine",
                frozenScope.Policy.Ok
                    ? SplitCollarArgumentText("E/J 产品尺寸策略 EJ-100 v1：成品（含另备紧固件外伸与显式计入成品的轴）、每个打印成员、本次实际输出姿态的单件包络各轴 0＜extent≤100 mm（硬上限；数值比较容差 1e-9 mm，与制造余量分开）")
                    : SplitCollarArgumentText(frozenScope.Policy.Why)),
        };
        // The condition note is added only when no process device was confirmed.
        if (condition.Device is null)
            prefix.Add(SplitCollarArgumentText(condition.Note));
        return string.Join(separator, prefix);
    }

    /// <summary>冻结单件输出登记；冻结源作用域通过时记全 F 键集，其他情况缺席。</summary>
    private SplitCollarOutputEntry? SplitCollarFrozenOutputEntry(
        CadDocument document,
        CadDesignItem item,
        bool recommended,
        TorviNia.Geometry.Templates.SplitCollar.SplitCollarDevice device,
        string action,
        string stamp)
    {
        var frozen = SplitCollarFrozenScopeOf(document, item);
        // Returns null unless the frozen scope passes and has both a local mesh and a condition.
        if (!frozen.Ok || frozen.Scope.LocalMesh is not { } localMesh || frozen.Scope.Condition is not { } condition) return null;
        var pose = SplitCollarFrozenTransformOf(document, item, recommended);
        var result = TorviNia.Geometry.Templates.SplitCollar.SplitCollarOutput.ProductCheck(localMesh, pose);
        // No entry is recorded without a passing product check, an envelope and a valid pose
        // matrix.
        if (!result.Ok || result.Envelope is null || pose.Matrix is not { } matrix) return null;
        var outputCondition = SplitCollarFrozenCondition(device, pose.Direction);
        var signature = item.FrozenTemplate!.GeometryFingerprint;
        return new SplitCollarOutputEntry
        {
            Member = item.FrozenTemplate.Role,
            Item = item.Id.ToString("N"),
            InstanceVersion = condition.Identity.SourceVersion,
            MemberVersion = null,
            Signature = signature,
            Rule = condition.Identity.GeometryRule ?? item.FrozenTemplate.GeneratorVersion,
            Pose = pose.PoseId,
            Rotation = pose.EditAngle,
            Size = SplitCollarRecordSize(result.Envelope),
            ProductOk = result.Ok,
            Device = device.Id,
            Fits = TorviNia.Geometry.Templates.SplitCollar.SplitCollarOutput.Eligibility(result, device).Fits,
            OutputPoseFingerprint = TorviNia.Geometry.Templates.SplitCollar.SplitCollarOutputContext.OutputPoseFingerprintOf(signature, matrix, outputCondition),
            Direction = pose.Direction,
            ProcessDevice = outputCondition.Device,
            Material = null,
            LayerHeight = null,
            SourceDigest = condition.Digest,
            Frozen = true,
            Action = action,
            At = stamp,
            SizePolicy = SplitCollarSizePolicyToken,
            Recorded = new HashSet<string>(SplitCollarOutputEntry.FrozenKeys, StringComparer.Ordinal),
        };
    }

    /// <summary>确认身份：源摘要、策略、几何规则、生成器版本、几何指纹与姿态矩阵（任一改变都使确认失效）。</summary>
    internal string SplitCollarFrozenConfirmIdentity(CadDocument document, CadDesignItem item, bool recommended)
    {
        var frozen = SplitCollarFrozenScopeOf(document, item);
        var pose = SplitCollarFrozenTransformOf(document, item, recommended);
        // Rounding to 9 decimals with invariant "R" formatting keeps the key stable across runs
        // and cultures; "-" stands for no matrix.
        var matrixKey = pose.Matrix is { } m
            ? string.Join(",", m.Select(v => Math.Round(v, 9, MidpointRounding.AwayFromZero).ToString("R", CultureInfo.InvariantCulture)))
            : "-";
        var condition = frozen.Scope.Condition?.Identity;
        // Each missing part becomes "?" so the number of fields stays fixed; any change to a part
        // gives a different identity.
        return string.Join(
            "|",
            frozen.Scope.Digest ?? "?",
            condition?.Policy ?? "?",
            frozen.Policy.PolicyId ?? "?",
            frozen.Policy.PolicyVersion?.ToString(CultureInfo.InvariantCulture) ?? "?",
            condition?.GeometryRule?.ToString(CultureInfo.InvariantCulture) ?? "?",
            item.FrozenTemplate?.GeneratorVersion.ToString(CultureInfo.InvariantCulture) ?? "?",
            item.FrozenTemplate?.GeometryFingerprint ?? "?",
            matrixKey);
    }

    /// <summary>全选几何确认身份（没有冻结条目的设计项不参与）。</summary>
    internal IReadOnlyDictionary<Guid, string> SplitCollarFrozenConfirmIdentities(
        CadDocument document,
        IEnumerable<Guid> ids,
        IReadOnlyCollection<Guid> recommendedItems)
    {
        var identities = new Dictionary<Guid, string>();
        foreach (var id in ids)
        {
            // Suite members and items without frozen data are left out of the map entirely.
            if (SplitCollarSuiteOf(document, id) is not null) continue;
            var item = SplitCollarFrozenItemOf(document, id);
            if (item is null) continue;
            identities[id] = SplitCollarFrozenConfirmIdentity(document, item, recommendedItems.Contains(id));
        }
        return identities;
    }

    /// <summary>
    /// 冻结智能件稿本相对捕获时的真实变化。
    /// </summary>
    internal IReadOnlyList<TemplateOutputBlock> SplitCollarSourceConfirmBlocks(
        IReadOnlyList<Guid> ids,
        CadDocument current)
    {
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(current);
        var captured = _cadOutputPreparedSplitCollarSources;
        // When no sources were captured during output preparation, there is nothing to compare
        // against.
        if (captured is null || captured.Count <= 0) return [];
        var notes = new List<TemplateOutputBlock>();
        foreach (var kvp in captured)
        {
            var id = kvp.Key;
            // Only captured items that are also in the given ids are checked.
            if (!ids.Contains(id)) continue;
            var item = SplitCollarFrozenItemOf(current, id);
            // An item that is no longer frozen or no longer exists gets "-", which never equals a
            // captured identity, so it is reported as changed.
            var identity = item is null
                ? "-"
                : SplitCollarFrozenConfirmIdentity(current, item, _cadOutputPreparedRecommendedItems.Contains(id));
            if (identity == kvp.Value) continue;
            // Name fallback: frozen item name, then any item with the same id, then the first 8
            // hex digits of the id.
            var itemName = item?.Name ?? current.Items?.FirstOrDefault(i => i.Id == id)?.Name ?? id.ToString("N")[..8];
            var message = SclF("Design.SplitCollar.Frozen.SourceChanged", itemName);
            notes.Add(new TemplateOutputBlock(id, message, message));
        }
        return notes;
    }
}
