/*
 * Small helper classes for the CAD editor. Their fields are set by the code that creates them, and
 * their methods then serve as callbacks. They build choice thumbnails, fade selected objects in
 * previews, order light hook step commits, build status text, wrap the rebuild, generation and
 * diagnostic calls, pick failure messages, match part-set outputs, place viewport dimensions and
 * choose bag clip display meshes. Several of them read owner state (_lhkEdit, _lhkPanel,
 * _lhkQueueGeneration, _lhkQueuedSteps, _bgcViewMode), so what they return depends on when they
 * are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.LightHook;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private sealed partial class Choice
    {
        public TemplateSettingsFieldViewModel field;
        public string id;
        public CadEditorViewModel owner;

        /// <summary>
        /// Picks a thumbnail shape by choice id; "usage" reuses the lid shape thumbnail, so "gift"
        /// draws "heart" and every other value draws "rrect". The display name falls back to the
        /// raw value when no display choice matches. For the text key, any id starting with "grip"
        /// becomes "grip" and other dots become dashes, so id "a.b" with value "x" reads
        /// "LiddedBox.Panel.Choice.a-b.x".
        /// </summary>
        public TemplateSettingsGraphicOption Create(string value)
        {
            var shape = id == "shape" ? LidShapeThumbnail(value) :
                id == "lid" ? LidTypeThumbnail(value) :
                id == "usage" ? LidShapeThumbnail(value == "gift" ? "heart" : "rrect") :
                id == "basis" ? LidBasisThumbnail(value) : LidGenericThumbnail(id, value);
            return new(
                value,
                field.Parameter.DisplayChoices.FirstOrDefault(c => c.Value == value)?.DisplayName ?? value,
                NameplatePatternLibrary.Thumbnail(new TemplateVectorRegion(value, 1, shape, "")),
                field.AutomationId + "." + value)
            { IsSolid = true, IsWide = field.IsWideChoice, DescriptionPresentation = () => owner.CadTexts["LiddedBox.Panel.Choice." + (id.StartsWith("grip", StringComparison.Ordinal) ? "grip" : id.Replace('.', '-')) + "." + value], Description = owner.CadTexts["LiddedBox.Panel.Choice." + (id.StartsWith("grip", StringComparison.Ordinal) ? "grip" : id.Replace('.', '-')) + "." + value] };
        }
    }

    /// <summary>
    /// Holds item ids (members), object ids (objects) and preview triangle indices (indices) for
    /// objects to dim.
    /// </summary>
    private sealed class MemberFade
    {
        public HashSet<Guid> members;
        public HashSet<Guid> objects;
        public HashSet<int> indices;

        public bool IsMember(CadObject o) => o.ItemId is Guid id && members.Contains(id);

        public bool ContainsObject((Guid, int) p) => objects.Contains(p.Item1);

        /// <summary>
        /// Matching meshes get opacity 0.4; an existing base color is kept and the grey is only a
        /// fallback when none is set.
        /// </summary>
        public WorkspaceRenderMesh Fade(WorkspaceRenderMesh m) =>
            !objects.Contains(m.ObjectId) ? m : m with { Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" };

        /// <summary>
        /// Triangles match by ObjectIndex, not by object id.
        /// </summary>
        public WorkspacePreviewTriangle Fade(WorkspacePreviewTriangle t) =>
            !indices.Contains(t.ObjectIndex) ? t : t with { Opacity = 0.4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" };
    }

    /// <summary>
    /// State for one light hook step from queue to commit; values is refreshed during a queued
    /// commit.
    /// </summary>
    private sealed class LightHookCommit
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
        /// The step is stale once the owner has a different edit session, panel or queue generation
        /// than when it was captured. Each await in CommitAsync is followed by this check so a
        /// stale step never touches the edit.
        /// </summary>
        public bool Superseded() => edit != owner._lhkEdit || vm != owner._lhkPanel || generation != owner._lhkQueueGeneration;

        public async Task<bool> CommitAsync()
        {
            // Repeat calls return true at once, so the edit calls below run at most once per step.
            if (registered) return true;
            if (queued)
            {
                // Each task field is cleared before its await, so a call made again during the
                // wait does not await the same task again.
                if (priorCommit is not null) { var prior = priorCommit; priorCommit = null; await prior; if (Superseded()) return false; }
                if (earlier is not null && !earlier.IsCompleted) { var upstream = earlier; earlier = null; await upstream; if (Superseded()) return false; }
                // Starts from the current values and overlays queued step values from the last
                // step down to this step, or down to the first step when this token is not queued.
                // The loop runs backwards, so the lowest index wins: if steps 2 and 3 both set
                // "w", step 2's value stays.
                var merged = owner.LightHookValues();
                var kept = owner._lhkQueuedSteps.FindIndex(s => s.Item1 == token);
                for (int i = owner._lhkQueuedSteps.Count - 1; i >= Math.Max(kept, 0); i--)
                    foreach (var (k, v) in owner._lhkQueuedSteps[i].Item3) merged[k] = v;
                // When this step is no longer queued and its field is single-valued, that field
                // goes back to its value from before the step.
                if (kept < 0 && !IsLightHookMultiField(field) && before.TryGetValue(field, out var original)) merged[field] = original;
                // A rebuild runs only when NeedsLightHookPriorCommit asks for one, and never for a
                // multi-field step that left the queue.
                if (!(kept < 0 && IsLightHookMultiField(field)) && NeedsLightHookPriorCommit(edit, merged))
                {
                    await owner.RebuildLightHookAsync(merged); if (Superseded()) return false;
                }
                values = owner.LightHookValues();
            }
            // Set before the edit calls, so a later call returns early.
            registered = true;
            // Clears the draft for this field, resolves it, closes the edit only for structural
            // steps, records the structural flag on the owner, then releases the step's hold.
            edit.ChangeDraft(draftField, null);
            edit.ResolveDraft(draftField);
            if (structural) edit.EndEdit();
            owner._lhkLastStepStructural = structural;
            edit.ReleaseStep(hold);
            return true;
        }

        public bool IsOwnStep((object, string, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>) s) => s.Item1 == token;

        /// <summary>
        /// Returns an ordinal-keyed copy of values with this step's field put back to its earlier
        /// value, if one was recorded.
        /// </summary>
        public Dictionary<string, TemplateParameterValue> BaseValues()
        {
            var result = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            if (before.TryGetValue(field, out var original)) result[field] = original;
            return result;
        }

        /// <summary>
        /// False when either snapshot lacks the field.
        /// </summary>
        public bool FieldChanged() =>
            before.TryGetValue(field, out var original) && values.TryGetValue(field, out var current) && !Equals(original, current);

        /// <summary>
        /// Adds each key that is missing from values or differs from it; any entry already in
        /// updates with that key is overwritten.
        /// </summary>
        public void CollectUpdates(IReadOnlyDictionary<string, TemplateParameterValue> next, Dictionary<string, TemplateParameterValue> updates)
        {
            foreach (var (key, value) in next)
                if (!values.TryGetValue(key, out var current) || !Equals(current, value)) updates[key] = value;
        }
    }

    /// <summary>
    /// A style change, computed from the prior values and the target style.
    /// </summary>
    private sealed class LightHookStyleStep
    {
        public Dictionary<string, TemplateParameterValue> prior;
        public string to;
        public LightHookStyleChange change;
        public LightHookCommit commit;

        public LightHookStyleChange Switch() => LightHookParameterResolver.StyleSwitch(prior, to);

        /// <summary>
        /// Uses the draft text when the switched result is not valid.
        /// </summary>
        public string StatusText() =>
            commit.owner.CadTexts.Format(change.ResultValid ? "LightHook.Host.StyleSwitched" : "LightHook.Host.StyleSwitchedDraft", LightHookChoiceName("style", to));
    }

    private sealed class LightHookBasisStep
    {
        public LightHookBasisChange change;
        public LightHookCommit commit;

        public string StatusText() => commit.owner.LightHookBasisText(change);
    }

    /// <summary>
    /// Status for a kind switch; the kind's display name comes from the "it.k" choice list.
    /// </summary>
    private sealed class LightHookKindStep
    {
        public string kind;
        public LightHookCommit commit;

        public string StatusText() => commit.owner.CadTexts.Format("LightHook.Host.KindSwitched", LightHookChoiceName("it.k", kind));
    }

    private sealed class LightHookTextStep
    {
        public string key;
        public LightHookCommit commit;

        public string StatusText() => commit.owner.CadTexts[key];
    }

    /// <summary>
    /// Values and cancellation token captured for one light hook rebuild.
    /// </summary>
    private sealed class LightHookRebuild
    {
        public Dictionary<string, TemplateParameterValue> values;
        public CadEditorViewModel owner;
        public CancellationToken token;
        public TemplateSettingsViewModel vm;

        /// <summary>
        /// Compares the captured value with the panel field's current contract value; the values
        /// indexer throws when the key is missing.
        /// </summary>
        public bool Differs(string k) => !Equals(values[k], owner._lhkPanel!.Fields[k].Parameter.ToContractValue());

        public TemplateParameterValue Value(string k) => values[k];

        public LightHookModel Evaluate() => LightHookParameterResolver.EvaluateCached(values, token);
    }

    /// <summary>
    /// Output of one rebuild; generation runs with the rebuild's cancellation token.
    /// </summary>
    private sealed class LightHookGeneration
    {
        public LightHookModel model;
        public LightHookGenerator generator;
        public LightHookGenerationRequest request;
        public bool displayWasApplied;
        public int displayVersion;
        public LightHookRebuild rebuild;

        public CadPartSetTemplateInstance Generate() => generator.Generate(request, rebuild.token);

        /// <summary>
        /// Names the display version only when the display was applied; otherwise it shows a
        /// generic preview-valid text.
        /// </summary>
        public string StatusText() => displayWasApplied
            ? rebuild.owner.CadTexts.Format("LightHook.Host.Updated", displayVersion)
            : rebuild.owner.CadTexts["Template.Host.PreviewValid.LightHook"];
    }

    private sealed class LightHookDiagnostic
    {
        public LightHookGenerator generator0;
        public CadMeshData mesh;
        public LightHookGeneration build;

        /// <summary>
        /// Uses the same cancellation token as the rebuild.
        /// </summary>
        public CadMeshData BuildDiagnostic() => generator0.BuildDiagnostic(build.model, build.rebuild.token);

        /// <summary>
        /// Picks a print pose from the model and the mesh to use, then turns its frame into the
        /// template frame.
        /// </summary>
        public CadRigidPose Frame() =>
            LightHookGenerator.TemplateFrame(build.model, LightHookPrintPose.Choose(build.model, LightHookGenerator.ToUse(build.model, mesh)).Frame);
    }

    private sealed class LightHookFailure
    {
        public Exception exception;
        public LightHookRebuild rebuild;

        /// <summary>
        /// Generation errors keep their code, blocked part sets get the block text, and anything
        /// else resolves with the mesh-failed key as fallback.
        /// </summary>
        public string Text() => exception switch
        {
            LightHookGenerationException generationError => rebuild.owner.TemplateGenerationText(generationError.Code, generationError.Message),
            PartSetBlockedException blocked => PartSetBlockText(blocked.Message, blocked.Code),
            _ => TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.LightHook"),
        };
    }

    private sealed class LightHookKeptStatus
    {
        public int? keptVersion;
        public bool wholeReason;
        public LightHookFailure failure;

        /// <summary>
        /// Names the kept version, or says there is no new preview. With wholeReason the failure
        /// text is appended; otherwise the panel words the issue.
        /// </summary>
        public string Text()
        {
            var owner = failure.rebuild.owner;
            var kept = keptVersion is { } version
                ? owner.CadTexts.Format("Template.Host.KeptVersion", version)
                : owner.CadTexts["Template.Host.NoNewPreview"];
            return wholeReason
                ? owner.CadTexts.Format("Template.Host.KeptWithReason", kept, failure.Text())
                : failure.rebuild.vm.GenerationIssueStatus(kept);
        }
    }

    /// <summary>
    /// Predicates for one output: IsObject checks the object's own Id, while IsOutput checks the
    /// output's ItemId against the same objectId.
    /// </summary>
    private sealed class PartSetOutputMatch
    {
        public Guid objectId;
        public Guid id;

        public bool IsObject(CadObject o) => o.Id == objectId;

        public bool IsEntry(KeyValuePair<string, Guid> p) => p.Value == id;

        public bool IsOutput(CadPartSetTemplateOutput o) => o.ItemId == objectId;
    }

    /// <summary>
    /// Predicates that find the location, output and design item of the item being edited.
    /// </summary>
    private sealed class PartSetEditMatch
    {
        public TemplateEditSession<CadPartSetTemplateInstance> edit;
        public Guid itemId;

        public bool IsLocation(CadPartSetLocation x) => x.Instance.InstanceId == edit.InstanceId;

        public bool IsOutput(CadPartSetTemplateOutput o) => o.ItemId == itemId;

        public bool IsItem(CadDesignItem i) => i.Id == itemId;
    }

    /// <summary>
    /// Builds viewport dimensions from template coordinates and appends them to items.
    /// </summary>
    private sealed class LightHookDimensions
    {
        public CadRigidPose placement;
        public Matrix4x4 own;
        public TemplateWorldMapping map;
        public bool scaled;
        public List<ViewportDimension> items;
        public string section;

        /// <summary>
        /// Applies the placement pose, then the own matrix, then the world mapping, in that order.
        /// </summary>
        public Vector3 World(double x, double y, double z)
        {
            var placed = placement.Point(new CadVector3(x, y, z));
            var local = TransformPoint(placed.X, placed.Y, placed.Z, own);
            return map.Point(local.X, local.Y, local.Z);
        }

        public void AddLinear(string id, string name, (double X, double Y, double Z) a, (double X, double Y, double Z) b, (double X, double Y, double Z) offset, double nominal)
        {
            var start = World(a.X, a.Y, a.Z);
            var end = World(b.X, b.Y, b.Z);
            // Skips dimensions shorter than 0.0001 after mapping, because they have no usable
            // direction.
            if (Vector3.Distance(start, end) < 0.0001) return;
            // The offset point goes through the same transforms and start is subtracted, so the
            // direction follows placement, rotation and mapping.
            var direction = World(a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z) - start;
            // The label shows the measured mapped length; when scaled, it also appends the nominal
            // length through the scaled suffix text.
            var text = name + " " + LhkMm(Vector3.Distance(start, end)) + " mm" + (scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", LhkMm(nominal)) : "");
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end, direction, text, id));
        }

        /// <summary>
        /// Diameter marks have no offset direction, so Vector3.Zero is passed.
        /// </summary>
        public void AddDiameter(string id, (double X, double Y, double Z) at, (double X, double Y, double Z) toward, string text) =>
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, World(at.X, at.Y, at.Z), World(toward.X, toward.Y, toward.Z), Vector3.Zero, text, id));

        /// <summary>
        /// Applies only the own matrix, not the placement.
        /// </summary>
        public Vector3 Local(CadMeshVertex v) => TransformPoint(v.Position.X, v.Position.Y, v.Position.Z, own);

        /// <summary>
        /// Takes points that are already local, so only the world mapping is applied. Unlike
        /// AddLinear, it skips the length check and the scaled suffix.
        /// </summary>
        public void AddMapped(string id, string name, Vector3 a, Vector3 b, Vector3 offset)
        {
            var start = map.Point(a.X, a.Y, a.Z);
            var end = map.Point(b.X, b.Y, b.Z);
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end, map.Point(a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z) - start, name + " " + LhkMm(Vector3.Distance(start, end)) + " mm", id));
        }

        public bool IsSection(LightHookSectionPlane p) => p.Id == section;

        public CadVector3 Place(CadVector3 p) => placement.Point(p);

        public Vector3 Map(CadVector3 p) => map.Point(p.X, p.Y, p.Z);
    }

    private sealed partial class BagClipDisplay
    {
        /// <summary>
        /// Shared inputs for choosing bag clip meshes and fading one role; diagnostic holds
        /// per-role meshes when present.
        /// </summary>
        public CadDocument document;
        public (BagClipModel, IReadOnlyDictionary<string, CadMeshData>, IReadOnlyDictionary<string, CadRigidPose>)? diagnostic;
        public CadEditorViewModel owner;
        public CadPartSetTemplateInstance instance;
        public BagClipModel? model;
        public string faded;
        public HashSet<Guid> all;
        public HashSet<int> indices;

        /// <summary>
        /// Collects the ids of every document object that belongs to the output's item.
        /// </summary>
        public HashSet<Guid> ObjectsOf(CadPartSetTemplateOutput o) =>
            document.Objects.Where(x => x.ItemId == o.ItemId).Select(x => x.Id).ToHashSet();

        /// <summary>
        /// Section view always uses the section mesh. For style S03 the body in use or path view
        /// gets an elastic mesh; the opening is the path pose's A in path view, else Open.Need,
        /// else 0. Otherwise the diagnostic mesh is returned, which may be null.
        /// </summary>
        public CadMeshData? DisplayMesh(CadPartSetTemplateOutput output)
        {
            CadMeshData? diagnosticMesh = diagnostic is { } d && d.Item2.TryGetValue(output.Role, out var found) ? found : null;
            if (owner._bgcViewMode == "section") return owner.BagClipSectionMesh(instance, output, diagnostic);
            if (model is { Style: "S03" } clip && output.Role == "body" && owner._bgcViewMode is "use" or "path")
            {
                double open = owner._bgcViewMode == "path" ? clip.PathPose(owner._bgcProgress).A : clip.Open?.Need ?? 0d;
                var elastic = owner.BagClipElasticMesh(clip, diagnosticMesh ?? output.Mesh, open);
                if (elastic is not null) return elastic;
            }
            return diagnosticMesh;
        }

        /// <summary>
        /// Falls back to the output's own mesh when no display mesh exists.
        /// </summary>
        public (Guid, string, CadMeshData) Entry(CadPartSetTemplateOutput o) => (o.ItemId, o.Name, DisplayMesh(o) ?? o.Mesh);

        public bool IsFaded(CadPartSetTemplateOutput o) => o.Role == faded;

        public bool ContainsObject((Guid, int) p) => all.Contains(p.Item1);

        /// <summary>
        /// Same fade rule as MemberFade, checked against every object id in all.
        /// </summary>
        public WorkspaceRenderMesh Fade(WorkspaceRenderMesh m) =>
            !all.Contains(m.ObjectId) ? m : m with { Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" };
    }
}
