/*
 * Drains queued Emboss Tool steps and supplies the helpers around them. DrainEmbossToolQueueAsync
 * waits for the prior commit and any unfinished earlier work, rebuilds the model from the values
 * before the queued steps when needed, and only then resolves the step's draft and releases its
 * hold. After every await it compares the edit, panel and queue generation it started with against
 * the current _emtEdit, _emtPanel and _emtQueueGeneration. The remaining members build status and
 * label texts, compute values around a step, turn role-local coordinates into viewport dimensions
 * through member matrices and a world mapping, and check import requests against the current
 * import serial and draft generation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.EmbossTool;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>Registers one queued Emboss Tool step: waits for the prior
    /// commit and any earlier unfinished work, rebuilds the model from the
    /// values before the queued steps when needed, then resolves the draft
    /// and releases the step's hold.</summary>
    private async Task<bool> DrainEmbossToolQueueAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit, TemplateSettingsViewModel vm, long generation,
        Task? priorCommit = null, Task? earlier = null, object? token = null, string? field = null,
        Dictionary<string, TemplateParameterValue>? before = null, Dictionary<string, TemplateParameterValue>? values = null,
        string? draftField = null, bool structural = false, string? hold = null, bool registered = false,
        bool queued = false)
    {
        // True once the edit session, panel or queue generation has been replaced. Every await
        // below is followed by this check, so a superseded drain returns false before touching the
        // newer state.
        bool Gone() => !ReferenceEquals(edit, _emtEdit) || !ReferenceEquals(vm, _emtPanel) || generation != _emtQueueGeneration;
        // A step that is already registered skips all work and just reports true.
        if (!registered)
        {
            if (queued)
            {
                // The prior commit is awaited before the earlier work, which is awaited only while
                // it has not yet completed.
                if (priorCommit is not null)
                {
                    Task task = priorCommit;
                    priorCommit = null;
                    await task;
                    if (Gone()) return false;
                }
                if (earlier is not null && !earlier.IsCompleted)
                {
                    Task task = earlier;
                    earlier = null;
                    await task;
                    if (Gone()) return false;
                }
                // Starts from the current values and overlays each queued step's third item,
                // walking from the last step down to this step. Lower indexes are written last and
                // win. With steps [A, B, C] and this token at B, C is written and then B, so a key
                // in both ends with B's value. When the token is not found, Math.Max makes the
                // walk cover every step.
                Dictionary<string, TemplateParameterValue> drained = EmbossToolValues();
                int index = _emtQueuedSteps.FindIndex(s => s.Item1 == token);
                for (int i = _emtQueuedSteps.Count - 1; i >= Math.Max(index, 0); i--)
                    foreach (KeyValuePair<string, TemplateParameterValue> e in _emtQueuedSteps[i].Item3)
                        drained[e.Key] = e.Value;
                // When the token is no longer queued and the field takes a single value, the field
                // goes back to its value before the step, if one was recorded.
                if (index < 0 && !IsEmbossToolMultiField(field!) && before!.TryGetValue(field!, out TemplateParameterValue valueBefore))
                    drained[field!] = valueBefore;
                // The rebuild is skipped for a multi-valued field whose token has left the queue.
                // Otherwise it runs only when NeedsEmbossToolPriorCommit reports a need for the
                // drained values.
                if (!(index < 0 && IsEmbossToolMultiField(field!))
                    && NeedsEmbossToolPriorCommit(edit, drained))
                {
                    await RebuildEmbossToolAsync(drained, null);
                    if (Gone()) return false;
                }
                values = EmbossToolValues();
            }
            // Registration order: the draft field is cleared and resolved, a structural step ends
            // the edit, and only then is the step's hold released. draftField and hold must be
            // non-null here.
            registered = true;
            edit.ChangeDraft(draftField!, null);
            edit.ResolveDraft(draftField!);
            if (structural) edit.EndEdit();
            _emtLastStepStructural = structural;
            edit.ReleaseStep(hold!);
        }
        return true;
    }

    /// <summary>The step's values with its own field set back to the value
    /// it had before the step.</summary>
    private static Dictionary<string, TemplateParameterValue> EmbossToolValuesBeforeStep(
        Dictionary<string, TemplateParameterValue> values, Dictionary<string, TemplateParameterValue> before, string field)
    {
        // Copies with an ordinal comparer, so the caller's dictionary stays unchanged. The field
        // keeps its current value when the before values lack it.
        Dictionary<string, TemplateParameterValue> result = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        if (before.TryGetValue(field, out TemplateParameterValue previous))
            result[field] = previous;
        return result;
    }

    /// <summary>True when the step really changed its own field.</summary>
    private static bool EmbossToolStepChanged(
        Dictionary<string, TemplateParameterValue> before, Dictionary<string, TemplateParameterValue> values, string field)
        => before.TryGetValue(field, out TemplateParameterValue previous)
            && values.TryGetValue(field, out TemplateParameterValue current)
            && !Equals(previous, current);

    /// <summary>True for a value other than the switched field that differs
    /// from (or is missing in) the prior values.</summary>
    private static bool EmbossToolChangedBesideField(KeyValuePair<string, TemplateParameterValue> pair, string field,
        Dictionary<string, TemplateParameterValue> prior)
        => pair.Key != field && (!prior.TryGetValue(pair.Key, out TemplateParameterValue previous) || !Equals(previous, pair.Value));

    /// <summary>
    /// Formats the switch message from the display names of the old and new choice of the field.
    /// </summary>
    private string EmbossToolSwitchedText(string field, string from, string to)
        => EmtF("Design.EmbossTool.Host.Switched", new object[] { EmbossToolSwitchName(field, from), EmbossToolSwitchName(field, to) });

    /// <summary>
    /// Uses the last entry of plan.Lines, so the plan must have at least one line.
    /// </summary>
    private string EmbossToolSwitchedDraftText(string field, string to, EmbossToolSwitchPlan plan)
    {
        IReadOnlyList<string> lines = plan.Lines;
        return EmtF("Design.EmbossTool.Host.SwitchedDraft",
            new object[] { EmbossToolSwitchName(field, to), EmbossToolArgumentText(lines[lines.Count - 1]) });
    }

    /// <summary>The remembered item id of a member role, or a new one.</summary>
    private Guid EmbossToolItemId(string role)
        => _emtItemIds.TryGetValue(role, out Guid id) ? id : Guid.NewGuid();

    /// <summary>
    /// One role uses the plain name. With several roles each member gets the name, " · " and its
    /// role name.
    /// </summary>
    private string EmbossToolMemberName(IReadOnlyList<string> roles, string role)
        => roles.Count == 1 ? _emtName : _emtName + " · " + EmbossToolRoleName(role);

    /// <summary>
    /// The generated instance goes through Identity with a null argument before it is returned.
    /// </summary>
    private static CadPartSetTemplateInstance GenerateEmbossToolInstance(EmbossToolGenerationRequest request, CancellationToken token)
    {
        CadPartSetTemplateInstance instance = EmbossToolGenerator.Generate(request, token);
        EmbossToolGenerator.Identity(instance, null);
        return instance;
    }

    /// <summary>
    /// Shows the version number when the display was applied, otherwise the plain valid-preview
    /// text.
    /// </summary>
    private static string EmbossToolPreviewStatus(bool displayWasApplied, int displayVersion)
        => displayWasApplied
            ? EmtF("Design.EmbossTool.Host.Updated", new object[] { displayVersion })
            : EmtT("Design.EmbossTool.Host.PreviewValid");

    /// <summary>
    /// Generation errors use their code and message, blocked part sets use the part-set block text,
    /// and anything else goes to the shared resolver with the Emboss Tool failure key.
    /// </summary>
    private static string EmbossToolFailureText(Exception exception) => exception switch
    {
        EmbossToolGenerationException generation => EmbossToolIssueTextOf(generation.Code, generation.Message),
        PartSetBlockedException blocked => PartSetBlockText(blocked.Message, blocked.Code),
        _ => TemplateSharedText.ResolveFailure(exception, EmbossToolFailureKey)
    };

    /// <summary>The status shown when a generation failed and an earlier
    /// preview (if any) is kept.</summary>
    private string EmbossToolKeptStatus(int? keptVersion, bool wholeReason, Exception exception, TemplateSettingsViewModel vm)
    {
        // Names the kept preview version when there is one, otherwise says that no new preview
        // exists.
        string kept = keptVersion is { } version
            ? CadTexts.Format("Template.Host.KeptVersion", new object[] { version })
            : CadTexts["Template.Host.NoNewPreview"];
        // Without a whole reason the panel wraps the kept text. Otherwise the failure text is
        // appended to it.
        if (!wholeReason)
            return vm.GenerationIssueStatus(kept);
        return CadTexts.Format("Template.Host.KeptWithReason", new object[] { kept, EmbossToolFailureText(exception) });
    }

    /// <summary>
    /// An input counts as new when the document has no procedural state or no existing input shares
    /// its id.
    /// </summary>
    private bool IsNewProceduralInput(CadProceduralInputAsset asset)
    {
        CadProceduralState? state = _session.Document.Procedural;
        return state is null || !state.Program.Inputs.Any(existing => existing.Id == asset.Id);
    }

    /// <summary>
    /// Checks the definition against the document object with this id, under the given cancellation
    /// token.
    /// </summary>
    private CadOperationFailure CheckObjectSupportDomain(CadAdvancedGeometryDefinition definition, Guid id, CancellationToken cancellationToken)
        => DesktopCadGeometryWorker.CheckSupportDomain(definition, _session.Document.GetRequiredObject(id), cancellationToken);

    /// <summary>Builds the viewport dimensions of the Emboss Tool members in
    /// the current view.</summary>
    private sealed class EmbossToolDimensionSet
    {
        /// <summary>
        /// State for one dimension pass. Own holds per-role matrices, Placement is the local offset
        /// added before them, Map converts to world space, World offsets raw model points and Items
        /// collects the results.
        /// </summary>
        public EmbossToolEvaluation Model = null!;
        public string ViewMode = "";
        public int Progress;
        public int Spin;
        public Vector3 Placement;
        public Dictionary<string, Matrix4x4> Own = new();
        public TemplateWorldMapping Map = null!;
        public Vector3 World;
        /// <summary>
        /// When set, each linear label also shows the nominal length.
        /// </summary>
        public bool Scaled;
        public List<ViewportDimension> Items = new();

        /// <summary>
        /// Falls back to identity when the model gives no matrix for the role.
        /// </summary>
        public Matrix4x4 MemberMatrix(string role)
            => EmbossToolMemberMatrix(Model, role, ViewMode, Progress, Spin) ?? Matrix4x4.Identity;

        public Vector3 Point(string role, double x, double y, double z)
        {
            // Placement is added in local coordinates before the role's matrix is applied. Roles
            // without an entry in Own use identity. The result then goes through Map.
            Vector3 local = Vector3.Transform(new Vector3((float)x, (float)y, (float)z) + Placement,
                Own.TryGetValue(role, out Matrix4x4 matrix) ? matrix : Matrix4x4.Identity);
            return Map.Point(local.X, local.Y, local.Z);
        }

        /// <summary>
        /// Bypasses Placement and the role matrices and only adds the World offset before mapping.
        /// </summary>
        public Vector3 WorldPoint(CadVector3 q) => Map.Point(q.X + World.X, q.Y + World.Y, q.Z + World.Z);

        public void AddLinear(string id, string name, string role, (double X, double Y, double Z) a, (double X, double Y, double Z) b,
            (double X, double Y, double Z) offset, double nominal)
        {
            Vector3 start = Point(role, a.X, a.Y, a.Z);
            Vector3 end = Point(role, b.X, b.Y, b.Z);
            // Dimensions shorter than 0.0001 after mapping are dropped as degenerate.
            if (Vector3.Distance(start, end) < 0.0001) return;
            // The offset point is transformed the same way and start is subtracted, so the offset
            // direction follows the role's matrix and the mapping.
            Vector3 shift = Point(role, a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z) - start;
            // The label shows the measured mapped length, plus the nominal length when Scaled,
            // wrapped at 40 characters.
            string label = PlantLabelWrapLabel(
                EmtF("Design.EmbossTool.Dim.Value", new object[] { name, EmtMm(Vector3.Distance(start, end)) })
                + (Scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", new object[] { EmtMm(nominal) }) : ""), 40);
            Items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end, shift, label, id));
        }

        /// <summary>
        /// Diameter dimensions carry no offset shift and wrap their text at 44 characters.
        /// </summary>
        public void AddDiameter(string id, string role, (double X, double Y, double Z) at, (double X, double Y, double Z) toward, string text)
            => Items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, Point(role, at.X, at.Y, at.Z),
                Point(role, toward.X, toward.Y, toward.Z), Vector3.Zero, PlantLabelWrapLabel(text, 44), id));
    }

    /// <summary>The i-th point of a ring of <paramref name="sides"/> around
    /// the X axis at (y, z), rotated by half a side.</summary>
    private static CadVector3 EmbossToolRingPoint(double x, double y, double z, double r, int sides, int i)
        => new(x, y + r * Math.Cos(Math.Tau * (i + 0.5) / sides), z + r * Math.Sin(Math.Tau * (i + 0.5) / sides));

    /// <summary>Width, depth and height of a prepared item's mesh, rounded to
    /// three decimals; empty when the item has no mesh.</summary>
    private static double[] EmbossToolPreparedExtent(IReadOnlyList<DesktopDesignItemMesh> prepared, Guid id)
    {
        // Takes the first prepared item with the id. A missing item or an empty mesh gives an
        // empty array.
        DesktopDesignItemMesh? item = prepared.FirstOrDefault(p => p.ItemId == id);
        if (item is null || item.Mesh.Vertices.Length == 0)
            return Array.Empty<double>();
        (CadVector3 min, CadVector3 max) = DeskPlateGeometryKit.Bounds(item.Mesh);
        // Each extent is max minus min, rounded to three decimals. For example, min X 0 and max X
        // 12.34567 give 12.346.
        return new[] { Math.Round(max.X - min.X, 3), Math.Round(max.Y - min.Y, 3), Math.Round(max.Z - min.Z, 3) };
    }

    /// <summary>
    /// Single throws unless exactly one assembly value has the key.
    /// </summary>
    private double AssemblyValue(string key) => AssemblyValues.Single(x => x.Key == key).Value;

    /// <summary>
    /// The chip gets a command only when ready, and it is marked selected when its key equals the
    /// current shape.
    /// </summary>
    private DeskPlateChip EmbossToolShapeChip(EmbossToolParamShape shape, string currentShape, bool ready)
        => new(EmbossToolShapeName(shape.Key), "", "Design.EmbossTool.Shape." + shape.Key,
            ready ? new RelayCommand(() => ChangeEmbossToolShapeAsync(shape.Key)) : null, shape.Key == currentShape);

    /// <summary>
    /// Maps t to a percentage of the segment from T0, clamped to 0–100. With T0 = 2, span = 4 and t
    /// = 3 this gives 25. Any t past T0 + span gives 100.
    /// </summary>
    private static double EmbossToolSegmentPercent(EmbossToolSegment segment, double span, double t)
        => Math.Clamp((t - segment.T0) / span, 0d, 1d) * 100d;

    /// <summary>True while an import still belongs to the open edit, panel,
    /// project, import serial and draft generation, with no draft errors and
    /// no deferred drafts.</summary>
    private bool IsEmbossToolImportCurrent(TemplateEditSession<CadPartSetTemplateInstance> edit, TemplateSettingsViewModel vm,
        (Guid, long) owner, long serial, long generation)
        => ReferenceEquals(edit, _emtEdit) && ReferenceEquals(vm, _emtPanel)
            && owner == CadProjectOwner
            && serial == _emtImportSerial && generation == _emtDraftGeneration
            && edit.DraftErrors.Count == 0
            && _emtDeferredDrafts.Count == 0;

    /// <summary>Drops the import request and shows a stale-import warning,
    /// unless a newer import or edit took over.</summary>
    private void MarkEmbossToolImportStale(TemplateEditSession<CadPartSetTemplateInstance> edit, long serial, string name, string role)
    {
        // Does nothing when a newer import serial or another edit session has taken over.
        if (serial != _emtImportSerial || !ReferenceEquals(edit, _emtEdit)) return;
        DropEmbossToolImportRequest();
        // Stores a text factory rather than the text, with the warning kind and the role the note
        // belongs to.
        _emtImportNote = (PpNoticeKind.Warning, () => EmtF("Design.EmbossTool.Import.Stale", new object[] { name }), role);
        // Refreshes the import state so the dropped request and the new note are shown.
        RefreshEmbossToolImportState();
    }
}
