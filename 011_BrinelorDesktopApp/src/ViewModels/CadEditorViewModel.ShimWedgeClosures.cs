/*
 * These nested helpers hold the state and small callbacks for the editor's shim wedge and plant
 * label work: matching outputs, dimming hidden objects, committing one shim wedge field edit,
 * describing style and base switches, building display meshes, wording failures, and placing
 * dimensions. ShimWedgeFieldCommit is the core; it compares its captured edit session, panel and
 * queue generation with the owner's current ones to tell when it has gone stale. Its SettleAsync
 * waits for earlier commits, merges queued steps and may rebuild, then resolves the draft and
 * releases the hold. The switch and basis helpers reach the owner's texts through their commit,
 * the mesh helpers through their rebuild, and ShimWedgeDimensionFrame maps template points through
 * placement, its own matrix and the world mapping.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PlantLabel;
using TorviNia.Geometry.Templates.ShimWedge;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private sealed partial class PlantLabelSectionSlice
    {
        /// <summary>
        /// Lazily yields one rectangle per interval where the section plane cuts each layer's
        /// loops, each spanning the layer's Z0 to Z1 raised by dz. Longitudinal example: interval
        /// (2, 5), dy 1, dz 0.5, Z0 0, Z1 3 gives PlRect(3, 0.5, 6, 3.5).
        /// </summary>
        internal IEnumerable<Vector2[]> SectionPaths(
            IReadOnlyList<PlantLabelLayer> layers,
            double dy,
            double dz)
        {
            foreach (PlantLabelLayer layer in layers)
            {
                (double U, double Z)[][] loops = PlantLabelPaths.Loops(layer);
                // For the other direction each point is swapped to (Z, U), so the same vertical
                // interval routine cuts along the other axis, and dy is taken off the plane
                // distance instead of being added to the results.
                List<(double Min, double Max)> intervals = longitudinal
                    ? PlantLabelPaths.VerticalIntervals(loops, plane.D)
                    : PlantLabelPaths.VerticalIntervals(
                        [.. loops.Select(r => r.Select(p => (p.Z, p.U)).ToArray())],
                        plane.D - dy);
                foreach ((double a, double b) in intervals)
                {
                    yield return longitudinal
                        ? PlRect(a + dy, layer.Z0 + dz, b + dy, layer.Z1 + dz)
                        : PlRect(a, layer.Z0 + dz, b, layer.Z1 + dz);
                }
            }
        }
    }

    private sealed class OutputItemMatch
    {
        public CadPartSetTemplateOutput output = null!;

        internal bool IsOutputItem(CadDesignItem item)
        {
            return item.Id == output.ItemId;
        }

        internal bool IsOutputObject(CadObject obj)
        {
            // Objects with no item id never match, even when the output's id is set.
            return obj.ItemId is { } itemId && itemId == output.ItemId;
        }
    }

    /// <summary>
    /// all holds object ids and indices holds preview object indices; meshes are matched by id,
    /// triangles by index.
    /// </summary>
    private sealed class HiddenObjectDimming
    {
        public HashSet<Guid> all = null!;
        public HashSet<int> indices = null!;

        /// <summary>
        /// Only the object id of the pair is consulted; the index plays no part.
        /// </summary>
        internal bool IsHidden((Guid ObjectId, int Index) pair)
        {
            return all.Contains(pair.ObjectId);
        }

        internal WorkspaceRenderMesh DimMesh(WorkspaceRenderMesh mesh)
        {
            if (!all.Contains(mesh.ObjectId))
            {
                return mesh;
            }
            // A dimmed mesh keeps its own base color and gets the fixed grey only when it has
            // none.
            return mesh with { Opacity = 0.4, BaseColorHex = mesh.BaseColorHex ?? "#9AA6B4" };
        }

        internal WorkspacePreviewTriangle DimTriangle(WorkspacePreviewTriangle tri)
        {
            if (!indices.Contains(tri.ObjectIndex))
            {
                return tri;
            }
            return tri with { Opacity = 0.4, BaseColorHex = tri.BaseColorHex ?? "#9AA6B4" };
        }
    }

    private sealed class OutputObjectMatch
    {
        public CadPartSetTemplateOutput output = null!;

        internal bool IsOutputObject(CadObject obj)
        {
            return obj.ItemId is { } itemId && itemId == output.ItemId;
        }
    }

    /// <summary>
    /// State for committing one shim wedge field edit. token identifies its entry in the owner's
    /// queued steps, before holds the values from before the edit and values the values after it,
    /// and generation is the queue generation captured when the commit began.
    /// </summary>
    private sealed class ShimWedgeFieldCommit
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
        public Dictionary<string, TemplateParameterValue> values = null!;
        public string draftField = null!;
        public bool structural;
        public string hold = null!;

        /// <summary>
        /// Callers check this after every await, since the owner may swap its edit session or
        /// panel, or bump the queue generation, while the commit is suspended.
        /// </summary>
        internal bool IsStale()
        {
            return !ReferenceEquals(edit, owner._shwEdit)
                || !ReferenceEquals(vm, owner._shwPanel)
                || generation != owner._shwQueueGeneration;
        }

        /// <summary>
        /// Returns true at once once registered, so repeated calls do nothing further. A queued
        /// commit first waits for priorCommit and then for an unfinished earlier task, clearing
        /// each reference before awaiting it so a later call will not wait on it again; any
        /// staleness after a wait returns false.
        /// </summary>
        internal async Task<bool> SettleAsync()
        {
            if (registered)
            {
                return true;
            }
            if (queued)
            {
                if (priorCommit is not null)
                {
                    Task prior = priorCommit;
                    priorCommit = null;
                    await prior;
                    if (IsStale())
                    {
                        return false;
                    }
                }
                if (earlier is not null && !earlier.IsCompleted)
                {
                    Task pending = earlier;
                    earlier = null;
                    await pending;
                    if (IsStale())
                    {
                        return false;
                    }
                }
                // latest starts from the current values and is overlaid with the queued steps from
                // the newest down to this commit's own step.
                Dictionary<string, TemplateParameterValue> latest = owner.ShimWedgeValues();
                // FindIndex gives -1 when this commit has no queued step; Math.Max clamps that to
                // 0 so every queued step is overlaid.
                int own = owner._shwQueuedSteps.FindIndex(IsOwnStep);
                // Older queued steps are applied last so their prior values win.
                for (int j = owner._shwQueuedSteps.Count - 1; j >= Math.Max(own, 0); j--)
                {
                    foreach (KeyValuePair<string, TemplateParameterValue> pair in owner._shwQueuedSteps[j].Item3)
                    {
                        latest[pair.Key] = pair.Value;
                    }
                }
                // Without its own step, a single-field edit puts the field back to its value from
                // before the edit so the rebuild sees the earlier state.
                if (own < 0 && !IsShimWedgeMultiField(field) && before.TryGetValue(field, out TemplateParameterValue old))
                {
                    latest[field] = old;
                }
                // The prior rebuild is skipped for a multi-field edit that has no queued step of
                // its own.
                if (!(own < 0 && IsShimWedgeMultiField(field)) && NeedsShimWedgePriorCommit(edit, latest))
                {
                    await owner.RebuildShimWedgeAsync(latest, null);
                    if (IsStale())
                    {
                        return false;
                    }
                }
                // values is read again after any rebuild so FieldChanged, RestoredValues and
                // CollectUpdates compare against the current state.
                values = owner.ShimWedgeValues();
            }
            registered = true;
            edit.ChangeDraft(draftField, null);
            edit.ResolveDraft(draftField);
            // Only a structural edit ends the edit session; the flag is also stored on the owner
            // as the last step's kind.
            if (structural)
            {
                edit.EndEdit();
            }
            owner._shwLastStepStructural = structural;
            edit.ReleaseStep(hold);
            return true;
        }

        /// <summary>
        /// Item1 is compared with the token as object references.
        /// </summary>
        internal bool IsOwnStep(
            (object, string, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>) step)
        {
            return step.Item1 == token;
        }

        /// <summary>
        /// Example: values {w: 5, h: 2}, before {w: 3}, field w gives {w: 3, h: 2}. When before
        /// lacks the field the result is a plain ordinal copy of values.
        /// </summary>
        internal Dictionary<string, TemplateParameterValue> RestoredValues()
        {
            Dictionary<string, TemplateParameterValue> restored =
                values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            if (before.TryGetValue(field, out TemplateParameterValue old))
            {
                restored[field] = old;
            }
            return restored;
        }

        /// <summary>
        /// False when the field is missing from either dictionary, so a field that was never set
        /// does not count as changed.
        /// </summary>
        internal bool FieldChanged()
        {
            return before.TryGetValue(field, out TemplateParameterValue old)
                && values.TryGetValue(field, out TemplateParameterValue current)
                && !Equals(old, current);
        }

        /// <summary>
        /// Copies into updates every entry of next that values lacks or holds with a different
        /// value; keys found only in values are left out. Example: values {a: 1, b: 2}, next {a: 1,
        /// b: 3, c: 4} adds b: 3 and c: 4.
        /// </summary>
        internal void CollectUpdates(
            IReadOnlyDictionary<string, TemplateParameterValue> next,
            Dictionary<string, TemplateParameterValue> updates)
        {
            foreach (KeyValuePair<string, TemplateParameterValue> pair in next)
            {
                if (!values.TryGetValue(pair.Key, out TemplateParameterValue current) || !Equals(current, pair.Value))
                {
                    updates[pair.Key] = pair.Value;
                }
            }
        }

        /// <summary>
        /// Shows the rejection dialog with its single keep choice only while the commit is current,
        /// then settles and restores the field's earlier value if still current. Every path returns
        /// false, so callers treat the change as not applied.
        /// </summary>
        internal async Task<bool> RejectAsync(ShimWedgeBasisChange change)
        {
            if (!IsStale())
            {
                await owner.AskShimWedgeAsync(
                    owner.CadTexts["ShimWedge.Basis.RejectTitle"],
                    owner.ShimWedgeBasisText(change),
                    "keep",
                    owner.CadTexts["ShimWedge.Basis.Keep"],
                    [],
                    null,
                    true,
                    null);
            }
            if (!await SettleAsync())
            {
                return false;
            }
            if (!IsStale())
            {
                await owner.RestoreShimWedgeFieldAsync(field, before);
            }
            return false;
        }

        /// <summary>
        /// Builds the issue heading from the issue's code and message through the owner.
        /// </summary>
        internal string StyleIssueHead(TemplateValidationIssue issue)
        {
            return owner.ShimWedgeIssueHead(issue.Code, issue.Message);
        }

        internal string BaseIssueHead(TemplateValidationIssue issue)
        {
            return owner.ShimWedgeIssueHead(issue.Code, issue.Message);
        }

        internal bool IsOwnPendingStep(
            (object, string, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>) step)
        {
            return step.Item1 == token;
        }
    }

    /// <summary>
    /// prior holds the values before the switch and to the chosen style; Change works out the
    /// switch through the resolver, and the texts show the chosen option's display name, with
    /// firstIssues added in the draft wording.
    /// </summary>
    private sealed class ShimWedgeStyleSwitch
    {
        public Dictionary<string, TemplateParameterValue> prior = null!;
        public string to = null!;
        public string firstIssues = null!;
        public ShimWedgeFieldCommit commit = null!;

        internal ShimWedgeStyleChange Change()
        {
            return ShimWedgeParameterResolver.StyleSwitch(prior, to);
        }

        internal string SwitchedText()
        {
            return commit.owner.CadTexts.Format("ShimWedge.Host.StyleSwitched", [ShimWedgeChoiceName("style", to)]);
        }

        internal string SwitchedDraftText()
        {
            return commit.owner.CadTexts.Format(
                "ShimWedge.Host.StyleSwitchedDraft",
                [ShimWedgeChoiceName("style", to), firstIssues]);
        }
    }

    /// <summary>
    /// Same shape as the style switch, but Change uses the resolver's base switch and names are
    /// looked up under the g.base choice.
    /// </summary>
    private sealed class ShimWedgeBaseSwitch
    {
        public Dictionary<string, TemplateParameterValue> prior = null!;
        public string to = null!;
        public string firstIssues = null!;
        public ShimWedgeFieldCommit commit = null!;

        internal ShimWedgeStyleChange Change()
        {
            return ShimWedgeParameterResolver.BaseSwitch(prior, to);
        }

        internal string SwitchedText()
        {
            return commit.owner.CadTexts.Format("ShimWedge.Host.StyleSwitched", [ShimWedgeChoiceName("g.base", to)]);
        }

        internal string SwitchedDraftText()
        {
            return commit.owner.CadTexts.Format(
                "ShimWedge.Host.StyleSwitchedDraft",
                [ShimWedgeChoiceName("g.base", to), firstIssues]);
        }
    }

    private sealed class ShimWedgeStyleBasis
    {
        public ShimWedgeBasisChange change = null!;
        public ShimWedgeFieldCommit commit = null!;

        /// <summary>
        /// Wording comes from the owner's basis text for the stored change.
        /// </summary>
        internal string Text()
        {
            return commit.owner.ShimWedgeBasisText(change);
        }
    }

    private sealed class ShimWedgeBaseBasis
    {
        public ShimWedgeBasisChange change = null!;
        public ShimWedgeFieldCommit commit = null!;

        internal string Text()
        {
            return commit.owner.ShimWedgeBasisText(change);
        }
    }

    /// <summary>
    /// Pairs a snapshot of parameter values with the cancellation token for one display rebuild;
    /// the mesh build and failure helpers reach the owner and panel through it.
    /// </summary>
    private sealed class ShimWedgeDisplayRebuild
    {
        public Dictionary<string, TemplateParameterValue> values = null!;
        public CancellationToken token;
        public CadEditorViewModel owner = null!;
        public TemplateSettingsViewModel vm = null!;

        internal ShimWedgeModel Evaluate()
        {
            // The cached evaluation receives the rebuild's token so the evaluation can be
            // cancelled along with the rebuild.
            return ShimWedgeParameterResolver.EvaluateCached(values, token);
        }

        internal string AwaitingText()
        {
            return owner.CadTexts["ShimWedge.Identity.DraftAwaiting"];
        }
    }

    private sealed class ShimWedgeMeshBuild
    {
        public ShimWedgeModel model = null!;
        public ShimWedgeGenerationRequest request = null!;
        public bool displayWasApplied;
        public int displayVersion;
        public ShimWedgeDisplayRebuild rebuild = null!;

        /// <summary>
        /// Both builds use the rebuild's token, so cancelling the rebuild cancels mesh work too.
        /// </summary>
        internal CadMeshData BuildDiagnostic()
        {
            return ShimWedgeGenerator.BuildDiagnostic(model, rebuild.token);
        }

        internal CadPartSetTemplateInstance Generate()
        {
            return ShimWedgeGenerator.Generate(request, rebuild.token);
        }

        internal string StatusText()
        {
            // When the display was applied the status carries displayVersion; otherwise a plain
            // preview-valid text is shown.
            return displayWasApplied
                ? rebuild.owner.CadTexts.Format("ShimWedge.Host.Updated", [displayVersion])
                : rebuild.owner.CadTexts["Template.Host.PreviewValid.ShimWedge"];
        }
    }

    private sealed class MeshFailureText
    {
        public Exception exception = null!;
        public ShimWedgeDisplayRebuild rebuild = null!;

        internal string Reason()
        {
            // Generation exceptions are worded from their code and message and blocked part sets
            // from their block text; any other exception falls back to the shared failure text
            // under the mesh-failed key.
            if (exception is ShimWedgeGenerationException generationException)
            {
                return rebuild.owner.TemplateGenerationText(generationException.Code, generationException.Message);
            }
            if (exception is PartSetBlockedException blocked)
            {
                return PartSetBlockText(blocked.Message, blocked.Code);
            }
            return TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.ShimWedge");
        }
    }

    private sealed class KeptPreviewText
    {
        public int? keptVersion;
        public bool wholeReason;
        public MeshFailureText failure = null!;

        internal string StatusText()
        {
            CadEditorViewModel owner = failure.rebuild.owner;
            // Example: keptVersion 3 formats the kept-version text with 3; null gives the
            // no-new-preview text.
            string warning = keptVersion is { } version
                ? owner.CadTexts.Format("Template.Host.KeptVersion", [version])
                : owner.CadTexts["Template.Host.NoNewPreview"];
            // Without the whole reason the panel wraps the warning in its generation issue status;
            // otherwise the failure reason is appended to the warning.
            if (!wholeReason)
            {
                return failure.rebuild.vm.GenerationIssueStatus(warning);
            }
            return owner.CadTexts.Format("Template.Host.KeptWithReason", [warning, failure.Reason()]);
        }
    }

    /// <summary>
    /// Locations match on the edit session's instance id; outputs and items match on itemId.
    /// </summary>
    private sealed class EditOutputMatch
    {
        public TemplateEditSession<CadPartSetTemplateInstance> edit = null!;
        public Guid itemId;

        internal bool IsEditedLocation(CadPartSetLocation location)
        {
            return location.Instance.InstanceId == edit.InstanceId;
        }

        internal bool IsItemOutput(CadPartSetTemplateOutput output)
        {
            return output.ItemId == itemId;
        }

        internal bool IsItem(CadDesignItem item)
        {
            return item.Id == itemId;
        }
    }

    private sealed partial class ShimWedgeDimensionFrame
    {
        /// <summary>
        /// placement puts template points into the part's frame, own is applied next, and map
        /// converts the result to viewport space; ft and lift serve FootTop, and items collects the
        /// dimensions.
        /// </summary>
        public CadRigidPose placement = null!;
        public Matrix4x4 own;
        public TemplateWorldMapping map = null!;
        public bool scaled;
        public List<ViewportDimension> items = null!;
        public ShimWedgeFoot ft = null!;
        public double lift;

        internal Vector3 Point(double x, double y, double z)
        {
            CadVector3 placed = placement.Point(new CadVector3(x, y, z));
            Vector3 owned = TransformPoint(placed.X, placed.Y, placed.Z, own);
            return map.Point(owned.X, owned.Y, owned.Z);
        }

        /// <summary>
        /// Like Point but skips the own matrix.
        /// </summary>
        internal Vector3 UnownedPoint(double x, double y, double z)
        {
            CadVector3 placed = placement.Point(new CadVector3(x, y, z));
            return map.Point(placed.X, placed.Y, placed.Z);
        }

        internal void AddLinear(
            string id,
            string name,
            (double X, double Y, double Z) a,
            (double X, double Y, double Z) b,
            (double X, double Y, double Z) offset,
            double nominal)
        {
            Vector3 start = Point(a.X, a.Y, a.Z);
            Vector3 end = Point(b.X, b.Y, b.Z);
            // Dimensions shorter than 0.0001 after mapping are dropped so no zero-length dimension
            // is drawn.
            if (Vector3.Distance(start, end) < 0.0001)
            {
                return;
            }
            // The offset is mapped through the same transforms and start subtracted, so the
            // dimension's offset direction follows placement, own and mapping.
            Vector3 direction = Point(a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z) - start;
            // The label shows the mapped distance; when scaled it also adds the nominal value in
            // the scaled suffix, wrapped at 40.
            string label = ShimWedgeWrapLabel(
                name + " " + SwMm(Vector3.Distance(start, end)) + " mm"
                    + (scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", [SwMm(nominal)]) : ""),
                40);
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end, direction, label, id));
        }

        internal void AddDiameter(
            string id,
            (double X, double Y, double Z) at,
            (double X, double Y, double Z) toward,
            string text)
        {
            // Diameter dimensions take their two points from at and toward and pass a zero offset
            // vector.
            items.Add(new ViewportDimension(
                ViewportDimensionKind.Diameter,
                Point(at.X, at.Y, at.Z),
                Point(toward.X, toward.Y, toward.Z),
                Vector3.Zero,
                ShimWedgeWrapLabel(text, 40),
                id));
        }

        /// <summary>
        /// The foot's height at x raised by lift.
        /// </summary>
        internal double FootTop(double x)
        {
            return ShimWedgeContacts.FootZ(ft, x) + lift;
        }
    }
}
