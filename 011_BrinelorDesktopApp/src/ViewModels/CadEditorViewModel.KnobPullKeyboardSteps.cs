/*
 * Keyboard-driven knob-pull and lid template edits are carried by step objects that capture the
 * edit session, settings panel and queue generation, so that after every await the step can check
 * IsSuperseded and stop once a newer edit has replaced it. A knob-pull step first waits for its
 * prior commit and any unfinished earlier step. It then merges queued values, rebuilds if needed,
 * and only then clears its draft, ends a structural edit and releases its hold. The dimension
 * builder turns template coordinates into world-space viewport dimensions by applying the
 * placement pose, the own matrix and the world mapping, in that order. The remaining helpers build
 * status texts, style cards, side actions and ghosted preview meshes.
 */
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.KnobPull;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private sealed partial class KnobPullKeyboardStep
    {
        public TemplateEditSession<CadPartSetTemplateInstance> edit = null!;
        public CadEditorViewModel owner = null!;
        public TemplateSettingsViewModel vm = null!;
        /// <summary>
        /// Queue generation captured for this step; IsSuperseded compares it with the owner's
        /// current generation.
        /// </summary>
        public long generation;
        /// <summary>
        /// Set once dispatch reaches draft cleanup, so any later dispatch call returns true without
        /// repeating that work.
        /// </summary>
        public bool registered;
        public bool queued;
        public Task? priorCommit;
        public Task? earlier;
        public object token = null!;
        public string field = null!;
        public Dictionary<string, TemplateParameterValue> before = null!;
        public Dictionary<string, TemplateParameterValue>? values;
        public string draftField = null!;
        public bool structural;
        /// <summary>
        /// Step hold on the session, released as the last action of dispatch.
        /// </summary>
        public string hold = null!;

        /// <summary>
        /// A step is stale as soon as the owner switches to another edit session or panel, or bumps
        /// the queue generation.
        /// </summary>
        internal bool IsSuperseded() =>
            !ReferenceEquals(edit, owner._kplEdit) || !ReferenceEquals(vm, owner._kplPanel) || generation != owner._kplQueueGeneration;

        internal async Task<bool> DispatchKnobPullKeyboardEditAsync()
        {
            // A repeated dispatch is a no-op that reports success.
            if (registered) return true;
            if (queued)
            {
                // Normal follow-up queues are ordered here.
                if (priorCommit is not null)
                {
                    // The field is cleared before the await, so a reentrant dispatch cannot await
                    // the same commit a second time.
                    var draft = priorCommit; priorCommit = null; await draft;
                    if (IsSuperseded()) return false;
                }
                // An earlier step that has already completed is not awaited.
                if (earlier is not null && !earlier.IsCompleted)
                {
                    var prior = earlier; earlier = null; await prior;
                    if (IsSuperseded()) return false;
                }
                var final = owner.KnobPullValues();
                // When the token is not queued, start is -1 and the loop below applies every
                // queued step.
                var start = owner._kplQueuedSteps.FindIndex(s => ReferenceEquals(s.Item1, token));
                // Steps are applied from the newest back to this step's index, so this step's
                // values are written last and win. Example: this step at index 0 sets width 30 and
                // a later step at index 1 sets 40; q=1 writes 40, then q=0 writes 30.
                for (var q = owner._kplQueuedSteps.Count - 1; q >= Math.Max(start, 0); q--)
                    foreach (var (key, value) in owner._kplQueuedSteps[q].Item3) final[key] = value;
                // When this step is not in the queue and edits a single field, that field reverts
                // to its value from before the step.
                if (start < 0 && !IsKnobPullMultiField(field) && before.TryGetValue(field, out var priorValue)) final[field] = priorValue;
                // A multi-field step missing from the queue never rebuilds here; any other step
                // rebuilds only when the merged values need a prior commit.
                if ((start >= 0 || !IsKnobPullMultiField(field)) && NeedsKnobPullPriorCommit(edit, final))
                {
                    await owner.RebuildKnobPullAsync(final);
                    if (IsSuperseded()) return false;
                }
                // Records the values as they stand after the possible rebuild.
                values = owner.KnobPullValues();
            }
            // No await follows from here, so draft cleanup, ending the edit and releasing the hold
            // run as one uninterrupted sequence.
            registered = true;
            edit.ChangeDraft(draftField, (string?)null);
            edit.ResolveDraft(draftField);
            // Only structural steps close the edit; the owner also remembers whether the last step
            // was structural.
            if (structural) edit.EndEdit();
            owner._kplLastStepStructural = structural;
            edit.ReleaseStep(hold);
            return true;
        }

        /// <summary>
        /// Shows a notice offering only a keep choice, then still dispatches the step so its draft
        /// and hold get released, and then restores the field to its pre-step value. Always returns
        /// false; a false from dispatch also skips the restore.
        /// </summary>
        internal async Task<bool> CheckKnobPullBasisChangeAsync(KnobPullBasisChange change)
        {
            // A stale step skips the dialog but still goes on to dispatch.
            if (!IsSuperseded())
                await owner.AskKnobPullAsync(
                    owner.CadTexts["KnobPull.Basis.RejectTitle"], owner.KnobPullBasisText(change), "keep",
                    owner.CadTexts["KnobPull.Basis.Keep"], Array.Empty<(string, string, string)>(), null, true, null);
            if (!await DispatchKnobPullKeyboardEditAsync()) return false;
            if (!IsSuperseded()) await owner.RestoreKnobPullFieldAsync(field, before);
            return false;
        }
    }

    private sealed partial class LidKeyboardStep
    {
        public TemplateEditSession<CadPartSetTemplateInstance> edit = null!;
        public CadEditorViewModel owner = null!;
        public TemplateSettingsViewModel vm = null!;
        public long generation;
        public bool registered;
        public bool queued;
        public Task? priorCommit;
        public Task? earlier;
        public object token = null!;
        public string field = null!;
        public Dictionary<string, TemplateParameterValue> before = null!;
        public Dictionary<string, TemplateParameterValue>? values;
        public bool structural;
        public string hold = null!;

        /// <summary>
        /// Same staleness rule as the knob-pull step, checked against the lid session, lid panel
        /// and lid generation.
        /// </summary>
        internal bool IsSuperseded() =>
            !ReferenceEquals(edit, owner._lidEdit) || !ReferenceEquals(vm, owner._lidPanel) || generation != owner._lidQueueGeneration;

        /// <summary>
        /// A queued entry belongs to this step when its first element is this step's token,
        /// compared by reference.
        /// </summary>
        internal bool OwnsStep((object, string, TemplateParameterValue, TemplateParameterValue) step) =>
            ReferenceEquals(step.Item1, token);
    }

    /// <summary>
    /// Collects viewport dimensions for one placement; the caller sets the fields before any Add
    /// call.
    /// </summary>
    private sealed class KnobPullDimensionBuilder
    {
        public CadRigidPose placement;
        public Matrix4x4 own;
        public TemplateWorldMapping map;
        public bool scaled;
        public List<ViewportDimension> items = null!;
        public string section = null!;
        public string side = null!;

        /// <summary>
        /// Applies the rigid placement first, then the own matrix, then the world mapping.
        /// </summary>
        internal Vector3 WorldPoint(double x, double y, double z)
        {
            var placed = placement.Point(new CadVector3(x, y, z));
            var local = TransformPoint(placed.X, placed.Y, placed.Z, own);
            return map.Point(local.X, local.Y, local.Z);
        }

        internal void AddLinear(string id, string name, (double X, double Y, double Z) a, (double X, double Y, double Z) b,
            (double X, double Y, double Z) offset, double nominal)
        {
            var start = WorldPoint(a.X, a.Y, a.Z);
            var end = WorldPoint(b.X, b.Y, b.Z);
            // Dimensions shorter than 0.0001 world units are dropped.
            if (Vector3.Distance(start, end) < 0.0001) return;
            // The offset is added in template space and mapped like the endpoints, so the
            // direction follows the same rotation and scaling.
            var direction = WorldPoint(a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z) - start;
            // The label shows the measured world length; when scaled is set, the formatted nominal
            // value is appended, and the text wraps at 40 characters.
            var label = KnobPullWrapLabel(name + " " + KpMm(Vector3.Distance(start, end)) + " mm"
                + (scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", KpMm(nominal)) : ""), 40);
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end, direction, label, id));
        }

        /// <summary>
        /// Diameter dimensions carry a zero direction vector and use the caller's text, wrapped at
        /// 40 characters.
        /// </summary>
        internal void AddDiameter(string id, (double X, double Y, double Z) at, (double X, double Y, double Z) toward, string text) =>
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, WorldPoint(at.X, at.Y, at.Z),
                WorldPoint(toward.X, toward.Y, toward.Z), Vector3.Zero, KnobPullWrapLabel(text, 40), id));

        /// <summary>
        /// Applies only the own matrix; the placement pose is not used.
        /// </summary>
        internal Vector3 LocalPoint(CadMeshVertex v) => TransformPoint(v.Position.X, v.Position.Y, v.Position.Z, own);

        /// <summary>
        /// Points are taken as already local, so only the world mapping applies; unlike AddLinear,
        /// short dimensions are kept and the label is not wrapped.
        /// </summary>
        internal void AddLocalLinear(string id, string name, Vector3 a, Vector3 b, Vector3 offset)
        {
            var start = map.Point(a.X, a.Y, a.Z);
            var end = map.Point(b.X, b.Y, b.Z);
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end,
                map.Point(a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z) - start,
                name + " " + KpMm(Vector3.Distance(start, end)) + " mm", id));
        }

        /// <summary>
        /// A plane without a position matches either side.
        /// </summary>
        internal bool MatchesSectionSide(KnobPullSectionPlane p) => p.Id == section && (p.Position == null || p.Position == side);

        internal bool MatchesSection(KnobPullSectionPlane p) => p.Id == section;

        internal CadVector3 PlacedPoint(CadVector3 p) => placement.Point(p);

        internal Vector3 MappedPoint(CadVector3 p) => map.Point(p.X, p.Y, p.Z);
    }

    private string KnobPullStyleSwitchText(KnobPullStyleChange change, string to, string firstIssues) =>
        change.ResultValid
            ? CadTexts.Format("KnobPull.Host.StyleSwitched", KnobPullChoiceName("style", to))
            : CadTexts.Format("KnobPull.Host.StyleSwitchedDraft", KnobPullChoiceName("style", to), firstIssues);

    /// <summary>
    /// Returns a closure, so the text is rebuilt from the change each time it is shown.
    /// </summary>
    private Func<string> KnobPullBasisPresentation(KnobPullBasisChange change) => () => KnobPullBasisText(change);

    /// <summary>
    /// Compares against the panel field's contract value; a key missing from values makes the
    /// dictionary indexer throw.
    /// </summary>
    private bool IsKnobPullFieldChanged(Dictionary<string, TemplateParameterValue> values, string key) =>
        !object.Equals(values[key], _kplPanel!.Fields[key].Parameter.ToContractValue());

    private string KnobPullUpdatedText(bool displayWasApplied, int displayVersion) =>
        displayWasApplied ? CadTexts.Format("KnobPull.Host.Updated", displayVersion) : CadTexts["Template.Host.PreviewValid.KnobPull"];

    /// <summary>
    /// Chooses a print pose from the model and mesh, then converts its frame into the template
    /// frame.
    /// </summary>
    private static CadRigidPose KnobPullDisplayPlacement(KnobPullModel model, CadMeshData mesh) =>
        KnobPullGenerator.TemplateFrame(model, KnobPullPrintPose.Choose(model, KnobPullGenerator.ToUse(model, mesh)).Frame);

    /// <summary>
    /// Knob-pull generation and part-set block exceptions get their coded texts; any other
    /// exception falls back to the shared mesh-failure text.
    /// </summary>
    private string KnobPullFailureText(Exception ex) =>
        ex is KnobPullGenerationException kp ? TemplateGenerationText(kp.Code, kp.Message)
        : ex is PartSetBlockedException ps ? PartSetBlockText(ps.Message, ps.Code)
        : TemplateSharedText.ResolveFailure(ex, "Template.Host.MeshFailed.KnobPull");

    /// <summary>
    /// With wholeReason, the failure text is appended to the kept-version note; otherwise the
    /// panel's own issue status wraps that note.
    /// </summary>
    private string KnobPullKeptText(TemplateSettingsViewModel vm, int? keptVersion, bool wholeReason, Exception ex)
    {
        var kept = keptVersion is int v
            ? CadTexts.Format("Template.Host.KeptVersion", v)
            : CadTexts["Template.Host.NoNewPreview"];
        return wholeReason
            ? CadTexts.Format("Template.Host.KeptWithReason", kept, KnobPullFailureText(ex))
            : vm.GenerationIssueStatus(kept);
    }

    private static bool IsEditedPartSet(CadPartSetLocation location, TemplateEditSession<CadPartSetTemplateInstance> edit) =>
        location.Instance.InstanceId == edit.InstanceId;

    /// <summary>
    /// Matches on template id and on any output that points at the item.
    /// </summary>
    private static bool IsKnobPullPartSetFor(CadPartSetLocation location, Guid itemId) =>
        location.Instance.TemplateId == "home-hardware.furniture-knob-pull"
        && location.Instance.Outputs.Any(o => o.ItemId == itemId);

    /// <summary>
    /// The current side gets the soft style and every other side gets ghost.
    /// </summary>
    private DeskPlateAction KnobPullSideAction(KnobPullPosition p, KnobPullPosition current) =>
        new DeskPlateAction(CadTexts["KnobPull.Side." + p.Id], new RelayCommand(() => SetKnobPullSide(p.Id)),
            "Design.KnobPull.Pocket.Side." + p.Id, p.Id == current.Id ? "soft" : "ghost", "");

    /// <summary>
    /// Copies the values with ordinal keys, sets the style and lets the resolver sync derived
    /// parameters, leaving the input dictionary unchanged.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> KnobPullStyleDraft(
        Dictionary<string, TemplateParameterValue> values, string style) =>
        KnobPullParameterResolver.SyncDerived(new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal)
        {
            ["style"] = new TemplateEnumValue(style)
        });

    private TemplateSettingsGraphicOption KnobPullStyleOption(TemplateSettingsFieldViewModel field,
        Dictionary<string, Dictionary<string, TemplateParameterValue>> drafts, string style)
    {
        var model = KnobPullParameterResolver.TryCached(drafts[style]);
        // With no model the card has no outline yet still counts as drawable; only a resolved
        // model with an empty outline uses the not-drawable description.
        var outline = model is null ? Array.Empty<CadVector2[]>() : KnobPullCoverGeometry.Outline(model);
        var drawable = model is null || outline.Length != 0;
        var usage = KnobPullTemplateDefinition.StyleUsage(style) == "pull" ? "KnobPull.StyleCard.Usage.pull" : "KnobPull.StyleCard.Usage.knob";
        // Description is computed once here, while DescriptionPresentation keeps the function so
        // the text can be recomputed later.
        Func<string> description = () => CadTexts.Format(
            drawable ? "KnobPull.StyleCard.Description" : "KnobPull.StyleCard.DescriptionNotDrawable", CadTexts[usage]);
        // Falls back to the raw style value when no display choice matches; a thumbnail is built
        // only for a non-empty outline.
        return new TemplateSettingsGraphicOption(style,
            field.Parameter.DisplayChoices.FirstOrDefault(c => c.Value == style)?.DisplayName ?? style,
            outline.Length != 0 ? NameplatePatternLibrary.Thumbnail(new TemplateVectorRegion(style, 1, outline, "")) : null,
            field.AutomationId + "." + style)
        {
            IsSolid = true,
            IsWide = field.IsWideChoice,
            DescriptionPresentation = description,
            Description = description()
        };
    }

    private static bool BelongsToOutput(CadObject x, CadPartSetTemplateOutput output) => x.ItemId == output.ItemId;

    /// <summary>
    /// Meshes of the listed objects become 0.4 opaque and take a grey colour only when they have
    /// none.
    /// </summary>
    private static WorkspaceRenderMesh GhostOutputMesh(WorkspaceRenderMesh m, HashSet<Guid> objects) =>
        !objects.Contains(m.ObjectId) ? m : m with { Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" };

    /// <summary>
    /// Preview triangles get the same ghosting, selected by object index instead of object id.
    /// </summary>
    private static WorkspacePreviewTriangle GhostOutputTriangle(WorkspacePreviewTriangle t, HashSet<int> indices) =>
        !indices.Contains(t.ObjectIndex) ? t : t with { Opacity = 0.4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" };
}
