/*
 * Lets the editor hand control elsewhere, inspect a single object's topology and measure two
 * assembly parts. Leaving the template editor while its edit cannot output loops through a
 * confirmation dialog until the user discards, restores or cancels. Topology inspection turns
 * mesh-compiler candidates into numbered, selectable face or edge items and keeps earlier
 * selections. Assembly measurement runs against a detached snapshot and publishes its report only
 * if the document and both picked parts are unchanged. The two cancellation sources live in fields
 * so a newer run can replace them, and each run clears its field only when it still owns it.
 */
using System.Runtime.InteropServices;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Editing;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.NapkinRing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Returns true when the caller may move on to target; every path that returns true, including
    /// the case with nothing pending, first closes the cable organizer.
    /// </summary>
    private async Task<bool> ConfirmLeaveClipTemplateForAsync(
        string target)
    {
        // The loop asks again only after a restore-count attempt that does not settle; every other
        // outcome leaves it.
        while (true)
        {
            var edit = _clipEdit;
            // With no edit, an edit that can already output, or no panel, nothing needs
            // confirming, so control falls through to closing.
            if (edit == null || edit.CanOutput ||
                _clipPanel == null)
            {
                break;
            }
            var choices =
                new List<(string Value, string Label, string Tone)>();
            // When a route count is pending, the dialog offers a restore option first and shows
            // the finish option only as a disabled entry.
            var rescue = CableOrganizerCountPending;
            if (rescue)
            {
                choices.Add((
                    "restore-count",
                    CadTexts.Format(
                        "CableOrganizer.Gate.RestoreCount",
                        CableOrganizerRoutes.Count(
                            CableOrganizerValues()),
                        target),
                    "soft"));
            }
            choices.Add((
                "discard",
                CadTexts.Format(
                    "Template.Host.DiscardAnd", target),
                "danger"));
            if (rescue)
            {
                choices.Add((
                    "finish",
                    CadTexts.Format(
                        "CableOrganizer.Gate.FinishDisabled",
                        target),
                    "disabled"));
            }
            // The body explains the pending count when rescue applies; otherwise it lists what is
            // pending and what the edit has committed.
            var body = rescue
                ? CadTexts.Format(
                    "CableOrganizer.Gate.CountBody",
                    CableOrganizerCountReason(), target)
                : CadTexts.Format(
                    "Template.Host.LeaveBody",
                    _clipName,
                    TemplatePendingText(edit),
                    TemplateKeptText(
                        "Template.Host.Kept.CableOrganizer",
                        edit.Committed),
                    target);
            var choice = await DeskPlateDialog.AskAsync(
                CadTexts["Template.Host.PendingTitle.CableOrganizer"],
                body,
                "continue",
                CadTexts["Template.Host.ContinueFix"],
                choices);
            // While the dialog was awaited, other code may have replaced or closed the edit. In
            // that case it reports success only if no edit remains, and it does not close anything
            // itself.
            if (!ReferenceEquals(
                    edit, _clipEdit))
            {
                return _clipEdit == null;
            }
            if (choice == "restore-count")
            {
                // A restore that settles is treated like a resolved edit; a failed one shows the
                // dialog again with the updated state.
                if (await RestoreCableOrganizerCountAndSettleAsync())
                    break;
                continue;
            }
            // Any answer other than discard, such as the continue option, keeps the editor open
            // and refuses the move.
            if (choice != "discard")
            {
                return false;
            }
            break;
        }
        CloseCableOrganizer();
        return true;
    }

    /// <summary>
    /// Needs exactly one target object. An open feature editor takes its own loading path instead.
    /// </summary>
    private async Task InspectTopologyAsync(
        CancellationToken cancellationToken = default)
    {
        if (!CanEditTopologySelection)
            return;
        if (IsFeatureEditorOpen)
        {
            await LoadFeatureTopologyAsync(
                cancellationToken);
            return;
        }
        var editCommand = _session.CommandDraft;
        // A command draft's frozen targets take precedence over the live selection, so the
        // inspection matches the object the draft was started on.
        Guid[] ids = editCommand?.GetSnapshot().FrozenTargetIds.ToArray() ??
            GetOrderedSelectedObjectIds().ToArray();
        if (ids.Length != 1)
        {
            SetCadDisplayStatus(
                DesktopDisplayMessage.Resource(
                    "Advanced.Topology.OneObject"),
                false);
            return;
        }
        var inputDocument = _session.Document;
        var inputObject = inputDocument.GetRequiredObject(ids[0]);
        var kind = SelectedAdvancedCommand!.Value;
        // Linked to the caller's token, so either the caller or code that cancels the stored field
        // can stop the inspection.
        using var inspectionCancellation =
            CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken);
        _topologyInspectionCancellation = inspectionCancellation;
        IsBusy = true;
        NotifyTopologyState();
        try
        {
            // Shell commands pick faces; every other advanced kind picks edges.
            var elementKind = kind ==
                CadAdvancedGeometryKind.Shell
                ? CadTopologyElementKind.Face
                : CadTopologyElementKind.Edge;
            var candidates =
                await _meshCompiler.InspectTopologyAsync(
                    inputObject, inspectionCancellation.Token);
            // Read after the await so selections made while the inspection ran are carried over to
            // the rebuilt list.
            var selected = TopologySelections
                .Where(item => item.IsSelected)
                .Select(item => item.Candidate.Binding)
                .ToHashSet();
            inspectionCancellation.Token.
                ThrowIfCancellationRequested();
            // If the document, the command kind or the open state changed during the await, the
            // throw routes to the failure status below instead of filling the list with stale
            // items.
            if (!ReferenceEquals(
                    inputDocument, _session.Document) ||
                SelectedAdvancedCommand?.Value != kind ||
                !IsAdvancedCommandOpen)
            {
                throw new InvalidOperationException(
                    "CAD_TOPOLOGY_INPUT_STALE");
            }
            TopologySelections.Clear();
            var count = 0;
            foreach (var candidate in candidates.Where(candidate =>
                candidate.Binding.Kind == elementKind))
            {
                // Numbering is 1-based over the matching candidates only; the third face among
                // mixed candidates gets index 3 and TopologyLabel(Face, 3).
                var item = new CadTopologySelectionItem(
                    candidate,
                    inputObject.Transform,
                    ++count,
                    TopologyLabel(elementKind, count),
                    OnTopologySelectionChanged)
                {
                    IsSelected = selected.Contains(
                        candidate.Binding)
                };
                TopologySelections.Add(item);
            }
            _topologySourceId = inputObject.Id;
            _usesTopologySelection = true;
            SetCadDisplayStatus(
                DesktopDisplayMessage.Resource(
                    "Advanced.Topology.Hint"),
                false);
            // Runs the selection handler once for the whole rebuilt list.
            OnTopologySelectionChanged();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (
            ex is InvalidDataException or
                InvalidOperationException or
                ArgumentException)
        {
            SetCadDisplayStatus(
                DesktopDisplayMessage.Resource(
                    "Cad.Status.OperationFailed",
                    GetCadFailureDetail(ex)),
                false);
        }
        finally
        {
            // A newer inspection may have stored its own source; only the owner clears the field,
            // while the busy flag is reset in every case.
            if (ReferenceEquals(
                    _topologyInspectionCancellation,
                    inspectionCancellation))
            {
                _topologyInspectionCancellation = null;
            }
            IsBusy = false;
            NotifyTopologyState();
        }
    }

    private async Task InspectAssemblySelectionAsync()
    {
        EnsureAssemblyInspectionHooks();
        // Cancels any running measurement. That run's finally then sees the field replaced and
        // leaves it alone.
        _assemblyMeasureCancellation?.Cancel();
        using var operationCancellation =
            new CancellationTokenSource();
        _assemblyMeasureCancellation = operationCancellation;
        // A detached snapshot fixes the geometry and poses that are measured, even if the document
        // changes during the awaits.
        var snapshot =
            _session.Document.CreateDetachedSnapshot();
        var first = SelectedAssemblyPart?.Id;
        var second = AssemblyMeasureTarget?.Id;
        try
        {
            // Missing picks, the same part picked twice, or no assembly reset the result to the
            // initial prompt. The finally still releases the field.
            if (first == null || second == null ||
                first == second || snapshot.Assembly == null)
            {
                AssemblyPartDistance = null;
                SetAssemblyPartMeasurement(
                    DesktopDisplayMessage.Resource(
                        "Design.Assembly.Inspection.MeasureInitial"));
                return;
            }
            SetAssemblyPartMeasurement(
                DesktopDisplayMessage.Resource(
                    "Design.Assembly.Inspection.MeasureBusy"));
            var meshes =
                await GetAssemblyInspectionGeometryAsync(
                    snapshot, operationCancellation.Token);
            // Each picked part must have inspection geometry; a missing mesh throws the
            // NeedGeometry failure.
            var partA = meshes.FirstOrDefault(
                mesh => mesh.PartId == first.Value) ??
                throw AssemblyFailure(
                    "Design.Assembly.Inspection.NeedGeometry");
            var partB = meshes.FirstOrDefault(
                mesh => mesh.PartId == second.Value) ??
                throw AssemblyFailure(
                    "Design.Assembly.Inspection.NeedGeometry");
            var poses = CadAssemblyPlacement.Evaluate(
                snapshot.Assembly);
            // The measurement runs on the thread pool with the same token, so a later selection
            // can cancel it.
            var report = await Task.Run(
                () => MeasureAssemblyParts(
                    partA, partB, poses, operationCancellation.Token),
                operationCancellation.Token);
            operationCancellation.Token.
                ThrowIfCancellationRequested();
            // The report is shown only if the project, its revision and both picks still match the
            // snapshot; otherwise it is dropped silently.
            if (_session.Document.ProjectId ==
                    snapshot.ProjectId &&
                _session.Document.Revision ==
                    snapshot.Revision &&
                SelectedAssemblyPart?.Id == first &&
                AssemblyMeasureTarget?.Id == second)
            {
                AssemblyPartDistance = report;
                var lines = new List<DesktopDisplayMessage>
                {
                    DesktopDisplayMessage.Resource(
                        "Design.Assembly.Inspection.MeasureResult",
                        partA.Name, partB.Name, report.GapX,
                        report.GapY, report.GapZ, report.Gap,
                        report.CenterDistance),
                    report.SurfaceDistance is { } surface
                        ? DesktopDisplayMessage.Resource(
                            "Design.Assembly.Inspection.MeasureSurface",
                            surface)
                        : DesktopDisplayMessage.Resource(
                            "Design.Assembly.Inspection.MeasureSurfaceUnknown")
                };
                SetAssemblyPartMeasurement(
                    DesktopDisplayMessage.Lines(lines));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (
            ex is InvalidDataException or
                InvalidOperationException or
                ArgumentException)
        {
            // Failures are reported only by the measurement that is still current, so a replaced
            // run cannot overwrite newer output.
            if (ReferenceEquals(
                    _assemblyMeasureCancellation,
                    operationCancellation))
            {
                AssemblyPartDistance = null;
                SetAssemblyPartMeasurement(
                    DesktopDisplayMessage.Resource(
                        "Design.Assembly.Inspection.MeasureFailed",
                        AssemblyFailureText(ex)));
            }
        }
        finally
        {
            if (ReferenceEquals(
                    _assemblyMeasureCancellation,
                    operationCancellation))
            {
                _assemblyMeasureCancellation = null;
            }
        }
    }

    /// <summary>
    /// Yields six shapes: a 48-point ring at z0 that carries the label, a matching ring at z1
    /// without a label, and four two-point segments joining them. The rings are passed true and the
    /// segments false.
    /// </summary>
    private static IEnumerable<NapkinRingBundleShape> NapkinRingCylinder(
        NapkinRingBundleSection section, double z1, double z0,
        string? label, string tone, string segment)
    {
        // Points are 360/48 = 7.5 degrees apart, so ring index 4 lies at 30 degrees.
        yield return new NapkinRingBundleShape(
            Enumerable.Range(0, 48)
                .Select(ring => NapkinRingSectionPoint(section, ring * 360.0 / 48, z0))
                .ToArray(), true, label, tone, segment);
        yield return new NapkinRingBundleShape(
            Enumerable.Range(0, 48)
                .Select(ring => NapkinRingSectionPoint(section, ring * 360.0 / 48, z1))
                .ToArray(), true, null, tone, segment);
        // Stepping by 12 places the joining segments at 0, 90, 180 and 270 degrees.
        for (var ring = 0; ring < 48; ring += 12)
        {
            yield return new NapkinRingBundleShape(new[]
            {
                NapkinRingSectionPoint(section, ring * 360.0 / 48, z0),
                NapkinRingSectionPoint(section, ring * 360.0 / 48, z1)
            }, false, null, tone, segment);
        }
    }

    // The point of the bundle section's outline at the given angle (degrees), at height z.
    private static CadVector3 NapkinRingSectionPoint(NapkinRingBundleSection section, double degrees, double z)
    {
        // Converts to radians before the 2D lookup; 90 degrees becomes π/2.
        var (x, y) = NapkinRingSection2D.Point(section, degrees * Math.PI / 180);
        return new CadVector3(x, y, z);
    }
}
