/*
 * Small holder classes that bundle the state picture-frame editing methods on the CAD editor view
 * model need. StyleChangeScope.RegisterAsync orders a queued parameter step behind earlier commits
 * and rebuilds only when the owner asks for it. The other scopes format localized status,
 * suggestion and failure text; resolve item ids for generated members; match design items; and
 * turn model coordinates into viewport dimensions through placement, frame-use pose, a per-role
 * matrix and the world mapping. The last group emits outline points (rounded rects, hexagons,
 * circles) shifted by pose offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Jobs;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PictureFrame;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private sealed partial class StyleChangeScope
    {
        // Registers the queued parameter step once the earlier commits
        // have settled; returns false when the edit went stale meanwhile.
        internal async Task<bool> RegisterAsync()
        {
            // Repeat calls return true at once, so the draft resolve, EndEdit and ReleaseStep
            // below run at most once per scope.
            if (registered)
                return true;
            // Unqueued steps skip waiting and rebuilding and register against the values already
            // held.
            if (queued)
            {
                // Strictly step-by-step: wait for the earlier in-flight
                // commit before this rebuild.
                if (priorCommit != null)
                {
                    // The field is cleared before awaiting so a later call does not wait on the
                    // same commit again.
                    Task prior = priorCommit;
                    priorCommit = null;
                    await prior;
                    // The owner's edit can change while suspended, so staleness is rechecked after
                    // every await and the step is abandoned without registering.
                    if (IsStale())
                        return false;
                }
                // An earlier step that already finished is not awaited; otherwise it is cleared
                // and awaited like the prior commit.
                if (earlier != null && !earlier.IsCompleted)
                {
                    Task pendingEarlier = earlier;
                    earlier = null;
                    await pendingEarlier;
                    if (IsStale())
                        return false;
                }
                // Starts from the owner's live values and overlays the queued steps on top to form
                // the values this step should rebuild from.
                Dictionary<string, TemplateParameterValue> current =
                    owner.PictureFrameValues();
                // Index of the first queued step carrying this scope's token, or -1 when it is no
                // longer queued.
                int pending = owner._pfrQueuedSteps.FindIndex(
                    s => s.Item1 == token);
                // Walks newest to oldest down to the pending index (or to 0 when pending is -1),
                // so for a repeated key the oldest step in range wins. Example: queue [A{w=10},
                // B{w=12}], pending 0: k=1 writes 12, then k=0 writes 10, leaving w=10.
                for (int k = owner._pfrQueuedSteps.Count - 1;
                    k >= Math.Max(pending, 0); k--)
                {
                    foreach (var (pkey, pvalue) in
                        owner._pfrQueuedSteps[k].Item3)
                    {
                        current[pkey] = pvalue;
                    }
                }
                // With this step's token gone from the queue, a single-valued field is put back to
                // its value before the edit; multi-value fields are left as overlaid.
                if (pending < 0
                    && !IsPictureFrameMultiField(field)
                    && before.TryGetValue(
                        field, out TemplateParameterValue beforeValue))
                {
                    current[field] = beforeValue;
                }
                // Rebuilds only when the owner reports that these values need a prior commit, and
                // never for a multi-value field whose token has left the queue.
                if (!(pending < 0
                    && IsPictureFrameMultiField(field))
                    && owner.NeedsPictureFramePriorCommit(
                        edit, current))
                {
                    await owner.RebuildPictureFrameAsync(current, null);
                    if (IsStale())
                        return false;
                }
                // Re-read after the possible rebuild so the registered values match what the owner
                // now holds.
                values = owner.PictureFrameValues();
            }
            registered = true;
            // The draft for this field is cleared and then resolved, ending the in-progress input
            // before the step is released.
            edit.ChangeDraft(draftField, null);
            edit.ResolveDraft(draftField);
            // Step settled → close the edit unit so the stack's
            // next push opens a fresh window.
            if (structural)
                edit.EndEdit();
            // Remembers on the owner whether the step just registered was structural.
            owner._pfrLastStepStructural = structural;
            // The hold is released last, after the draft and edit unit are settled.
            edit.ReleaseStep(hold);
            return true;
        }
    }

    /// <summary>
    /// Carries the source and target style, the switch plan and the parent scope for the two
    /// style-switch status messages.
    /// </summary>
    private sealed class StyleSwitchScope
    {
        public string from;

        public string to;

        public PictureFrameStyleSwitch plan;

        public StyleChangeScope scope;

        internal string SwitchedText()
        {
            return scope.owner.CadTexts.Format("PictureFrame.Host.StyleSwitched", CadEditorViewModel.PictureFrameStyleName(from), CadEditorViewModel.PictureFrameStyleName(to));
        }

        internal string SwitchedDraftText()
        {
            // Only the first two plan problems are listed, joined with the localized clause
            // separator.
            return scope.owner.CadTexts.Format("PictureFrame.Host.StyleSwitchedDraft", CadEditorViewModel.PictureFrameStyleName(to), string.Join(scope.owner.CadTexts["PictureFrame.Arg.ClauseSeparator"], from problem in plan.Problems.Take(2) select CadEditorViewModel.PictureFrameArgumentText(problem)));
        }
    }

    /// <summary>
    /// Joins the collected clause lines into one localized sentence using the shared clause
    /// separator.
    /// </summary>
    private sealed class ClauseListScope
    {
        public List<string> lines;

        public StyleChangeScope scope;

        internal string LinesText()
        {
            return string.Join(scope.owner.CadTexts["PictureFrame.Arg.ClauseSeparator"], from line in lines select CadEditorViewModel.PictureFrameArgumentText(line));
        }
    }

    /// <summary>
    /// Snapshot of the edit session, panel, parameter values and device taken before a fix
    /// suggestion is computed, used to detect whether the suggestion still applies.
    /// </summary>
    private sealed class SuggestionScope
    {
        public TemplateEditSession<CadPartSetTemplateInstance> edit;

        public CadEditorViewModel owner;

        public TemplateSettingsViewModel vm;

        public Dictionary<string, TemplateParameterValue> before;

        public PictureFrameDevice device;

        public PictureFrameSuggestion plan;

        internal bool IsUnchanged()
        {
            // Unchanged only when the same edit session and panel are still active, no input is
            // pending, and the current values equal the snapshot; any other case counts as stale.
            if (edit == owner._pfrEdit && vm == owner._pfrPanel && owner.PictureFramePendingInput(edit) == null)
            {
                return CadEditorViewModel.PictureFrameSameValues(owner.PictureFrameValues(), before);
            }

            return false;
        }

        internal PictureFrameSuggestion Suggest()
        {
            // Suggests from the snapshot values, not the live ones, with no cancellation.
            return PictureFrameFixes.Suggest(before, device, default(CancellationToken));
        }

        internal string StaleTextBefore()
        {
            return owner.CadTexts["PictureFrame.Suggest.Stale"];
        }

        internal DeskPlateLine SuggestionLine(string line, int i)
        {
            // Each line gets a dimension id ending in its index, e.g. i=2 gives
            // "Design.PictureFrame.Suggest.Line.2".
            return new DeskPlateLine(owner.CadTexts["PictureFrame.Suggest.Line"], CadEditorViewModel.PictureFrameArgumentText(line), "Design.PictureFrame.Suggest.Line." + i.ToString());
        }

        internal string StaleTextAfter()
        {
            return owner.CadTexts["PictureFrame.Suggest.Stale"];
        }

        internal string PlanText()
        {
            return string.Join(owner.CadTexts["PictureFrame.Arg.ClauseSeparator"], from line in plan.Lines select CadEditorViewModel.PictureFrameArgumentText(line));
        }
    }

    /// <summary>
    /// Inputs for one generation run: the parameter values, device, cancellation token, owner and
    /// settings panel.
    /// </summary>
    private sealed class GenerationScope
    {
        public Dictionary<string, TemplateParameterValue> values;

        public PictureFrameDevice device;

        public CancellationToken token;

        public CadEditorViewModel owner;

        public TemplateSettingsViewModel vm;

        internal PictureFrameModel Evaluate()
        {
            return PictureFrameEvaluator.EvaluateCached(values, device, null, token);
        }

        internal Guid ItemIdFor(string r)
        {
            // Item ids come first from the current item map, then from the start map; a role in
            // neither gets a new Guid on every call, so the result is not stable across calls for
            // that role.
            if (owner._pfrItemIds.TryGetValue(r, out var value))
            {
                return value;
            }

            if (!owner._pfrStartIds.TryGetValue(r, out var value2))
            {
                return Guid.NewGuid();
            }

            return value2;
        }

        internal string DraftAwaitingText()
        {
            return owner.CadTexts["PictureFrame.Identity.DraftAwaiting"];
        }
    }

    /// <summary>
    /// Evaluated model, member roles and generation request of a finished run, plus whether a
    /// display update was applied and its version number.
    /// </summary>
    private sealed class GenerationResultScope
    {
        public PictureFrameModel model;

        public IReadOnlyList<string> roles;

        public PictureFrameGenerationRequest request;

        public bool displayWasApplied;

        public int displayVersion;

        public GenerationScope generation;

        internal IReadOnlyDictionary<string, CadMeshData> BuildDiagnostic()
        {
            return PictureFrameGenerator.BuildDiagnostic(model, generation.token);
        }

        internal CadRigidPose PrintFrameFor(KeyValuePair<string, CadMeshData> p)
        {
            return PictureFrameGenerator.PrintFrame(model, p.Key);
        }

        internal string MemberName(string r)
        {
            // A single-role frame uses the bare frame name; with several roles each member is
            // labelled "name · role name".
            if (roles.Count != 1)
            {
                return generation.owner._pfrName + " · " + CadEditorViewModel.PictureFrameRoleName(r, model.Style);
            }

            return generation.owner._pfrName;
        }

        internal CadPartSetTemplateInstance Generate()
        {
            // Identity is applied to the generated instance before it is returned.
            CadPartSetTemplateInstance cadPartSetTemplateInstance = PictureFrameGenerator.Generate(request, generation.token);
            PictureFrameGenerator.Identity(cadPartSetTemplateInstance);
            return cadPartSetTemplateInstance;
        }

        internal string StatusText()
        {
            // Without an applied display update the generic valid-preview text is shown; otherwise
            // the text carries the display version.
            if (!displayWasApplied)
            {
                return generation.owner.CadTexts["Template.Host.PreviewValid.PictureFrame"];
            }

            return generation.owner.CadTexts.Format("PictureFrame.Host.Updated", displayVersion);
        }
    }

    private sealed class GenerationFailureScope
    {
        public Exception exception;

        public GenerationScope generation;

        internal string FailureText()
        {
            // Checked in order: picture-frame generation errors use their code and message,
            // part-set blocks use their own text, and anything else falls back to the shared
            // mesh-failed resolution.
            if (!(exception is PictureFrameGenerationException ex))
            {
                if (!(exception is Brinelor.Desktop.Cad.PartSetBlockedException blocked))
                {
                    return TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.PictureFrame");
                }
                return CadEditorViewModel.PartSetBlockText(blocked.Message, blocked.Code);
            }

            return generation.owner.TemplateGenerationText(ex.Code, ex.Message);
        }
    }

    private sealed class KeptPreviewScope
    {
        public int? keptVersion;

        public bool wholeReason;

        public GenerationFailureScope failure;

        internal string KeptText()
        {
            // No kept version gives the no-new-preview text; otherwise the text names the kept
            // version number.
            string text = ((!keptVersion.HasValue) ? failure.generation.owner.CadTexts["Template.Host.NoNewPreview"] : failure.generation.owner.CadTexts.Format("Template.Host.KeptVersion", keptVersion ?? 0));
            // Without the whole-reason flag the panel wraps the text in its own issue status; with
            // it the failure text is appended as the reason.
            if (!wholeReason)
            {
                return failure.generation.vm.GenerationIssueStatus(text);
            }

            return failure.generation.owner.CadTexts.Format("Template.Host.KeptWithReason", text, failure.FailureText());
        }
    }

    /// <summary>
    /// Predicates that match the edited instance's location, its output for one item id, and the
    /// design item with that id.
    /// </summary>
    private sealed class ItemLookupScope
    {
        public TemplateEditSession<CadPartSetTemplateInstance> edit;

        public Guid itemId;

        internal bool IsEditedInstance(CadPartSetLocation x)
        {
            return x.Instance.InstanceId == edit.InstanceId;
        }

        internal bool IsItemOutput(CadPartSetTemplateOutput o)
        {
            return o.ItemId == itemId;
        }

        internal bool IsItem(CadDesignItem i)
        {
            return i.Id == itemId;
        }
    }

    private sealed partial class DimensionScope
    {
        /// <summary>
        /// Draft mesh and print-frame overrides by role; either may be null, in which case outputs
        /// keep their own mesh.
        /// </summary>
        public IReadOnlyDictionary<string, CadMeshData> draftMeshes;

        public IReadOnlyDictionary<string, CadRigidPose> draftFrames;

        public PictureFrameModel model;

        public string viewMode;

        public int progress;

        public List<CadPartSetTemplateOutput> shownAll;

        public Dictionary<string, Matrix4x4> own;

        public CadRigidPose placement;

        public CadRigidPose frameUse;

        public TemplateWorldMapping map;

        public List<ViewportDimension> items;

        public bool scaled;

        internal CadPartSetTemplateOutput WithDraftMesh(CadPartSetTemplateOutput o)
        {
            CadMeshData value;
            // Falls back to the unchanged output when no draft mesh exists for the role or the
            // frame map is null; when a mesh exists, draftFrames must also hold that role or the
            // indexer throws.
            if (draftMeshes == null
                || !draftMeshes.TryGetValue(
                    o.Role, out value)
                || draftFrames == null)
            {
                return o;
            }
            return o with
            {
                Mesh = value,
                PrintFrame = draftFrames[o.Role]
            };
        }

        internal Matrix4x4 MemberMatrix(CadPartSetTemplateOutput o)
        {
            // A null member matrix from the owner helper becomes identity, leaving the member
            // where placement puts it.
            return CadEditorViewModel.PictureFrameMemberMatrix(o, model, viewMode, progress, shownAll) ?? Matrix4x4.Identity;
        }

        internal Matrix4x4 OwnMatrix(string role)
        {
            if (!own.TryGetValue(role, out var value))
            {
                return Matrix4x4.Identity;
            }

            return value;
        }

        /// <summary>
        /// Swaps y and z before applying frame use, then placement, the role's own matrix and the
        /// world mapping. Example: (10,20,30) enters frame use as (10,30,20).
        /// </summary>
        internal Vector3 MemberPoint(string role, double x, double y, double z)
        {
            CadVector3 cadVector = placement.Point(frameUse.Point(new CadVector3(x, z, y)));
            Vector3 moved = CadEditorViewModel.TransformPoint(cadVector.X, cadVector.Y, cadVector.Z, OwnMatrix(role));
            return map.Point(moved.X, moved.Y, moved.Z);
        }

        /// <summary>
        /// Same chain without frame use or axis swap, and always with the "base" role matrix.
        /// </summary>
        internal Vector3 BasePoint(double x, double y, double z)
        {
            CadVector3 cadVector = placement.Point(new CadVector3(x, y, z));
            Vector3 moved = CadEditorViewModel.TransformPoint(cadVector.X, cadVector.Y, cadVector.Z, OwnMatrix("base"));
            return map.Point(moved.X, moved.Y, moved.Z);
        }

        /// <summary>
        /// Like MemberPoint but skips the role matrix, giving the frame's rest position before any
        /// per-member move.
        /// </summary>
        internal Vector3 FrameRestPoint(double x, double y, double z)
        {
            CadVector3 cadVector = placement.Point(frameUse.Point(new CadVector3(x, z, y)));
            return map.Point(cadVector.X, cadVector.Y, cadVector.Z);
        }

        internal Vector3 PlacedRestPoint(double x, double y, double z)
        {
            CadVector3 cadVector = placement.Point(new CadVector3(x, y, z));
            return map.Point(cadVector.X, cadVector.Y, cadVector.Z);
        }

        internal void AddLinear(string id, string name, bool isReference, Vector3 wa, Vector3 wb, Vector3 woff, double nominal)
        {
            // Endpoints closer than 0.0001 in world units add no dimension. The label shows the
            // measured world distance, with the nominal value appended when the view is scaled;
            // the offset is passed as a vector relative to wa.
            if (!(Vector3.Distance(wa, wb) < 0.0001))
            {
                string text = CadEditorViewModel.UiTexts.Format(isReference ? "PictureFrame.Dim.RefValue" : "PictureFrame.Dim.Value", name, CadEditorViewModel.PfgMm(Vector3.Distance(wa, wb))) + (scaled ? CadEditorViewModel.UiTexts.Format("Template.Dim.ScaledSuffix", CadEditorViewModel.PfgMm(nominal)) : "");
                items.Add(new ViewportDimension(ViewportDimensionKind.Linear, wa, wb, woff - wa, CadEditorViewModel.PictureFrameWrapLabel(text), id));
            }
        }

        internal void AddMemberLinear(string id, string name, (double x, double y, double z) a, (double x, double y, double z) b, (double x, double y, double z) offset, double nominal, string role = "frame", bool isReference = false)
        {
            // The offset point is formed in member space as a+offset and then transformed, so the
            // leader direction follows the member's transform.
            AddLinear(id, name, isReference, MemberPoint(role, a.x, a.y, a.z), MemberPoint(role, b.x, b.y, b.z), MemberPoint(role, a.x + offset.x, a.y + offset.y, a.z + offset.z), nominal);
        }

        internal void AddBaseLinear(string id, string name, (double x, double y, double z) a, (double x, double y, double z) b, (double x, double y, double z) offset, double nominal)
        {
            AddLinear(id, name, isReference: false, BasePoint(a.x, a.y, a.z), BasePoint(b.x, b.y, b.z), BasePoint(a.x + offset.x, a.y + offset.y, a.z + offset.z), nominal);
        }

        internal void AddMemberDiameter(string id, (double x, double y, double z) at, (double x, double y, double z) toward, string text, string role = "frame")
        {
            // Diameter dimensions carry a zero offset; the two mapped points give centre and
            // direction.
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, MemberPoint(role, at.x, at.y, at.z), MemberPoint(role, toward.x, toward.y, toward.z), Vector3.Zero, CadEditorViewModel.PictureFrameWrapLabel(text), id));
        }

        internal void AddBaseDiameter(string id, (double x, double y, double z) at, (double x, double y, double z) toward, string text)
        {
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, BasePoint(at.x, at.y, at.z), BasePoint(toward.x, toward.y, toward.z), Vector3.Zero, CadEditorViewModel.PictureFrameWrapLabel(text), id));
        }

        internal Vector3 PlacedPoint(double x, double y, double z)
        {
            CadVector3 cadVector = placement.Point(new CadVector3(x, y, z));
            return map.Point(cadVector.X, cadVector.Y, cadVector.Z);
        }

        /// <summary>
        /// Uses placement and world mapping only, with no frame use or role matrix.
        /// </summary>
        internal void AddPlacedLinear(string id, string name, (double x, double y, double z) a, (double x, double y, double z) b, (double x, double y, double z) off, double nominal)
        {
            AddLinear(id, name, isReference: false, PlacedPoint(a.x, a.y, a.z), PlacedPoint(b.x, b.y, b.z), PlacedPoint(a.x + off.x, a.y + off.y, a.z + off.z), nominal);
        }

        internal bool HasMember(string r)
        {
            return model.Member(r) != null;
        }
    }

    private sealed class PrintMemberScope
    {
        public Matrix4x4 matrix;

        public string role;

        public DimensionScope dims;

        /// <summary>
        /// Applies the print-member matrix to a mesh vertex position.
        /// </summary>
        internal Vector3 Transform(CadMeshVertex v)
        {
            return CadEditorViewModel.TransformPoint(v.Position.X, v.Position.Y, v.Position.Z, matrix);
        }

        /// <summary>
        /// Points are taken as already placed and only world-mapped; unlike AddLinear there is no
        /// near-zero length check, and the id gets "." plus the output role so each printed member
        /// stays distinct.
        /// </summary>
        internal void AddPrintLinear(string id, string name, Vector3 pa, Vector3 pb, Vector3 offset, ref PrintDimensionScope scope)
        {
            Vector3 wa = dims.map.Point(pa.X, pa.Y, pa.Z);
            Vector3 wb = dims.map.Point(pb.X, pb.Y, pb.Z);
            dims.items.Add(new ViewportDimension(ViewportDimensionKind.Linear, wa, wb, dims.map.Point(pa.X + offset.X, pa.Y + offset.Y, pa.Z + offset.Z) - wa, CadEditorViewModel.UiTexts.Format("PictureFrame.Dim.PrintValue", role, name, CadEditorViewModel.PfgMm(Vector3.Distance(wa, wb))), id + "." + scope.output.Role));
        }
    }

    private sealed class PieceListScope
    {
        public IReadOnlyList<string> lacking;

        public DimensionScope dims;

        /// <summary>
        /// Roles in the lacking list get the missing-piece text; others list the member's size
        /// values through PfgMm joined by "×".
        /// </summary>
        internal string PieceText(string r)
        {
            if (!lacking.Contains(r))
            {
                return CadEditorViewModel.UiTexts.Format("PictureFrame.Dim.Piece", CadEditorViewModel.PictureFrameRoleName(r, dims.model.Style), string.Join("×", from d in dims.model.Member(r).Size select CadEditorViewModel.PfgMm(d)));
            }

            return CadEditorViewModel.UiTexts.Format("PictureFrame.Dim.PieceMissing", CadEditorViewModel.PictureFrameRoleName(r, dims.model.Style));
        }
    }

    private sealed class SectionProjectionScope
    {
        public bool world;

        public DimensionScope dims;

        public Func<CadVector3, Vector3> toView;

        /// <summary>
        /// World projection uses placement alone; otherwise the point also passes through frame use
        /// with the y/z swap.
        /// </summary>
        internal Vector3 ToView(CadVector3 p)
        {
            if (!world)
            {
                return dims.FrameRestPoint(p.X, p.Y, p.Z);
            }

            return dims.PlacedRestPoint(p.X, p.Y, p.Z);
        }
    }

    private sealed partial class SectionPlaneScope
    {
        public PictureFrameSectionPlane plane;

        internal double Distance(CadVector3 p)
        {
            // Pairs the normal's Y with the point's Z and its Z with the point's Y, matching the
            // swap used when member points are placed.
            return plane.Normal.X * p.X + plane.Normal.Y * p.Z + plane.Normal.Z * p.Y - plane.D;
        }

        internal bool IsAbove(CadVector3 p)
        {
            // A tolerance of -1e-9 lets points lying on the plane count as above it.
            return Distance(p) >= -1e-09;
        }
    }

    private sealed class FramePoseScope
    {
        public bool explode;

        public IReadOnlyDictionary<string, (double x, double y, double z, bool reversed)> pose;

        public PictureFrameDims m;

        public PictureFrameBox ph;

        public PictureFrameBox sv;

        /// <summary>
        /// Exploded views use the given offsets directly; without a pose every part sits at the
        /// origin offset.
        /// </summary>
        internal (double, double, double) Offset(string k, (double, double, double) exploded)
        {
            if (explode)
            {
                return exploded;
            }

            if (pose == null)
            {
                return (0.0, 0.0, 0.0);
            }

            // On desk frames the mount pose is added to every part except "wall". Example: mount
            // (0,5,0) with part (1,0,0) gives (1,5,0), while "wall" at (1,0,0) stays (1,0,0). The
            // reversed flag is not read here.
            var (mountX, mountY, mountZ) = ((m.Desk && pose.TryGetValue("mount", out var mount)) ? (mount.x, mount.y, mount.z) : (0.0, 0.0, 0.0));
            var (partX, partY, partZ) = (pose.TryGetValue(k, out var part) ? (part.x, part.y, part.z) : (0.0, 0.0, 0.0));
            if (!(k == "wall"))
            {
                return (partX + mountX, partY + mountY, partZ + mountZ);
            }

            return (partX, partY, partZ);
        }
    }

    private sealed class RoundRectScope
    {
        public (double x, double y, double z) d;

        public FramePoseScope frame;

        internal CadVector3[] Ring(double z)
        {
            // Rounded-rect outline over the ph box's X and Y extents with corner radius m.Pr,
            // lifted to height z and shifted by d.
            return (from q in CadEditorViewModel.PictureFrameRoundRect(frame.ph.X0, frame.ph.X1, frame.ph.Y0, frame.ph.Y1, frame.m.Pr)
                    select CadEditorViewModel.OffsetPoint(q.Item1, q.Item2, z, d)).ToArray();
        }
    }

    private sealed class FloorOutlineScope
    {
        public (double x, double y, double z) d;

        public FramePoseScope frame;

        internal CadVector3 FloorPoint((double x, double y) q)
        {
            // Floor outline points sit at the sv box's lower Z and are shifted by d.
            return CadEditorViewModel.OffsetPoint(q.x, q.y, frame.sv.Z0, d);
        }
    }

    private sealed class HexOffsetScope
    {
        public (double x, double y, double z) dn;
    }

    private sealed class HexagonScope
    {
        public double cx;

        public double r;

        public double cz;

        public HexOffsetScope offset;

        internal CadVector3[] Hexagon(double y)
        {
            // Six corners starting at π/6 and stepping 60°, laid in the x-z plane around (cx, cz)
            // at height y, then shifted by the offset.
            return (from i in Enumerable.Range(0, 6)
                    let a = 0.5235987755982988 + (double)i * Math.PI / 3.0
                    select CadEditorViewModel.OffsetPoint(cx + r * Math.Cos(a), y, cz + r * Math.Sin(a), offset.dn)).ToArray();
        }
    }

    private sealed class CircleScope
    {
        public double x;

        public double r;

        public (double x, double y, double z) d;

        public double z;

        internal CadVector3[] Circle(double y)
        {
            // Twenty-four points at 15° (π/12) steps around (x, z) at height y, with d added
            // directly to each coordinate.
            return (from i in Enumerable.Range(0, 24)
                    select new CadVector3(x + r * Math.Cos((double)i * Math.PI / 12.0) + d.x, y + d.y, z + r * Math.Sin((double)i * Math.PI / 12.0) + d.z)).ToArray();
        }
    }

    private sealed partial class CylinderScope
    {
        public double x;

        public double r;

        public (double x, double y, double z) d;

        public double y;
    }
}
