/*
 * Nested helper classes capture state for LINQ predicates and asynchronous callbacks in the CAD
 * editor. Matchers select JSON program nodes, B-rep sources, faces or edges by id, kind or
 * instance. Scope classes hold a reference to the owning view model plus captured generation
 * counters, fingerprints or baselines, and compare them against the owner's live fields before
 * they touch state. That way a preview, export or commit that finishes after the user has moved on
 * is dropped instead of overwriting newer state.
 */
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using DesktopCad = Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Maps a point stored as a JSON number array into the object's frame using the captured
    /// transform.
    /// </summary>
    sealed class BrepPointScope
    {
        public CadBrepObjectSource source;
        public Matrix4x4 transform;
        public bool MatchesObject(TorviNia.Core.Models.CadObject x) => x.Id == source.ObjectId;
        public Vector3 TransformPoint(JsonElement point)
        {
            // Each number is narrowed from double to float; only the first three elements are
            // used.
            var xyz = point.EnumerateArray().Select(n => (float)n.GetDouble()).ToArray();
            // Vector3.Transform applies the matrix's translation, so with a translation of
            // (10,0,0) the point [1,2,3] becomes (11,2,3).
            return Vector3.Transform(new Vector3(xyz[0], xyz[1], xyz[2]), transform);
        }
    }
    sealed class BrepEngineeringScope
    {
        public CadBrepObjectSource source;
        public CadEditorViewModel owner;
        public long generation;
        public long inputGeneration;
        public bool MatchesObject(TorviNia.Core.Models.CadObject x) => x.Id == source.ObjectId;
        /// <summary>
        /// The result is current only while the editor is open, both generation counters still
        /// equal the owner's, and the owner's current source has the same fingerprint and mesh
        /// hash; if the owner has no current source, the null fingerprint fails the comparison
        /// unless the captured one is also null.
        /// </summary>
        public bool IsCurrent() => owner.IsBrepEditorOpen && generation == owner._brepEngineeringGeneration && inputGeneration == owner._brepInputGeneration && owner.CurrentBrepSource?.SourceFingerprint == source.SourceFingerprint && owner.CurrentBrepSource?.MeshHash == source.MeshHash;
    }
    sealed class BrepExportScope
    {
        public CadBrepObjectSource source;
        public CadEditorViewModel owner;
        public string baseline;
        public bool MatchesObject(TorviNia.Core.Models.CadObject x) => x.Id == source.ObjectId;
        /// <summary>
        /// String equality compares content, so an export stays current while the editor is open
        /// and the owner's baseline text is unchanged.
        /// </summary>
        public bool IsCurrent() => owner.IsBrepEditorOpen && baseline == owner.BrepExportBaseline;
    }
    sealed class BrepFaceInstanceMatch
    {
        public DesktopCad.DesktopCadBrepFaceReference face;
        /// <summary>
        /// The node's instance string is compared with the Guid in "D" format (hyphenated); a node
        /// without an instance yields null and never matches.
        /// </summary>
        public bool Matches(JsonNode n) => n?["instance"]?.GetValue<string>() == face.Instance.ToString("D");
    }
    sealed class BrepRoundNodeMatch
    {
        public string id;
        public bool Matches(JsonNode n)
        {
            var ok = n?["id"]?.GetValue<string>() == id;
            if (ok)
            {
                var kind = n["kind"]?.GetValue<string>();
                // The kind is checked only after the id matches, and only these round-type kinds
                // are accepted.
                ok = kind is "fillet" or "chamfer" or "controlledFillet" or "variableFillet" or "faceFillet" or "fullRound" or "cornerSetback";
            }
            return ok;
        }
    }
    sealed class ExternalSolidNodeMatch
    {
        public string id;
        /// <summary>
        /// A null node short-circuits the first comparison, so the kind lookup is never reached.
        /// </summary>
        public bool Matches(JsonNode n) => n?["id"]?.GetValue<string>() == id && n["kind"]?.GetValue<string>() == "externalSolid";
    }
    sealed class BrepFaceVisualScope
    {
        public Guid objectId;
        public CadEditorViewModel owner;
        public Matrix4x4 matrix;
        public Dictionary<DesktopCad.DesktopCadBrepFaceReference, int> numbers;
        /// <summary>
        /// Builds the pick visual for one face: edges touching the face are collected and their
        /// display polylines moved into world space, and the face counts as numbered when it has an
        /// entry in the numbers dictionary.
        /// </summary>
        public Brinelor.Desktop.App.Controls.BrepFacePickVisual CreateFaceVisual(NativeChoice<Brinelor.Desktop.Cad.DesktopCadBrepFaceReference> face)
        {
            var match = new BrepFaceEdgeMatch { face = face };
            var v = new Brinelor.Desktop.App.Controls.BrepFacePickVisual(objectId, owner._brepSelection.SourceFingerprint, CadEditorViewModel.FaceKey(face.Value), owner.BrepEdges.Where(match.TouchesFace).Select(EdgePolyline).ToArray(), numbers.ContainsKey(face.Value))
            {
                Number = numbers.TryGetValue(face.Value, out var number)
                ? number
                : null,
                Label = face.Label
            };
            return v;
        }
        /// <summary>
        /// Converts each display polyline point of the edge through TransformPoint.
        /// </summary>
        public IReadOnlyList<Vector3> EdgePolyline(BrepEdgeChoice e) => e.Edge.DisplayPolyline.Select(TransformPoint).ToArray();
        /// <summary>
        /// Double coordinates are narrowed to float before the matrix is applied.
        /// </summary>
        public Vector3 TransformPoint(CadVector3 p) => Vector3.Transform(new Vector3((float)p.X, (float)p.Y, (float)p.Z), matrix);
    }
    sealed class BrepFaceEdgeMatch
    {
        public NativeChoice<Brinelor.Desktop.Cad.DesktopCadBrepFaceReference> face;
        /// <summary>
        /// An edge touches a face when the face reference appears in its own Faces list.
        /// </summary>
        public bool TouchesFace(BrepEdgeChoice e) => e.Edge.Faces.Contains(face.Value);
    }
    sealed class BrepRoundSlotScope
    {
        public IReadOnlyList<DesktopCad.DesktopCadBrepFaceReference> slots;
        public CadEditorViewModel owner;
        /// <summary>
        /// Returns null for an index past the end of the slot list, or when no round-face choice
        /// has that slot's reference; otherwise the first choice whose value matches.
        /// </summary>
        public NativeChoice<Brinelor.Desktop.Cad.DesktopCadBrepFaceReference> FaceAt(int i) => i >= slots.Count ? null : owner.BrepRoundFaces.FirstOrDefault(x => x.Value == slots[i]);
    }
    sealed class BrepRoundSlotMatch
    {
        public int index;
        public BrepRoundSlotScope slot;
        /// <summary>
        /// Compares a choice against the slot at this match's index in the shared slot scope.
        /// </summary>
        public bool Matches(NativeChoice<Brinelor.Desktop.Cad.DesktopCadBrepFaceReference> x) => x.Value == slot.slots[index];
    }
    sealed class NumericPreviewScope
    {
        public CadEditorViewModel owner;
        public CadDocument document;
        public TorviNia.Core.Models.CadObject item;
        public CancellationTokenSource cancellation;
        public long generation;
        public Brinelor.Desktop.Workspace.ModelWorkspaceSnapshot baseline;
        public void Release()
        {
            // The owner's field is cleared only if it still points to this scope's source, so a
            // newer preview's token is not lost.
            if (owner._actualNumericPreviewCancellation == cancellation)
                owner._actualNumericPreviewCancellation = null;
            cancellation.Dispose();
        }
    }
    sealed class NumericPreviewApply
    {
        public CadTransform before;
        public CadTransform next;
        public NumericPreviewScope preview;
        public void Apply()
        {
            var owner = preview.owner;
            // Skips the update if the preview was cancelled, a newer generation started, the
            // document or baseline was replaced, the selected object changed, or there is no
            // baseline.
            if (preview.cancellation.IsCancellationRequested || preview.generation != owner._actualNumericPreviewGeneration || !ReferenceEquals(preview.document, owner._session.Document) || !ReferenceEquals(preview.document, owner._numericPreviewDocument) || !ReferenceEquals(preview.baseline, owner._numericPreviewBaseline) || owner.SelectedObject?.Id != preview.item.Id || preview.baseline is null) return;
            // A singular starting matrix cannot be undone, so no preview is shown.
            if (!Matrix4x4.Invert(before.CreateMatrix(), out var inverse)) return;
            // With System.Numerics row vectors, inverse * next first undoes the starting transform
            // and then applies the new one; a start translation of (5,0,0) and a next translation
            // of (8,0,0) give a delta of (3,0,0) on the baseline.
            owner.PreviewSnapshot = owner._numericPreviewLast = Brinelor.Desktop.Workspace.WorkspaceInteractionSnapshotTransformer.Apply(preview.baseline, new Dictionary<Guid, System.Numerics.Matrix4x4> { [preview.item.Id] = inverse * next.CreateMatrix() });
        }
    }
    sealed class NumericPreviewFailure
    {
        public Exception error;
        public NumericPreviewScope preview;
        public void Report()
        {
            // Only the latest preview generation reports its failure; errors from superseded
            // previews are silently dropped.
            if (preview.generation == preview.owner._actualNumericPreviewGeneration) preview.owner.SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource("Cad.Status.InvalidProperties", GetCadFailureDetail(error)), false);
        }
    }
    sealed class BrepRebindLabels
    {
        public CadEditorViewModel owner;
        public Dictionary<Guid, string> names;
        /// <summary>
        /// Selects the tree node whose instance is the rebind query's target.
        /// </summary>
        public bool MatchesTarget(TorviNia.Core.Procedural.CadBrepNode x) => x.Instance == owner._brepRebindQuery.TargetInstance;
        public string DescribeJsonFace(JsonElement face) => DescribeFaceRole(face.GetProperty("instance").GetGuid(), face.GetProperty("role").GetString());
        public string DescribeFace(Brinelor.Desktop.Cad.DesktopCadBrepFaceReference face) => DescribeFaceRole(face.Instance, face.Role);
        public string DescribeJsonEdge(JsonElement edge) => string.Join(" → ", edge.EnumerateArray().Select(DescribeJsonEdgeFace));
        public string DescribeJsonEdgeFace(JsonElement face) => DescribeFaceRole(face.GetProperty("instance").GetGuid(), face.GetProperty("role").GetString());
        /// <summary>
        /// Faces are listed in reverse when the flip-reference option is on, so the arrow direction
        /// follows the chosen orientation.
        /// </summary>
        public string DescribeEdgeRow(BrepEdgeChoice row) => string.Join(" → ", (owner.BrepFlipReference ? row.Edge.Faces.Reverse() : row.Edge.Faces).Select(DescribeEdgeRowFace));
        public string DescribeEdgeRowFace(Brinelor.Desktop.Cad.DesktopCadBrepFaceReference face) => DescribeFaceRole(face.Instance, face.Role);
        public string DescribePairEdge(JsonElement edge) => string.Join(" ↔ ", edge.EnumerateArray().Select(DescribePairFace));
        public string DescribePairFace(JsonElement face) => DescribeFaceRole(face.GetProperty("instance").GetGuid(), face.GetProperty("role").GetString());
        /// <summary>
        /// Only membership in names matters here: a known instance gets the normal face
        /// description, an unknown one gets the missing-source text with the role description, or
        /// the raw role when there is none.
        /// </summary>
        public string DescribeFaceRole(Guid instance, string role) => names.ContainsKey(instance) ? owner.DescribeBrepRoundFace(new DesktopCad.DesktopCadBrepFaceReference(instance, role)) : $"{owner.CadTexts["Brep.Rebind.MissingSource"]} / {owner.DescribeBrepRole(role) ?? role}";
    }
    sealed class AssemblyViewAppend
    {
        public CadAssemblyView view;
        /// <summary>
        /// Returns a new document with the view appended at the end of the assembly's views; the
        /// input record is not modified.
        /// </summary>
        public CadDocument AddView(CadDocument d) => d with { Assembly = d.Assembly with { Views = d.Assembly.Views.Append(view).ToArray() } };
    }
    sealed class CornerProfileScope
    {
        public JsonNode corner;
        public JsonNode profile;
        public JsonArray segments;
        /// <summary>
        /// Matches the node named by the corner's first input id.
        /// </summary>
        public bool MatchesCornerInput(JsonNode n) => n["id"].GetValue<string>() == corner["inputs"][0].GetValue<string>();
        /// <summary>
        /// Matches the node named by the profile's first input id.
        /// </summary>
        public bool MatchesProfileInput(JsonNode n) => n["id"].GetValue<string>() == profile["inputs"][0].GetValue<string>();
        public string SegmentLabel(JsonNode value)
        {
            // Single throws unless exactly one segment has the given id; the label uses the
            // zero-based position, so the first segment is "S0".
            var (_, i) = segments.Select((segment, i) => (segment, i)).Single(x => x.segment["id"].GetValue<string>() == value.GetValue<string>());
            return "S" + i;
        }
    }
    sealed class BrepToolPreviewRequest
    {
        public CadEditorViewModel owner;
        public long generation;
        public string key;
        public string baseFingerprint;
        public string candidate;
        /// <summary>
        /// A preview result still applies only if no newer request was issued, the tool panel is
        /// open, the request key is unchanged and the base fingerprint still matches the current
        /// source.
        /// </summary>
        public bool IsCurrent() => generation == owner._brepToolPreviewGeneration && owner.IsBrepToolOpen && key == owner._brepToolPreviewRequestKey && owner.CurrentBrepSource?.SourceFingerprint == baseFingerprint;
    }
    sealed class BrepToolPreviewFailureScope
    {
        public Exception error;
        public BrepToolPreviewRequest request;
        public void ReportFailure()
        {
            if (!request.IsCurrent()) return;
            // A generic exception is reduced to its message for the failure reason.
            request.owner._brepToolPreviewFailure = request.owner.BrepFailureReason(error.Message);
            request.owner.BrepToolPreviewState = BrepToolPreviewState.Failed;
        }
    }
    sealed class BrepToolPreviewReadyScope
    {
        public Brinelor.Desktop.Workspace.ModelWorkspaceSnapshot snapshot;
        public BrepToolPreviewFailureScope scope;
        public void ShowSnapshot()
        {
            if (!scope.request.IsCurrent()) return;
            // The snapshot and its key are stored before the state change so that the key reflects
            // what is on screen.
            scope.request.owner._brepToolPreviewSnapshot = snapshot;
            scope.request.owner._brepToolPreviewShownKey = scope.request.key;
            scope.request.owner.BrepToolPreviewState = BrepToolPreviewState.Ready;
            // Raised by name so that bindings re-read the topology viewport snapshot, which now
            // includes the preview.
            scope.request.owner.OnPropertyChanged("TopologyViewportSnapshot");
        }
    }
    sealed class BrepToolPreviewErrorScope
    {
        public DesktopCad.DesktopCadBrepException error;
        public BrepToolPreviewFailureScope scope;
        public void ReportBrepFailure()
        {
            if (!scope.request.IsCurrent()) return;
            // B-rep errors carry a code and node, which are combined with the candidate program to
            // give a more specific failure description.
            scope.request.owner._brepToolPreviewFailure = scope.request.owner.DescribeBrepPreviewFailure(scope.request.candidate, error.Code, error.Node, scope.request.owner.ProgramFailureReason(error));
            scope.request.owner.BrepToolPreviewState = BrepToolPreviewState.Failed;
        }
    }
    sealed class NodeIdMatch
    {
        public string nodeId;
        public bool Matches(JsonNode n) => n?["id"]?.GetValue<string>() == nodeId;
    }
    sealed class ChoiceNodeMatch
    {
        public NativeChoice<string> n;
        public bool Matches(JsonNode x) => x?["id"]?.GetValue<string>() == n.Value;
    }
    sealed class BrepSourceIdMatch
    {
        public Guid id;
        public bool Matches(TorviNia.Core.Procedural.CadBrepObjectSource s) => s.ObjectId == id;
    }
    sealed class FirstBrepSourceMatch
    {
        public IReadOnlySet<Guid> ids;
        /// <summary>
        /// Compares against whichever id the set enumerates first; an empty set makes First throw.
        /// </summary>
        public bool Matches(CadBrepObjectSource x) => x.ObjectId == ids.First();
    }
    sealed class NodeKindMatch
    {
        public NativeChoice<string> node;
        public string[] kinds;
        /// <summary>
        /// Both the id and the kind must match; a missing kind is null and matches only if kinds
        /// contains null.
        /// </summary>
        public bool Matches(JsonNode n) => n?["id"]?.GetValue<string>() == node.Value && kinds.Contains(n?["kind"]?.GetValue<string>());
    }
    sealed class BrepSourceObjectMatch
    {
        public Guid objectId;
        public bool Matches(CadBrepObjectSource x) => x.ObjectId == objectId;
    }
    sealed class BrepSourceObjectLookup
    {
        public Guid objectId;
        public bool Matches(CadBrepObjectSource x) => x.ObjectId == objectId;
    }
    sealed class BrepTreeRowSourceMatch
    {
        public CadBrepTreeNode row;
        public bool Matches(CadBrepObjectSource x) => x.ObjectId == row.ObjectId;
    }
    sealed partial class BshCommitScope
    {
        public TemplateEditSession<CadPartSetTemplateInstance> edit;
        public CadEditorViewModel owner;
        public TemplateSettingsViewModel vm;
        public long generation;
        public bool registered, queued;
        public Task priorCommit, earlier;
        public object token;
        public string field;
        public Dictionary<string, TemplateParameterValue> before, values;
        public bool structural;
        public string hold;
        /// <summary>
        /// A commit is stale once the edit session or settings panel has been replaced or the queue
        /// generation has advanced.
        /// </summary>
        public bool IsStale() => !ReferenceEquals(edit, owner._bshEdit) || !ReferenceEquals(vm, owner._bshPanel) || generation != owner._bshQueueGeneration;
        /// <summary>
        /// The token is an object, so == is a reference comparison.
        /// </summary>
        public bool MatchesToken(ValueTuple<object, string, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>> s) => s.Item1 == token;
        public Dictionary<string, TemplateParameterValue> ValuesWithPreviousField()
        {
            // Copies the new values with an ordinal key comparer, so the caller's dictionary is
            // left intact.
            var result = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            // Puts back the field's previous value when one exists; values {w:5} with before {w:3}
            // for field w give {w:3}.
            if (before.TryGetValue(field, out var old)) result[field] = old;
            return result;
        }
        /// <summary>
        /// Reports a change only when both dictionaries contain the field and their values differ
        /// by Equals.
        /// </summary>
        public bool FieldChanged() => before.TryGetValue(field, out var from) && values.TryGetValue(field, out var to) && !Equals(from, to);
        public bool MatchesPendingToken(ValueTuple<object, string, IReadOnlyDictionary<string, TemplateParameterValue>, IReadOnlyDictionary<string, TemplateParameterValue>> s) => s.Item1 == token;
    }
}
