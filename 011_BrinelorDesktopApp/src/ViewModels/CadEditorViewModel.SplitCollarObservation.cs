/*
 * Takes a workspace snapshot and layers a split collar observation onto it. Diagnostic meshes
 * replace the collar's objects, observation transforms move them, roles absent at the current
 * progress are hidden in "path" view, and the collar is dimmed when a diagnostic is held or the
 * draft is unusable. A viewport hit is mapped back into collar-local coordinates to name the
 * region under it. Card chips, card lines and dimension sets come from the shared `_sclViewMode`
 * and `_sclProgress` fields. The sponge rack members copy values into and out of a settings panel,
 * and `_srkUpdating` keeps programmatic writes from reaching the field-change handlers.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SplitCollar;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;
using AvalonStyling = Avalonia.Styling;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// When set, its `Generated` meshes, keyed by output role, replace the snapshot meshes for that
    /// role, and the whole collar is drawn dimmed.
    /// </summary>
    private (SplitCollarEvaluation Model, IReadOnlyDictionary<string, CadMeshData> Generated, IReadOnlyDictionary<string, CadRigidPose> Transforms)? _sclDiagnostic;
    /// <summary>
    /// Holds the model seen by the last refresh; comparing by reference decides whether the preview
    /// must be rebuilt.
    /// </summary>
    private SplitCollarEvaluation? _sclObservedModel;
    /// <summary>
    /// Path progress in percent; step chips set it to their stop value and the timeline reads it to
    /// pick the current step.
    /// </summary>
    private int _sclProgress;
    private ModelWorkspaceSnapshot? ProjectSplitCollarObservation(CadDocument document, ModelWorkspaceSnapshot? snapshot)
    {
        // Captured once at the start; used at the end to decide whether to dim.
        var draft = _sclEdit;
        // Any document without an observed instance of this exact template id gets the snapshot
        // back unchanged.
        if (SplitCollarObservedInstance(document) is not { TemplateId: "engineering-parts.split-collar" } instance)
        {
            return snapshot;
        }
        var diagnostic = _sclDiagnostic;
        var all = new HashSet<Guid>();
        var byRole = new Dictionary<string, HashSet<Guid>>(StringComparer.Ordinal);
        foreach (var output in instance.Outputs)
        {
            // Outputs with no matching objects are skipped, so `byRole` holds only roles that have
            // objects.
            var ids = document.Objects.Where(x => x.ItemId == output.ItemId).Select(x => x.Id).ToHashSet();
            if (ids.Count == 0)
            {
                continue;
            }
            all.UnionWith(ids);
            byRole[output.Role] = ids;
            // A mesh is swapped only when the diagnostic holds a generated mesh for this role.
            if (diagnostic is { } held && held.Generated.TryGetValue(output.Role, out var generated))
            {
                snapshot = ReplaceCableOrganizerMesh(snapshot, ids, output.Mesh, generated, instance.Origin);
            }
        }
        // Returning here skips transforms, hiding and dimming when no output resolved to an
        // object.
        if (all.Count == 0)
        {
            return snapshot;
        }
        var transforms = SplitCollarObservationTransforms(document);
        if (transforms.Count > 0)
        {
            // `IsInteractionPreview` is forced to false after the transforms are applied.
            snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot!, transforms) with { IsInteractionPreview = false };
        }
        if (_sclViewMode == "path" && SplitCollarDisplayedModel(instance) is { Drawable: true } displayed)
        {
            // Roles with no objects add nothing, because `GetValueOrDefault` yields null and falls
            // back to an empty set.
            var hidden = SplitCollarAbsentRoles(displayed, _sclViewMode, _sclProgress)
                .SelectMany(role => byRole.GetValueOrDefault(role) ?? []).ToHashSet();
            if (hidden.Count > 0)
            {
                // Preview triangles whose object index is out of range are kept rather than
                // dropped.
                snapshot = snapshot with
                {
                    Objects = snapshot.Objects.Select(x => hidden.Contains(x.Id) ? x with { IsVisible = false } : x).ToArray(),
                    PreviewTriangles = snapshot.PreviewTriangles.Where(t => t.ObjectIndex < 0 || t.ObjectIndex >= snapshot.Objects.Count
                        || !hidden.Contains(snapshot.Objects[t.ObjectIndex].Id)).ToArray(),
                    RenderMeshes = snapshot.RenderMeshes.Where(m => !hidden.Contains(m.ObjectId)).ToArray()
                };
            }
        }
        // Dimming is skipped only when there is no diagnostic, the draft is not `Invalid`, and
        // either there is no draft, its current result is usable or it has no errors.
        if (diagnostic is null && draft?.State != TemplateEditState.Invalid && (draft is null || draft.CanUseCurrentResult || draft.DraftErrors.Count == 0))
        {
            return snapshot;
        }
        // Preview triangles refer to objects by index, not id, so the collar ids are turned into
        // snapshot positions first.
        var indices = snapshot!.Objects
            .Select((x, i) => (x.Id, i))
            .Where(p => all.Contains(p.Id))
            .Select(p => p.i)
            .ToHashSet();
        // Collar meshes and triangles drop to opacity 0.4 and get a fallback grey only when they
        // carry no colour of their own.
        return snapshot with
        {
            RenderMeshes = snapshot.RenderMeshes
                .Select(m => all.Contains(m.ObjectId) ? m with { Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" } : m)
                .ToArray(),
            PreviewTriangles = snapshot.PreviewTriangles
                .Select(t => indices.Contains(t.ObjectIndex) ? t with { Opacity = 0.4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" } : t)
                .ToArray()
        };
    }
    /// <summary>
    /// Classifies a collar-local point. The tests run in order: a hit inside a hole is "hole" even
    /// if it also falls in the bore. It returns null for an undrawable model, a role without a
    /// solid, or non-finite radii.
    /// </summary>
    internal static string? SplitCollarRegionOf(SplitCollarEvaluation model, string role, Vector3 p)
    {
        if (!model.Drawable || model.Solid(role) is not { } solid)
        {
            return null;
        }
        var chain = model.Chain;
        var section = solid.Section;
        // Widens every boundary test by 0.05 so points lying on a face still classify.
        const double EdgeEpsilon = 0.05;
        foreach (var h in section.Holes)
        {
            double ylo = Math.Min(h.Y0, h.Y1) - EdgeEpsilon, yhi = Math.Max(h.Y0, h.Y1) + EdgeEpsilon;
            // Hole distance is measured in the X-Z plane, while Y is bounded by the hole's two
            // ends.
            double radial = Math.Sqrt(Math.Pow(p.X - h.Xc, 2) + Math.Pow(p.Z - h.Zc, 2));
            if (p.Y >= ylo && p.Y <= yhi && radial <= h.Radius + EdgeEpsilon)
                return "hole";
        }
        // The bore and outer radius tests measure in the X-Y plane instead.
        double r = Math.Sqrt((double)p.X * p.X + (double)p.Y * p.Y);
        if (!double.IsFinite(chain.BoreRadius) || !double.IsFinite(chain.OuterRadius))
            return null;
        // Splits at the middle of the wall: with bore 10 and outer 20, r = 14 is "bore" and r = 16
        // goes on to the lug tests.
        if (r < (chain.BoreRadius + chain.OuterRadius) / 2.0)
            return "bore";
        foreach (var l in section.Lugs)
        {
            double xlo = Math.Min(l.X0, l.X1), xhi = Math.Max(l.X0, l.X1);
            double ylo = Math.Min(l.Y0, l.Y1), yhi = Math.Max(l.Y0, l.Y1);
            bool inX = p.X >= xlo - EdgeEpsilon && p.X <= xhi + EdgeEpsilon;
            // A point within a lug's X span whose |Y| is within epsilon of `HalfGap` is the split
            // face; this test comes before the lug test for each lug.
            if (inX && Math.Abs(Math.Abs(p.Y) - chain.HalfGap) <= EdgeEpsilon)
                return "split";
            // A lug needs the point past the outer radius (less epsilon), so wall material between
            // lugs falls through to "body".
            if (inX && p.Y >= ylo - EdgeEpsilon && p.Y <= yhi + EdgeEpsilon && r > chain.OuterRadius - EdgeEpsilon)
                return "lug";
        }
        return "body";
    }
    /// <summary>
    /// Reads `PreviewDocument`, not `Document`. It undoes the observation transform, then the
    /// item's pose relative to its source frame, then subtracts the instance origin and the model
    /// placement before classifying.
    /// </summary>
    private string? SplitCollarRegionAtCore(Guid objectId, WorkspacePoint3 hit)
    {
        var document = _session.PreviewDocument;
        var instance = SplitCollarObservedInstance(document);
        var model = SplitCollarDisplayedModel(instance);
        if (instance is null || model is null || !model.Drawable || document.Items is null)
        {
            return null;
        }
        var source = document.Objects.FirstOrDefault(o => o.Id == objectId);
        var item = source?.ItemId is { } itemId ? document.Items.FirstOrDefault(i => i.Id == itemId) : null;
        var output = item is null ? null : instance.Outputs.FirstOrDefault(o => o.ItemId == item.Id);
        if (item is null || output is null)
        {
            return null;
        }
        var preparationPoint = new Vector3((float)hit.X, (float)hit.Y, (float)hit.Z);
        // A transform that cannot be inverted leaves the hit point as it is.
        if (SplitCollarObservationTransforms(document).TryGetValue(objectId, out var appliedTransform)
            && Matrix4x4.Invert(appliedTransform, out var inverseTransform))
        {
            preparationPoint = Vector3.Transform(preparationPoint, inverseTransform);
        }
        // A pose that cannot be inverted gives no region at all.
        if (!Matrix4x4.Invert(PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse())), out var localInverse))
        {
            return null;
        }
        // The order matters: each inverse undoes the transform that was applied last, before the
        // next one.
        var localPoint = Vector3.Transform(preparationPoint, localInverse);
        var local = localPoint - new Vector3((float)instance.Origin.X, (float)instance.Origin.Y, (float)instance.Origin.Z) - SplitCollarPlacementOf(model);
        return SplitCollarRegionOf(model, output.Role, local);
    }
    private IReadOnlyList<DeskPlateChip> SplitCollarCardChips(CadPartSetTemplateInstance? instance)
    {
        // True when no edit session is open; step chips are added only in that case.
        var draft = _sclEdit is null;
        var chips = SplitCollarModeChips("Design.SplitCollar.Card.View.", draft);
        if (draft && _sclViewMode == "path"
            && SplitCollarSavedModel(instance) is { Drawable: true } model
            && SplitCollarPathRows(model) is { Count: > 0 } rows)
        {
            // One chip per step stop; clicking it moves progress to that stop, and it shows as
            // active while the timeline step at the current progress matches the chip's step.
            chips.AddRange(SplitCollarStepStops(rows).Select(a => new DeskPlateChip(
                SplitCollarArgumentText(rows[a.From].Name), $"{a.Stop}%",
                $"Design.SplitCollar.Card.Step.{a.From.ToString(CultureInfo.InvariantCulture)}",
                new RelayCommand(() => SetSplitCollarProgress(a.Stop)),
                SplitCollarTimeline.At(rows, _sclProgress).StepIndex == a.From)));
        }
        return chips;
    }
    private IEnumerable<DeskPlateLine> SplitCollarCardLines(CadPartSetTemplateInstance? instance)
    {
        // While editing, the card shows no lines.
        if (_sclEdit is not null)
        {
            yield break;
        }
        yield return new DeskPlateLine(SclT("Design.SplitCollar.View.Current"), SplitCollarViewName(_sclViewMode), "Design.SplitCollar.Card.View.Current");
        // The view line is always shown; the progress and whole-path lines need a drawable saved
        // model.
        if (SplitCollarSavedModel(instance) is not { Drawable: true } model)
        {
            yield break;
        }
        var rows = SplitCollarPathRows(model);
        if (rows.Count > 0)
        {
            yield return new DeskPlateLine(
                SclF("Design.SplitCollar.Card.Now", _sclProgress),
                SplitCollarArgumentText(SplitCollarTimeline.Text(rows, _sclProgress)),
                "Design.SplitCollar.Card.Now") { WrapLabel = true };
        }
        yield return new DeskPlateLine(SclT("Design.SplitCollar.Path.Whole"), SplitCollarPathWhole(model), "Design.SplitCollar.Card.Path") { WrapLabel = true };
    }
    internal string SplitCollarViewMode => _sclViewMode;
    internal int SplitCollarCurrentProgress => _sclProgress;
    private void RefreshSplitCollarObservationCore()
    {
        var instance = SplitCollarObservedInstance(_session.Document);
        var model = SplitCollarDisplayedModel(instance);
        // Warms the model only outside an edit, when an instance exists but no model is available
        // yet.
        if (_sclEdit is null && instance is not null && model is null)
        {
            WarmSplitCollar(instance);
        }
        RefreshSplitCollarViewBar(instance, model);
        RefreshSplitCollarViewOverlay(instance, model);
        if (!ReferenceEquals(model, _sclObservedModel))
        {
            _sclObservedModel = model;
            // A new model triggers a preview rebuild only in the views that depend on model
            // geometry.
            if (_sclViewMode is "apart" or "path" or "print")
            {
                SchedulePreviewRefresh(true);
            }
        }
    }
    internal void SyncSplitCollarObservation()
    {
        // While an edit is open this does nothing.
        if (_sclEdit is not null)
        {
            return;
        }
        if (SplitCollarObservedInstance(_session.Document) is not null)
        {
            RefreshSplitCollarObservationCore();
            return;
        }
        // Without an instance, the view is reset only if it differs from its default state, so a
        // reset does not queue repeated refreshes.
        if (_sclViewMode == "whole" && _sclProgress == 0 && _sclSection.Length == 0
            && !SplitCollarView.IsOverlay && !SplitCollarView.IsBar)
        {
            return;
        }
        ResetSplitCollarView();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }
    internal ModelWorkspaceSnapshot? ApplySplitCollarObservation(CadDocument document, ModelWorkspaceSnapshot? snapshot)
    {
        return ProjectSplitCollarObservation(document, snapshot);
    }
    private static ViewportDimensionGroupOption[] SplitCollarDimensionGroups => SplitCollarGroupsOfLanguage;
    private Guid? SplitCollarDimensionTarget() => SplitCollarDimensionTargetOf();
    private string? SplitCollarDimensionBanner() => SplitCollarDimensionBannerOf();
    private ViewportDimensionSet BuildSplitCollarDimensionSet(CadDocument document, Guid target, string group, bool assembly)
    {
        // Passes the draft and saved model lookups plus `WarmSplitCollar`, so the builder can fall
        // back or start warming.
        return BuildSplitCollarDimensions(document, target, group, assembly, _sclViewMode, _sclProgress,
            SplitCollarDraftModel, SplitCollarSavedModel, WarmSplitCollar, measures: true);
    }
    /// <summary>
    /// A banner is returned only when exactly one design item is selected and its historic geometry
    /// is invalid.
    /// </summary>
    internal string? SplitCollarFrozenBanner()
        => _selectedDesignItemIds is { Length: 1 } ids
           && SplitCollarHistoricGeometryInvalid(_session.Document, ids[0])
            ? SplitCollarHistoricText()
            : null;
    private ViewportDimensionSet BuildSplitCollarReferenceSet(CadDocument document, Guid target, bool assembly)
    {
        // Reference set: fixed group "dim", built with `measures` off.
        return BuildSplitCollarDimensions(document, target, "dim", assembly, _sclViewMode, _sclProgress,
            SplitCollarDraftModel, SplitCollarSavedModel, WarmSplitCollar, measures: false);
    }
    private TemplateSettingsViewModel? _srkPanel;
    private bool _srkUpdating;
    public bool IsSpongeRackOpen => _srkEdit is not null;
    public Guid? SpongeRackInstanceId => _srkEdit?.InstanceId;
    internal Guid SpongeRackItemId => _srkItemId;
    public Task StartSpongeRackAsync(string preset, CancellationToken token = default)
    {
        // An unknown preset id falls back to "F14-A".
        var start = SpongeRackTemplateDefinition.PresetIds.Contains(preset) ? preset : "F14-A";
        return StartSpongeRackCoreAsync(SpongeRackTemplateDefinition.CreatePreset(start), null, token);
    }
    public Task EditSpongeRackAsync(CadPartSetTemplateInstance instance, CancellationToken token = default)
    {
        // Editing passes the existing instance and no preset.
        return StartSpongeRackCoreAsync(null, instance, token);
    }
    private Dictionary<string, TemplateParameterValue> SpongeRackValues()
    {
        // Needs an open panel; keys are compared ordinally.
        return _srkPanel!.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);
    }
    private void SetSpongeRackValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Set before any write so `SpongeRackFieldChanged` and `SpongeRackStepChanged` ignore
        // these changes; `finally` clears it even if a write throws.
        _srkUpdating = true;
        try
        {
            // Ids with no panel field, and value kinds not listed below, are skipped.
            foreach (var (id, value) in values)
            {
                if (!_srkPanel!.Fields.TryGetValue(id, out var field))
                {
                    continue;
                }
                switch (value)
                {
                    case TemplateNumberValue number:
                        // Each field is assigned only when its value differs.
                        if (field.Parameter.NumericValue != number.Value)
                        {
                            field.Parameter.NumericValue = number.Value;
                        }
                        break;
                    case TemplateIntegerValue integer:
                        if (field.Parameter.NumericValue != integer.Value)
                        {
                            field.Parameter.NumericValue = integer.Value;
                        }
                        break;
                    case TemplateTextValue text:
                        if (field.Parameter.TextValue != text.Value)
                        {
                            field.Parameter.TextValue = text.Value;
                        }
                        break;
                    case TemplateEnumValue choice:
                        if (field.Parameter.SelectedOption != choice.Value)
                        {
                            field.Parameter.SelectedOption = choice.Value;
                        }
                        break;
                    case TemplateBooleanValue boolean:
                        if (field.Parameter.BooleanValue != boolean.Value)
                        {
                            field.Parameter.BooleanValue = boolean.Value;
                        }
                        break;
                }
            }
        }
        finally
        {
            _srkUpdating = false;
        }
        // Runs outside the guard, once all values are written without error.
        _srkPanel!.RefreshResolution();
    }
    private void SpongeRackFieldChanged(object? sender, string field)
    {
        if (_srkUpdating || _srkEdit is null || _srkPanel is null)
        {
            return;
        }
        // Fire-and-forget; failures of the listed kinds surface through the panel status.
        _ = HandleSpongeRackFieldChangedAsync(field);
    }
    private void SpongeRackStepChanged(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_srkUpdating || _srkEdit is null || _srkPanel is null)
        {
            return;
        }
        // Passes the values from before the step click on to the handler.
        _ = HandleSpongeRackFieldChangedAsync(field, before);
    }
    private async Task HandleSpongeRackFieldChangedAsync(string field, IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        try
        {
            await HandleSpongeRackFieldCoreAsync(field, clickBefore);
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            _srkPanel?.SetFailureStatus(error, false);
        }
    }
    /// <summary>
    /// True for exactly these six field ids.
    /// </summary>
    private static bool SpongeRackSwitchMayConfirm(string field) =>
        field is "style" or "dimBy" or "dr.by" or "k.gm" or "w.hb" or "s.use";
}
