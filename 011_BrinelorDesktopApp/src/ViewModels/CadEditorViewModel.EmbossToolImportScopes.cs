/*
 * Holds the nested helper classes of the CAD editor view model that keep captured state for
 * lambdas and async steps: emboss tool SVG and trace image imports, assembly step edits, ghosted
 * previews, feature editor option matching, assembly source choices and flower frog commit checks.
 * Import scopes keep the serial and session they started with. Their ReportStage methods compare
 * that serial with the editor's current import before writing progress, so an older import cannot
 * overwrite a newer one's stage. Notice texts are stored as lambdas calling EmtF, so the message
 * is built when it is read. Staleness checks compare captured references and counters with the
 * editor's current fields.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Cad.PhotoPlaque;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.EmbossTool;
using TorviNia.HostContracts;
using Rect = Avalonia.Rect;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private sealed partial class dzq
    {
        /// <summary>
        /// Editor whose import fields this scope reads and writes; it must be assigned before any
        /// method runs, because the null-forgiving default would fail on first use.
        /// </summary>
        public CadEditorViewModel aocd = null!;
        /// <summary>
        /// Import serial captured at start; ReportStage compares it with the serial inside
        /// _emtImport so progress from a superseded import is ignored.
        /// </summary>
        public long serial;
        public string name = null!;
        /// <summary>
        /// role goes into the import tuple and the notice (EmbossToolEmptyScope compares it with
        /// "outer"), while coreRole is what SvgForRole receives.
        /// </summary>
        public string role = null!;
        public string coreRole = null!;
        /// <summary>
        /// Replaces the in-flight tuple with the new stage and refreshes the panel only when an
        /// import is recorded and its serial matches; otherwise nothing changes.
        /// </summary>
        internal void ReportStage(string stage)
        {
            if(this.aocd._emtImport is { } cur && cur.Serial == this.serial)
            {
                this.aocd._emtImport = (this.serial, this.name, this.role, stage);
                this.aocd.RefreshEmbossToolPanel();
            }
        }
        internal void Reject(Func<string> reason)
        {
            // Clears both the running import and any pending adoption before posting a danger
            // notice; unlike ReportStage, this does not check the serial.
            this.aocd._emtImport = null;
            this.aocd._emtAdopt = null;
            // reason is a Func, so it and EmtF run when the notice text is read, not at rejection
            // time.
            this.aocd._emtImportNote = (PpNoticeKind.Danger, () => CadEditorViewModel.EmtF("Design.EmbossTool.Import.Rejected", this.name, reason()), this.role);
            this.aocd.RefreshEmbossToolImportState();
        }
        /// <summary>
        /// With no test hook set this awaits a completed task and continues at once;
        /// ConfigureAwait(true) resumes on the captured context before the caller touches
        /// view-model state.
        /// </summary>
        internal async Task WaitForGateAsync(string stage)
        => await (this.aocd.EmbossToolImportGateForTests?.Invoke(stage) ?? Task.CompletedTask).ConfigureAwait(true);
        /// <summary>
        /// Unlike Reject, leaves _emtAdopt untouched and posts an informational notice.
        /// </summary>
        internal void NotAdopted()
        {
            this.aocd._emtImport = null;
            this.aocd._emtImportNote = (PpNoticeKind.Info, () => CadEditorViewModel.EmtF("Design.EmbossTool.Import.NotAdopted", this.name), this.role);
            this.aocd.RefreshEmbossToolImportState();
        }
        /// <summary>
        /// Same message as the NotAdopted notice, but built immediately.
        /// </summary>
        internal string NotAdoptedText()
        => CadEditorViewModel.EmtF("Design.EmbossTool.Import.NotAdopted", this.name);
    }

    /// <summary>
    /// Builds the rejected message on demand; reason is invoked only when Text is called.
    /// </summary>
    private sealed class EmbossToolRejectText
    {
        public Func<string> reason = null!;
        public dzq scope = null!;
        internal string Text()
        => CadEditorViewModel.EmtF("Design.EmbossTool.Import.Rejected", this.scope.name, this.reason());
    }

    /// <summary>
    /// One SVG import step: raw bytes, the decoded source text, role options and an edge count,
    /// with decoding and role resolution delegated to DecodeEmbossToolSvg and SvgForRole using the
    /// scope's coreRole.
    /// </summary>
    private sealed class EmbossToolSvgScope
    {
        public byte[] bytes = null!;
        public string source = null!;
        public EmbossToolSvgRoleOptions options = null!;
        public int edges;
        public dzq scope = null!;
        internal string Decode()
        => CadEditorViewModel.DecodeEmbossToolSvg(this.bytes);
        internal CookieCutterSvgRoleResult Resolve()
        => EmbossToolParameterResolver.SvgForRole(this.source, this.scope.coreRole, this.options);
        /// <summary>
        /// Both numbers use "N0" in the invariant culture, so 61234 edges shows as "61,234" beside
        /// "60,000" whatever the user's locale.
        /// </summary>
        internal string EdgesText()
        => CadEditorViewModel.EmtF(
           "Design.EmbossTool.Import.Reject.edges",
           this.edges.ToString("N0", CultureInfo.InvariantCulture),
           60000.ToString("N0", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Resolves the same SVG source and role again with the options in chosen; IsUnit matches a
    /// unit tuple by Id alone and ignores PerMilli.
    /// </summary>
    private sealed class EmbossToolUnitScope
    {
        public string unit = null!;
        public EmbossToolSvgRoleOptions chosen = null!;
        public EmbossToolSvgScope svg = null!;
        internal bool IsUnit((string Id, double PerMilli) u)
        => u.Id == this.unit;
        internal CookieCutterSvgRoleResult Resolve()
        => EmbossToolParameterResolver.SvgForRole(this.svg.source, this.svg.scope.coreRole, this.chosen);
    }

    private sealed class EmbossToolEmptyScope
    {
        public string dropped = null!;
        public string fatal = null!;
        public EmbossToolSvgScope svg = null!;
        /// <summary>
        /// The outer role gets its own key and every other role the art key; an empty dropped list
        /// is replaced by the no-elements text, and an empty fatal string yields "" instead of a
        /// fatal clause.
        /// </summary>
        internal string Text()
        => CadEditorViewModel.EmtF(
           this.svg.scope.role == "outer" ? "Design.EmbossTool.Import.Reject.noContentOuter" : "Design.EmbossTool.Import.Reject.noContentArt",
           this.dropped.Length > 0 ? this.dropped : CadEditorViewModel.EmtT("Design.EmbossTool.Import.Reject.noElements"),
           this.fatal.Length > 0 ? CadEditorViewModel.EmtF("Design.EmbossTool.Import.Reject.fatal", this.fatal) : "");
    }

    /// <summary>
    /// Applies one assembly step row's inline edits to a step list and returns a new list.
    /// </summary>
    private sealed class AssemblyStepEditScope
    {
        public CadEditorViewModel editor = null!;
        public AssemblyStepRow row = null!;
        internal IReadOnlyList<CadExplosionStep> Apply(IReadOnlyList<CadExplosionStep> list)
        {
            // Throws InvalidOperationException when a step draft is open, when the document
            // revision differs from the row's, or when the row's source step is no longer in the
            // list.
            if(this.editor.HasAssemblyStepDraft || this.row.Revision != this.editor._session.Document.Revision || !list.Contains(this.row.Source))
                throw new InvalidOperationException("步骤输入已过期或存在步骤预览，请取消后重新编辑。");
            // Any field, or the duration, still holding uncommitted typed input stops the apply
            // with an exception.
            if(this.row.Fields.Append(this.row.Duration).Any(f => f.HasUncommittedInput))
                throw new InvalidOperationException("请先完成行内数值输入。");
            // Name and duration always come from the row; the translation is read from X, Y and Z
            // only for Offset steps, and the angle from ANGLE only for Revolve steps, while other
            // steps keep the source values.
            var changed = this.row.Source with
            {
                Name = this.row.Name,
                DurationSeconds = this.row.Duration.Value,
                Translation = this.row.Source.Operation == CadExplosionOperation.Offset ? new CadVector3(this.FieldValue("X"), this.FieldValue("Y"), this.FieldValue("Z")) : this.row.Source.Translation,
                AngleDegrees = this.row.Source.Operation == CadExplosionOperation.Revolve ? this.FieldValue("ANGLE") : this.row.Source.AngleDegrees,
            };
            // Swaps the step with the row's Id and keeps the list order; e.g. ids [a, b, c]
            // editing b returns [a, b', c].
            return [.. list.Select(s => s.Id == this.row.Id ? changed : s)];
        }
        /// <summary>
        /// Single throws when the row has no field with this key or has more than one, so an Offset
        /// row needs X, Y and Z and a Revolve row needs ANGLE.
        /// </summary>
        internal double FieldValue(string key)
        => this.row.Fields.Single(f => f.Key == key).Value;
    }

    /// <summary>
    /// Same Id-based swap as the end of Apply, but with an already built step.
    /// </summary>
    private sealed class AssemblyStepReplaceScope
    {
        public CadExplosionStep changed = null!;
        public AssemblyStepEditScope edit = null!;
        internal CadExplosionStep Replace(CadExplosionStep s)
        => s.Id == this.edit.row.Id ? this.changed : s;
    }

    private sealed class EmbossToolStatusScope
    {
        public EmbossToolStatus status = null!;
        /// <summary>
        /// One status line: the short layer label resolved from "lay.short." + k together with
        /// LayerName(k, true), followed by the status word for that layer.
        /// </summary>
        internal string ItemText(string k)
        => CadEditorViewModel.EmtF(
           "Design.EmbossTool.Status.Item",
           CadEditorViewModel.EmbossToolResolve(EmbossToolParameterResolver.ResourceKey("lay.short." + k), EmbossToolParameterResolver.LayerName(k, true)),
           CadEditorViewModel.EmbossToolStatusWord(this.status, k));
    }

    /// <summary>
    /// Trace image import scope; it mirrors dzq but fixes the notice role to "trace" and keeps the
    /// edit session, panel, owner and draft generation for staleness checks.
    /// </summary>
    private sealed class EmbossToolTraceScope
    {
        public TemplateEditSession<CadPartSetTemplateInstance>? edit;
        public CadEditorViewModel editor = null!;
        public TemplateSettingsViewModel vm = null!;
        public (Guid Id, long Revision) owner;
        public long serial;
        public long generation;
        public string name = null!;
        /// <summary>
        /// True only if the session exists and is the editor's current one, the panel and project
        /// owner are unchanged, serial and draft generation still match, the session has no draft
        /// errors, and no deferred drafts wait; any difference makes it false.
        /// </summary>
        internal bool IsCurrent()
        {
            return this.edit is not null && ReferenceEquals(this.edit, this.editor._emtEdit) && ReferenceEquals(this.vm, this.editor._emtPanel) && this.owner == this.editor.CadProjectOwner
               && this.serial == this.editor._emtImportSerial && this.generation == this.editor._emtDraftGeneration && this.edit.DraftErrors.Count == 0
               && this.editor._emtDeferredDrafts.Count == 0;
        }
        internal void MarkStale()
        {
            // Only the latest import with the same edit session may drop the request and post the
            // stale warning; older scopes return silently.
            if(this.serial != this.editor._emtImportSerial || !ReferenceEquals(this.edit, this.editor._emtEdit))
                return;
            this.editor.DropEmbossToolImportRequest();
            this.editor._emtImportNote = (PpNoticeKind.Warning, () => CadEditorViewModel.EmtF("Design.EmbossTool.Import.Stale", this.name), "trace");
            this.editor.RefreshEmbossToolImportState();
        }
        internal string StaleText()
        => CadEditorViewModel.EmtF("Design.EmbossTool.Import.Stale", this.name);
        internal void ReportStage(string stage)
        {
            if(this.editor._emtImport is { } cur && cur.Serial == this.serial)
            {
                this.editor._emtImport = (this.serial, this.name, "trace", stage);
                this.editor.RefreshEmbossToolPanel();
            }
        }
        /// <summary>
        /// Unlike dzq.Reject, leaves _emtAdopt as it is.
        /// </summary>
        internal void Reject(Func<string> reason)
        {
            this.editor._emtImport = null;
            this.editor._emtImportNote = (PpNoticeKind.Danger, () => CadEditorViewModel.EmtF("Design.EmbossTool.Import.Rejected", this.name, reason()), "trace");
            this.editor.RefreshEmbossToolImportState();
        }
        internal async Task WaitForGateAsync(string stage)
        => await (this.editor.EmbossToolImportGateForTests?.Invoke(stage) ?? Task.CompletedTask).ConfigureAwait(true);
    }

    private sealed class EmbossToolTraceRejectText
    {
        public Func<string> reason = null!;
        public EmbossToolTraceScope trace = null!;
        internal string Text()
        => CadEditorViewModel.EmtF("Design.EmbossTool.Import.Rejected", this.trace.name, this.reason());
    }

    /// <summary>
    /// Decoded trace image: ContentId and Decode work from the raw bytes, and the stored width and
    /// height appear only in the done message.
    /// </summary>
    private sealed class EmbossToolTraceImageScope
    {
        public byte[] bytes = null!;
        public int width;
        public int height;
        public EmbossToolTraceScope trace = null!;
        internal string ContentId()
        => CookieCutterTraceReference.ContentId(this.bytes);
        internal PhotoPlaqueImageDecodeResult Decode()
        => PhotoPlaqueImageDecoder.Decode(this.bytes, this.trace.name);
        internal string DoneText()
        => CadEditorViewModel.EmtF("Design.EmbossTool.Import.TraceDone", this.trace.name, this.width, this.height);
    }

    private sealed class GhostPreviewScope
    {
        /// <summary>
        /// Meshes are matched by object Guid and triangles by object index; ghosted ones get 0.4
        /// opacity and "#9AA6B4" only when they have no colour of their own.
        /// </summary>
        public HashSet<Guid> all = null!;
        public HashSet<int> indices = null!;
        internal bool IsGhosted((Guid ObjectId, int ObjectIndex) p)
        => this.all.Contains(p.ObjectId);
        internal WorkspaceRenderMesh GhostMesh(WorkspaceRenderMesh m)
        => this.all.Contains(m.ObjectId) ? m with { Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" } : m;
        internal WorkspacePreviewTriangle GhostTriangle(WorkspacePreviewTriangle t)
        => this.indices.Contains(t.ObjectIndex) ? t with { Opacity = 0.4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" } : t;
    }

    /// <summary>
    /// Matches feature editor options against the current operation; through ?., a missing
    /// operation makes IsTarget false and compares the other items with null.
    /// </summary>
    private sealed class FeatureEditorScope
    {
        public CadOperation operation = null!;
        public CadFeatureItem selected = null!;
        public CadEditorViewModel editor = null!;
        internal bool IsShape(CadShapeOption item)
        => item.DefinitionId == this.operation?.ShapeDefinitionId;
        internal bool IsBooleanOperation(CadBooleanOperationOption item)
        => item.Operation == this.operation?.BooleanOperation;
        internal bool IsOtherNode(CadFeatureNode node)
        => node.Id != this.selected.Node.Id;
        /// <summary>
        /// OrderByDescending on a bool puts entries already in TargetRefs first, so among keys
        /// sharing one Guid a current target wins, else the group's first entry.
        /// </summary>
        internal KeyValuePair<string, Guid> PreferTarget(IGrouping<Guid, KeyValuePair<string, Guid>> group)
        => group.OrderByDescending(this.IsTarget).First();
        internal bool IsTarget(KeyValuePair<string, Guid> pair)
        => this.operation?.TargetRefs.Contains(pair.Key) == true;
        internal bool IsFirstTarget(CadFeatureTargetOption item)
        => item.Reference == this.operation?.TargetRefs.FirstOrDefault();
        /// <summary>
        /// Skip(1).FirstOrDefault gives the second target reference, or the default when fewer than
        /// two exist.
        /// </summary>
        internal bool IsSecondTarget(CadFeatureTargetOption item)
        => item.Reference == this.operation?.TargetRefs.Skip(1).FirstOrDefault();
        internal CadFeatureBooleanInputItem ToBooleanInput(CadFeatureTargetOption item)
        => new(item, this.operation.TargetRefs.Contains(item.Reference), this.editor.ChangeFeatureBooleanInput);
    }

    private sealed class ObjectLookupScope
    {
        public Dictionary<Guid, CadObject> objects = null!;
        /// <summary>
        /// Keeps only name-to-Guid pairs whose Guid exists in the object map.
        /// </summary>
        internal bool HasObject(KeyValuePair<string, Guid> pair)
        => this.objects.ContainsKey(pair.Value);
    }

    private sealed class FeatureCacheScope
    {
        public CadFeatureNode node = null!;
        internal bool IsNodeCache(CadFeatureCache item)
        => item.NodeId == this.node.Id;
    }

    private sealed class GroupNodeScope
    {
        public Guid groupId;
        public string nodeId = null!;
        internal bool IsGroup(CadGroup group)
        => group.Id == this.groupId;
        internal bool IsNode(CadFeatureNode node)
        => node.Id == this.nodeId;
        internal bool IsNodeItem(CadFeatureItem item)
        => item.Node.Id == this.nodeId;
    }

    private sealed class AssemblySourceScope
    {
        public HashSet<Guid> owned = null!;
        public CadEditorViewModel editor = null!;
        public HashSet<Guid> roots = null!;
        internal bool IsNotOwned(Guid id)
        => !this.owned.Contains(id);
        internal AssemblySourceChoice ToChoice(Guid id)
        => new(id, this.editor._session.Document.GetRequiredObject(id).Name);
        internal bool IsNotRoot(CadObject o)
        => !this.roots.Contains(o.Id);
        /// <summary>
        /// Labels an owned object as its name, a full-width colon, then the hole-input text for
        /// subtractive holes or the owned-input text for other roles.
        /// </summary>
        internal AssemblySourceChoice ToOwnedChoice(CadObject o)
        => new(o.Id, o.Name + "：" + (o.Role == CadObjectRole.SubtractiveHole ? this.editor.CadTexts["Design.Assembly.Ui.HoleInput"] : this.editor.CadTexts["Design.Assembly.Ui.OwnedInput"]));
    }

    private sealed partial class FlowerFrogCommitScope
    {
        /// <summary>
        /// State captured for one queued flower frog commit: the edit session, panel and queue
        /// generation for staleness, a token identifying its queue entries, and the field's before
        /// and new values.
        /// </summary>
        public TemplateEditSession<CadPartSetTemplateInstance>? edit;
        public CadEditorViewModel host = null!;
        public TemplateSettingsViewModel vm = null!;
        public long generation;
        public bool registered;
        public bool queued;
        public Task priorCommit = null!;
        public Task earlier = null!;
        public object token = null!;
        public string @field = null!;
        public Dictionary<string, TemplateParameterValue> before = null!;
        public Dictionary<string, TemplateParameterValue> values = null!;
        public string draftField = null!;
        public bool structural;
        public string hold = null!;
        /// <summary>
        /// True when the host has switched edit session or panel, or has advanced its queue
        /// generation since capture.
        /// </summary>
        internal bool IsStale()
        => !ReferenceEquals(this.edit, this.host._ffgEdit) || !ReferenceEquals(this.vm, this.host._ffgPanel) || this.generation != this.host._ffgQueueGeneration;
        internal bool OwnsEntry((object Owner, string Field, IReadOnlyDictionary<string, TemplateParameterValue> Before, IReadOnlyDictionary<string, TemplateParameterValue> Values) s)
        => s.Owner == this.token;
        /// <summary>
        /// Copies values with ordinal keys and restores the field's earlier value if one existed;
        /// e.g. before {depth:2} and values {depth:3, width:5} give {depth:2, width:5}.
        /// </summary>
        internal Dictionary<string, TemplateParameterValue> RestoredValues()
        {
            Dictionary<string, TemplateParameterValue> values = this.values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            if(this.before.TryGetValue(this.field, out TemplateParameterValue restored))
                values[this.field] = restored;
            return values;
        }
        /// <summary>
        /// False when the field is missing from either map, so a field first set by this commit
        /// never counts as changed.
        /// </summary>
        internal bool HasChanged()
        => this.before.TryGetValue(this.field, out TemplateParameterValue a) && this.values.TryGetValue(this.field, out TemplateParameterValue b) && !Equals(a, b);
        /// <summary>
        /// Index i makes each style line's resource key distinct, e.g. ".Line.0" and ".Line.1".
        /// </summary>
        internal DeskPlateLine StyleLine(string line, int i)
        => new(this.host.CadTexts["FlowerFrog.StyleChange.Line"], CadEditorViewModel.FlowerFrogArgumentText(line), "Design.FlowerFrog.StyleChange.Line." + i);
        internal bool OwnsFirstEntry((object Owner, string Field, IReadOnlyDictionary<string, TemplateParameterValue> Before, IReadOnlyDictionary<string, TemplateParameterValue> Values) s)
        => s.Owner == this.token;
    }
}
