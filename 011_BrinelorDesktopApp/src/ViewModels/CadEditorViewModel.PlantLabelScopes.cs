/*
 * Nested helper classes of CadEditorViewModel that carry captured values into predicates,
 * selectors and RelayCommand handlers for the part-set, bearing-housing and plant-label code. A
 * caller fills the public fields first, then passes a method such as IsItem, Apply or StyleOption
 * where a delegate is expected. Several scopes keep an owner reference to reach text resources and
 * setter methods on the view model. Others reach it through parent links, as in PathKindScope to
 * PlantLabelPathScope to PlantLabelPanelScope to owner. No field is checked for null, so every
 * field a method reads must be set before that method runs.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BearingHousing;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.PlantLabel;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Matches part-set locations, outputs and design items against a single edit session's
    /// instance id and a single item id, so one filled instance serves as several Where or First
    /// predicates.
    /// </summary>
    private sealed class PartSetEditScope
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

    /// <summary>
    /// Builds viewport dimensions for a plant label and appends them to items, which must be a live
    /// list. A point in print coordinates is moved by placement, then optionally by a member or
    /// body matrix, then through map into scene space.
    /// </summary>
    private sealed class PlantLabelDimensionScope
    {
        public CadPartSetTemplateInstance instance;
        public IReadOnlyDictionary<string, CadMeshData> draftMeshes;
        public IReadOnlyDictionary<string, CadRigidPose> draftFrames;
        public PlantLabelModel model;
        public string viewMode;
        public string kind;
        public int progress;
        public CadRigidPose placement;
        public TemplateWorldMapping map;
        public Matrix4x4 ownBody;
        public bool scaled;
        public List<ViewportDimension> items;
        public Func<CadVector3, Vector3> scenePointOf;

        internal Matrix4x4 MemberMatrix(string role)
        {
            // A role with no output gets the identity matrix. Draft geometry replaces the stored
            // mesh only when both draft dictionaries exist and the role has a draft mesh;
            // draftFrames must then contain that role, because it is read with the indexer.
            var output = instance.Output(role);
            if (output is null) return Matrix4x4.Identity;
            var lifted = draftMeshes is not null && draftMeshes.TryGetValue(role, out var geometry) && draftFrames is not null ? output with
            {
                Mesh = geometry,
                PrintFrame = draftFrames[role],
            } : output;
            // A null matrix from the member computation also falls back to identity, so callers
            // always receive a usable transform.
            return CadEditorViewModel.PlantLabelMemberMatrix(lifted, model, viewMode, kind, progress) ?? Matrix4x4.Identity;
        }

        internal Vector3 BodyPoint(double x, double y, double z, Matrix4x4 own)
        {
            // The order is placement, then the owning matrix, then the world mapping; ScenePoint
            // below does the same without the owning matrix.
            var printed = placement.Point(new CadVector3(x, y, z));
            var body = CadEditorViewModel.TransformPoint(printed.X, printed.Y, printed.Z, own);
            return map.Point(body.X, body.Y, body.Z);
        }

        internal Vector3 ScenePoint(double x, double y, double z)
        {
            var printed = placement.Point(new CadVector3(x, y, z));
            return map.Point(printed.X, printed.Y, printed.Z);
        }

        internal void AddLinear(string id, string name, (double, double, double) a, (double, double, double) b, (double, double, double) offset, double nominal, Matrix4x4? own = null)
        {
            var owner = own ?? ownBody;
            var da = BodyPoint(a.Item1, a.Item2, a.Item3, owner);
            var db = BodyPoint(b.Item1, b.Item2, b.Item3, owner);
            // Both ends use the same owner matrix, and pairs closer than 0.0001 in scene units add
            // no dimension, so a collapsed edge never shows a zero-length arrow.
            if (Vector3.Distance(da, db) < 0.0001) return;
            // The arrow is a scene-space direction: the offset point is transformed like a, then
            // da is subtracted. With identity transforms and map, an offset of (0,0,5) gives an
            // arrow of (0,0,5).
            var arrow = BodyPoint(a.Item1 + offset.Item1, a.Item2 + offset.Item2, a.Item3 + offset.Item3, owner) - da;
            // The number shown is the measured scene distance. When scaled is true, the nominal
            // value is added through the scaled-suffix text, and the label wraps at 40 characters.
            var label = CadEditorViewModel.PlantLabelWrapLabel($"{name} {CadEditorViewModel.PlMm(Vector3.Distance(da, db))} mm{(scaled ? CadEditorViewModel.UiTexts.Format("Template.Dim.ScaledSuffix", [CadEditorViewModel.PlMm(nominal)]) : "")}", 40);
            items.Add(new(ViewportDimensionKind.Linear, da, db, arrow, label, id));
        }

        internal void AddDiameter(string id, (double, double, double) at, (double, double, double) toward, string text, Matrix4x4? own = null)
        {
            var owner = own ?? ownBody;
            // Diameter dimensions take ready-made text and a zero arrow vector, and both points go
            // through the same owner matrix as linear ones.
            items.Add(new(ViewportDimensionKind.Diameter, BodyPoint(at.Item1, at.Item2, at.Item3, owner), BodyPoint(toward.Item1, toward.Item2, toward.Item3, owner), Vector3.Zero, CadEditorViewModel.PlantLabelWrapLabel(text, 40), id));
        }

        internal Vector3 ScenePoint(CadVector3 p)
        {
            return ScenePoint(p.X, p.Y, p.Z);
        }
    }

    /// <summary>
    /// Holds the font request number and panel that were current when a font lookup started, so its
    /// result can be checked against the view model's latest state.
    /// </summary>
    private sealed class PlantLabelFontScope
    {
        public long request;
        public CadEditorViewModel owner;
        public TemplateSettingsViewModel vm;
        public DesktopTemplateFontFace face;

        internal bool IsStale()
        {
            // Stale means a newer request number was recorded on the owner or the panel object was
            // replaced; identity is compared by reference, not by content.
            return request != owner._pltFontRequest || !ReferenceEquals(vm, owner._pltPanel);
        }

        internal string UnreadableText()
        {
            return owner.CadTexts["PlantLabel.Host.FontUnreadable"];
        }

        internal string IssueHead(TemplateValidationIssue i)
        {
            return owner.PlantLabelIssueHead(i.Code, i.Message);
        }

        internal string ReplacedText()
        {
            return owner.CadTexts.Format("PlantLabel.Host.FontReplaced", [face.DisplayName]);
        }
    }

    /// <summary>
    /// Selects bearing-housing product parts or hardware items whose Key equals the captured key,
    /// using ordinal string equality.
    /// </summary>
    private sealed class PartKeyScope
    {
        public string key;

        internal bool IsProductPart(BearingHousingProductPart p)
        {
            return p.Key == key;
        }

        internal bool IsHardwareItem(BearingHousingHardwareItem h)
        {
            return h.Key == key;
        }
    }

    /// <summary>
    /// Compares a pending plant-label identity, either a rebuilt instance or the current
    /// fingerprints, with the committed instance to produce confirmation lines.
    /// </summary>
    private sealed class PlantLabelIdentityScope
    {
        public IReadOnlyDictionary<string, TemplateParameterValue> draft;
        public PlantLabelIdentityState identity;
        public CadPartSetTemplateInstance newResult;
        public CadPartSetTemplateInstance committed;
        public CadEditorViewModel owner;
        public string style;

        internal (int?, bool) MemberChange(string r)
        {
            // With no draft, the current fingerprint comes from the identity state; with a draft,
            // it comes from the rebuilt result's output for that role.
            var now = draft is null ? identity.Current?.GetValueOrDefault(r) : newResult?.Output(r)?.GeometryFingerprint;
            var before = committed.Output(r);
            // Returns (revision, changed). The revision is the committed Revision, or 1 when the
            // output exists without one, or null when it is absent. Changed is true when either
            // side is missing or the fingerprints differ, so null revision with equal fingerprints
            // gives (1, false).
            return (before?.Revision ?? (before is null ? null : 1), now is null || before is null || now != before?.GeometryFingerprint);
        }

        internal bool IsChangedParameter(KeyValuePair<string, TemplateParameterValue> p)
        {
            // Parameters under the "id." prefix are ignored, and a key missing from the committed
            // parameters is not reported as changed.
            return !p.Key.StartsWith("id.", StringComparison.Ordinal) && committed.Parameters.TryGetValue(p.Key, out var old) && !Equals(old, p.Value);
        }

        internal string FieldLabel(KeyValuePair<string, TemplateParameterValue> p)
        {
            return owner.PlantLabelFieldLabel(p.Key);
        }

        internal string MemberLine(KeyValuePair<string, (int, int, bool)> p)
        {
            return owner.CadTexts.Format(p.Value.Item3 ? "PlantLabel.Identity.Confirm.MemberIdentity" : "PlantLabel.Identity.Confirm.MemberVersion", [CadEditorViewModel.PlantLabelRoleName(p.Key, style), p.Value.Item1, p.Value.Item2]);
        }

        internal string ShapeLine(string role)
        {
            var before = CadEditorViewModel.PlantLabelSavedSize(committed, role);
            // The new size comes from the rebuilt result when there is one. With no result and no
            // draft, the committed size is reused only if the role has a current fingerprint and
            // the same signature. Otherwise it stays null and shows the after-build text.
            var after = newResult is null ? draft is null && identity.Current?.GetValueOrDefault(role) is not null ? identity.SameSignature(role) ? CadEditorViewModel.PlantLabelSavedSize(committed, role) : null : null : CadEditorViewModel.PlantLabelSavedSize(newResult, role);
            var beforeText = before is null ? owner.CadTexts["PlantLabel.Identity.Confirm.OldUnknown"] : owner.CadTexts.Format("PlantLabel.Identity.Confirm.OldFromMesh", [CadEditorViewModel.PlT3(before)]);
            var afterText = after is null ? owner.CadTexts["PlantLabel.Identity.Confirm.AfterBuild"] : CadEditorViewModel.PlT3(after);
            // Sizes count as the same when both exist and every paired component differs by at
            // most 0.000001; Zip pairs only up to the shorter sequence.
            return before is not null && after is not null && before.Zip(after).All(p => Math.Abs(p.Item1 - p.Item2) <= 0.000001) ? owner.CadTexts.Format("PlantLabel.Identity.Confirm.ShapeSame", [beforeText]) : owner.CadTexts.Format("PlantLabel.Identity.Confirm.ShapeValue", [beforeText, afterText]);
        }

        internal string StaleText()
        {
            return owner.CadTexts["PlantLabel.Identity.Confirm.Stale"];
        }
    }

    /// <summary>
    /// Selects a design item by id, or the scene objects of that item that carry mesh data; objects
    /// without a mesh are skipped.
    /// </summary>
    private sealed class DesignItemScope
    {
        public Guid itemId;

        internal bool IsItem(CadDesignItem i)
        {
            return i.Id == itemId;
        }

        internal bool HasItemMesh(CadObject o)
        {
            return o.ItemId == itemId && o.MeshData is not null;
        }
    }

    private sealed class PlantLabelNoteScope
    {
        public CadEditorViewModel owner;
        public PlantLabelModel model;

        internal void LocateFirstIssue()
        {
            // Reads Issues[0], so this is only valid while the model reports at least one issue.
            owner.PlantLabelLocate(model.Issues[0].ParameterId);
        }

        internal DeskPlateNotice NoticeOf(PlantLabelNote n)
        {
            // Only the level "warn" maps to a warning; any other level becomes an info notice. The
            // automation id is built from the note code.
            return new DeskPlateNotice(n.Level == "warn" ? PpNoticeKind.Warning : PpNoticeKind.Info, owner.PlantLabelTipText(n, model), $"Design.PlantLabel.Tip.{n.Code}");
        }
    }

    /// <summary>
    /// Binds one fix's action to a command that forwards it to the owning view model through the
    /// note scope.
    /// </summary>
    private sealed class PlantLabelFixScope
    {
        public PlantLabelFix fix;
        public PlantLabelNoteScope parent;

        internal void Apply()
        {
            parent.owner.CorrectPlantLabel(fix.Action);
        }
    }

    /// <summary>
    /// Shared state for building the plant-label side panel, with pm, xm and source as separate
    /// models and raw and official as record overrides.
    /// </summary>
    private sealed class PlantLabelPanelScope
    {
        public CadEditorViewModel owner;
        public PlantLabelModel pm;
        public PlantLabelModel xm;
        public PlantLabelModel source;
        public Dictionary<string, string> raw;
        public IReadOnlyDictionary<string, string> official;
        public IReadOnlyDictionary<string, TemplateParameterValue> values;
        public CadPartSetTemplateInstance shown;

        internal DeskPlateAction ProgressAction((string, int) a)
        {
            var scope = new ProgressScope { a = a, parent = this };
            // The button label combines the localized action name with its whole-number progress,
            // and the command sets the view's progress to that same value.
            return new DeskPlateAction(owner.CadTexts.Format("PlantLabel.Action.Label", [owner.CadTexts[$"PlantLabel.Arg.action.{a.Item1}"], a.Item2]), new RelayCommand(scope.Apply), $"Design.PlantLabel.Action.{a.Item1}", "ghost", "");
        }

        internal DeskPlateAction SectionAction(PlantLabelSectionPlane p)
        {
            var scope = new SectionScope { p = p, parent = this };
            // A section button is drawn "soft" only when its plane is the current one and the view
            // mode is "section"; otherwise it is "ghost".
            return new DeskPlateAction(owner.CadTexts[$"PlantLabel.Section.{p.Id}"], new RelayCommand(scope.Apply), $"Design.PlantLabel.Section.{p.Id}", p.Id == owner._pltSection && owner._pltViewMode == "section" ? "soft" : "ghost", "");
        }

        internal PlantLabelEvidence RecordOf(string kind)
        {
            // With no source there is no record. Any raw override, or an official map, makes the
            // resolver recompute the record. Otherwise the stored one is returned: "pr" gives the
            // print record, "as" the assembly record, and any other kind the use record.
            return source is null ? null : raw.Count > 0 || official is not null ? PlantLabelParameterResolver.RecordState(values, source.Facts, kind, raw, official) : kind == "pr" ? source.PrintRecord : kind == "as" ? source.AssemblyRecord : source.UseRecord;
        }

        internal DeskPlateLine PoseLine(CadPartSetTemplateOutput o)
        {
            return new DeskPlateLine(CadEditorViewModel.PlantLabelRoleName(o.Role, CadEditorViewModel.PlantLabelStyleOf(shown)), owner.PlantLabelPoseText(shown, o), $"Design.PlantLabel.Pose.{o.Role}");
        }
    }

    private sealed class PlantLabelPathScope
    {
        public string kind;
        public PlantLabelPanelScope parent;

        internal DeskPlateAction PathKindAction(string k)
        {
            var scope = new PathKindScope { k = k, parent = this };
            // The kind matching the scope's current path kind is highlighted as "soft".
            return new DeskPlateAction(parent.owner.CadTexts[$"PlantLabel.Path.Kind.{k}"], new RelayCommand(scope.Apply), $"Design.PlantLabel.Path.Kind.{k}", k == kind ? "soft" : "ghost", "");
        }

        internal (string, int) ActionProgress(string a)
        {
            // Math.Round uses round-half-to-even by default, so 2.5 percent becomes 2 and 3.5
            // becomes 4.
            return (a, (int)Math.Round(parent.pm.ActionProgress(a, kind)));
        }
    }

    /// <summary>
    /// Holds one path kind for a RelayCommand, reaching the owner through two parent links.
    /// </summary>
    private sealed class PathKindScope
    {
        public string k;
        public PlantLabelPathScope parent;

        internal void Apply()
        {
            parent.parent.owner.SetPlantLabelPathKind(k);
        }
    }

    /// <summary>
    /// Holds one action and its progress; Apply uses only the progress value.
    /// </summary>
    private sealed class ProgressScope
    {
        public (string, int) a;
        public PlantLabelPanelScope parent;

        internal void Apply()
        {
            parent.owner.SetPlantLabelProgress(a.Item2);
        }
    }

    private sealed class SectionAreaScope
    {
        public PlantLabelSectionPlane plane;
        public PlantLabelPanelScope parent;

        /// <summary>
        /// The row name is the role in the cross-section model's style, and the value combines the
        /// plane's localized name with the formatted area.
        /// </summary>
        internal DeskPlateLine AreaLine((string, double) a)
        {
            return new DeskPlateLine(CadEditorViewModel.PlantLabelRoleName(a.Item1, parent.xm.Style), parent.owner.CadTexts.Format("PlantLabel.Section.AreaValue", [parent.owner.CadTexts[$"PlantLabel.Section.{plane.Id}"], CadEditorViewModel.PlArea(a.Item2)]), $"Design.PlantLabel.Section.Area.{a.Item1}");
        }
    }

    private sealed class SectionScope
    {
        public PlantLabelSectionPlane p;
        public PlantLabelPanelScope parent;

        internal void Apply()
        {
            parent.owner.SetPlantLabelSection(p.Id);
        }
    }

    /// <summary>
    /// Gives one record kind three command handlers, for link, relink and unlink, all forwarded to
    /// the owning view model.
    /// </summary>
    private sealed class RecordLinkScope
    {
        public string kind;
        public PlantLabelPanelScope parent;

        internal void Link()
        {
            parent.owner.LinkPlantLabelRecord(kind);
        }

        internal void Relink()
        {
            parent.owner.RelinkPlantLabelRecord(kind);
        }

        internal void Unlink()
        {
            parent.owner.UnlinkPlantLabelRecord(kind);
        }
    }

    /// <summary>
    /// Builds one graphic option per plant-label style. Each card evaluates a draft with that style
    /// applied, so the thumbnail shows the real outline.
    /// </summary>
    private sealed class StyleChoiceScope
    {
        public Dictionary<string, TemplateParameterValue> values;
        public PlantLabelTextInput text;
        public Dictionary<string, Dictionary<string, TemplateParameterValue>> drafts;
        public CadEditorViewModel owner;
        public TemplateSettingsFieldViewModel field;

        internal Dictionary<string, TemplateParameterValue> StyleDraft(string style)
        {
            // Overlays only the style choice on the current values; every other parameter is taken
            // from values.
            return PlantLabelParameterResolver.Apply(values, new Dictionary<string, TemplateParameterValue>
            {
                ["style"] = new TemplateEnumValue(style),
            });
        }

        internal bool IsUndrawable(Dictionary<string, TemplateParameterValue> d)
        {
            // A draft cannot be drawn when there is no text input or the cached evaluation returns
            // no geometry.
            return text is null || PlantLabelEvaluator.TryCached(d, text) is null;
        }

        internal TemplateSettingsGraphicOption StyleOption(string style)
        {
            var scope = new StyleDescriptionScope { parent = this, style = style };
            // drafts must already hold an entry for every style asked for, because it is read with
            // the indexer.
            var geometry = text is null ? null : PlantLabelEvaluator.TryCached(drafts[scope.style], text);
            CadVector2[][] outline = geometry is null ? [] : PlantLabelCoverGeometry.Outline(geometry);
            scope.drawable = geometry is null || outline.Length > 0;
            scope.usage = "PlantLabel.StyleCard.Usage." + PlantLabelTemplateDefinition.StyleUsage(scope.style);
            // The display name comes from the first parameter choice whose value equals the style,
            // with the raw style string as fallback. A thumbnail is made only when the outline has
            // at least one loop.
            return new(scope.style, field.Parameter.DisplayChoices.FirstOrDefault(scope.IsStyle)?.DisplayName ?? scope.style, outline.Length > 0 ? NameplatePatternLibrary.Thumbnail(new TemplateVectorRegion(scope.style, 1, outline, "")) : null, field.AutomationId + "." + scope.style)
            {
                IsSolid = true,
                IsWide = field.IsWideChoice,
                DescriptionPresentation = scope.Description,
                Description = scope.Description(),
            };
        }
    }

    /// <summary>
    /// Captures per-style card data so the description can be rebuilt from current texts and a
    /// choice can be matched by value.
    /// </summary>
    private sealed class StyleDescriptionScope
    {
        public bool drawable;
        public string usage;
        public string style;
        public StyleChoiceScope parent;

        internal string Description()
        {
            // The usage text is looked up from the key StyleOption built, then set into either the
            // drawable or the not-drawable description format.
            return parent.owner.CadTexts.Format(drawable ? "PlantLabel.StyleCard.Description" : "PlantLabel.StyleCard.DescriptionNotDrawable", [parent.owner.CadTexts[usage]]);
        }

        internal bool IsStyle(TemplateParameterChoice c)
        {
            return c.Value == style;
        }
    }

    private sealed partial class SectionPlaneScope
    {
        public bool longitudinal;
    }
}
