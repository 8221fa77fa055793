/*
 * Holds the bushing diagnostic, version base, card image cache and card warm-up task, and exposes
 * read-only views of the editing state for other code and tests. It also provides a helper that
 * waits for background evaluation and fix tasks, and builds the detail lines for a switch plan.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Numerics;
using System.Windows.Input;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bushing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    private (BushingEvaluation Evaluation, CadMeshData Mesh, CadRigidPose Mount)? _bshDiagnostic;
    private CadPartSetTemplateInstance? _bshVersionBase;
    private (string Key, IReadOnlyList<DeskPlateImage> Images)? _bshCardImages;
    private Task? _bshCardTask;

    /// <summary>
    /// Returns −1 when no edit session is open.
    /// </summary>
    internal long BushingEditRevision => _bshEdit?.Revision ?? -1;
    internal bool BushingCanOutput => _bshEdit?.CanOutput ?? false;
    internal BushingEvaluation? BushingLastEvaluation => _bshLastEvaluation;

    internal (BushingEvaluation Evaluation, CadMeshData Mesh, CadRigidPose Mount)? BushingDiagnostic
        => _bshDiagnostic;

    internal BushingLockBlock? BushingLockBlock => _bshLockBlock;

    internal IReadOnlyDictionary<string, TemplateParameterValue>? BushingDraftValues
        => _bshPanel is not null ? BushingValues() : null;

    internal CadPartSetTemplateInstance? BushingVersionBase => _bshVersionBase;

    /// <summary>测试专用：与修改入口同一补丁合并语义。</summary>
    internal void ApplyBushingTestSet(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => ApplyBushingSet(values, "correction");

    /// <summary>
    /// Waits for the current evaluation and fix tasks, ignoring their outcome, and repeats if
    /// either field was replaced meanwhile; after eight rounds it returns even if they are still
    /// changing.
    /// </summary>
    internal async Task WaitBushingBackgroundAsync()
    {
        for (var i = 0; i < 8; i++)
        {
            var evaluation = _bshEvaluation;
            var fixes = _bshFixTask;
            await Task.WhenAll(evaluation, fixes).ContinueWith(_ => { }, TaskScheduler.Default);
            await Task.Yield();
            if (ReferenceEquals(evaluation, _bshEvaluation) && ReferenceEquals(fixes, _bshFixTask))
            {
                return;
            }
        }
    }

    /// <summary>
    /// Adds one line per plan line, with ids made from the prefix plus the zero-based index,
    /// followed by fixed member and verify lines.
    /// </summary>
    private IReadOnlyList<DeskPlateLine> BushingPlanDetails(BushingSwitchPlan plan, string idPrefix)
    {
        var lines = new List<DeskPlateLine>();
        lines.AddRange(plan.Lines.Select((line, i) => new DeskPlateLine(
            BshT("Design.Bushing.Switch.Line"),
            BushingArgumentText(line),
            idPrefix + i.ToString(CultureInfo.InvariantCulture)) { WrapLabel = true }));
        lines.Add(new DeskPlateLine(
            BshT("Design.Bushing.Switch.Member"),
            BshT("Design.Bushing.Switch.MemberValue"),
            idPrefix + "Member") { WrapLabel = true });
        lines.Add(new DeskPlateLine(
            BshT("Design.Bushing.Switch.Verify"),
            BushingArgumentText(BushingParameterResolver.Phrase("switch.cancel")),
            idPrefix + "Verify") { WrapLabel = true });
        return lines;
    }
}
