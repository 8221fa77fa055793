/*
 * Supplies two parts of the CAD editor view model: per-object transforms and translucency for
 * hand-stamp observation views, and the editing session for a headphone stand template. On the
 * hand-stamp side, ApplyHandStampObservation collects the objects owned by each template output
 * and can swap in diagnostic meshes. It then applies the matrices from
 * HandStampObservationTransforms, which picks a print, split or body placement per member role,
 * and may ghost those objects. On the headphone stand side, the start and edit entry points run
 * one guarded core routine, panel fields are copied to and from parameter dictionaries, and member
 * selection drives the focused role. Field and step changes go to an async handler, guarded by the
 * _hphUpdating flag. The pending-step check and the pre-click baseline both depend on the queued
 * steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Maps each object id of the observed hand-stamp's outputs to a matrix that moves it from its
    /// current placement to where the view mode puts its member; an empty dictionary means no
    /// overrides.
    /// </summary>
    internal Dictionary<Guid, Matrix4x4> HandStampObservationTransforms(CadDocument document)
    {
        Dictionary<Guid, Matrix4x4> automatic = new Dictionary<Guid, System.Numerics.Matrix4x4>();
        // The whole, work and 2D view modes show the parts unmoved, so they get no overrides, as
        // does a document with no items.
        if (this._hstEdit == null || string.Equals(this._hstViewMode, "whole", StringComparison.Ordinal) || string.Equals(this._hstViewMode, "work", StringComparison.Ordinal) || CadEditorViewModel.IsHandStamp2DView(
            this._hstViewMode) || document.Items == null)
            return automatic;
        CadPartSetTemplateInstance observed = this.HandStampObservedInstance(document);
        if (observed == null || observed.TemplateId != "craft.hand-stamp")
            return automatic;
        HandStampEvaluation evaluation = this.HandStampDisplayedModel(observed);
        // With no evaluated model yet, WarmHandStamp is called and this call returns no overrides.
        if (evaluation == null)
        {
            this.WarmHandStamp(observed);
            return automatic;
        }
        if (!evaluation.Drawable)
            return automatic;
        // Member matrices are applied about the instance origin, not the world origin.
        CadVector3 anchor = observed.Origin;
        foreach (CadPartSetTemplateOutput output in observed.Outputs)
        {
            // A pose for this role in the diagnostic result takes precedence over the output's
            // stored PrintFrame.
            CadRigidPose printFrame = this._hstDiagnostic is { } diagnostic && diagnostic.Poses.TryGetValue(output.Role, out CadRigidPose pose) ? pose : output.PrintFrame;
            Matrix4x4? memberMatrix = CadEditorViewModel.HandStampMemberMatrix(evaluation, output.Role, printFrame, this._hstViewMode, this._hstProgress);
            if (!memberMatrix.HasValue)
                continue;
            Matrix4x4 matrix = memberMatrix.Value;
            CadDesignItem cadDesignItem = document.Items.FirstOrDefault<CadDesignItem>((Func<CadDesignItem, bool>)(i => i.Id == output.ItemId));
            if (cadDesignItem == null)
                continue;
            // matrix1 is the item's placement: its edit pose composed with the inverse of its
            // source frame.
            Matrix4x4 matrix1 = CadEditorViewModel.PoseMatrix(cadDesignItem.EditPose.Compose(cadDesignItem.SourceFrame.Inverse()));
            Matrix4x4 result;
            // If the placement cannot be inverted, this output's objects get no override.
            if (Matrix4x4.Invert(matrix1, out result))
            {
                // System.Numerics multiplies row vectors left to right, so a point is first
                // un-placed, then shifted so the anchor sits at zero, moved by the member matrix,
                // shifted back and re-placed.
                Matrix4x4 match = result * Matrix4x4.CreateTranslation((float)-anchor.X, (float)-anchor.Y, (float)-anchor.Z) * matrix * Matrix4x4.CreateTranslation((float)anchor.X, (float)anchor.Y, (float)anchor.Z) * matrix1;
                // Every object belonging to the output's item gets the same matrix; a later output
                // with the same item overwrites it.
                foreach (CadObject cadObject in document.Objects.Where<CadObject>((Func<CadObject, bool>)(x =>
                {
                    Guid? itemId = x.ItemId;
                    Guid id = output.ItemId;
                    return itemId.GetValueOrDefault() == id && itemId.HasValue;
                })))
                    automatic[cadObject.Id] = match;
            }
        }
        return automatic;
    }

    /// <summary>
    /// Undrawable or solid-less models give no slots. Otherwise PrintLayout runs once per
    /// evaluation object and is cached in a ConditionalWeakTable, so the entry lives only as long
    /// as that model instance.
    /// </summary>
    internal static IReadOnlyList<HandStampPrintSlot> HandStampPrintSlots(HandStampEvaluation model)
    {
        return !model.Drawable || model.Solid is null ? (IReadOnlyList<HandStampPrintSlot>)Array.Empty<HandStampPrintSlot>() : (IReadOnlyList<HandStampPrintSlot>)CadEditorViewModel.HandStampLayoutCache.GetValue(model, new ConditionalWeakTable<HandStampEvaluation, IReadOnlyList<HandStampPrintSlot>>.CreateValueCallback(HandStampGenerator.PrintLayout));
    }

    internal static Matrix4x4? HandStampPrintMatrix(HandStampEvaluation model, string role)
    {
        HandStampPrintSlot handStampPrintSlot = CadEditorViewModel.HandStampPrintSlots(model).FirstOrDefault<HandStampPrintSlot>((Func<HandStampPrintSlot, bool>)(s => s.Role == role));
        // A role with no print slot gets no matrix, and the caller then skips the member.
        if (handStampPrintSlot == null)
            return new Matrix4x4?();
        CadVector3 origin = HandStampGenerator.TemplateFrame(model, role).Origin;
        // Moves the role's template frame origin to zero, applies the slot's frame pose, then
        // offsets by the slot's Dx, Dy and Dz.
        return new Matrix4x4?(Matrix4x4.CreateTranslation((float)-origin.X, (float)-origin.Y, (float)-origin.Z) * CadEditorViewModel.PoseMatrix(handStampPrintSlot.Frame) * Matrix4x4.CreateTranslation((float)handStampPrintSlot.Dx, (float)handStampPrintSlot.Dy, (float)handStampPrintSlot.Dz));
    }

    internal static Matrix4x4? HandStampMemberMatrix(
      HandStampEvaluation model,
      string role,
      CadRigidPose printFrame,
      string mode,
      int progress)
    {
        // "print" and "split" have their own layouts; every other mode, including any unknown
        // string, goes to HandStampBodyMatrix with the model's template frame, the print frame and
        // the progress value.
        switch (mode)
        {
            case "print":
                return CadEditorViewModel.HandStampPrintMatrix(model, role);
            case "split":
                return CadEditorViewModel.HandStampSplitMatrix(model, role);
            default:
                return CadEditorViewModel.HandStampBodyMatrix(model, HandStampGenerator.TemplateFrame(model), printFrame, mode, progress);
        }
    }

    internal static Matrix4x4? HandStampSplitMatrix(HandStampEvaluation model, string role)
    {
        // The split layout needs at least two members plus both the body and handle solids; if any
        // is missing, the result is null.
        if (model.Members.Count < 2)
            return new Matrix4x4?();
        HandStampSolidResult solid = model.Solid;
        if ((object)solid == null)
            return new Matrix4x4?();
        HandStampSolidResult handleSolid = model.HandleSolid;
        if ((object)handleSolid == null)
            return new Matrix4x4?();
        CadVector3 origin1 = HandStampGenerator.TemplateFrame(model, "body").Origin;
        CadVector3 origin2 = HandStampGenerator.TemplateFrame(model, "handle").Origin;
        // Box bounds are local, so the frame origins are added to get world X and Z extents.
        double bodyLeft = solid.Box.X0 + origin1.X;
        double bodyRight = solid.Box.X1 + origin1.X;
        double bodyTop = solid.Box.Z1 + origin1.Z;
        // This test is role == "handle". The handle's left edge goes 10 units right of the body's
        // right edge, and its bottom is dropped to Z = 0. Example: body right 40, handle left -5
        // gives dx = 40 + 5 + 10 = 55, so the left edge lands at 50.
        if (!(role != "handle"))
        {
            double handleLeft = handleSolid.Box.X0 + origin2.X;
            double handleBottom = handleSolid.Box.Z0 + origin2.Z;
            return new Matrix4x4?(Matrix4x4.CreateTranslation((float)(bodyRight - handleLeft + 10.0), 0.0f, (float)-handleBottom));
        }
        // Any other role is flipped in X and Z, then shifted by left+right and top. x = left maps
        // to right and back, so the X span is kept, and the former top ends at Z = 0: the body
        // lies upside down.
        return new Matrix4x4?(Matrix4x4.CreateScale(-1f, 1f, -1f) * Matrix4x4.CreateTranslation((float)(bodyLeft + bodyRight), 0.0f, (float)bodyTop));
    }

    /// <summary>
    /// Returns the snapshot unchanged without an edit session or a hand-stamp instance. Otherwise
    /// it swaps diagnostic meshes, applies the observation transforms and ghosts the members when
    /// translucency is on or the draft is broken.
    /// </summary>
    private ModelWorkspaceSnapshot ApplyHandStampObservation(
      CadDocument document,
      ModelWorkspaceSnapshot snapshot)
    {
        TemplateEditSession<CadPartSetTemplateInstance>? hstEdit = this._hstEdit;
        if (hstEdit == null)
            return snapshot;
        CadPartSetTemplateInstance handStampInstance = this.HandStampObservedInstance(document);
        if (handStampInstance == null || handStampInstance.TemplateId != "craft.hand-stamp")
            return snapshot;
        (HandStampEvaluation Model, IReadOnlyDictionary<string, CadMeshData> Meshes, IReadOnlyDictionary<string, CadRigidPose> Poses)? diagnostic = this._hstDiagnostic;
        HashSet<Guid> all = new HashSet<Guid>();
        foreach (CadPartSetTemplateOutput output in handStampInstance.Outputs)
        {
            HashSet<Guid> set = document.Objects.Where<CadObject>((Func<CadObject, bool>)(x =>
            {
                Guid? itemId = x.ItemId;
                Guid id = output.ItemId;
                return itemId.GetValueOrDefault() == id && itemId.HasValue;
            })).Select<CadObject, Guid>((Func<CadObject, Guid>)(x => x.Id)).ToHashSet<Guid>();
            if (set.Count != 0)
            {
                all.UnionWith((IEnumerable<Guid>)set);
                CadMeshData mesh;
                // A mesh is replaced only when the diagnostic result has one for this role and the
                // output owns at least one object.
                if (diagnostic.HasValue && diagnostic.Value.Meshes.TryGetValue(output.Role, out mesh))
                    snapshot = ReplaceCableOrganizerMesh(snapshot, set, output.Mesh, mesh, handStampInstance.Origin);
            }
        }
        // No output owns any object, so neither transforms nor ghosting apply.
        if (all.Count == 0)
            return snapshot;
        Dictionary<Guid, Matrix4x4> automatic = this.HandStampObservationTransforms(document);
        if (automatic.Count > 0)
            snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot, (IReadOnlyDictionary<Guid, Matrix4x4>)automatic) with
            {
                IsInteractionPreview = false
            };
        // Without a diagnostic result, members are forced translucent when the current result
        // cannot be used and the draft has errors or an invalid state.
        bool forceGhost = !diagnostic.HasValue && !hstEdit.CanUseCurrentResult && (hstEdit.DraftErrors.Count > 0 || hstEdit.State == TemplateEditState.Invalid);
        if (!this._hstTranslucent && !forceGhost)
            return snapshot;
        // Preview triangles refer to objects by index into snapshot.Objects, not by id, so the
        // member ids are turned into indices of the already-transformed snapshot.
        HashSet<int> indices = snapshot.Objects.Select((x, i) => (Id: x.Id, Index: i)).Where(p => all.Contains(p.Id)).Select(p => p.Index).ToHashSet<int>();
        // Ghosted meshes and triangles get 0.4 opacity and keep their own colour, falling back to
        // a grey only when none is set.
        return snapshot with
        {
            RenderMeshes = (IReadOnlyList<WorkspaceRenderMesh>)new List<WorkspaceRenderMesh>((IEnumerable<WorkspaceRenderMesh>)snapshot.RenderMeshes.Select<WorkspaceRenderMesh, WorkspaceRenderMesh>((Func<WorkspaceRenderMesh, WorkspaceRenderMesh>)(m => !all.Contains(m.ObjectId) ? m : m with
            {
                Opacity = 0.4,
                BaseColorHex = m.BaseColorHex ?? "#9AA6B4"
            }))),
            PreviewTriangles = (IReadOnlyList<WorkspacePreviewTriangle>)new List<WorkspacePreviewTriangle>((IEnumerable<WorkspacePreviewTriangle>)snapshot.PreviewTriangles.Select<WorkspacePreviewTriangle, WorkspacePreviewTriangle>((Func<WorkspacePreviewTriangle, WorkspacePreviewTriangle>)(t => !indices.Contains(t.ObjectIndex) ? t : t with
            {
                Opacity = 0.4,
                BaseColorHex = t.BaseColorHex ?? "#9AA6B4"
            })))
        };
    }

    public bool IsHeadphoneStandOpen => this._hphEdit is not null;
    public Guid? HeadphoneStandInstanceId => this._hphEdit?.InstanceId;
    /// <summary>
    /// Records whether the last step touched a structural field; HeadphoneStandStepPending reads
    /// it.
    /// </summary>
    private bool _hphLastStepStructural;

    /// <summary>
    /// Null whenever no headphone stand edit is open, even if a stale role is stored.
    /// </summary>
    public string? HeadphoneStandFocusRole => this._hphEdit is not null ? this._hphFocusRole : (string)null;

    /// <summary>
    /// Role-to-item map used to turn a role into a design item id and back.
    /// </summary>
    internal IReadOnlyDictionary<string, Guid> HeadphoneStandItemIds => this._hphItemIds;

    public Task StartHeadphoneStandAsync(
      string preset,
      CancellationToken token = default(CancellationToken))
    {
        // An unknown preset id falls back to "F12-B"; a new stand has no existing instance or
        // focus role.
        return this.StartHeadphoneStandCoreAsync(HeadphoneStandTemplateDefinition.CreatePreset(HeadphoneStandTemplateDefinition.PresetIds.Contains<string>(preset) ? preset : "F12-B"), (CadPartSetTemplateInstance)null, (string)null, token);
    }

    public Task EditHeadphoneStandAsync(
      CadPartSetTemplateInstance instance,
      string? role = null,
      CancellationToken token = default(CancellationToken))
    {
        // Editing passes no initial values, so they come from the existing instance inside the
        // core routine.
        return this.StartHeadphoneStandCoreAsync((Dictionary<string, TemplateParameterValue>)null, instance, role, token);
    }

    private async Task StartHeadphoneStandCoreAsync(
      Dictionary<string, TemplateParameterValue>? initial,
      CadPartSetTemplateInstance? existing,
      string? role,
      CancellationToken token)
    {
        // Only the listed exception types are caught and shown on the panel, if one exists.
        // Anything else, including OperationCanceledException, propagates to the awaiting caller.
        try
        {
            await this.BeginHeadphoneStandAsync(initial, role, existing, token);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            if (this._hphPanel is { } panel)
                panel.SetFailureStatus(ex);
        }
    }

    private Dictionary<string, TemplateParameterValue> HeadphoneStandValues()
    {
        // Reads every panel field into a contract value keyed by field name with ordinal
        // comparison.
        return this._hphPanel.Fields.ToDictionary<KeyValuePair<string, TemplateSettingsFieldViewModel>, string, TemplateParameterValue>((Func<KeyValuePair<string, TemplateSettingsFieldViewModel>, string>)(p => p.Key), (Func<KeyValuePair<string, TemplateSettingsFieldViewModel>, TemplateParameterValue>)(p => p.Value.Parameter.ToContractValue()), (IEqualityComparer<string>)StringComparer.Ordinal);
    }

    private void SetHeadphoneStandValues(
      IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The flag makes HeadphoneStandFieldChanged and HeadphoneStandStepChanged ignore the edits
        // made here; finally clears it even if a setter throws.
        this._hphUpdating = true;
        try
        {
            foreach (KeyValuePair<string, TemplateParameterValue> keyValuePair in values)
            {
                (string key, TemplateParameterValue parameterValue) = keyValuePair;
                TemplateSettingsFieldViewModel field;
                // Values for fields the panel does not show are skipped.
                if (!this._hphPanel.Fields.TryGetValue(key, out field))
                    continue;
                DesignTemplateParameterViewModel parameter = field.Parameter;
                switch (parameterValue)
                {
                    // Each parameter is written only when it differs. Integer values also go into
                    // NumericValue, and value types not listed here are ignored.
                    case TemplateNumberValue templateNumberValue:
                        if (parameter.NumericValue != templateNumberValue.Value)
                            parameter.NumericValue = templateNumberValue.Value;
                        break;
                    case TemplateIntegerValue templateIntegerValue:
                        if (parameter.NumericValue != templateIntegerValue.Value)
                            parameter.NumericValue = templateIntegerValue.Value;
                        break;
                    case TemplateTextValue templateTextValue:
                        if (parameter.TextValue != templateTextValue.Value)
                            parameter.TextValue = templateTextValue.Value;
                        break;
                    case TemplateEnumValue templateEnumValue:
                        if (parameter.SelectedOption != templateEnumValue.Value)
                            parameter.SelectedOption = templateEnumValue.Value;
                        break;
                    case TemplateBooleanValue templateBooleanValue:
                        if (parameter.BooleanValue != templateBooleanValue.Value)
                            parameter.BooleanValue = templateBooleanValue.Value;
                        break;
                }
            }
        }
        finally
        {
            this._hphUpdating = false;
        }
        // Runs after the flag is cleared, so any change events it raises are handled normally.
        this._hphPanel.RefreshResolution();
    }

    private void FocusHeadphoneStandRole(string role)
    {
        // Does nothing without a panel, for a role this stand does not map, or when the role is
        // already focused.
        if (this._hphPanel is null || !this._hphItemIds.ContainsKey(role) || role == _hphFocusRole)
            return;
        this._hphFocusRole = role;
        this.OnPropertyChanged("HeadphoneStandFocusRole");
        this.RefreshHeadphoneStandPanel();
        this.RefreshViewportDimensions();
        this.SchedulePreviewRefresh(true);
    }

    public void SelectHeadphoneStandMember(string role)
    {
        // Roles with no mapped item id are ignored.
        if (this._hphEdit is null || !this._hphItemIds.TryGetValue(role, out Guid id))
            return;
        IReadOnlyList<CadDesignItem>? items1 = this._session.PreviewDocument.Items;
        bool? nullable1;
        if (items1 == null)
        {
            nullable1 = new bool?();
        }
        else
        {
            IEnumerable<CadDesignItem> source = items1;
            nullable1 = source != null ? new bool?(source.Any<CadDesignItem>((Func<CadDesignItem, bool>)(i => i.Id == id))) : new bool?();
        }
        bool? nullable2 = nullable1;
        // True only when the preview document has items and one of them has this id; only then is
        // the item selected and the tree refreshed.
        if ((!nullable2.GetValueOrDefault() ? 0 : (nullable2.HasValue ? 1 : 0)) != 0)
        {
            this.SelectDesignItems((IEnumerable<Guid>)new Guid[1]{ id });
            this.RefreshObjectTree();
            this.SchedulePreviewRefresh(true);
        }
        // The role is focused even when its item was not found in the preview.
        this.FocusHeadphoneStandRole(role);
    }

    private void SelectHeadphoneStandMemberAt(Guid objectId)
    {
        if (this._hphEdit is null)
            return;
        // The object is looked up in the preview document first, then in the committed document;
        // an object without an item stops here.
        Guid? nullable1 = this._session.PreviewDocument.Objects.FirstOrDefault<CadObject>((Func<CadObject, bool>)(o => o.Id == objectId))?.ItemId ?? this._session.Document.Objects.FirstOrDefault<CadObject>((Func<CadObject, bool>)(o => o.Id == objectId))?.ItemId;
        Guid id;
        if (nullable1 is Guid guid)
            id = guid;
        else
            return;
        // Reverse lookup from item id to role. No match yields a default pair whose Key is null.
        string role = this._hphItemIds.FirstOrDefault<KeyValuePair<string, Guid>>((Func<KeyValuePair<string, Guid>, bool>)(p => p.Value == id)).Key;
        if (role == null)
            return;
        this.FocusHeadphoneStandRole(role);
    }

    private void HeadphoneStandFieldChanged(object? sender, string field)
    {
        if (this._hphUpdating || this._hphEdit is null || this._hphPanel is null)
            return;
        // Not awaited; the async handler catches its own listed exceptions and reports them on the
        // panel.
        this.HandleHeadphoneStandFieldChangedAsync(field);
    }

    private void HeadphoneStandStepChanged(
      string field,
      IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (this._hphUpdating || this._hphEdit is null || this._hphPanel is null)
            return;
        // Same as a field change, but also passes the values from before the step click.
        this.HandleHeadphoneStandFieldChangedAsync(field, before);
    }

    private async Task HandleHeadphoneStandFieldChangedAsync(
      string field,
      IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        try
        {
            await this.HandleHeadphoneStandFieldCoreAsync(field, clickBefore);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            if (this._hphPanel is { } panel)
                panel.SetFailureStatus(ex, false);
        }
    }

    /// <summary>
    /// Only a style or posture switch may ask for confirmation.
    /// </summary>
    private static bool HeadphoneStandSwitchMayConfirm(string field) => field == "style" || field == "posture";

    internal static bool IsHeadphoneStandStructuralField(string field) => field switch
    {
        "style" => true,
        "posture" => true,
        "k.padIn" => true,
        "acc.dir" => true,
        "form" => true,
        "w.hb" => true,
        "k.ob" => true,
        "k.side" => true,
        "k.edge" => true,
        "d.feet" => true,
        "k.pUon" => true,
        "k.pLon" => true,
        "acc.on" => true,
        "acc.side" => true,
        "correction" => true,
        _ => false
    };

    private static bool IsHeadphoneStandMultiField(string field)
      => field == "correction" || field == "w.hb";

    private Dictionary<string, TemplateParameterValue> HeadphoneStandInputBeforeClick(
      Dictionary<string, TemplateParameterValue> values)
    {
        // The baseline is the recorded prior input, or the current values when none is recorded;
        // with no queued steps it is returned as is.
        Dictionary<string, TemplateParameterValue> baseline = this._hphPriorInput ?? values;
        if (this._hphQueuedSteps.Count == 0)
            return baseline;
        Dictionary<string, TemplateParameterValue> dictionary = new Dictionary<string, TemplateParameterValue>((IDictionary<string, TemplateParameterValue>)baseline, (IEqualityComparer<string>)StringComparer.Ordinal);
        // Queued updates are laid over a copy in queue order, so later steps win. Example:
        // baseline style A, then steps setting style B and C give style C.
        foreach ((object token, string _, IReadOnlyDictionary<string, TemplateParameterValue> _, IReadOnlyDictionary<string, TemplateParameterValue> updates) in this._hphQueuedSteps)
        {
            foreach (KeyValuePair<string, TemplateParameterValue> keyValuePair in updates)
            {
                string key;
                TemplateParameterValue parameterValue;
                keyValuePair.Deconstruct(out key, out parameterValue);
                string str = key;
                TemplateParameterValue parameterValue1 = parameterValue;
                dictionary[str] = parameterValue1;
            }
        }
        return dictionary;
    }

    /// <summary>
    /// Busy while steps are queued or the queue task exists and has not completed; a null task
    /// counts as idle.
    /// </summary>
    private bool HeadphoneStandQueueBusy => this._hphQueuedSteps.Count > 0 || this._hphStepQueue is { IsCompleted: false };

    /// <summary>
    /// A step is pending while the queue is busy, or when the last step was structural and
    /// NeedsHeadphoneStandPriorCommit reports the prior input still needs committing.
    /// </summary>
    private bool HeadphoneStandStepPending(TemplateEditSession<CadPartSetTemplateInstance> edit, IReadOnlyDictionary<string, TemplateParameterValue> before)
        => HeadphoneStandQueueBusy
           || this._hphLastStepStructural && NeedsHeadphoneStandPriorCommit(edit, before);
}
