/*
 * Turns print checks and session changes into the output preview's visible state.
 * ApplyDocumentChecks splits a check result into bounds, floating and hole issues, gets status,
 * detail and tone for each group from ApplyCheckPresentation, and collects the floating objects
 * that can be dropped automatically. ResetCadOutputPreviewState puts every row into a checking
 * state before a pass. MarkCadOutputStale bumps _cadOutputGeneration, cancels the running pass and
 * discards prepared output. The Ensure methods compare project, revision, selection and authoring
 * context with what the preview was built from, and throw when they differ, so work from an older
 * pass is rejected. The remaining helpers map output intents to localized resource keys and report
 * STL export progress and failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Printing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    private void ApplyDocumentChecks(
        PrintCheckResult result,
        bool isGeneric)
    {
        // Only these three kinds are shown as rows; issues of other kinds do not appear in any of
        // them.
        var floatingIssues = result.Issues.Where(static issue => issue.Kind == PrintIssueKind.FloatingObject).ToArray();
        var boundsIssues = result.Issues.Where(static issue => issue.Kind == PrintIssueKind.OutOfBuildVolume).ToArray();
        var holeIssues = result.Issues.Where(static issue => issue.Kind == PrintIssueKind.UnresolvedHole).ToArray();

        ApplyCheckPresentation(
            boundsIssues,
            DesktopDisplayMessage.Resource(
                isGeneric ? "Cad.Output.Check.BoundsGenericPass" : "Cad.Output.Check.BoundsPass"),
            out var boundsStatus,
            out var boundsDetail,
            out var boundsTone);
        SetCadOutputBoundsStatus(boundsStatus);
        SetCadOutputBoundsDetail(boundsDetail);
        CadOutputBoundsTone = boundsTone;
        // For a generic target the bounds row is overwritten with unknown and neutral, whatever
        // bounds issues were found. The values set just above are replaced.
        if (isGeneric)
        {
            SetCadOutputBoundsStatus(DesktopDisplayMessage.Resource("Cad.Output.Check.Unknown"));
            SetCadOutputBoundsDetail(DesktopDisplayMessage.Resource("Cad.Output.Check.PlatformUnknown"));
            CadOutputBoundsTone = PpSemanticTone.Neutral;
        }

        ApplyCheckPresentation(
            floatingIssues,
            DesktopDisplayMessage.Resource("Cad.Output.Check.FloatingPass"),
            out var floatingStatus,
            out var floatingDetail,
            out var floatingTone);
        SetCadOutputFloatingStatus(floatingStatus);
        SetCadOutputFloatingDetail(floatingDetail);
        CadOutputFloatingTone = floatingTone;

        ApplyCheckPresentation(
            holeIssues,
            DesktopDisplayMessage.Resource("Cad.Output.Check.HolePass"),
            out var holeStatus,
            out var holeDetail,
            out var holeTone);
        SetCadOutputHoleStatus(holeStatus);
        SetCadOutputHoleDetail(holeDetail);
        CadOutputHoleTone = holeTone;

        // Only auto-fixable floating issues feed the drop action, and they are deduplicated by
        // object. For example, two issues on one object give one id.
        _cadOutputFloatingObjectIds = floatingIssues
            .Where(static issue => issue.CanAutoFix)
            .Select(static issue => issue.ObjectId)
            .Distinct()
            .ToArray();
        CanAutoDropCadFloatingObjects = _cadOutputFloatingObjectIds.Length > 0;
        CadOutputAutoDropState = CanAutoDropCadFloatingObjects
            ? CadOutputAutoDropState.Ready
            : CadOutputAutoDropState.NotRequired;
    }

    private static void ApplyCheckPresentation(
        IReadOnlyList<PrintIssue> issues,
        DesktopDisplayMessage successDetail,
        out DesktopDisplayMessage status,
        out DesktopDisplayMessage detail,
        out PpSemanticTone tone)
    {
        // The detail key comes from the first issue's kind and the total count is its argument.
        // Example: three floating issues give FloatingWarning with 3. The generic key is used only
        // for a kind outside these three.
        var passed = issues.Count == 0;
        status = DesktopDisplayMessage.Resource(passed ? "Cad.Output.Check.Pass" : "Cad.Output.Check.Warning");
        tone = passed ? PpSemanticTone.Success : PpSemanticTone.Warning;
        detail = passed
            ? successDetail
            : DesktopDisplayMessage.Resource(issues[0].Kind switch
            {
                PrintIssueKind.OutOfBuildVolume => "Cad.Output.Check.BoundsWarning",
                PrintIssueKind.FloatingObject => "Cad.Output.Check.FloatingWarning",
                PrintIssueKind.UnresolvedHole => "Cad.Output.Check.HoleWarning",
                _ => "Cad.Output.Check.GenericWarning"
            }, issues.Count);
    }

    private void ConfigureCadOutputLabels(CadOutputIntent intent)
    {
        // Any intent other than these five throws ArgumentOutOfRangeException, so no label is set
        // for it.
        var (titleKey, actionKey) = intent switch
        {
            CadOutputIntent.ExportStl => ("Cad.Output.Title.ExportStl", "Cad.Output.Confirm.ExportStl"),
            CadOutputIntent.ExportObj => ("Cad.Output.Title.ExportObj", "Cad.Output.Confirm.ExportObj"),
            CadOutputIntent.ExportGlb => ("Cad.Output.Title.ExportGlb", "Cad.Output.Confirm.ExportGlb"),
            CadOutputIntent.Export3mf => ("Cad.Output.Title.Export3mf", "Cad.Output.Confirm.Export3mf"),
            CadOutputIntent.SendToSlice => ("Cad.Output.Title.SendToSlice", "Cad.Output.Confirm.SendToSlice"),
            _ => throw new ArgumentOutOfRangeException(nameof(intent))
        };
        SetCadOutputPreviewTitle(DesktopDisplayMessage.Resource(titleKey));
        SetCadOutputPreviewConfirmText(DesktopDisplayMessage.Resource(actionKey));
    }

    /// <summary>
    /// Prepared output and the snapshot are cleared, so confirmation stays off until a new pass
    /// succeeds. The mesh row is also set to checking here, although ApplyDocumentChecks does not
    /// fill it.
    /// </summary>
    private void ResetCadOutputPreviewState()
    {
        _cadOutputPreparedDocument = null;
        CadOutputPreviewSnapshot = null;
        CadOutputPreviewState = CadOutputPreviewState.NotCompiled;
        CadOutputAutoDropState = CadOutputAutoDropState.NotRequired;
        CanConfirmCadOutputPreview = false;
        CanAutoDropCadFloatingObjects = false;
        HasCadOutputPreviewError = false;
        HasCadOutputPreviewWarning = false;
        SetCadOutputWarningSummary(DesktopDisplayMessage.Raw(string.Empty));
        SetCadOutputPreviewErrorText(DesktopDisplayMessage.Raw(string.Empty));
        SetCadOutputBlockedSummary(DesktopDisplayMessage.Raw(string.Empty));
        SetCadOutputPreviewMessage(DesktopDisplayMessage.Resource("Cad.Output.Preview.Compiling"));
        SetCadOutputBoundsStatus(DesktopDisplayMessage.Resource("Cad.Output.Check.Checking"));
        SetCadOutputFloatingStatus(DesktopDisplayMessage.Resource("Cad.Output.Check.Checking"));
        SetCadOutputHoleStatus(DesktopDisplayMessage.Resource("Cad.Output.Check.Checking"));
        SetCadOutputMeshStatus(DesktopDisplayMessage.Resource("Cad.Output.Check.Checking"));
        SetCadOutputBoundsDetail(DesktopDisplayMessage.Resource("Cad.Output.Check.BoundsLoading"));
        SetCadOutputFloatingDetail(DesktopDisplayMessage.Resource("Cad.Output.Check.FloatingLoading"));
        SetCadOutputHoleDetail(DesktopDisplayMessage.Resource("Cad.Output.Check.HoleLoading"));
        SetCadOutputMeshDetail(DesktopDisplayMessage.Resource("Cad.Output.Check.MeshLoading"));
        CadOutputBoundsTone = CadOutputFloatingTone = CadOutputHoleTone = CadOutputMeshTone = PpSemanticTone.Neutral;
    }

    /// <summary>
    /// The template permission check runs first, so its failure takes precedence. Any source
    /// mismatch marks the preview stale, disables confirmation and throws. The part comparison
    /// applies only when _assemblyOutputPartId has a value.
    /// </summary>
    private void EnsureCadOutputSourceCurrent()
    {
        _session.EnsureTemplateOutputAllowed();
        if (AssemblyOutputScopeError() is not null ||
            _session.Document.ProjectId != _cadOutputSourceProjectId ||
            (_assemblyOutputPartId is { } outputPartId && SelectedAssemblyPart?.Id != outputPartId) ||
            _session.Document.Revision != _cadOutputSourceRevision ||
            _session.AuthoringContext != _cadOutputSourceAuthoringContext)
        {
            MarkCadOutputStale();
            CanConfirmCadOutputPreview = false;
            throw new InvalidOperationException("预检后设计已发生变化，请重新生成输出预览。");
        }
    }

    /// <summary>
    /// Output is frozen to items when _cadOutputItemIds is non-empty. The template check is then
    /// limited to those items, and freshness is judged by IsFrozenItemOutputSourceCurrent instead
    /// of the document revision.
    /// </summary>
    private void EnsureCadOutputGenerationCurrent(int generation, CadDocument snapshot)
    {
        var frozenItemOutput = _cadOutputItemIds is { Length: > 0 };
        if (frozenItemOutput)
        {
            EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds!.ToHashSet());
        }
        else
        {
            _session.EnsureTemplateOutputAllowed();
        }
        // A superseded pass is cancelled without touching preview state, which belongs to the
        // newer generation.
        if (generation != _cadOutputGeneration)
        {
            throw new OperationCanceledException("旧输出检查已被替换。");
        }
        if (generation != _cadOutputGeneration ||
            _session.Document.ProjectId != snapshot.ProjectId ||
            (frozenItemOutput
                ? !IsFrozenItemOutputSourceCurrent()
                : _session.Document.Revision != snapshot.Revision) ||
            (!frozenItemOutput &&
                _session.Document.Assembly is not null &&
                !_session.Document.SelectedObjectIds.SetEquals(snapshot.SelectedObjectIds)) ||
            _session.AuthoringContext != _cadOutputSourceAuthoringContext)
        {
            MarkCadOutputStale();
            // MarkCadOutputStale increments the generation, so any other pass still holding the
            // old number also fails the check above.
            throw new OperationCanceledException("输出预览源已变化。", _cadOutputCancellation?.Token ?? default);
        }
    }

    /// <summary>
    /// Nothing happens while the preview is closed, or when it was just closed because the project
    /// was replaced.
    /// </summary>
    private void MarkCadOutputStaleIfOpen()
    {
        if (!IsCadOutputPreviewOpen || CloseCadOutputPreviewForReplacedProject())
        {
            return;
        }
        // Item-scoped output uses only the frozen-source check and skips the revision and
        // selection comparisons below.
        if (_cadOutputItemScope is not null &&
            _cadOutputItemIds is { Length: > 0 })
        {
            if (!IsFrozenItemOutputSourceCurrent())
            {
                MarkCadOutputStale();
            }
            return;
        }
        // A compiled preview whose source still matches is left as it is.
        if (CadOutputPreviewState == CadOutputPreviewState.Compiled &&
            _session.Document.ProjectId == _cadOutputSourceProjectId &&
            _session.Document.Revision == _cadOutputSourceRevision &&
            (_session.Document.Assembly is null ||
                _session.Document.SelectedObjectIds.SetEquals(_cadOutputSourceSelection)) &&
            _session.AuthoringContext == _cadOutputSourceAuthoringContext)
        {
            return;
        }
        // A preview still compiling whose source is unchanged also falls through without being
        // marked stale.
        if (_session.Document.ProjectId != _cadOutputSourceProjectId ||
            _session.Document.Revision != _cadOutputSourceRevision ||
            (_session.Document.Assembly is not null &&
                !_session.Document.SelectedObjectIds.SetEquals(_cadOutputSourceSelection)) ||
            _session.AuthoringContext != _cadOutputSourceAuthoringContext)
        {
            MarkCadOutputStale();
        }
    }

    /// <summary>
    /// The generation is bumped before cancelling, so anything the cancelled pass runs afterwards
    /// already sees a mismatch.
    /// </summary>
    private void MarkCadOutputStale()
    {
        _cadOutputGeneration++;
        _cadOutputCancellation?.Cancel();
        CadOutputPreviewState = CadOutputPreviewState.Stale;
        IsCadOutputPreviewLoading = false;
        CanConfirmCadOutputPreview = false;
        HasCadOutputPreviewError = false;
        HasCadOutputPreviewWarning = false;
        CadOutputPreviewSnapshot = null;
        _cadOutputPreparedDocument = null;
        _assemblyPrintSnapshot = null;
        // The summary falls back to the selected part's label, or to an empty string when no part
        // is selected.
        AssemblyOutputSummary = SelectedAssemblyPart?.Label ?? string.Empty;
        SetCadOutputChecksNotRun();
        SetCadOutputPreviewErrorText(DesktopDisplayMessage.Raw(string.Empty));
        SetCadOutputBlockedSummary(DesktopDisplayMessage.Raw(string.Empty));
        SetCadOutputPreviewMessage(DesktopDisplayMessage.Resource("Design.OutputStaleHint"));
        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Design.OutputStale"));
    }

    /// <summary>
    /// All four rows share one status/detail pair and a neutral tone, and automatic dropping is
    /// turned off.
    /// </summary>
    private void SetCadOutputChecksNotRun()
    {
        var checkMessage = DesktopDisplayMessage.Resource("Cad.Output.Check.NotRun");
        var detail = DesktopDisplayMessage.Resource("Cad.Output.Eligibility.NotRun");
        SetCadOutputBoundsStatus(checkMessage);
        SetCadOutputFloatingStatus(checkMessage);
        SetCadOutputHoleStatus(checkMessage);
        SetCadOutputMeshStatus(checkMessage);
        SetCadOutputBoundsDetail(detail);
        SetCadOutputFloatingDetail(detail);
        SetCadOutputHoleDetail(detail);
        SetCadOutputMeshDetail(detail);
        CadOutputBoundsTone = CadOutputFloatingTone = CadOutputHoleTone = CadOutputMeshTone = PpSemanticTone.Neutral;
        CanAutoDropCadFloatingObjects = false;
        CadOutputAutoDropState = CadOutputAutoDropState.NotRequired;
    }

    private Task<DesktopCadManufacturingStlResult> ExportManufacturingStlAsync(
        CadDocument document,
        string path,
        CancellationToken cancellationToken)
    {
        // Percentages use long arithmetic, so Done * 100 cannot overflow int. For example, Done 50
        // of Total 200 gives 25, and Total 0 gives 0. Part is zero-based, so it is shown plus one.
        var progress = new Progress<DesktopCadStlStreamProgress>(p =>
        {
            var message = p.Stage switch
            {
                "meshing" => DesktopDisplayMessage.Resource(
                    "Cad.Output.Status.StlMeshing",
                    p.Part + 1,
                    p.Parts),
                "writing" => DesktopDisplayMessage.Resource(
                    "Cad.Output.Status.StlWriting",
                    p.Total > 0 ? (int)(100L * p.Done / p.Total) : 0,
                    p.Part + 1,
                    p.Parts),
                _ => DesktopDisplayMessage.Resource(
                    "Cad.Output.Status.StlChecking",
                    p.Total > 0 ? (int)(100L * p.Done / p.Total) : 0)
            };
            SetCadDisplayStatus(message);
        });
        // Passes precision as null along with the progress reporter and the caller's token.
        return _meshCompiler.ExportManufacturingStlAsync(
            document,
            path,
            precision: null,
            progress,
            cancellationToken);
    }

    /// <summary>
    /// Sets the preview error flag and text, and puts the same detail into the status line.
    /// </summary>
    private void ShowManufacturingStlFailure(DesktopCadStlExportException failure)
    {
        var failureDetail = GetCadFailureDetail(failure);
        HasCadOutputPreviewError = true;
        SetCadOutputPreviewErrorText(failureDetail);
        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Output.Status.ExportFailed", failureDetail));
    }

    /// <summary>
    /// A null, empty or whitespace path throws instead of being used.
    /// </summary>
    private static string RequireExportPath(string? path) =>
        string.IsNullOrWhiteSpace(path) ? throw new InvalidOperationException("尚未选择导出文件位置。") : path;

    /// <summary>
    /// Reset and stale marking both null the prepared document, so confirming after either one
    /// throws.
    /// </summary>
    private CadDocument RequirePreparedDocument() => _cadOutputPreparedDocument ??
        throw new InvalidOperationException("输出预览已经失效，请重新检查。");

    /// <summary>
    /// Unknown intents fall back to the default key here, whereas ConfigureCadOutputLabels throws
    /// for them.
    /// </summary>
    private static DesktopDisplayMessage GetNormalConfirmText(CadOutputIntent intent) =>
        DesktopDisplayMessage.Resource(intent switch
        {
            CadOutputIntent.ExportStl => "Cad.Output.Confirm.ExportStl",
            CadOutputIntent.ExportObj => "Cad.Output.Confirm.ExportObj",
            CadOutputIntent.ExportGlb => "Cad.Output.Confirm.ExportGlb",
            CadOutputIntent.Export3mf => "Cad.Output.Confirm.Export3mf",
            CadOutputIntent.SendToSlice => "Cad.Output.Confirm.SendToSlice",
            _ => "Cad.Output.Confirm.Default"
        });

    private static DesktopDisplayMessage GetWarningConfirmText(CadOutputIntent intent) =>
        DesktopDisplayMessage.Resource(intent switch
        {
            CadOutputIntent.ExportStl => "Cad.Output.Confirm.WarningExportStl",
            CadOutputIntent.ExportObj => "Cad.Output.Confirm.WarningExportObj",
            CadOutputIntent.ExportGlb => "Cad.Output.Confirm.WarningExportGlb",
            CadOutputIntent.Export3mf => "Cad.Output.Confirm.WarningExport3mf",
            CadOutputIntent.SendToSlice => "Cad.Output.Confirm.WarningSendToSlice",
            _ => "Cad.Output.Confirm.WarningContinue"
        });

    /// <summary>
    /// The four file exports share one warning key and slicing has its own; any other intent
    /// throws.
    /// </summary>
    private static DesktopDisplayMessage GetWarningSummary(CadOutputIntent intent, int warningCount) =>
        DesktopDisplayMessage.Resource(intent switch
        {
            CadOutputIntent.ExportStl or
            CadOutputIntent.ExportObj or
            CadOutputIntent.ExportGlb or
            CadOutputIntent.Export3mf => "Cad.Output.Warning.Export",
            CadOutputIntent.SendToSlice => "Cad.Output.Warning.SendToSlice",
            _ => throw new ArgumentOutOfRangeException(nameof(intent))
        }, warningCount);
}
