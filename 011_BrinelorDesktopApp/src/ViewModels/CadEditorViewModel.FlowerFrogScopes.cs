/*
 * Nested helper classes that hold state for the flower-frog template editor and assembly lookups,
 * mostly as public fields that callers set before use. Their small methods act as LINQ predicates
 * or build localized text through the host's CadTexts. Several reach the host view model directly
 * or through a FlowerFrogCommitScope or FlowerFrogRebuildScope and read its _ffg fields at call
 * time, so their results follow current host state rather than a snapshot. ApplyAsync finishes a
 * queued edit step: it waits for earlier work, rebuilds when needed, then resolves the draft and
 * releases the step hold.
 */
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.FlowerFrog;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private sealed partial class FlowerFrogCommitScope
    {
        /// <summary>
        /// Returns false when the scope becomes stale during any await; otherwise it returns true
        /// once the step is registered.
        /// </summary>
        internal async Task<bool> ApplyAsync()
        {
            // Because registered is set below, a repeat call returns true at once and does not
            // resolve the draft or release the hold a second time.
            if (registered) return true;
            if (queued)
            {
                // The field is cleared before the await so a reentrant call does not await the
                // same commit again; IsStale is checked after each await because the host may have
                // moved on.
                if (priorCommit != null)
                {
                    var commit = priorCommit;
                    priorCommit = null;
                    await commit;
                    if (IsStale()) return false;
                }
                // A task that has already completed is skipped, so no await happens.
                if (earlier is { IsCompleted: false })
                {
                    var pending = earlier;
                    earlier = null;
                    await pending;
                    if (IsStale()) return false;
                }
                // Queued steps are applied from newest to this step, so older entries overwrite
                // newer ones; with [A x=1, B x=2] and this token at A (step 0), x ends as 1.
                var latest = host.FlowerFrogValues();
                // FindIndex gives -1 when this token is not queued, and Math.Max then lets the
                // loop cover every queued step.
                var step = host._ffgQueuedSteps.FindIndex(item => item.Item1 == token);
                for (var index = host._ffgQueuedSteps.Count - 1; index >= Math.Max(step, 0); index--)
                    foreach (var (name, value) in host._ffgQueuedSteps[index].Item3) latest[name] = value;
                // For a token that is not queued and a single-value field, the field is set back
                // to its value from before, if that has one.
                if (step < 0 && !IsFlowerFrogMultiField(@field) &&
                    before.TryGetValue(@field, out var fence))
                    latest[@field] = fence;
                // The rebuild happens only if the helper reports that a prior commit is needed,
                // and only when the step is queued or the field is single-valued.
                if ((step >= 0 || !IsFlowerFrogMultiField(@field)) &&
                    host.NeedsFlowerFrogPriorCommit(edit, latest))
                {
                    await host.RebuildFlowerFrogAsync(latest, null);
                    if (IsStale()) return false;
                }
                // Re-read after any rebuild so that values matches what the host now holds.
                values = host.FlowerFrogValues();
            }

            // The draft field is cleared and resolved, structural steps close the edit, and the
            // structural flag is stored on the host before the hold is released.
            registered = true;
            edit.ChangeDraft(draftField, null);
            edit.ResolveDraft(draftField);
            if (structural) edit.EndEdit();
            host._ffgLastStepStructural = structural;
            edit.ReleaseStep(hold);
            return true;
        }
    }

    /// <summary>
    /// StatusText picks the lost-reference message when plan.ReferenceLost is set, and DraftText
    /// lists at most the first two plan problems.
    /// </summary>
    private sealed class FlowerFrogStyleSwitchScope
    {
        public FlowerFrogStyleSwitch plan;
        public string from;
        public string to;
        public FlowerFrogCommitScope step;

        internal string StatusText() => step.host.CadTexts.Format(
            plan.ReferenceLost ? "FlowerFrog.Host.StyleSwitchedRefLost" : "FlowerFrog.Host.StyleSwitched",
            CadEditorViewModel.FlowerFrogStyleName(from), CadEditorViewModel.FlowerFrogStyleName(to));
        internal string DraftText() => step.host.CadTexts.Format("FlowerFrog.Host.StyleSwitchedDraft",
            CadEditorViewModel.FlowerFrogStyleName(to),
            string.Join(step.host.CadTexts["FlowerFrog.Arg.ClauseSeparator"],
                plan.Problems.Take(2).Select(CadEditorViewModel.FlowerFrogArgumentText)));
    }

    /// <summary>
    /// JoinedText passes each line through FlowerFrogArgumentText and joins the results with the
    /// localized clause separator; an empty list gives an empty string.
    /// </summary>
    private sealed class FlowerFrogLinesScope
    {
        public List<string> lines;
        public FlowerFrogCommitScope step;

        internal string JoinedText() => string.Join(step.host.CadTexts["FlowerFrog.Arg.ClauseSeparator"],
            lines.Select(CadEditorViewModel.FlowerFrogArgumentText));
    }

    private sealed class FlowerFrogHoleScope
    {
        public FlowerFrogHole? hole;
        public string key;
        public FlowerFrogCommitScope step;

        /// <summary>
        /// When no hole object is present, the target is described from key alone.
        /// </summary>
        internal string TargetText() => step.host.CadTexts.Format("FlowerFrog.Host.TargetHole",
            hole == null
                ? CadEditorViewModel.FlowerFrogArgumentText(FlowerFrogHoles.KeyDescription(key))
                : CadEditorViewModel.FlowerFrogArgumentText(FlowerFrogHoles.OptionText(hole)));
    }

    /// <summary>
    /// Snapshot of the edit session, panel and values taken when a suggestion is requested, used
    /// later to tell whether the suggestion still applies.
    /// </summary>
    private sealed class FlowerFrogSuggestionScope
    {
        public TemplateEditSession<CadPartSetTemplateInstance> edit;
        public CadEditorViewModel host;
        public TemplateSettingsViewModel vm;
        public Dictionary<string, TemplateParameterValue> before;
        public FlowerFrogDevice device;
        public FlowerFrogSuggestion plan;

        /// <summary>
        /// True only if the host still holds the very same edit and panel objects, has no pending
        /// input and its values still equal the before snapshot.
        /// </summary>
        internal bool IsCurrent() =>
            ReferenceEquals(edit, host._ffgEdit) &&
            ReferenceEquals(vm, host._ffgPanel) &&
            host.FlowerFrogPendingInput(edit) == null &&
            FlowerFrogSameValues(host.FlowerFrogValues(), before);

        /// <summary>
        /// Works from the before snapshot, not from live host values.
        /// </summary>
        internal FlowerFrogSuggestion Suggest() =>
            FlowerFrogFixes.Suggest(before, device, default);

        internal string StaleText() => host.CadTexts["FlowerFrog.Suggest.Stale"];

        /// <summary>
        /// The index is appended to the id, so the lines of one suggestion get distinct ids such as
        /// "Design.FlowerFrog.Suggest.Line.0".
        /// </summary>
        internal DeskPlateLine Line(string line, int index) =>
            new(host.CadTexts["FlowerFrog.Suggest.Line"], FlowerFrogArgumentText(line),
                "Design.FlowerFrog.Suggest.Line." + index);

        internal string StaleNotice() => host.CadTexts["FlowerFrog.Suggest.Stale"];

        internal string JoinedText() => string.Join(host.CadTexts["FlowerFrog.Arg.ClauseSeparator"],
            plan.Lines.Select(FlowerFrogArgumentText));
    }

    private sealed class AssemblyIdsScope
    {
        public IReadOnlySet<Guid> ids;
        public CadEditorViewModel host;

        /// <summary>
        /// Matches a definition if at least one of its output ids is in the set.
        /// </summary>
        internal bool OwnsOutput(CadPartDefinition x) =>
            x.OutputIds.Any(ids.Contains);
        internal bool IsSource(AssemblySourceChoice x) => ids.Contains(x.Id);
    }

    private sealed class AssemblyDefinitionScope
    {
        public CadPartDefinition definition;
        public AssemblyIdsScope scope;

        /// <summary>
        /// Single throws unless exactly one occurrence uses this definition.
        /// </summary>
        internal bool IsOccurrence(AssemblyPartChoice x) =>
            x.Id == scope.host._session.Document.Assembly.Occurrences
                .Single(p => p.DefinitionId == definition.Id).Id;
    }

    private sealed class FlowerFrogRebuildScope
    {
        public Dictionary<string, TemplateParameterValue> values;
        public FlowerFrogDevice device;
        public CancellationToken token;
        public CadEditorViewModel host;
        public TemplateSettingsViewModel vm;

        /// <summary>
        /// Uses the cached evaluator with the scope's device and token.
        /// </summary>
        internal FlowerFrogModel Evaluate() =>
            FlowerFrogEvaluator.EvaluateCached(values, device, null, token);

        /// <summary>
        /// The frame comes only from the "o.pose" and "o.rot" values, so it is the same for every
        /// member passed in.
        /// </summary>
        internal CadRigidPose PrintFrame(KeyValuePair<string, CadMeshData> member) =>
            FlowerFrogGenerator.PrintFrame(
                FlowerFrogParameterResolver.E(values, "o.pose"),
                FlowerFrogParameterResolver.N(values, "o.rot"));

        /// <summary>
        /// Reuses the id remembered for the role so rebuilt items keep their identity; otherwise a
        /// fresh Guid is made, and it is not stored here.
        /// </summary>
        internal Guid ItemId(string role) =>
            host._ffgItemIds.TryGetValue(role, out var remembered) ? remembered : Guid.NewGuid();

        internal string DraftAwaiting() => host.CadTexts["FlowerFrog.Identity.DraftAwaiting"];
    }

    private sealed class FlowerFrogPreviewScope
    {
        public FlowerFrogModel model;
        public IReadOnlyList<string> roles;
        public FlowerFrogGenerationRequest request;
        public bool displayWasApplied;
        public int displayVersion;
        public FlowerFrogRebuildScope rebuild;

        internal IReadOnlyDictionary<string, CadMeshData> Diagnostic() =>
            FlowerFrogGenerator.BuildDiagnostic(model, rebuild.token);

        /// <summary>
        /// A single-role model uses the bare _ffgName; otherwise the localized role name is added
        /// after a middle-dot separator.
        /// </summary>
        internal string MemberName(string role) =>
            roles.Count == 1
                ? rebuild.host._ffgName
                : rebuild.host._ffgName + " · " + FlowerFrogRoleName(role, model.Style);

        /// <summary>
        /// Identity is applied to the staged result before it is returned.
        /// </summary>
        internal CadPartSetTemplateInstance Generate()
        {
            var staged = FlowerFrogGenerator.Generate(request, rebuild.token);
            FlowerFrogGenerator.Identity(staged);
            return staged;
        }

        /// <summary>
        /// With an applied display the message shows displayVersion; otherwise the generic
        /// valid-preview text is used.
        /// </summary>
        internal string Status() => displayWasApplied
            ? rebuild.host.CadTexts.Format("FlowerFrog.Host.Updated", displayVersion)
            : rebuild.host.CadTexts["Template.Host.PreviewValid.FlowerFrog"];
    }

    private sealed class FlowerFrogFailureScope
    {
        public Exception exception;
        public FlowerFrogRebuildScope rebuild;

        /// <summary>
        /// Generation errors use their code and message, blocked part sets use their block text,
        /// and any other exception goes to the shared resolver with a mesh-failure fallback key.
        /// </summary>
        internal string DetailReason()
        {
            if (exception is FlowerFrogGenerationException issue)
                return rebuild.host.TemplateGenerationText(issue.Code, issue.Message);
            if (exception is PartSetBlockedException block)
                return PartSetBlockText(block.Message, block.Code);
            return TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.FlowerFrog");
        }
    }

    private sealed class FlowerFrogKeptScope
    {
        public int? keptVersion;
        public bool wholeReason;
        public FlowerFrogFailureScope failure;

        /// <summary>
        /// kept names the retained version when keptVersion has a value, otherwise it says there is
        /// no new preview; without wholeReason the panel formats it and the exception detail is
        /// left out.
        /// </summary>
        internal string Reason()
        {
            var host = failure.rebuild.host;
            var kept = keptVersion is { } version
                ? host.CadTexts.Format("Template.Host.KeptVersion", version)
                : host.CadTexts["Template.Host.NoNewPreview"];
            if (!wholeReason) return failure.rebuild.vm.GenerationIssueStatus(kept);
            return host.CadTexts.Format("Template.Host.KeptWithReason", kept, failure.DetailReason());
        }
    }

    /// <summary>
    /// Predicates that tie an object id to the definition that outputs it, its source choice, its
    /// occurrences and a part choice id.
    /// </summary>
    private sealed class AssemblyObjectScope
    {
        public Guid objectId;
        public CadPartDefinition definition;
        public Guid id;

        internal bool OwnsObject(CadPartDefinition x) => x.OutputIds.Contains(objectId);
        internal bool IsSource(AssemblySourceChoice x) => x.Id == objectId;
        internal bool IsOccurrence(CadPartOccurrence x) => x.DefinitionId == definition.Id;
        internal bool IsPart(AssemblyPartChoice x) => x.Id == id;
    }

    private sealed class FlowerFrogItemScope
    {
        public TemplateEditSession<CadPartSetTemplateInstance> edit;
        public Guid itemId;

        /// <summary>
        /// Matches the location whose instance belongs to this edit session, plus the output and
        /// design item with itemId.
        /// </summary>
        internal bool IsLocation(CadPartSetLocation x) => x.Instance.InstanceId == edit.InstanceId;
        internal bool IsOutput(CadPartSetTemplateOutput o) => o.ItemId == itemId;
        internal bool IsItem(CadDesignItem i) => i.Id == itemId;
    }

    /// <summary>
    /// Builds viewport dimensions into items. Placed points go through placement, then the own
    /// matrix, then map; reference points skip own.
    /// </summary>
    private sealed class FlowerFrogDimensionScope
    {
        public CadPartSetTemplateInstance instance;
        public IReadOnlyDictionary<string, CadMeshData>? draftMeshes;
        public IReadOnlyDictionary<string, CadRigidPose>? draftFrames;
        public FlowerFrogModel model;
        public string viewMode;
        public int progress;
        public CadRigidPose placement;
        public Matrix4x4 own;
        public TemplateWorldMapping map;
        public bool scaled;
        public List<ViewportDimension> items;

        /// <summary>
        /// Uses the draft mesh and frame for "body" only when both draft dictionaries are present
        /// and the mesh dictionary has "body"; draftFrames must then contain "body" as well.
        /// </summary>
        internal Matrix4x4 BodyMatrix()
        {
            var body = instance.Output("body");
            if (body == null) return Matrix4x4.Identity;
            var output = draftMeshes == null || !draftMeshes.TryGetValue("body", out var mesh) || draftFrames == null
                ? body
                : body with { Mesh = mesh, PrintFrame = draftFrames["body"] };
            // Falls back to identity when the member matrix helper returns null.
            return FlowerFrogMemberMatrix(output, model, viewMode, progress) ?? Matrix4x4.Identity;
        }

        internal Vector3 Placed(double x, double y, double z)
        {
            var point = placement.Point(new CadVector3(x, y, z));
            var local = TransformPoint(point.X, point.Y, point.Z, own);
            return map.Point(local.X, local.Y, local.Z);
        }

        internal Vector3 Reference(double x, double y, double z)
        {
            var point = placement.Point(new CadVector3(x, y, z));
            return map.Point(point.X, point.Y, point.Z);
        }

        internal void AddLinear(string id, string name,
            (double X, double Y, double Z) a, (double X, double Y, double Z) b,
            (double X, double Y, double Z) offset, double nominal, bool isReference = false)
        {
            var start = isReference ? Reference(a.X, a.Y, a.Z) : Placed(a.X, a.Y, a.Z);
            var end = isReference ? Reference(b.X, b.Y, b.Z) : Placed(b.X, b.Y, b.Z);
            // Endpoints closer than 0.0001 after mapping add no dimension.
            if (Vector3.Distance(start, end) < 0.0001) return;
            // The offset goes through the same transform as the point and start is then
            // subtracted, which gives the lift as a mapped direction.
            var lift = (isReference
                ? Reference(a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z)
                : Placed(a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z)) - start;
            // The label shows the distance measured after mapping; when scaled, the nominal value
            // is added as a suffix.
            var label = FlowerFrogWrapLabel(
                UiTexts.Format(isReference ? "FlowerFrog.Dim.RefValue" : "FlowerFrog.Dim.Value",
                    name, FgMm(Vector3.Distance(start, end))) +
                (scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", FgMm(nominal)) : ""));
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end, lift, label, id));
        }

        /// <summary>
        /// Diameter dimensions get a zero lift vector and a caller-supplied text instead of a
        /// measured one.
        /// </summary>
        internal void AddDiameter(string id, (double X, double Y, double Z) at,
            (double X, double Y, double Z) toward, string text, bool isReference = false)
        {
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter,
                isReference ? Reference(at.X, at.Y, at.Z) : Placed(at.X, at.Y, at.Z),
                isReference ? Reference(toward.X, toward.Y, toward.Z) : Placed(toward.X, toward.Y, toward.Z),
                Vector3.Zero, FlowerFrogWrapLabel(text), id));
        }

        /// <summary>
        /// Applies only the own matrix, without placement or map.
        /// </summary>
        internal Vector3 VertexPoint(CadMeshVertex vertex) =>
            TransformPoint(vertex.Position.X, vertex.Position.Y, vertex.Position.Z, own);

        /// <summary>
        /// The points are used as given with only map applied, and the id gets outputRole appended
        /// so one dimension drawn for several outputs keeps distinct ids.
        /// </summary>
        internal void AddPrintLinear(string id, string name, Vector3 a, Vector3 b, Vector3 offset,
            string outputRole, string role)
        {
            var start = map.Point(a.X, a.Y, a.Z);
            var end = map.Point(b.X, b.Y, b.Z);
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end,
                map.Point(a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z) - start,
                UiTexts.Format("FlowerFrog.Dim.PrintValue", role, name, FgMm(Vector3.Distance(start, end))),
                id + "." + outputRole));
        }

        /// <summary>
        /// When the stem has no hole, this compares the hole key against null.
        /// </summary>
        internal bool IsStemHole(FlowerFrogHole x) => x.Key == model.Stem.Hole?.Key;

        internal Vector3 ReferencePoint(CadVector3 point) => Reference(point.X, point.Y, point.Z);
    }

    private sealed class FlowerFrogWebScope
    {
        public FlowerFrogHoleCheck web;

        internal bool IsFirst(FlowerFrogHole x) => x.Id == web.A;
        internal bool IsSecond(FlowerFrogHole x) => x.Id == web.B;
    }

    private sealed class FlowerFrogCollarScope
    {
        public FlowerFrogHole hole;

        /// <summary>
        /// The collar is the hole at row 1, column 2 in the same zone as hole.
        /// </summary>
        internal bool IsCollar(FlowerFrogHole x) => x.Row == 1 && x.Col == 2 && x.Zone == hole.Zone;
    }

    private sealed class FlowerFrogIdentityScope
    {
        public IReadOnlyDictionary<string, TemplateParameterValue>? draft;
        public FlowerFrogIdentityState identity;
        public CadPartSetTemplateInstance? newResult;
        public CadPartSetTemplateInstance committed;
        public CadEditorViewModel host;
        public string style;

        /// <summary>
        /// The fingerprint comes from newResult when a draft exists, otherwise from
        /// identity.Current. Revision is the saved revision, 1 if a saved output has none, or null
        /// if nothing is saved. Changed is true when either fingerprint is absent or they differ.
        /// </summary>
        internal (int? Revision, bool Changed) MemberChange(string role)
        {
            var fingerprint = draft != null
                ? newResult?.Output(role)?.GeometryFingerprint
                : identity.Current?.GetValueOrDefault(role);
            var saved = committed.Output(role);
            var revision = saved?.Revision ?? (saved != null ? 1 : null);
            return (revision, fingerprint == null || saved == null || fingerprint != saved.GeometryFingerprint);
        }

        /// <summary>
        /// Skips "id." keys and counts only keys already present in committed whose value differs.
        /// </summary>
        internal bool IsChangedParameter(KeyValuePair<string, TemplateParameterValue> pair) =>
            !pair.Key.StartsWith("id.", StringComparison.Ordinal) &&
            committed.Parameters.TryGetValue(pair.Key, out var old) &&
            !Equals(old, pair.Value);

        internal string FieldLabel(KeyValuePair<string, TemplateParameterValue> pair) =>
            host.FlowerFrogFieldLabel(pair.Key);

        internal string MemberText(KeyValuePair<string, (int From, int To, bool Identity)> pair) =>
            host.CadTexts.Format(pair.Value.Identity
                    ? "FlowerFrog.Identity.Confirm.MemberIdentity"
                    : "FlowerFrog.Identity.Confirm.MemberVersion",
                FlowerFrogRoleName(pair.Key, style), pair.Value.From, pair.Value.To);

        /// <summary>
        /// The next size comes from newResult. Without a draft but with a current fingerprint, it
        /// reuses the committed size only when the role signature matches. Otherwise it is unknown
        /// and the text says the size follows the build.
        /// </summary>
        internal string ShapeText(string role)
        {
            var old = FlowerFrogSavedSize(committed, role);
            IReadOnlyList<double>? next;
            if (newResult != null)
                next = FlowerFrogSavedSize(newResult, role);
            else if (draft == null && identity.Current?.GetValueOrDefault(role) != null)
            {
                var saved = FlowerFrogSavedSize(committed, role);
                next = saved != null && identity.SameSignature(role) ? saved : null;
            }
            else
                next = null;
            var before = old == null
                ? host.CadTexts["FlowerFrog.Identity.Confirm.OldUnknown"]
                : host.CadTexts.Format("FlowerFrog.Identity.Confirm.OldFromMesh", FgT3(old));
            var after = next == null
                ? host.CadTexts["FlowerFrog.Identity.Confirm.AfterBuild"]
                : FgT3(next);
            // Sizes within 1e-6 per entry count as the same; for example [10, 20] and [10,
            // 20.0000005] give the same-shape text.
            if (old != null && next != null &&
                old.Zip(next).All(pair => Math.Abs(pair.First - pair.Second) <= 1e-6))
                return host.CadTexts.Format("FlowerFrog.Identity.Confirm.ShapeSame", before);
            return host.CadTexts.Format("FlowerFrog.Identity.Confirm.ShapeValue", before, after);
        }

        internal string StaleText() => host.CadTexts["FlowerFrog.Identity.Confirm.Stale"];
    }

    private sealed partial class FlowerFrogItemIdScope
    {
        public Guid itemId;
    }
}
