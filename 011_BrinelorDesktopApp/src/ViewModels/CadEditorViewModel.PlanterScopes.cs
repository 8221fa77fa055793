/*
 * Holds the captured state and small helpers that CadEditorViewModel's plant-clip and planter
 * workflows pass around as delegates. Each scope is filled through its public fields by the
 * caller. Most scopes read the owner's texts and planter state through `owner` rather than keeping
 * their own copies. The step-commit scope is the one with strict ordering: it awaits earlier
 * commits and rechecks staleness after each await. It then replays queued step values, rebuilds if
 * needed, and only after that resolves the draft and releases its hold. The dimension scope maps
 * template-space points through the placement pose, an optional member matrix and the world
 * mapping before it adds viewport dimensions.
 */
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;
using TorviNia.Geometry.Templates.PlantClip;
using PlanterE = TorviNia.Core.Templates.PlanterParameterResolver;
using PlanterTemplate = TorviNia.Core.Templates.PlanterTemplateDefinition;
using PlantClipTemplate = TorviNia.Core.Templates.PlantClipTemplateDefinition;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private sealed partial class PlantClipStyleCardScope
    {
        /// <summary>
        /// Parameter drafts keyed by style. Card indexes this with the style it is given, so every
        /// style asked for must have an entry or the indexer throws.
        /// </summary>
        public Dictionary<string, Dictionary<string, TemplateParameterValue>> drafts = null!;
        public PlantClipDevice? device;
        public CadEditorViewModel owner = null!;
        public TemplateSettingsFieldViewModel field = null!;

        internal TemplateSettingsGraphicOption Card(string style)
        {
            // Evaluation reuses the evaluator's cache for this draft and device. A null model
            // means nothing was evaluated, and no outline or thumbnail is produced.
            var model = PlantClipEvaluator.TryCached(drafts[style], device, null);
            var outline = model is null ? Array.Empty<CadVector2[]>() : PlantClipCoverGeometry.Outline(model);
            // A style counts as not drawable only when a model was evaluated but its outline is
            // empty. A null model still gets the normal description.
            var drawable = model is null || outline.Length != 0;
            var usage = "PlantClip.StyleCard.Usage." + PlantClipTemplate.StyleUsage(style);
            // Describe is handed over as the presentation delegate and is also called once so
            // Description starts with its current text.
            string Describe() => owner.CadTexts.Format(drawable ? "PlantClip.StyleCard.Description"
                : "PlantClip.StyleCard.DescriptionNotDrawable", owner.CadTexts[usage]);
            // The display name falls back to the raw style value when no display choice matches.
            // The automation id is the field's id followed by "." and the style.
            return new TemplateSettingsGraphicOption(style,
                field.Parameter.DisplayChoices.FirstOrDefault(c => c.Value == style)?.DisplayName ?? style,
                outline.Length != 0 ? NameplatePatternLibrary.Thumbnail(new TemplateVectorRegion(style, 1, outline, "")) : null,
                field.AutomationId + "." + style)
            {
                IsSolid = true,
                IsWide = field.IsWideChoice,
                DescriptionPresentation = Describe,
                Description = Describe()
            };
        }
    }

    /// <summary>
    /// Predicates that match design items and CAD objects to one template output by its ItemId.
    /// </summary>
    private sealed class TemplateOutputItemScope
    {
        public CadPartSetTemplateOutput output;

        internal bool IsItem(CadDesignItem i) => i.Id == output.ItemId;

        internal bool IsObject(CadObject x) => x.ItemId == output.ItemId;
    }

    /// <summary>
    /// Filters and restyles workspace content. `hidden` holds ids to remove from view. `all` and
    /// `indices` select objects to ghost, by id and by snapshot index.
    /// </summary>
    private sealed class HiddenObjectsScope
    {
        public HashSet<Guid> hidden;
        public ModelWorkspaceSnapshot snapshot;
        public HashSet<Guid> all;
        public HashSet<int> indices;

        internal ModelWorkspaceObject Hide(ModelWorkspaceObject x)
            => hidden.Contains(x.Id) ? x with { IsVisible = false } : x;

        /// <summary>
        /// A triangle whose ObjectIndex falls outside snapshot.Objects, such as -1, stays visible
        /// because it cannot be matched to a hidden object.
        /// </summary>
        internal bool IsVisibleTriangle(WorkspacePreviewTriangle x)
            => x.ObjectIndex < 0 || x.ObjectIndex >= snapshot.Objects.Count || !hidden.Contains(snapshot.Objects[x.ObjectIndex].Id);

        internal bool IsVisibleMesh(WorkspaceRenderMesh x) => !hidden.Contains(x.ObjectId);

        /// <summary>
        /// Only the first element of the pair, the object id, decides ghosting.
        /// </summary>
        internal bool IsGhosted((Guid, int) p) => all.Contains(p.Item1);

        /// <summary>
        /// Ghosting sets opacity to 0.4 and fills in a grey base colour only when the mesh has
        /// none, so an existing colour is kept.
        /// </summary>
        internal WorkspaceRenderMesh Ghost(WorkspaceRenderMesh m)
            => all.Contains(m.ObjectId) ? m with { Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" } : m;

        internal WorkspacePreviewTriangle Ghost(WorkspacePreviewTriangle t)
            => indices.Contains(t.ObjectIndex) ? t with { Opacity = 0.4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" } : t;
    }

    /// <summary>
    /// State for finishing one queued planter settings step. `token` identifies this step in the
    /// owner's _plnQueuedSteps. `generation` is the queue generation captured when the step was
    /// made. `hold` is released on the edit session at the end.
    /// </summary>
    private sealed class PlanterStepCommit
    {
        public TemplateEditSession<CadPartSetTemplateInstance> edit;
        public CadEditorViewModel owner;
        public TemplateSettingsViewModel vm;
        public long generation;
        public bool registered;
        public bool queued;
        public Task? priorCommit;
        public Task? earlier;
        public object token;
        public string field;
        public Dictionary<string, TemplateParameterValue> before;
        public Dictionary<string, TemplateParameterValue> values;
        public string draftField;
        public bool structural;
        public string hold;

        /// <summary>
        /// The commit is stale once the owner's edit session, panel or queue generation no longer
        /// match the ones it captured. Every await in CommitAsync is followed by this check.
        /// </summary>
        internal bool IsStale()
            => !ReferenceEquals(edit, owner._plnEdit) || !ReferenceEquals(vm, owner._plnPanel) || generation != owner._plnQueueGeneration;

        internal async Task<bool> CommitAsync()
        {
            // `registered` makes the commit idempotent: a second call returns true without
            // touching the session again.
            if (registered)
                return true;
            if (queued)
            {
                // The prior task is cleared before awaiting so a re-entrant call does not wait on
                // it twice. A stale result after the wait abandons the commit with false.
                if (priorCommit is not null)
                {
                    var prior = priorCommit;
                    priorCommit = null;
                    await prior;
                    if (IsStale())
                        return false;
                }
                // An earlier task that has already completed is skipped without awaiting.
                if (earlier is not null && !earlier.IsCompleted)
                {
                    var pending = earlier;
                    earlier = null;
                    await pending;
                    if (IsStale())
                        return false;
                }
                // Starts from the owner's current values and overlays queued step values from the
                // last entry down to this step. Lower entries are written last, so with a queue
                // [A, own, C] C is applied, then own, and own wins on shared keys. If this step is
                // missing, index is -1 and every entry is replayed.
                var current = owner.PlanterValues();
                var index = owner._plnQueuedSteps.FindIndex(IsOwnStep);
                for (var j = owner._plnQueuedSteps.Count - 1; j >= Math.Max(index, 0); j--)
                    foreach (var (key, value) in owner._plnQueuedSteps[j].Item3)
                        current[key] = value;
                // When this step has left the queue and its field is a single-value field, the
                // field goes back to its value from before the step.
                if (index < 0 && !IsPlanterMultiField(field) && before.TryGetValue(field, out var restored))
                    current[field] = restored;
                // Rebuilds only when the owner reports the session needs it for these values. The
                // rebuild is skipped when this step is gone from the queue and its field is a
                // multi-field one.
                if (!(index < 0 && IsPlanterMultiField(field)) && owner.NeedsPlanterPriorCommit(edit, current))
                {
                    await owner.RebuildPlanterAsync(current, null);
                    if (IsStale())
                        return false;
                }
                // Values are read again so they reflect any rebuild that just ran.
                values = owner.PlanterValues();
            }
            // Marks the commit done before changing the session. The draft is then cleared and
            // resolved, the edit is closed for structural steps, and the hold is released last.
            registered = true;
            edit.ChangeDraft(draftField, null);
            edit.ResolveDraft(draftField);
            if (structural)
                edit.EndEdit();
            owner._plnLastStepStructural = structural;
            edit.ReleaseStep(hold);
            return true;
        }

        internal bool IsOwnStep((object, string, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>) step)
            => step.Item1 == token;

        /// <summary>
        /// Copies the committed values with ordinal keys and puts back the field's previous value
        /// when one was recorded.
        /// </summary>
        internal Dictionary<string, TemplateParameterValue> ValuesWithFieldRestored()
        {
            var result = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            if (before.TryGetValue(field, out var old))
                result[field] = old;
            return result;
        }

        /// <summary>
        /// False when the field is absent from either the before or the after values.
        /// </summary>
        internal bool FieldChanged()
            => before.TryGetValue(field, out var old) && values.TryGetValue(field, out var now) && !Equals(old, now);

        internal DeskPlateLine StyleChangeLine(string line, int i)
            => new(owner.CadTexts["Planter.StyleChange.Line"], PlanterArgumentText(line), "Design.Planter.StyleChange.Line." + i);

        internal string StyleSwitchedText(string to)
            => owner.CadTexts.Format("Planter.Host.StyleSwitched", PlanterChoiceName("style", to));

        /// <summary>
        /// Only the first two problems of the style switch are listed, joined with the clause
        /// separator.
        /// </summary>
        internal string StyleSwitchedDraftText(string to, PlanterStyleSwitch plan)
            => owner.CadTexts.Format("Planter.Host.StyleSwitchedDraft", PlanterChoiceName("style", to),
                string.Join(owner.CadTexts["Planter.Arg.ClauseSeparator"], plan.Problems.Take(2).Select(PlanterArgumentText)));

        internal string ClauseText(IReadOnlyList<string> lines)
            => string.Join(owner.CadTexts["Planter.Arg.ClauseSeparator"], lines.Select(PlanterArgumentText));
    }

    /// <summary>
    /// Carries the values, device and cancellation token of one planter rebuild, so evaluation and
    /// generation share the same token.
    /// </summary>
    private sealed class PlanterRebuildScope
    {
        public Dictionary<string, TemplateParameterValue> values;
        public PlanterDevice device;
        public CancellationToken token;
        public CadEditorViewModel owner;
        public TemplateSettingsViewModel vm;

        internal PlanterModel Evaluate() => PlanterEvaluator.EvaluateCached(values, device, token);

        internal CadRigidPose PrintFrame(KeyValuePair<string, CadMeshData> p)
            => PlanterGenerator.PrintFrame(PlanterE.E(values, PlanterTemplate.PoseParameter(p.Key)));

        /// <summary>
        /// Roles without a stored id get a fresh Guid on every call. Nothing is stored here.
        /// </summary>
        internal Guid ItemId(string role) => owner._plnItemIds.TryGetValue(role, out var id) ? id : Guid.NewGuid();

        internal string DraftAwaitingText() => owner.CadTexts["Planter.Identity.DraftAwaiting"];

        internal IReadOnlyDictionary<string, CadMeshData> BuildDiagnostic(PlanterModel model)
            => PlanterGenerator.BuildDiagnostic(model, token);

        /// <summary>
        /// A single-member planter uses the plain planter name. With more roles the role's name for
        /// the model's style is appended after " · ".
        /// </summary>
        internal string MemberName(string role, IReadOnlyList<string> roles, PlanterModel model)
            => roles.Count == 1 ? owner._plnName : owner._plnName + " · " + PlanterRoleName(role, model.Style);

        internal CadPartSetTemplateInstance Generate(PlanterGenerationRequest request) => PlanterGenerator.Generate(request, token);

        internal string UpdatedText(bool displayWasApplied, int displayVersion)
            => displayWasApplied ? owner.CadTexts.Format("Planter.Host.Updated", displayVersion)
                : owner.CadTexts["Template.Host.PreviewValid.Planter"];

        /// <summary>
        /// Known generation and block exceptions get their own texts. Any other exception goes to
        /// the shared failure resolver with the planter mesh-failure key.
        /// </summary>
        internal string FailureText(Exception exception) => exception switch
        {
            PlanterGenerationException planter => owner.TemplateGenerationText(planter.Code, planter.Message),
            PartSetBlockedException blocked => PartSetBlockText(blocked.Message, blocked.Code),
            _ => TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.Planter")
        };

        /// <summary>
        /// Reports which version was kept, or that there is no new preview. A whole-reason message
        /// appends the failure text, and otherwise the panel's issue status wraps it.
        /// </summary>
        internal string KeptText(int? keptVersion, bool wholeReason, Exception exception)
        {
            var kept = keptVersion is { } version
                ? owner.CadTexts.Format("Template.Host.KeptVersion", version)
                : owner.CadTexts["Template.Host.NoNewPreview"];
            return wholeReason
                ? owner.CadTexts.Format("Template.Host.KeptWithReason", kept, FailureText(exception))
                : vm.GenerationIssueStatus(kept);
        }
    }

    /// <summary>
    /// Predicates that match locations, outputs and items to the edited instance and one item id.
    /// </summary>
    private sealed class PartSetItemScope
    {
        public TemplateEditSession<CadPartSetTemplateInstance> edit;
        public Guid itemId;

        internal bool IsEditedInstance(CadPartSetLocation x) => x.Instance.InstanceId == edit.InstanceId;

        internal bool IsItemOutput(CadPartSetTemplateOutput o) => o.ItemId == itemId;

        internal bool IsItem(CadDesignItem i) => i.Id == itemId;
    }

    /// <summary>
    /// Collects viewport dimensions for a planter. `placement` and `map` take template coordinates
    /// to world space, and `ownTray` is the default member frame.
    /// </summary>
    private sealed class PlanterDimensionScope
    {
        public CadPartSetTemplateInstance instance;
        public IReadOnlyDictionary<string, CadMeshData>? draftMeshes;
        public IReadOnlyDictionary<string, CadRigidPose>? draftFrames;
        public PlanterModel model;
        public string viewMode;
        public int progress;
        public CadRigidPose placement;
        public TemplateWorldMapping map;
        public Matrix4x4 ownTray;
        public bool scaled;
        public List<ViewportDimension> items;

        /// <summary>
        /// Returns identity when the role has no output. The draft mesh and print frame replace the
        /// output's only when the role has a draft mesh and draftFrames is set, and draftFrames
        /// must then hold the role.
        /// </summary>
        internal Matrix4x4 MemberMatrix(string role)
        {
            var output = instance.Output(role);
            if (output is null)
                return Matrix4x4.Identity;
            var shown = draftMeshes is null || !draftMeshes.TryGetValue(role, out var mesh) || draftFrames is null
                ? output
                : output with { Mesh = mesh, PrintFrame = draftFrames[role] };
            return PlanterMemberMatrix(shown, model, viewMode, progress) ?? Matrix4x4.Identity;
        }

        /// <summary>
        /// Applies the placement pose, then the member matrix, then the world mapping, in that
        /// order.
        /// </summary>
        internal Vector3 MemberWorldPoint(double x, double y, double z, Matrix4x4 own)
        {
            var placed = placement.Point(new CadVector3(x, y, z));
            var local = TransformPoint(placed.X, placed.Y, placed.Z, own);
            return map.Point(local.X, local.Y, local.Z);
        }

        /// <summary>
        /// The same mapping as MemberWorldPoint but without a member matrix.
        /// </summary>
        internal Vector3 WorldPoint(double x, double y, double z)
        {
            var placed = placement.Point(new CadVector3(x, y, z));
            return map.Point(placed.X, placed.Y, placed.Z);
        }

        /// <summary>
        /// Dimensions shorter than 0.0001 in world units are dropped. The offset direction is
        /// measured from start to the offset point mapped through the same frame. The label shows
        /// the measured length, and scaled views add the nominal value.
        /// </summary>
        internal void AddLinear(string id, string name, (double X, double Y, double Z) a, (double X, double Y, double Z) b,
            (double X, double Y, double Z) offset, double nominal, Matrix4x4? own = null)
        {
            var frame = own ?? ownTray;
            var start = MemberWorldPoint(a.X, a.Y, a.Z, frame);
            var end = MemberWorldPoint(b.X, b.Y, b.Z, frame);
            if (Vector3.Distance(start, end) < 0.0001)
                return;
            var direction = MemberWorldPoint(a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z, frame) - start;
            var label = PlanterWrapLabel(name + " " + PnMm(Vector3.Distance(start, end)) + " mm"
                + (scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", PnMm(nominal)) : ""));
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end, direction, label, id));
        }

        /// <summary>
        /// Diameter dimensions carry a zero offset direction.
        /// </summary>
        internal void AddDiameter(string id, (double X, double Y, double Z) at, (double X, double Y, double Z) toward, string text,
            Matrix4x4? own = null)
        {
            var frame = own ?? ownTray;
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, MemberWorldPoint(at.X, at.Y, at.Z, frame),
                MemberWorldPoint(toward.X, toward.Y, toward.Z, frame), Vector3.Zero, PlanterWrapLabel(text), id));
        }

        internal Vector3 WorldPoint(CadVector3 p) => WorldPoint(p.X, p.Y, p.Z);

        internal Vector3 MemberVertex(CadMeshVertex v, Matrix4x4 own)
            => TransformPoint(v.Position.X, v.Position.Y, v.Position.Z, own);

        /// <summary>
        /// Points here are already in member space, so only the world mapping is applied. The id is
        /// suffixed with the output role so several outputs can share one base id.
        /// </summary>
        internal void AddMemberLinear(string role, string id, string name, Vector3 a, Vector3 b, Vector3 offset, string outputRole)
        {
            var start = map.Point(a.X, a.Y, a.Z);
            var end = map.Point(b.X, b.Y, b.Z);
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end,
                map.Point(a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z) - start,
                $"{role} {name} {PnMm(Vector3.Distance(start, end))} mm", id + "." + outputRole));
        }
    }

    private sealed partial class PlanterIdentityConfirmScope
    {
        /// <summary>
        /// Compares a pending or current identity with the committed planter instance to build the
        /// confirmation text.
        /// </summary>
        public IReadOnlyDictionary<string, TemplateParameterValue>? draft;
        public PlanterIdentityState identity;
        public CadPartSetTemplateInstance? newResult;
        public CadPartSetTemplateInstance committed;
        public CadEditorViewModel owner;
        public string style;

        /// <summary>
        /// The fingerprint comes from the new result while a draft exists, and otherwise from the
        /// current identity state. Revision is null when the committed instance has no output for
        /// the role. A member counts as changed whenever either fingerprint side is missing or the
        /// two differ.
        /// </summary>
        internal (int? Revision, bool Changed) MemberChange(string role)
        {
            var fingerprint = draft is not null
                ? newResult?.Output(role)?.GeometryFingerprint
                : identity.Current?.GetValueOrDefault(role);
            var output = committed.Output(role);
            return (output?.Revision ?? (output is null ? null : (int?)1),
                fingerprint is null || output is null || fingerprint != output.GeometryFingerprint);
        }

        /// <summary>
        /// Parameters under "id." are ignored, and so are keys the committed instance lacks, so
        /// only edited existing parameters count.
        /// </summary>
        internal bool IsChangedParameter(KeyValuePair<string, TemplateParameterValue> p)
            => !p.Key.StartsWith("id.", StringComparison.Ordinal)
                && committed.Parameters.TryGetValue(p.Key, out var old) && !Equals(old, p.Value);

        internal string FieldLabel(KeyValuePair<string, TemplateParameterValue> p) => owner.PlanterFieldLabel(p.Key);

        /// <summary>
        /// Item3 chooses between the identity and the version message. Item1 and Item2 are the two
        /// numbers that get formatted in.
        /// </summary>
        internal string MemberConfirmation(KeyValuePair<string, (int, int, bool)> p)
            => owner.CadTexts.Format(p.Value.Item3 ? "Planter.Identity.Confirm.MemberIdentity" : "Planter.Identity.Confirm.MemberVersion",
                PlanterRoleName(p.Key, style), p.Value.Item1, p.Value.Item2);
    }
}
