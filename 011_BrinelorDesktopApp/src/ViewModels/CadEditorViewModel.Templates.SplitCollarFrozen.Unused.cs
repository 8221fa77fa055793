/*
 * Describes and records the output of a frozen split collar item. SplitCollarFrozenCondition turns
 * a device and an output direction into the condition that both other methods use. The note method
 * joins a target line, a condition line, a frozen scope line, a size policy line and an optional
 * condition note with a localised separator. The entry method builds an output registration only
 * when the frozen scope, the product check and the pose all succeed. Both take the pose from
 * SplitCollarFrozenTransformOf and the scope from SplitCollarFrozenScopeOf, so the note and the
 * entry describe the same pose.
 */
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

// Left out of the build (011_remove.txt): moved unchanged from CadEditorViewModel.Templates.SplitCollarFrozen.cs.
public sealed partial class CadEditorViewModel
{
    private static TorviNia.Geometry.Templates.SplitCollar.SplitCollarOutputCondition SplitCollarFrozenCondition(
        TorviNia.Geometry.Templates.SplitCollar.SplitCollarDevice device,
        string direction)
    {
        // Material and layer come from the device process, so a null device still passes through
        // with the "none" target name.
        var (material, layer) = TorviNia.Geometry.Templates.SplitCollar.SplitCollarOutputContext.DeviceProcess(device);
        // Only the id, name, material, layer and direction are filled in; the two reference slots
        // after the layer stay null and the numeric slot is NaN.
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
        // The pose is resolved with the recommended flag, and its direction feeds both the
        // condition and the condition line, so the note names the direction the part is output in.
        var pose = SplitCollarFrozenTransformOf(document, item, recommended);
        var condition = SplitCollarFrozenCondition(device, pose.Direction);
        var frozenScope = SplitCollarFrozenScopeOf(document, item);
        var separator = SclT("Design.SplitCollar.Arg.ReadingSeparator");
        // The order of the lines is fixed: target, condition, frozen scope and size policy, then
        // the condition note when one is added.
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
        // The scope is resolved here from the document and item rather than passed in, so the
        // entry reflects the item's current frozen scope.
        var frozen = SplitCollarFrozenScopeOf(document, item);
        // Returns null unless the frozen scope passes and has both a local mesh and a condition.
        if (!frozen.Ok || frozen.Scope.LocalMesh is not { } localMesh || frozen.Scope.Condition is not { } condition) return null;
        var pose = SplitCollarFrozenTransformOf(document, item, recommended);
        // The product check measures the local mesh in the output pose; its envelope gives the
        // recorded size and, together with the device, the fit.
        var result = TorviNia.Geometry.Templates.SplitCollar.SplitCollarOutput.ProductCheck(localMesh, pose);
        // No entry is recorded without a passing product check, an envelope and a valid pose
        // matrix.
        if (!result.Ok || result.Envelope is null || pose.Matrix is not { } matrix) return null;
        // The condition is rebuilt from the same device and pose direction, so the output pose
        // fingerprint and ProcessDevice agree with the condition described in the note.
        var outputCondition = SplitCollarFrozenCondition(device, pose.Direction);
        // The frozen template's geometry fingerprint serves both as the entry signature and as an
        // input of the output pose fingerprint.
        var signature = item.FrozenTemplate!.GeometryFingerprint;
        // Item ids use the "N" format string. Material, layer height and member version stay null.
        // The rule falls back to the frozen template's generator version when the scope has no
        // geometry rule. Recorded gets its own copy of the frozen key set, compared ordinally.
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

}
