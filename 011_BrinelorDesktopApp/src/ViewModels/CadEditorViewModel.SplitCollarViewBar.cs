/*
 * Drives the split-collar observation bar of the CAD editor. It picks the part-set instance and
 * evaluation being observed, switches between view modes, and turns the active mode into
 * per-object transforms. The setters check each request, store the mode, progress or section
 * fields, and then call SplitCollarObservationChanged. That method raises property changes and
 * refreshes the observation, live blocks, item card, preview and viewport dimensions.
 * SplitCollarKeyPose decides whether each part key exists and how far it shifts;
 * SplitCollarMemberMatrix turns that, or a print slot, into a placement-relative matrix, and
 * SplitCollarObservationTransforms embeds the matrix in document space for each mesh object.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SplitCollar;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Last evaluation kept for previews; while editing it is shown only when Drawable, so a failed
    /// draft does not replace the view.
    /// </summary>
    private SplitCollarEvaluation? _sclLastEvaluation;
    /// <summary>
    /// Created on the first path-mode refresh and reused afterwards, so the bar keeps one progress
    /// control whose callback is SetSplitCollarProgress.
    /// </summary>
    private DeskPlateProgress? _sclBarProgress;

    /// <summary>
    /// Builds one localized line per entry in LineKeys. For the four lock keys it replaces the
    /// stored arguments with role names and member lists taken from the block; any other key keeps
    /// its own arguments.
    /// </summary>
    internal static IReadOnlyList<string> SplitCollarLockLines(SplitCollarLockBlock block)
    {
        ArgumentNullException.ThrowIfNull(block);
        string sep = SclT("Design.SplitCollar.Arg.ListSeparator");
        // Formats each member with the "ses.lock.member" phrase, using its role name and number,
        // then joins the results with the localized list separator.
        string Listed(IEnumerable<SplitCollarLockedMember> members) => string.Join(sep,
            members.Select(m => SplitCollarPhraseFormat("ses.lock.member", [SplitCollarRoleName(m.Role), m.Number])));
        // Joins the role names of MembersAfter with the plus separator; the readonly and item
        // lines share this text.
        string role = string.Join(SclT("Design.SplitCollar.Arg.PlusSeparator"), block.MembersAfter.Select(SplitCollarRoleName));
        var lines = new List<string>();
        foreach ((string key, object[] args) in block.LineKeys)
        {
            // The content line lists only members with ContentLocked set, and the dormant line
            // lists the Dormant roles instead of members.
            object[] roles = key switch
            {
                "ses.lock.line.readonly" => [role],
                "ses.lock.line.item" => [role, Listed(block.Members)],
                "ses.lock.line.content" => [Listed(block.Members.Where(m => m.ContentLocked))],
                "ses.lock.line.dormant" => [string.Join(sep, block.Dormant.Select(SplitCollarRoleName))],
                _ => args,
            };
            lines.Add(SplitCollarPhraseFormat(key, roles));
        }

        return lines;
    }
    /// <summary>
    /// Only "section" counts as a 2D view, and such views never receive 3D member transforms.
    /// </summary>
    private static bool IsSplitCollar2DView(string mode) => mode == "section";

    internal string? SplitCollarSectionId => _sclSection;

    /// <summary>The part-set instance the observation mode applies to: the one in edit,
    /// otherwise the one in which every selected piece is an output — never inferred.</summary>
    private CadPartSetTemplateInstance? SplitCollarObservedInstance(CadDocument document)
    {
        // While editing, uses the document's part set whose InstanceId matches the edit, and falls
        // back to _sclResult when the document has no such part set.
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _sclEdit;
        if (edit != null)
        {
            return CadDesignSession.LocatePartSets(document)
                .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance ?? _sclResult;
        }

        // With no edit and an empty selection, nothing is observed.
        if (_selectedDesignItemIds.Length == 0)
        {
            return null;
        }

        Guid[] selected = _selectedDesignItemIds;
        // The first selected id picks the candidate split-collar instance. The check below then
        // requires every selected id to be one of its outputs, so one collar output plus an
        // unrelated item gives null.
        CadPartSetTemplateInstance? instance = CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "engineering-parts.split-collar"
                && x.Instance.Outputs.Any(o => o.ItemId == selected[0]))?.Instance;
        return instance != null && selected.All(id => instance.Outputs.Any(o => o.ItemId == id)) ? instance : null;
    }

    /// <summary>The model the current observation shows: a suspended diagnostic model first,
    /// then while editing the last drawable preview; otherwise the committed result.</summary>
    private SplitCollarEvaluation? SplitCollarDisplayedModel(CadPartSetTemplateInstance? instance)
    {
        if (_sclDiagnostic?.Model is { } suspended)
        {
            return suspended;
        }

        // A non-drawable last evaluation falls through to the saved model of the instance, so an
        // erroneous draft still shows the committed result.
        if (_sclEdit != null
            && _sclLastEvaluation is { Drawable: true } preview)
        {
            return preview;
        }

        return instance == null ? null : SplitCollarSavedModel(instance);
    }

    /// <summary>The observation modes never truncate to absent on an erroneous draft —
    /// parameter edits must stay observable until the draft builds.</summary>
    private bool SplitCollarObservable => _sclEdit != null
        || SplitCollarObservedInstance(_session.Document) != null;

    public void SetSplitCollarViewMode(string mode)
    {
        // "solo" is a toggle, not a stored mode, so it skips the observability and known-mode
        // checks.
        if (mode == "solo")
        {
            ToggleSplitCollarSolo();
            return;
        }

        // Unknown modes, a repeat of the current mode, or nothing to observe all return without
        // raising any notification.
        if (!SplitCollarObservable || _sclViewMode == mode || !SplitCollarViewModes.Contains(mode)) return;
        _sclViewMode = mode;
        SplitCollarObservationChanged();
    }

    public void SetSplitCollarProgress(int progress)
    {
        if (!SplitCollarObservable) return;
        // Out-of-range input is clamped, so 140 becomes 100 and -5 becomes 0.
        int clamped = Math.Clamp(progress, 0, 100);
        // The same value in path mode is a no-op. The same value coming from another mode still
        // switches the view to path, because setting progress always means path.
        if (_sclViewMode == "path" && _sclProgress == clamped) return;
        _sclProgress = clamped;
        _sclViewMode = "path";
        SplitCollarObservationChanged();
    }

    public void SetSplitCollarSection(string section)
    {
        // Only known section ids are accepted, and choosing a section also switches the mode to
        // "section".
        if (!SplitCollarObservable
            || !SplitCollarSectionIds.Contains(section)
            || (_sclSection == section && _sclViewMode == "section")) return;
        _sclSection = section;
        _sclViewMode = "section";
        SplitCollarObservationChanged();
    }
    private void ToggleSplitCollarSolo()
    {
        // The observation is refreshed right after the toggle. The item card is refreshed only
        // outside editing, matching SplitCollarObservationChanged.
        ToggleSoloSelection();
        RefreshSplitCollarObservationCore();
        if (_sclEdit == null)
        {
            RefreshDeskPlateItemCard();
        }
    }

    private void SplitCollarObservationChanged()
    {
        // Property notifications come first, then the observation, live blocks and item card are
        // rebuilt, and finally a preview refresh is scheduled and viewport dimensions are updated.
        OnPropertyChanged(nameof(SplitCollarViewMode));
        OnPropertyChanged(nameof(SplitCollarCurrentProgress));
        OnPropertyChanged(nameof(SplitCollarSectionId));
        RefreshSplitCollarObservationCore();
        RefreshSplitCollarLiveBlocks();
        if (_sclEdit == null)
        {
            RefreshDeskPlateItemCard();
        }

        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    private static string SplitCollarViewName(string mode) =>
        SclT("Design.SplitCollar.Mode." + (mode == "solo" || SplitCollarViewModes.Contains(mode) ? mode : "whole"));

    private List<DeskPlateChip> SplitCollarModeChips(string prefix, bool enabled = true)
    {
        // One chip per view mode plus a final solo chip. When enabled is false, chips get no
        // command and none is marked selected.
        var chips = SplitCollarViewModes
            .Select(mode => new DeskPlateChip(SplitCollarViewName(mode), "", prefix + mode,
                enabled ? new RelayCommand(() => SetSplitCollarViewMode(mode)) : null, enabled && mode == _sclViewMode))
            .ToList();
        // The solo chip has a command while solo is active as well as when it is possible, so it
        // can also switch solo off.
        chips.Add(new DeskPlateChip(SplitCollarViewName("solo"), "", prefix + "solo",
            enabled && (IsSoloSelection || CanSoloSelection)
                ? new RelayCommand(() => SetSplitCollarViewMode("solo")) : null,
            enabled && IsSoloSelection));
        return chips;
    }
    private void RefreshSplitCollarViewBar(CadPartSetTemplateInstance? instance, SplitCollarEvaluation? model)
    {
        var viewBar = SplitCollarView;
        // The bar is cleared only when no instance is observed and no edit is open; an edit with
        // no located instance still shows the bar.
        if (instance == null && _sclEdit == null)
        {
            viewBar.ClearBar();
            return;
        }

        viewBar.Modes = SplitCollarModeChips("Design.SplitCollar.View.");
        viewBar.IsBar = true;

        bool pathMode = _sclViewMode == "path";
        // The progress control is refreshed only in path mode; other modes leave Progress as it is
        // and only set HasProgress to false.
        if (pathMode)
        {
            (_sclBarProgress ??= new DeskPlateProgress("Design.SplitCollar.Bar.ProgressValue", SetSplitCollarProgress))
                .Show(_sclProgress, SclF("Design.SplitCollar.Path.ProgressLabel", _sclProgress));
            viewBar.Progress = _sclBarProgress;
        }

        viewBar.HasProgress = pathMode;
        // With a model, the readout is the brief for the current progress. Without one, the head
        // states the progress and that no path was generated, and Full mirrors the head.
        if (pathMode && model != null)
        {
            SplitCollarBriefText brief = SplitCollarBrief(model, _sclProgress);
            viewBar.ReadoutHead = brief.Head;
            viewBar.ReadoutBody = brief.Body;
            viewBar.ReadoutFull = brief.Full;
            viewBar.IsReadoutDanger = brief.Danger;
        }
        else if (pathMode)
        {
            viewBar.ReadoutHead = SclF("Design.SplitCollar.Path.ProgressHead", _sclProgress,
                SclT("Design.SplitCollar.Path.NotGenerated"));
            viewBar.ReadoutBody = "";
            viewBar.ReadoutFull = viewBar.ReadoutHead;
            viewBar.IsReadoutDanger = false;
        }
        else
        {
            viewBar.ReadoutHead = "";
            viewBar.ReadoutBody = "";
            viewBar.ReadoutFull = "";
            viewBar.IsReadoutDanger = false;
        }
        // The mode note is always rebuilt, even when there is no model.
        viewBar.ModeNote = SplitCollarModeNote(model);
    }

    private string? SplitCollarDisplaySourceNote()
    {
        // Tells where the shown geometry comes from while editing; outside an edit there is no
        // source note.
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _sclEdit;
        if (edit == null)
        {
            return null;
        }

        // A suspended diagnostic model is described as awaited when _sclAwait is set, otherwise as
        // the draft.
        if (_sclDiagnostic != null)
        {
            return SclT(_sclAwait != null ? "Design.SplitCollar.View.Source.Await" : "Design.SplitCollar.View.Source.Draft");
        }

        // A usable current result, or a build in progress, needs no note.
        if (edit.CanUseCurrentResult || edit.State == TemplateEditState.Building)
        {
            return null;
        }

        // Without draft errors and outside the Invalid state, the draft is shown as is and needs
        // no note.
        if (edit.DraftErrors.Count == 0 && edit.State != TemplateEditState.Invalid)
        {
            return null;
        }

        // Otherwise the view falls back to the committed result: the note names its ResultVersion,
        // or says there is no result.
        CadPartSetTemplateInstance? previous = edit.Committed;
        return previous == null
            ? SclT("Design.SplitCollar.View.Source.NoResult")
            : SclF("Design.SplitCollar.View.Source.LastValid", previous.ResultVersion);
    }

    private string SplitCollarModeNote(SplitCollarEvaluation? model)
    {
        string note;
        // The print note lists each slot's role, pose and size, and only for a drawable model; a
        // non-drawable model in print mode gets the plain print note.
        if (_sclViewMode == "print" && model is { Drawable: true })
        {
            IReadOnlyList<SplitCollarPrintSlot> layout = SplitCollarPrintLayout(model);
            string placement = string.Join(SclT("Design.SplitCollar.View.ClauseSep"), layout.Select(slot => SclF(
                "Design.SplitCollar.View.PrintMember", SplitCollarRoleName(slot.Role),
                SplitCollarViewPoseName(slot.PoseId), SplitCollarViewSize(slot.Size))));
            note = SclF("Design.SplitCollar.View.Note.print", placement);
        }
        else if (_sclViewMode == "path")
        {
            note = SclF("Design.SplitCollar.View.Note.path", _sclProgress);
        }
        else
        {
            // Other modes use their own note key, and unknown modes use the "whole" note.
            note = SclT("Design.SplitCollar.View.Note." + (SplitCollarViewModes.Contains(_sclViewMode) ? _sclViewMode : "whole"));
        }
        string? source = SplitCollarDisplaySourceNote();
        // A source note comes before the mode note, joined by the clause separator.
        return source == null ? note : source + SclT("Design.SplitCollar.View.ClauseSep") + note;
    }

    internal static string SplitCollarViewPoseName(string poseId) =>
        SclT(SplitCollarParameterResolver.ResourceKey("pose." + poseId));

    /// <summary>
    /// Needs at least three values and formats only the first three; anything shorter or null shows
    /// a dash.
    /// </summary>
    internal static string SplitCollarViewSize(IReadOnlyList<double>? size) => size is { Count: >= 3 }
        ? SclF("Design.SplitCollar.View.Size3", SplitCollarGeometryText.Fmt(size[0], 4),
            SplitCollarGeometryText.Fmt(size[1], 4), SplitCollarGeometryText.Fmt(size[2], 4)) : "—";

    /// <summary>Display owner of a part key: step (<c>path.</c>) and bearing piece
    /// (<c>bear.</c>) keys are their own owners; any other key is cut at its first dot,
    /// so all suffixes of one base act as a unit.</summary>
    internal static string SplitCollarOwnerKey(string key)
    {
        // For example "bear.3" and "path.2" stay as they are, while "collarBody.inner" becomes
        // "collarBody". A key with no dot, or with a dot at its start, is returned whole.
        if (key.StartsWith("bear.", StringComparison.Ordinal) || key.StartsWith("path.", StringComparison.Ordinal))
        {
            return key;
        }

        int cut = key.IndexOf('.');
        return cut <= 0 ? key : key[..cut];
    }

    /// <summary>How one part key exists and shifts in an observation mode. In whole every
    /// part but the timeline steps exists; apart hides steps and bearing pieces and moves
    /// the rest by their explode offset; the path hides bearing pieces, rolls the shared
    /// timeline out and stops at the caret — members released past it are removed, the
    /// one moving keeps its offset; other modes hide steps and bearing pieces. Keys are
    /// resolved to their owner first.</summary>
    internal static (bool Exists, Vector3 Shift) SplitCollarKeyPose(
        SplitCollarEvaluation model, string key, string mode, int progress)
    {
        string owner = SplitCollarOwnerKey(key);
        bool step = owner.StartsWith("path.", StringComparison.Ordinal);
        bool piece = owner.StartsWith("bear.", StringComparison.Ordinal);
        // In print, section and any other mode, both steps and bearing pieces are hidden and
        // nothing moves.
        switch (mode)
        {
            case "apart":
                if (step || piece)
                    return (false, Vector3.Zero);
                // The explode offset is looked up for the owner along the model's chain and
                // narrowed from double to float.
                CadVector3 offset = SplitCollarReferences.ExplodeOffset(model.Chain, owner);
                return (true, new Vector3((float)offset.X, (float)offset.Y, (float)offset.Z));
            case "path":
                return piece ? (false, Vector3.Zero) : SplitCollarPath(model, owner, step, progress);
            case "whole":
                return (!step, Vector3.Zero);
            default:
                return (!step && !piece, Vector3.Zero);
        }
    }

    private static (bool Exists, Vector3 Shift) SplitCollarPath(
        SplitCollarEvaluation model, string key, bool step, int progress)
    {
        // Step keys exist only when the path has at least one row; a step is never shifted.
        IReadOnlyList<SplitCollarPathRow> rows = SplitCollarPathRows(model);
        if (step)
            return (rows.Count > 0, Vector3.Zero);
        // The shaft never moves or disappears on the path, and with no rows every member stays in
        // place.
        if (rows.Count == 0 || key == "shaft")
            return (true, Vector3.Zero);

        SplitCollarTimelinePosition position = SplitCollarTimeline.At(rows, progress);
        // Any later step that is not Off and moves this key hides it at the current progress.
        // Steps before the caret have no effect, so their members stay in place.
        for (int later = position.StepIndex + 1; later < rows.Count; later++)
        {
            if (!rows[later].Off && SplitCollarStepMover(rows[later]) == key)
                return (false, Vector3.Zero);
        }

        SplitCollarPathRow? active = position.Row;
        // The member moved by the active, non-Off step is shifted by that step's offset at
        // StepProgress.
        if (active is { Off: false } && SplitCollarStepMover(active) == key)
        {
            CadVector3 offset = SplitCollarTimeline.Offset(active, position.StepProgress);
            return (true, new Vector3((float)offset.X, (float)offset.Y, (float)offset.Z));
        }

        return (true, Vector3.Zero);
    }

    internal static string SplitCollarStepMover(SplitCollarPathRow row) =>
        row.Key == "slide" ? "collarBody" : row.Key;

    internal static IReadOnlyList<SplitCollarPrintSlot> SplitCollarPrintLayout(SplitCollarEvaluation model)
    {
        // A non-drawable model returns an empty layout without touching the cache.
        if (!model.Drawable)
        {
            return [];
        }

        // The layout is computed once per evaluation through SplitCollarPrintCache and reused by
        // the note and the member matrices.
        return SplitCollarPrintCache.GetValue(model, static m =>
        {
            var parts = new List<(string Role, CadMeshData Mesh, SplitCollarOutputTransform Transform)>();
            foreach (string role in m.Members)
            {
                CadMeshData? mesh = m.Mesh(role);
                // A single member without mesh vertices, or without a supported print transform,
                // makes the whole layout empty rather than partial.
                if (mesh is not { Vertices.Length: > 0 })
                {
                    return [];
                }

                SplitCollarOutputTransform transform = SplitCollarOutput.Transform(
                    m.Spec, role, SplitCollarOutputMode.Print);
                if (!transform.Supported)
                {
                    return [];
                }

                parts.Add((role, mesh, transform));
            }

            if (parts.Count == 0)
            {
                return [];
            }

            SplitCollarPrintLayout layout = SplitCollarOutput.Layout(parts);
            // Half the total X extent is subtracted so the laid-out row is centred on X = 0; a
            // total of 120 shifts every slot and CenterX by -60.
            double half = layout.Total[0] / 2;
            var slots = new List<SplitCollarPrintSlot>();
            slots.AddRange(layout.Items.Select(item =>
            {
                IReadOnlyList<double> matrix = item.Transform.Matrix;
                // Indices 0, 3 and 6 form the first row, which is the transpose of reading the
                // nine values row by row. This matches the row-vector convention of
                // System.Numerics.
                var rotation = new Matrix4x4(
                    (float)matrix[0], (float)matrix[3], (float)matrix[6], 0,
                    (float)matrix[1], (float)matrix[4], (float)matrix[7], 0,
                    (float)matrix[2], (float)matrix[5], (float)matrix[8], 0,
                    0, 0, 0, 1);
                var shift = new Vector3((float)(item.Translation.X - half), (float)item.Translation.Y, (float)item.Translation.Z);
                return new SplitCollarPrintSlot(item.Role, item.Transform.PoseId, rotation, shift, item.Size, item.CenterX - half);
            }));
            // A read-only layout: it is cached and shared, so callers cannot edit it.
            return [.. slots];
        });
    }

    private static Vector3 SplitCollarPlacementOf(SplitCollarEvaluation model)
    {
        // The assembly origin from the generator, narrowed to float for Numerics matrices.
        CadVector3 o = SplitCollarGenerator.Placement(model).Origin;
        return new Vector3((float)o.X, (float)o.Y, (float)o.Z);
    }

    /// <summary>The mode's transform of one member relative to its assembly placement;
    /// null when the member is absent or not moved.</summary>
    internal static Matrix4x4? SplitCollarMemberMatrix(SplitCollarEvaluation model,
        string role, string mode, int progress)
    {
        // Returns null for a non-drawable model, a role with no solid, the 2D section view, and
        // whole mode, where nothing moves.
        if (!model.Drawable || model.Solid(role) == null || IsSplitCollar2DView(mode) || mode == "whole")
        {
            return null;
        }

        if (mode == "print")
        {
            // With row vectors the steps apply left to right: subtract the placement, rotate into
            // the print pose, then move into the slot.
            SplitCollarPrintSlot? slot = SplitCollarPrintLayout(model).FirstOrDefault(s => s.Role == role);
            return slot == null ? null
                : Matrix4x4.CreateTranslation(-SplitCollarPlacementOf(model)) * slot.Rotation
                    * Matrix4x4.CreateTranslation(slot.Shift);
        }

        (bool exists, Vector3 shift) = SplitCollarKeyPose(model, role, mode, progress);
        // No matrix is returned when the member is absent or unshifted; absent members are
        // reported separately by SplitCollarAbsentRoles.
        return exists && shift != Vector3.Zero ? Matrix4x4.CreateTranslation(shift) : null;
    }

    /// <summary>Roles removed by how far the timeline has rolled (empty in other modes).</summary>
    internal static IReadOnlySet<string> SplitCollarAbsentRoles(SplitCollarEvaluation model,
        string mode, int progress) => mode != "path" || !model.Drawable
            ? new HashSet<string>(StringComparer.Ordinal)
            : model.Members.Where(role => !SplitCollarKeyPose(model, role, mode, progress).Exists)
                .ToHashSet(StringComparer.Ordinal);

    /// <summary>How the selected part-set instance's outputs show under the current
    /// observation mode, as whole-object transforms keyed by the mesh object.
    /// Empty in whole/2D modes.</summary>
    internal Dictionary<Guid, Matrix4x4> SplitCollarObservationTransforms(CadDocument document)
    {
        var result = new Dictionary<Guid, Matrix4x4>();
        // Whole mode, the 2D view and a document without items all produce no transforms.
        if (_sclViewMode == "whole" || IsSplitCollar2DView(_sclViewMode) || document.Items == null)
        {
            return result;
        }

        CadPartSetTemplateInstance? instance = SplitCollarObservedInstance(document);
        if (instance == null || instance.TemplateId != "engineering-parts.split-collar")
        {
            return result;
        }

        SplitCollarEvaluation? model = SplitCollarDisplayedModel(instance);
        if (model == null)
        {
            // When no model is available yet, the instance is warmed and no transforms are
            // returned for now.
            WarmSplitCollar(instance);
            return result;
        }

        // A non-drawable model also produces no transforms, so outputs keep their normal
        // positions.
        if (!model.Drawable)
        {
            return result;
        }

        var placement = instance.Origin;
        foreach (CadPartSetTemplateOutput output in instance.Outputs)
        {
            Matrix4x4? relative = SplitCollarMemberMatrix(model, output.Role, _sclViewMode, _sclProgress);
            if (relative == null)
            {
                continue;
            }

            CadDesignItem? item = document.Items.FirstOrDefault(i => i.Id == output.ItemId);
            if (item == null)
            {
                continue;
            }

            // Maps the item's source frame into the document through its edit pose; an item whose
            // matrix cannot be inverted is skipped.
            Matrix4x4 embedding = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
            if (!Matrix4x4.Invert(embedding, out Matrix4x4 inverse))
            {
                continue;
            }

            // Read left to right: undo the embedding, move relative to the instance origin, apply
            // the member transform, move back, and re-embed.
            Matrix4x4 whole = inverse
                * Matrix4x4.CreateTranslation((float)-placement.X, (float)-placement.Y, (float)-placement.Z)
                * relative.Value
                * Matrix4x4.CreateTranslation((float)placement.X, (float)placement.Y, (float)placement.Z)
                * embedding;
            // Every object linked to the output item gets the same matrix, keyed by the object id.
            foreach (CadObject candidate in document.Objects.Where(x => x.ItemId == output.ItemId))
            {
                result[candidate.Id] = whole;
            }
        }

        return result;
    }
}
