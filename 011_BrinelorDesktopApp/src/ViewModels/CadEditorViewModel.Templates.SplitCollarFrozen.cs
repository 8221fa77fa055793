/*
 * Output checks for frozen split-collar design items: scope blocks, print transforms and
 * confirmation identities. SplitCollarFrozenConfirmIdentity joins the source digest, policies,
 * geometry rule, generator version, geometry fingerprint and pose matrix into one string.
 * SplitCollarFrozenConfirmIdentities builds these strings per item. SplitCollarSourceConfirmBlocks
 * recomputes them and compares them with the values held in _cadOutputPreparedSplitCollarSources,
 * reporting each item whose string differs. Items that belong to a split-collar suite are skipped
 * by the scope and identity loops.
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

public sealed partial class CadEditorViewModel
{
    internal IReadOnlyList<TemplateOutputBlock> SplitCollarFrozenScopeBlocks(IReadOnlySet<Guid> selected)
    {
        var document = _session.Document;
        var blocks = new List<TemplateOutputBlock>();
        // Only selected items frozen from the split-collar template and not in a suite produce
        // blocks; a null Items list yields none.
        foreach (var item in document.Items ?? Array.Empty<CadDesignItem>())
        {
            if (!selected.Contains(item.Id)) continue;
            if (item.FrozenTemplate?.TemplateId != "engineering-parts.split-collar") continue;
            if (SplitCollarSuiteOf(document, item.Id) is not null) continue;
            var scope = SplitCollarFrozenScopeOf(document, item);
            // A failed size policy adds a blocking block with the policy reason and skips the
            // scope block for that item.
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
        // The role defaults to collarBody when no frozen template role is set.
        var role = item.FrozenTemplate?.Role ?? "collarBody";
        var pose = recommended ? item.PrintPose : null;
        // Without a recommended print pose, the edit-pose transform is returned as it is.
        if (pose is null)
            return SplitCollarEditTransformOf(document, item.Id, role);
        IReadOnlyList<double>? composedEdit;
        try
        {
            // The edit matrix is the print pose composed with the inverse of the item's source
            // frame.
            composedEdit = TorviNia.Geometry.Templates.SplitCollar.SplitCollarOutput.EditMatrixOf(
                pose.Compose(item.SourceFrame.Inverse()));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or InvalidDataException)
        {
            // On one of these exceptions, a nine-entry matrix holding NaN is substituted, leaving
            // the outcome to CheckMatrix instead of throwing.
            composedEdit = [double.NaN, 0, 0, 0, 1, 0, 0, 0, 1];
        }

        var matrixCheck = TorviNia.Geometry.Templates.SplitCollar.SplitCollarOutput.CheckMatrix(composedEdit);
        // The matrix is copied into a new array only when the check passes; otherwise the
        // transform carries no matrix, null in place of 0, and the check's reason.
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

    /// <summary>确认身份：源摘要、策略、几何规则、生成器版本、几何指纹与姿态矩阵（任一改变都使确认失效）。</summary>
    internal string SplitCollarFrozenConfirmIdentity(CadDocument document, CadDesignItem item, bool recommended)
    {
        var frozen = SplitCollarFrozenScopeOf(document, item);
        var pose = SplitCollarFrozenTransformOf(document, item, recommended);
        // Each entry is rounded to 9 decimals (midpoint away from zero) and written in invariant
        // round-trip form, e.g. 0.9999999999 becomes "1"; no matrix gives "-".
        var matrixKey = pose.Matrix is { } m
            ? string.Join(",", m.Select(v => Math.Round(v, 9, MidpointRounding.AwayFromZero).ToString("R", CultureInfo.InvariantCulture)))
            : "-";
        var condition = frozen.Scope.Condition?.Identity;
        // Fields are joined with "|" in a fixed order, with "?" for each missing one, so a change
        // in any field changes the identity string.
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
            // Suite members and ids without a frozen item are left out of the map.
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
        // With no captured identities there is nothing to compare.
        if (captured is null || captured.Count <= 0) return [];
        var notes = new List<TemplateOutputBlock>();
        foreach (var kvp in captured)
        {
            var id = kvp.Key;
            // Only captured ids that are also in the requested list are checked.
            if (!ids.Contains(id)) continue;
            var item = SplitCollarFrozenItemOf(current, id);
            // An item that is no longer frozen gives "-", which never equals a string built by
            // SplitCollarFrozenConfirmIdentity, since those always contain "|".
            var identity = item is null
                ? "-"
                : SplitCollarFrozenConfirmIdentity(current, item, _cadOutputPreparedRecommendedItems.Contains(id));
            if (identity == kvp.Value) continue;
            // The name falls back to any document item with that id, then to the first 8 hex
            // digits of the id.
            var itemName = item?.Name ?? current.Items?.FirstOrDefault(i => i.Id == id)?.Name ?? id.ToString("N")[..8];
            var message = SclF("Design.SplitCollar.Frozen.SourceChanged", itemName);
            notes.Add(new TemplateOutputBlock(id, message, message));
        }
        return notes;
    }
}
