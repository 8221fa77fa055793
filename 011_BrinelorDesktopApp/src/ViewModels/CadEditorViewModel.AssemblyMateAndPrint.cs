/*
 * Backs the assembly editor's localized status texts, the anchor-to-anchor mate workflow, a
 * two-point measurement, section preview and print-layout placement. Status messages are stored as
 * resource keys or raw text and formatted through CadTexts on every read, so a language switch
 * only has to raise change notifications. A mate goes through anchor picking, a preview command
 * that fills _assemblyMateResult, _assemblyMateSource and _assemblyMateSignature, and a confirm
 * step that applies the result only while the document and inputs still match. Print placement
 * reads the pose fields, can recenter the part from its compiled mesh, and applies the pose only
 * if the document did not change during the await.
 */
using System.IO;
using System.Globalization;
using System.Windows.Input;
using Avalonia;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Geometry;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Multiplies each component by s; VectorLength is the square root of VectorDot(v, v).
    /// </summary>
    private static CadVector3 VectorScale(CadVector3 v, double s) => new(v.X * s, v.Y * s, v.Z * s);
    private static double VectorLength(CadVector3 v) => Math.Sqrt(VectorDot(v, v));

    /// <summary>
    /// Each status property formats its stored message with the current CadTexts on every get. The
    /// setter wraps the value as raw text, so assigned strings are shown as given rather than
    /// looked up. The matching Set… helper stores a resource key plus arguments that are formatted
    /// later.
    /// </summary>
    public string AssemblyInspectionSummary { get => _assemblyInspectionSummaryMessage.Format(CadTexts); set => SetLocalizedMessage(ref _assemblyInspectionSummaryMessage, DesktopDisplayMessage.Raw(value), nameof(AssemblyInspectionSummary)); }/// <summary>Assemble build message key into resource display text.</summary>
    private void SetAssemblyInspectionSummary(string key, params object[] args) => SetLocalizedMessage(ref _assemblyInspectionSummaryMessage, DesktopDisplayMessage.Resource(key, args), nameof(AssemblyInspectionSummary));
public string AssemblyImageStatus { get => _assemblyImageStatusMessage.Format(CadTexts); set => SetLocalizedMessage(ref _assemblyImageStatusMessage, DesktopDisplayMessage.Raw(value), nameof(AssemblyImageStatus)); }/// <summary>Assemble build message key into resource display text.</summary>
    private void SetAssemblyImageStatus(string key, params object[] args) => SetLocalizedMessage(ref _assemblyImageStatusMessage, DesktopDisplayMessage.Resource(key, args), nameof(AssemblyImageStatus));
public string AssemblyOutputSummary { get => _assemblyOutputSummaryMessage.Format(CadTexts); set => SetLocalizedMessage(ref _assemblyOutputSummaryMessage, DesktopDisplayMessage.Raw(value), nameof(AssemblyOutputSummary)); }/// <summary>Assemble build message key into resource display text.</summary>
    private void SetAssemblyOutputSummary(string key, params object[] args) => SetLocalizedMessage(ref _assemblyOutputSummaryMessage, DesktopDisplayMessage.Resource(key, args), nameof(AssemblyOutputSummary));
public string AssemblyMeasurement { get => _assemblyMeasurementMessage.Format(CadTexts); set => SetLocalizedMessage(ref _assemblyMeasurementMessage, DesktopDisplayMessage.Raw(value), nameof(AssemblyMeasurement)); }/// <summary>Assemble build message key into resource display text.</summary>
    private void SetAssemblyMeasurement(string key, params object[] args) => SetLocalizedMessage(ref _assemblyMeasurementMessage, DesktopDisplayMessage.Resource(key, args), nameof(AssemblyMeasurement));
public string AssemblyBatchRegistrationSummary { get => _assemblyBatchRegistrationSummaryMessage.Format(CadTexts); set => SetLocalizedMessage(ref _assemblyBatchRegistrationSummaryMessage, DesktopDisplayMessage.Raw(value), nameof(AssemblyBatchRegistrationSummary)); }/// <summary>Assemble build message key into resource display text.</summary>
    private void SetAssemblyBatchRegistrationSummary(string key, params object[] args) => SetLocalizedMessage(ref _assemblyBatchRegistrationSummaryMessage, DesktopDisplayMessage.Resource(key, args), nameof(AssemblyBatchRegistrationSummary));
public string AssemblyRegistrationSummary { get => _assemblyRegistrationSummaryMessage.Format(CadTexts); set => SetLocalizedMessage(ref _assemblyRegistrationSummaryMessage, DesktopDisplayMessage.Raw(value), nameof(AssemblyRegistrationSummary)); }/// <summary>Assemble build message key into resource display text.</summary>
    private void SetAssemblyRegistrationSummary(string key, params object[] args) => SetLocalizedMessage(ref _assemblyRegistrationSummaryMessage, DesktopDisplayMessage.Resource(key, args), nameof(AssemblyRegistrationSummary));
/// <summary>
/// Reading this property joins three parts: the base message, a review note when
/// _assemblyPlacementReview is set, and the formatted _assemblyPlacementOrigin. The setter and the
/// Set helper replace only the base message.
/// </summary>
public string AssemblyPlacementStatus { get => _assemblyPlacementStatusMessage.Format(CadTexts) + (_assemblyPlacementReview ? CadTexts["Design.Assembly.Ui.Detail.ReviewPlacement"] : "") + _assemblyPlacementOrigin.Format(CadTexts); set => SetLocalizedMessage(ref _assemblyPlacementStatusMessage, DesktopDisplayMessage.Raw(value), nameof(AssemblyPlacementStatus)); }/// <summary>Assemble build message key into resource display text.</summary>
    private void SetAssemblyPlacementStatus(string key, params object[] args) => SetLocalizedMessage(ref _assemblyPlacementStatusMessage, DesktopDisplayMessage.Resource(key, args), nameof(AssemblyPlacementStatus));

    /// <summary>Ui: refresh language.</summary>
    private void RefreshAssemblyLanguage()
    {
        // The stored messages are formatted again on get, so raising PropertyChanged is enough for
        // them. Child view models keep their own translated text and each receives CadTexts
        // through RefreshLanguage.
        RefreshAssemblySourceChoices();
        foreach (var name in new[] { nameof(AssemblyInspectionSummary), nameof(AssemblyImageStatus), nameof(AssemblyOutputSummary), nameof(AssemblyMeasurement), nameof(AssemblyBatchRegistrationSummary), nameof(AssemblyRegistrationSummary), nameof(AssemblyPlacementStatus) })
            OnPropertyChanged(name);
        foreach (var part in AssemblyParts)
            part.RefreshLanguage(CadTexts);
        foreach (var action in AssemblyActions)
            action.RefreshLanguage(CadTexts);
        foreach (var field in AssemblyValues.Concat(AssemblyPrintValues).Concat(AssemblyMeasurementValues))
            field.RefreshLanguage(CadTexts);
        foreach (var step in AssemblySteps)
            step.RefreshLanguage(CadTexts);
        foreach (var anchor in AssemblyAnchorChoices)
            anchor.RefreshLanguage(CadTexts);
        foreach (var batch in AssemblyBatches)
            batch.RefreshLanguage(CadTexts);
        foreach (var row in AssemblyStepRows)
            row.RefreshLanguage(CadTexts);
        // A section whose Value is the string "parts" gets the Parts label. Every other section
        // gets the Display label.
        foreach (var section in AssemblySections)
            section.UpdateDisplayLabel(CadTexts[section.Value as string == "parts" ? "Design.Assembly.Ui.Parts" : "Design.Assembly.Ui.Display"]);
        // The label key is the prefix plus option.Value, so each purpose option needs a matching
        // resource entry.
        foreach (var option in AssemblyPurposeOptions)
            option.UpdateDisplayLabel(CadTexts["Design.Assembly.Ui." + option.Value]);
        // These properties read CadTexts directly and hold no state of their own, so a
        // notification makes the bindings fetch the new language.
        foreach (var name in new[] { nameof(AssemblyTaskStatus), nameof(AssemblyCoordinateHint), nameof(AssemblyOutputRequestHint), nameof(AssemblyInspectorTitle), nameof(AssemblyActionApplyText), nameof(AssemblyActionHeading), nameof(AssemblyActionTitle), nameof(AssemblyAdvancedText), nameof(AssemblyBatchEntryText), nameof(AssemblyCancelAnchorText), nameof(AssemblyCancelInspectionText), nameof(AssemblyCancelRegistrationText), nameof(AssemblyCancelStepText), nameof(AssemblyConfirmStepText), nameof(AssemblyCopyText), nameof(AssemblyCreateLayoutText), nameof(AssemblyDeleteStepText), nameof(AssemblyDescendantsText), nameof(AssemblyDescriptionText), nameof(AssemblyDurationText), nameof(AssemblyEditStepText), nameof(AssemblyExplosionHint), nameof(AssemblyImageText), nameof(AssemblyImagesText), nameof(AssemblyIneligibleText), nameof(AssemblyInspectText), nameof(AssemblyMeasureText), nameof(AssemblyMoveStepText), nameof(AssemblyNameLabel), nameof(AssemblyNearText), nameof(AssemblyNextText), nameof(AssemblyNormalizePrintText), nameof(AssemblyOutputCardHint), nameof(AssemblyPauseText), nameof(AssemblyPlacePrintText), nameof(AssemblyPlayText), nameof(AssemblyPoseHint), nameof(AssemblyPreviousText), nameof(AssemblyPrintPreviewText), nameof(AssemblyPurposeHint), nameof(AssemblyRegistrationToggleText), nameof(AssemblyRemovalTitle), nameof(AssemblyRemovalMessage), nameof(AssemblyRenameStepText), nameof(AssemblyResetText), nameof(AssemblyRestoreViewText), nameof(AssemblyReverseText), nameof(AssemblyReviewAnchorText), nameof(AssemblySaveViewText), nameof(AssemblyViewNameLabel), nameof(AssemblyScalarValues), nameof(AssemblySectionHeightText), nameof(AssemblySectionText), nameof(AssemblySelectionHint), nameof(AssemblySendToSliceText), nameof(AssemblyShapeNoticeMessage), nameof(AssemblyShapeNoticeTitle), nameof(AssemblySingleOutputHint), nameof(AssemblySourceText), nameof(AssemblyStepParametersText), nameof(AssemblyTimelineText), nameof(AssemblyPlaybackStepText), nameof(AssemblyTreeSummary), nameof(AssemblyUnassignedEmptyText), nameof(AssemblyVectorRows), nameof(AssemblyViewText) })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// True while a previewed mate result is waiting to be confirmed or cancelled.
    /// </summary>
    public bool HasAssemblyMatePreview => _assemblyMateResult is not null;
    public IReadOnlyList<AssemblyAnchorVisual> AssemblyMateVisuals
    {
        get
        {
            // Anchor markers appear only in the assembly editor with the "mate" action active and
            // no pending preview. Once a preview exists, the markers disappear until
            // CancelAssemblyMate clears it.
            if (!IsAssemblyEditor || HasAssemblyMatePreview || AssemblyAction?.Id != "mate" || _session.Document.Assembly is not { } assembly) return Array.Empty<AssemblyAnchorVisual>();
            // World poses for each occurrence, keyed by occurrence id.
            var poses = TorviNia.Core.Editing.CadAssemblyPlacement.Evaluate(assembly);
            // Only anchors whose occurrence's definition has at least one output id get a marker.
            // A marker carries the anchor id, the first output id and the anchor origin
            // transformed by the occurrence pose and narrowed to float. Single throws if an
            // occurrence or definition is missing or duplicated.
            return [.. assembly.Anchors.Where(a => assembly.Definitions.Single(d => d.Id == assembly.Occurrences.Single(p => p.Id == a.OccurrenceId).DefinitionId).OutputIds.Count > 0).Select(a => { var definition = assembly.Definitions.Single(d => d.Id == assembly.Occurrences.Single(p => p.Id == a.OccurrenceId).DefinitionId); var placed = poses[a.OccurrenceId].Point(a.Frame.Origin); return new AssemblyAnchorVisual(a.Id, definition.OutputIds[0], new((float)placed.X, (float)placed.Y, (float)placed.Z)); })];
        }
    }
    /// <summary>
    /// An unknown or review-flagged anchor is rejected. An anchor on the selected part restarts the
    /// mate: it drops any preview, becomes the child and clears the parent. Otherwise, if a child
    /// is already chosen, the anchor becomes the parent and the preview runs at once. The Single
    /// lookups throw if the anchor is not among the eligible choices.
    /// </summary>
    public void SelectAssemblyMateAnchor(Guid id) { var anchor = _session.Document.Assembly?.Anchors.SingleOrDefault(a => a.Id == id); if (anchor is null || anchor.RequiresReview) { AssemblyError = CadTexts["Design.Assembly.Ui.Error.AnchorNeedsReview"]; return; } if (anchor.OccurrenceId == SelectedAssemblyPart?.Id) { CancelAssemblyMate(); AssemblyChildAnchor = AssemblyChildAnchorChoices.Single(a => a.Id == id); AssemblyParentAnchor = null; SetAssemblyHint("Design.Assembly.Ui.Hint.ChildAnchor"); } else if (AssemblyChildAnchor is not null) { AssemblyParentAnchor = AssemblyParentAnchorChoices.Single(a => a.Id == id); PreviewAssemblyMateCommand.Execute(null); } else AssemblyError = CadTexts["Design.Assembly.Ui.Error.PickChildAnchorFirst"]; }
    public IReadOnlyList<AssemblyAnchorChoice> AssemblyChildAnchorChoices => [.. AssemblyAnchorChoices.Where(IsAnchorOnSelectedPart)];
    public IReadOnlyList<AssemblyAnchorChoice> AssemblyParentAnchorChoices => [.. AssemblyAnchorChoices.Where(IsEligibleParentAnchor)];
    /// <summary>
    /// Fingerprint of every input to a mate preview, joined as child id, parent id, opposed-axes
    /// flag and each AssemblyValues value. The values use round-trip "R" invariant formatting, so
    /// any later edit, even in the last digit, produces a different string.
    /// </summary>
    private string MateSignature() => $"{AssemblyChildAnchor?.Id}|{AssemblyParentAnchor?.Id}|{AssemblyOpposedAxes}|{string.Join("|", AssemblyValues.Select(v => v.Value.ToString("R", CultureInfo.InvariantCulture)))}";
    private void ConfirmAssemblyMate()
    {
        // Confirmation needs a stored result from the same project and revision with an unchanged
        // signature. This stops a preview computed from older geometry or older inputs from being
        // applied.
        if (_assemblyMateResult == null || _assemblyMateSource?.ProjectId != _session.Document.ProjectId || _assemblyMateSource.Revision != _session.Document.Revision || _assemblyMateSignature != MateSignature()) throw AssemblyFailure("Design.Assembly.Ui.Error.PreviewMateFirst");
        // The placement is replaced wholesale by the previewed result. Clearing the preview state
        // afterwards also brings the anchor markers back.
        _session.UpdateAssemblyPlacement(_ => _assemblyMateResult); CancelAssemblyMate();
    }
    /// <summary>
    /// The hint asking for a retry appears only while the mate action is active. The notifications
    /// make the markers visible again and the preview redraw.
    /// </summary>
    [RelayCommand] private void CancelAssemblyMate() { _assemblyMateSource = _assemblyMateResult = null; _assemblyMateSignature = null; if (AssemblyAction?.Id == "mate") SetAssemblyHint("Design.Assembly.Ui.Hint.MateRetry"); OnPropertyChanged(nameof(HasAssemblyMatePreview)); OnPropertyChanged(nameof(AssemblyMateVisuals)); NotifyStateProperties(); SchedulePreviewRefresh(); }
public string AssemblySectionText => CadTexts["Design.Assembly.Ui.SectionText1"];public string AssemblySectionHeightText => CadTexts["Design.Assembly.Ui.SectionHeightText1"];
    public string AssemblyMeasureText => CadTexts["Design.Assembly.Ui.MeasureText1"];
    /// <summary>Command: Measure Assembly.</summary>
    [RelayCommand] private void MeasureAssembly()
    {
        // Lookup by field key. Single throws InvalidOperationException on a missing or duplicated
        // key, and the catch below turns that into the measurement text.
        double V(string key) => AssemblyMeasurementValues.Single(x => x.Key == key).Value;
        try
        {
            // Vector from point A (MA*) to point B (MB*).
            var delta = new CadVector3(V("MBX") - V("MAX"), V("MBY") - V("MAY"), V("MBZ") - V("MAZ"));
            // Builds a frame whose Z comes from the normal MN. The helper axis is X when |MNX| <
            // |MNZ| and Z otherwise, so a normal of (0,0,1) gets helper (1,0,0) and a normal of
            // (1,0,0) gets helper (0,0,1).
            var frame = CadRigidPose.FromAxes(CadVector3.Zero, new(V("MNX"), V("MNY"), V("MNZ")), Math.Abs(V("MNX")) < Math.Abs(V("MNZ")) ? new(1, 0, 0) : new(0, 0, 1));
            // Squared distance, and the component of delta along frame.Z as a dot product.
            var squared = delta.X * delta.X + delta.Y * delta.Y + delta.Z * delta.Z; var normal = delta.X * frame.Z.X + delta.Y * frame.Z.Y + delta.Z * frame.Z.Z;
            if (!double.IsFinite(squared)) throw new InvalidOperationException("测量坐标须为有限值。");
            // Reports distance, normal component and in-plane component. The Max(0, …) keeps
            // rounding from giving a negative root. Example: A at the origin, B at (3,4,12), and
            // frame.Z along (0,0,1) give distance 13, normal 12 and in-plane 5.
            SetAssemblyMeasurement("Design.Assembly.Ui.Status.MeasurementResult", Math.Sqrt(squared), normal, Math.Sqrt(Math.Max(0, squared - normal * normal)));
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException) { AssemblyMeasurement = AssemblyFailureText(ex); }
    }
    /// <summary>
    /// When sectioning is enabled, the cut runs on a worker thread with the same token. Otherwise
    /// the snapshot passes through unchanged.
    /// </summary>
    private async Task<ModelWorkspaceSnapshot> ApplyAssemblySectionAsync(ModelWorkspaceSnapshot snapshot, CancellationToken token)
        => AssemblySectionEnabled
        ? await Task.Run(() => DesktopAssemblySection.Apply(snapshot, AssemblySectionHeight, token), token)
        : snapshot;
public bool CanOutputAssemblyPart => CanUseDocumentOutput && SelectedAssemblyPart is not null && AssemblyOutputScopeError() is null;
    /// <summary>
    /// In item-output mode this requires an item snapshot and at least one printable item.
    /// Otherwise it requires document output and no assembly scope error.
    /// </summary>
    public bool CanUseManufacturingOutput => (UseItemOutput(_session.Document) ? CanUseItemOutputSnapshot && HasPrintableItemOutput(_session.Document) : CanUseDocumentOutput) && (UseItemOutput(_session.Document) || AssemblyOutputScopeError() is null);
    private static bool HasPrintableItemOutput(CadDocument document)
    {
        // True only if some item with Printed purpose owns an object among the output roots. Null
        // Items gives false through the == true comparison.
        var roots = CadAssemblyService.OutputRoots(document).ToHashSet();
        return document.Items?.Any(item => item.Purpose == CadPartPurpose.Printed && document.Objects.Any(o => o.ItemId == item.Id && roots.Contains(o.Id))) == true;
    }
    public string AssemblyOutputCardHint => AssemblyOutputScopeError() ?? CadTexts["Design.Assembly.Ui.OutputScope"];
    /// <summary>
    /// Returns null when there is no assembly, so nothing is restricted. Otherwise it returns a
    /// localized reason for an empty selection, a purchased or reference part, or a selection that
    /// is not exactly the part definition's output ids. For example, outputs {a,b} with only a
    /// selected gives the Multiple message.
    /// </summary>
    private string? AssemblyOutputScopeError()
    {
        var assembly = _session.Document.Assembly; if (assembly is null) return null;
        if (_session.Document.SelectedObjectIds.Count == 0 || SelectedAssemblyPart is not { } part) return CadTexts["Cad.Output.Eligibility.NoSelection"];
        if (part.Purpose == CadPartPurpose.Purchased) return CadTexts["Cad.Output.Eligibility.Purchased"];
        if (part.Purpose == CadPartPurpose.Reference) return CadTexts["Cad.Output.Eligibility.Reference"];
        var definition = assembly.Definitions.Single(d => d.Id == assembly.Occurrences.Single(p => p.Id == part.Id).DefinitionId);
        return _session.Document.SelectedObjectIds.SetEquals(definition.OutputIds) ? null : CadTexts["Cad.Output.Eligibility.Multiple"];
    }
    public string AssemblySendToSliceText => CadTexts["Design.Assembly.Ui.SendToSliceText1"];
    public string AssemblySingleOutputHint => CadTexts["Design.Assembly.Ui.SingleOutputHint1"];
    /// <summary>Command: slice Assembly Part.</summary>
    [RelayCommand] private async Task SliceAssemblyPartAsync(CancellationToken token) { PauseAssembly(); await PrepareCadOutputPreviewAsync(CadOutputIntent.SendToSlice, token); }
    public string AssemblyPlacePrintText => CadTexts["Design.Assembly.Ui.PlacePrintText1"];public string AssemblyNormalizePrintText => CadTexts["Design.Assembly.Ui.NormalizePrintText1"];public string AssemblyPrintPreviewText => CadTexts["Design.Assembly.Ui.PrintPreviewText1"];
    /// <summary>
    /// Closes the assembly panel before preparing the 3MF export preview.
    /// </summary>
    [RelayCommand] private async Task PreviewAssemblyPrintAsync(CancellationToken token) { PauseAssembly(); IsAssemblyOpen = false; await PrepareCadOutputPreviewAsync(CadOutputIntent.Export3mf, token); }
    [RelayCommand] private Task PlaceAssemblyPrintAsync(CancellationToken token) => ApplyAssemblyPrintPoseAsync(false, token);
    [RelayCommand] private Task NormalizeAssemblyPrintAsync(CancellationToken token) => ApplyAssemblyPrintPoseAsync(true, token);
    /// <summary>
    /// Places SelectedAssemblyPart into SelectedAssemblyBatch using the pose typed into the PX..PRZ
    /// fields (position plus Euler angles). With normalize set, the pose is first recentered and
    /// dropped using the part's compiled local mesh. The document is captured before the await, and
    /// the pose is applied only if its project and revision are still the same afterwards. Expected
    /// exception types end up in AssemblyError, which is cleared at the start.
    /// </summary>
    private async Task ApplyAssemblyPrintPoseAsync(bool normalize, CancellationToken token)
    {
        AssemblyError = "";
        try
        {
            if (!CanEditAssembly) throw new InvalidOperationException("请在可写专业工程中编辑打印布局。");
            var selected = SelectedAssemblyBatch ?? throw new InvalidOperationException("请选择目标打印批次。");
            var part = SelectedAssemblyPart ?? throw new InvalidOperationException("请选择打印件。");
            var pose = CadRigidPose.FromEuler(new(AssemblyValue("PX"), AssemblyValue("PY"), AssemblyValue("PZ")), new(AssemblyValue("PRX"), AssemblyValue("PRY"), AssemblyValue("PRZ")));
            var source = _session.Document;
            // Compiles meshes for all assembly parts and uses the one whose PartId matches; Single
            // throws if it is absent.
            if (normalize) { var meshes = await _meshCompiler.CompileAssemblyPartsAsync(source, token); pose = DesktopAssemblyGeometry.CenterAndDrop(meshes.Single(x => x.PartId == part.Id).LocalMesh, pose); }
            token.ThrowIfCancellationRequested();
            // Guards against a layout computed from geometry that was edited during mesh
            // compilation.
            if (_session.Document.Revision != source.Revision || _session.Document.ProjectId != source.ProjectId) throw new InvalidOperationException("布局计算已过期。");
            _session.UpdateAssemblyPlacement(d => DesktopAssemblyGeometry.Place(d, selected.LayoutId, selected.BatchId, part.Id, pose));
            // The batch list is rebuilt so it shows the new placement, and the summary reports the
            // applied origin.
            RefreshAssemblyBatches(); SetAssemblyOutputSummary("Design.Assembly.Ui.Detail.OutputPlaced", pose.Origin.X, pose.Origin.Y, pose.Origin.Z);
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or ArgumentException) { AssemblyError = AssemblyFailureText(ex); }
    }
}
