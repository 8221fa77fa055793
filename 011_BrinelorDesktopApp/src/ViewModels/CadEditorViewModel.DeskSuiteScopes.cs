/*
 * Small holder classes for the CAD editor view model, each carrying a few captured values and
 * offering predicate or text methods over them, so desk-plate suite work can pass them on as
 * filters and formatters. Item and group checks test objects against one design item, while card,
 * constraint, output and usage matchers compare by definition id or item id. The suite run,
 * generation, failure and kept records build status texts from one another, and each reaches the
 * editor through its run. DeskQrFit builds candidate parameter sets for a QR size and layout and
 * tests each for a layout conflict. DeskDimensionScope fills a list of viewport dimensions from
 * its stored geometry fields.
 */
using System.Globalization;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private sealed partial class DesignItemMembers
    {
        /// <summary>
        /// The item check runs first, so the editor is asked about brep tree warnings only for
        /// objects of this design item.
        /// </summary>
        internal bool HasBrepWarning(CadObject x)
            => x.ItemId == designItem.Id && amrn.context.editor.HasBrepTreeWarning(x.Id);

        /// <summary>
        /// Only root groups count, and only if at least one member id is an object of this item;
        /// the IsItemMember delegate is stored in amrp on first use so later calls reuse it.
        /// </summary>
        internal bool IsTopGroupOfItem(CadGroup group)
            => group.ParentGroupId is null && group.MemberObjectIds.Any(amrp ??= IsItemMember);

        /// <summary>
        /// Scans every document object for one with this id and this item's id, so an id with no
        /// object gives false.
        /// </summary>
        internal bool IsItemMember(Guid id)
            => amrn.context.document.Objects.Any(x => x.Id == id && x.ItemId == designItem.Id);

        /// <summary>
        /// An object is loose only when it belongs to this item and is absent from all three id
        /// sets (grouped, archived, nested source), so those sets must be filled before the check
        /// runs.
        /// </summary>
        internal bool IsLooseItemMember(CadObject item)
            => item.ItemId == designItem.Id
                && !amrn.groupedObjectIds.Contains(item.Id)
                && !amrn.context.archivedIds.Contains(item.Id)
                && !amrn.context.nestedSourceIds.Contains(item.Id);
    }

    private sealed class CardMatch
    {
        /// <summary>
        /// Must be set before either predicate runs; both compare against this card's definition.
        /// </summary>
        public CadDesignParameterCard card;

        internal bool IsCardItem(CadFeatureParameterItem x) => x.Definition == card.Definition;

        /// <summary>
        /// Only an Active of exactly false excludes a constraint; any other value keeps it if the
        /// parameter id matches.
        /// </summary>
        internal bool IsActiveCardConstraint(CadDesignConstraint x)
            => x.Active != false && x.ParameterId == card.Definition.Id;
    }

    private sealed class ItemConstraintMatch
    {
        public CadFeatureParameterItem item;

        /// <summary>
        /// Same rule as the card match, keyed to this item's definition id instead.
        /// </summary>
        internal bool IsActiveItemConstraint(CadDesignConstraint x)
            => x.Active != false && x.ParameterId == item.Definition.Id;
    }

    private sealed class GroupOverlap
    {
        public CadDocument document;
        public IReadOnlyList<Guid> targetIds;
        public Func<Guid, bool>? isOutsideTarget;

        /// <summary>
        /// True when any group holding the object also holds some member outside targetIds; for
        /// example, with targets {A, B} and a group {A, C}, A is true. The outside test is built
        /// once and cached in isOutsideTarget.
        /// </summary>
        internal bool SharesGroupOutsideTarget(CadObject item)
            => document.Groups.Any(group => group.MemberObjectIds.Contains(item.Id)
                && group.MemberObjectIds.Any(isOutsideTarget ??= member => !targetIds.Contains(member)));
    }

    private sealed class DeskSuiteRun
    {
        public CadEditorViewModel editor;
        public CancellationToken token;
        public TemplateSettingsViewModel vm;

        /// <summary>
        /// A key found in _deskItemIds reuses the stored id; otherwise a new Guid is made on every
        /// call, so callers must keep the result to get a stable id.
        /// </summary>
        internal Guid ItemIdFor(string r)
            => editor._deskItemIds.TryGetValue(r, out var id) ? id : Guid.NewGuid();

        /// <summary>
        /// "body" yields the suite name alone; any other key appends " · " and its DeskRole text.
        /// </summary>
        internal string ItemNameFor(string r)
            => editor._deskSuiteName + (r == "body" ? "" : " · " + DeskRole(r));
    }

    private sealed class DeskSuiteGeneration
    {
        public DeskPlateGenerator generator;
        public DeskPlateGenerationRequest request;
        public bool displayWasApplied;
        public int displayVersion;
        public int displayCount;
        public string[] displayNotes;
        public DeskSuiteRun run;

        /// <summary>
        /// Passes the run's token so cancelling the run reaches the generator.
        /// </summary>
        internal CadPartSetTemplateInstance Generate() => generator.Generate(request, run.token);

        /// <summary>
        /// Applied results report the version and count; unapplied ones report only that a preview
        /// with that count is valid.
        /// </summary>
        internal string StatusText()
            => displayWasApplied
                ? run.editor.CadTexts.Format("Template.Host.SuiteUpdated", displayVersion, displayCount)
                : run.editor.CadTexts.Format("Template.Host.SuitePreviewValid", displayCount);

        /// <summary>
        /// Each note is localized through the settings view model and joined with single spaces; no
        /// notes give an empty string.
        /// </summary>
        internal string NotesText() => string.Join(" ", displayNotes.Select(run.vm.LocalizeAny));
    }

    private sealed class DeskSuiteFailure
    {
        public Exception exception;
        public DeskSuiteRun run;

        /// <summary>
        /// Checked in order: blocked part sets use their message and code, generation failures go
        /// through the editor's template text, and any other exception falls back to the shared
        /// resolver with the mesh-failed key.
        /// </summary>
        internal string FailureText() => exception switch
        {
            PartSetBlockedException blocked => PartSetBlockText(blocked.Message, blocked.Code),
            DeskPlateGenerationException failed => run.editor.TemplateGenerationText(failed.Code, failed.Message),
            _ => TemplateSharedText.ResolveFailure(exception, "DeskPlate.Host.MeshFailed")
        };
    }

    private sealed class DeskSuiteKept
    {
        public int? keptVersion;
        public bool wholeReason;
        public DeskSuiteFailure failure;

        internal string KeptText()
        {
            var texts = failure.run.editor.CadTexts;
            // With a kept version the text names it; without one it says no new preview exists.
            var kept = keptVersion is { } version
                ? texts.Format("Template.Host.KeptVersion", version)
                : texts["Template.Host.NoNewPreview"];
            // Only wholeReason builds the full failure text; otherwise the kept text goes alone to
            // the view model's generation-issue status.
            return wholeReason
                ? texts.Format("Template.Host.KeptWithReason", kept, failure.FailureText())
                : failure.run.vm.GenerationIssueStatus(kept);
        }
    }

    private sealed class OutputItemFilter
    {
        public IReadOnlyCollection<Guid> itemIds;

        internal bool IsListed(CadPartSetTemplateOutput o) => itemIds.Contains(o.ItemId);
    }

    private sealed class DeskStructureSwitch
    {
        public CadEditorViewModel editor;
        public Dictionary<Guid, CadDesignItem> items;
        public IReadOnlyList<string> toRoles;
        public bool references;
        public List<(string, string, string)> options;
        public List<DeskPlateLine> details;

        /// <summary>
        /// Resolves key to item id to current item name, falling back to the key itself when either
        /// lookup misses.
        /// </summary>
        internal string ItemNameFor(string r)
            => editor._deskItemIds.TryGetValue(r, out var id) && items.TryGetValue(id, out var item) ? item.Name : r;

        /// <summary>
        /// An output is dropped when its role is not among the target structure's roles.
        /// </summary>
        internal bool IsDropped(CadPartSetTemplateOutput o) => !toRoles.Contains(o.Role);

        /// <summary>
        /// Referenced means the item has more than one object, or an assembly connection uses it as
        /// parent or child, or an anchor names it as occurrence; a null Assembly makes both
        /// assembly tests false.
        /// </summary>
        internal bool IsReferenced(CadPartSetTemplateOutput o)
        {
            var document = editor._session.Document;
            return document.Objects.Count(x => x.ItemId == o.ItemId) > 1
                || document.Assembly?.Connections.Any(c => c.ParentId == o.ItemId || c.ChildId == o.ItemId) == true
                || document.Assembly?.Anchors.Any(a => a.OccurrenceId == o.ItemId) == true;
        }

        /// <summary>
        /// Unlike DeskSuiteRun.ItemNameFor, always appends the role, even for "body".
        /// </summary>
        internal string NewItemNameFor(string r) => editor._deskSuiteName + " · " + DeskRole(r);

        /// <summary>
        /// references selects the unsafe body text and is also passed negated as a further dialog
        /// argument.
        /// </summary>
        internal Task<string> AskAsync()
            => editor.DeskPlateDialog.AskAsync(
                editor.CadTexts["DeskPlate.Switch.Title"],
                editor.CadTexts[references ? "DeskPlate.Switch.BodyUnsafe" : "DeskPlate.Switch.BodySafe"],
                "confirm",
                editor.CadTexts["DeskPlate.Switch.Confirm"],
                options,
                details,
                null,
                !references,
                null);
    }

    private sealed class OutputUsage
    {
        public CadPartSetTemplateOutput o;

        /// <summary>
        /// These three predicates find objects, connections at either end and anchors tied to the
        /// output's item.
        /// </summary>
        internal bool IsOutputObject(CadObject x) => x.ItemId == o.ItemId;

        internal bool IsOutputConnection(CadFixedConnection c) => c.ParentId == o.ItemId || c.ChildId == o.ItemId;

        internal bool IsOutputAnchor(CadAssemblyAnchor a) => a.OccurrenceId == o.ItemId;
    }

    private sealed class DeskQrFit
    {
        public IReadOnlyDictionary<string, TemplateParameterValue> values;
        public (string, string)[] prefixes;
        public bool totalMode;
        public IReadOnlyDictionary<string, TemplateQrCodeSnapshot> codes;
        public int quiet;
        public IReadOnlyDictionary<string, TemplateTextOutline> texts;
        public IReadOnlyDictionary<string, TemplateVectorRegion> patterns;

        /// <summary>
        /// Pairs each face name with the size prefix the resolver gives for that face.
        /// </summary>
        internal (string, string) FacePrefix(string face)
            => (face, DeskPlateParameterResolver.QrFace(values, face).SizePrefix);

        /// <summary>
        /// Works on an ordinal copy, so the source values stay untouched while candidates are
        /// tried.
        /// </summary>
        internal Dictionary<string, TemplateParameterValue> Candidate(double total, string layout)
        {
            var candidate = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            candidate["qrLayout"] = new TemplateEnumValue(layout);
            // In total mode each face gets prefix+"Total" directly; otherwise prefix+"Module" is
            // the total divided by code size plus both quiet zones, e.g. total 25, size 21, quiet
            // 2 gives module 1. Faces without a code snapshot keep their old module.
            foreach (var (face, prefix) in prefixes)
            {
                if (totalMode)
                {
                    candidate[prefix + "Total"] = new TemplateNumberValue(total);
                }
                else if (codes.TryGetValue(face, out var code))
                {
                    candidate[prefix + "Module"] = new TemplateNumberValue(total / (code.Size + 2 * quiet));
                }
            }
            return candidate;
        }

        /// <summary>
        /// Builds a fresh candidate on each call; no conflict from the layout check means the size
        /// and layout fit.
        /// </summary>
        internal bool Fits(double total, string layout)
            => DeskPlateQrLayoutConflict(Candidate(total, layout), texts, patterns) is null;

        /// <summary>
        /// Inverse of Candidate: in module mode the total is module times (size + 2 × quiet), using
        /// 21 as size when the face has no snapshot, e.g. module 0.8, quiet 4 gives 0.8 × 29 =
        /// 23.2.
        /// </summary>
        internal double CurrentTotal((string, string) p)
        {
            if (totalMode)
            {
                return DeskPlateParameterResolver.N(values, p.Item2 + "Total");
            }
            return DeskPlateParameterResolver.N(values, p.Item2 + "Module")
                * ((codes.TryGetValue(p.Item1, out var code) ? code.Size : 21) + 2 * quiet);
        }

        /// <summary>
        /// Compares a candidate entry with the source value of the same key by Equals.
        /// </summary>
        internal bool IsChanged(KeyValuePair<string, TemplateParameterValue> p) => !Equals(p.Value, values[p.Key]);
    }

    private sealed class DeskQrFitNotice
    {
        public CadEditorViewModel editor;
        public (Dictionary<string, TemplateParameterValue>, double, string) picked;
        public Dictionary<string, TemplateParameterValue> values;
        public double width;
        public double height;

        /// <summary>
        /// The picked total is shown with at most one decimal in the current culture, e.g. 12.34
        /// becomes "12.3" and 12.0 becomes "12".
        /// </summary>
        internal string ShrunkText()
            => editor.CadTexts.Format("DeskPlate.QrFit.Shrunk",
                picked.Item2.ToString("0.#", CultureInfo.CurrentCulture), LayoutName(picked.Item3));

        internal bool IsChanged(KeyValuePair<string, TemplateParameterValue> p) => !Equals(p.Value, values[p.Key]);

        /// <summary>
        /// "left" and "right" have their own texts; any other layout string, "top" included, gets
        /// the top text.
        /// </summary>
        internal string LayoutName(string layout) => editor.CadTexts[layout switch
        {
            "left" => "DeskPlate.QrFit.Left",
            "right" => "DeskPlate.QrFit.Right",
            _ => "DeskPlate.QrFit.Top"
        }];
    }

    private sealed class DeskQrEnlargeNotice
    {
        public List<string> changes;
        public DeskQrFitNotice notice;

        internal string EnlargedText()
        {
            var editor = notice.editor;
            // Width and height are shown with no decimals, and the change list is added after the
            // list separator only when it has entries.
            return editor.CadTexts.Format("DeskPlate.QrFit.Enlarged",
                notice.width.ToString("0", CultureInfo.CurrentCulture),
                notice.height.ToString("0", CultureInfo.CurrentCulture),
                changes.Count > 0 ? editor.CadTexts["DeskPlate.ListSeparator"] + editor.FormatDeskAdaptChanges(changes) : "");
        }
    }

    private sealed class DesignItemById
    {
        public Guid id;

        /// <summary>
        /// Matches a design item by id alone.
        /// </summary>
        internal bool IsItem(CadDesignItem i) => i.Id == id;
    }

    private sealed class OutputByItem
    {
        public Guid target;

        /// <summary>
        /// Matches an output by its item id alone.
        /// </summary>
        internal bool IsTarget(CadPartSetTemplateOutput o) => o.ItemId == target;
    }

    private sealed partial class DeskDimensionScope
    {
        public CadPartSetTemplateInstance instance;
        public Guid itemId;
        public TemplateWorldMapping map;
        public CadDocument document;
        public bool assemblyView;
        public List<ViewportDimension> items;
        public IReadOnlyDictionary<string, TemplateParameterValue> v;
        public TemplateWorldMapping faceMap;
        public string structure;
        public double left;
        public double bottom;
        public double right;
        public double top;
        public double gap;
        public double h;
        public double angle;
        public IReadOnlyDictionary<string, double> m;
        public double w;
        public TemplateWorldMapping baseMap;
        public double t;
        public double s;
        public double c;

        /// <summary>
        /// A role with no output gives null, which the Add methods treat as nothing to draw; the
        /// scope's own item reuses map, and other items get a new mapping in the same view mode.
        /// </summary>
        internal TemplateWorldMapping? MappingFor(string role)
        {
            var output = instance.Outputs.FirstOrDefault(o => o.Role == role);
            if (output is null)
            {
                return null;
            }
            return output.ItemId == itemId
                ? map
                : TemplateWorldMapping.Create(document, output.ItemId, assemblyView, "text-signage.desk-plate");
        }

        /// <summary>
        /// Hidden or missing mappings add nothing, so callers need no visibility checks.
        /// </summary>
        internal void AddLinear(TemplateWorldMapping? on, string id, string name, CadVector3 pa, CadVector3 pb, CadVector3 offset, double nominal)
        {
            if (on is null || !on.Item.IsVisible)
            {
                return;
            }
            var a = on.Point(pa.X, pa.Y, pa.Z);
            var b = on.Point(pb.X, pb.Y, pb.Z);
            // The offset is mapped as a point and a subtracted, so it becomes a world-space vector
            // through the same mapping as the ends.
            var direction = on.Point(pa.X + offset.X, pa.Y + offset.Y, pa.Z + offset.Z) - a;
            // The label shows the measured world length; a scaled mapping adds the nominal model
            // length as a suffix, so a 100 mm part drawn at 150 shows both.
            var text = name + " " + FormatDimension(Vector3.Distance(a, b)) + " mm"
                + (on.IsScaled ? UiTexts.Format("Template.Dim.ScaledSuffix", FormatDimension(nominal)) : "");
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, a, b, direction, text, id));
        }

        internal void AddCallout(TemplateWorldMapping? on, string id, CadVector3 at, CadVector3 toward, string text)
        {
            if (on is null || !on.Item.IsVisible)
            {
                return;
            }
            // Callouts reuse the diameter kind with a zero direction, running from the mapped
            // anchor point toward the second point.
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter,
                on.Point(at.X, at.Y, at.Z), on.Point(toward.X, toward.Y, toward.Z), Vector3.Zero, text, id));
        }

        /// <summary>
        /// Converts face coordinates into item coordinates through the face frame; the third
        /// coordinate defaults to 0, on the face plane.
        /// </summary>
        internal CadVector3 FacePoint(string face, double u, double vv, double n = 0d)
            => DeskPlateGenerator.FaceFrame(v, face).Item2.Point(CadPoint(u, vv, n));

        internal void AddFaceLinear(string face, string id, string name, (double, double) pa, (double, double) pb, (double, double) offset, double nominal)
        {
            var a = FacePoint(face, pa.Item1, pa.Item2);
            var b = FacePoint(face, pb.Item1, pb.Item2);
            // Face points go through faceMap, and the offset is taken as a difference of face
            // points so it stays a vector in item space.
            AddLinear(faceMap, id, name, a, b, FacePoint(face, pa.Item1 + offset.Item1, pa.Item2 + offset.Item2) - a, nominal);
        }

        internal void AddOutlineDimensions()
        {
            // Structure "S03" measures a plain rectangle built from the stored edges; other
            // structures use the generator's face outline.
            var outline = structure == "S03"
                ? new[]
                {
                    new[]
                    {
                        new Vector2((float)left, (float)bottom), new Vector2((float)right, (float)bottom),
                        new Vector2((float)right, (float)top), new Vector2((float)left, (float)top)
                    }
                }
                : DeskPlateGenerator.FaceOutlineFor(v);
            // Each tuple gives the cross position and two end positions that the width and height
            // dimensions use.
            var (widthAt, widthFrom, widthTo) = Widest(outline, false, bottom, top);
            var (heightAt, heightFrom, heightTo) = Widest(outline, true, left, right);
            // The width line is pushed up past top by gap and the height line right past right by
            // gap, with the edge spans as nominal lengths.
            AddFaceLinear("front", "outline.w", UiTexts["DeskPlate.Dim.PanelWidth"],
                (widthFrom, widthAt), (widthTo, widthAt), (0d, top - widthAt + gap), right - left);
            AddFaceLinear("front", "outline.h",
                structure == "S03" ? UiTexts["DeskPlate.Dim.PanelSlant"] : UiTexts["DeskPlate.Dim.PanelHeight"],
                (heightAt, heightFrom), (heightAt, heightTo), (right - heightAt + gap, 0d), top - bottom);
            // The angle callout starts at the bottom centre, and its leader length is the smaller
            // of 4 and h / 4.
            AddCallout(faceMap, "outline.angle", FacePoint("front", 0d, bottom),
                FacePoint("front", 0d, bottom + Math.Min(4d, h / 4d)),
                UiTexts.Format("DeskPlate.Dim.Angle", FormatDimension(angle)));
            // "S02" stops here; other structures also get depth and height dimensions from the
            // mesh bounds of this item's output.
            if (structure == "S02")
            {
                return;
            }
            var (min, max) = DeskPlateGeometryKit.Bounds(instance.Outputs.First(o => o.ItemId == itemId).Mesh);
            AddLinear(map, "outline.envD", UiTexts["DeskPlate.Dim.TotalDepth"],
                CadPoint(max.X, min.Y, min.Z), CadPoint(max.X, max.Y, min.Z), CadPoint(gap, 0d, 0d), max.Y - min.Y);
            AddLinear(map, "outline.envH", UiTexts["DeskPlate.Dim.TotalHeight"],
                CadPoint(min.X, min.Y, min.Z), CadPoint(min.X, min.Y, max.Z), CadPoint(-gap * 0.7, -gap * 0.3, 0d), max.Z - min.Z);
        }

        internal void AddBaseDimensions()
        {
            if (structure == "S03")
            {
                // Uses a measured "s03.depth" when present, falling back to the triangle depth
                // rule.
                var depth = m.GetValueOrDefault("s03.depth", DeskPlateGeometryRules.TriangleDepth(h, angle));
                var thickness = DeskPlateParameterResolver.N(v, "triBaseThickness");
                AddLinear(map, "base.depth", UiTexts["DeskPlate.Dim.FloorDepth"],
                    CadPoint(w / 2d, -depth / 2d, 0d), CadPoint(w / 2d, depth / 2d, 0d), CadPoint(gap, 0d, 0d), depth);
                AddLinear(map, "base.t", UiTexts["DeskPlate.Dim.FloorThickness"],
                    CadPoint(-w / 2d, 0d, 0d), CadPoint(-w / 2d, 0d, thickness), CadPoint(-gap * 0.7, -gap * 0.3, 0d), thickness);
                return;
            }
            // Slotted structures read the slot parameters and label the third value as height;
            // others read the base parameters and label it floor thickness.
            var slotted = structure == "S02";
            var baseWidth = DeskPlateParameterResolver.N(v, slotted ? "slotBaseWidth" : "baseWidth");
            var baseDepth = DeskPlateParameterResolver.N(v, slotted ? "slotBaseDepth" : "baseDepth");
            var baseHeight = DeskPlateParameterResolver.N(v, slotted ? "slotBaseHeight" : "baseThickness");
            AddLinear(baseMap, "base.w", UiTexts["DeskPlate.Dim.BaseWidth"],
                CadPoint(-baseWidth / 2d, 0d, 0d), CadPoint(baseWidth / 2d, 0d, 0d), CadPoint(0d, -baseDepth / 2d - gap, 0d), baseWidth);
            AddLinear(baseMap, "base.d", UiTexts["DeskPlate.Dim.BaseDepth"],
                CadPoint(0d, -baseDepth / 2d, 0d), CadPoint(0d, baseDepth / 2d, 0d), CadPoint(baseWidth / 2d + gap, 0d, 0d), baseDepth);
            AddLinear(baseMap, "base.t",
                slotted ? UiTexts["DeskPlate.Dim.BaseHeight"] : UiTexts["DeskPlate.Dim.FloorThickness"],
                CadPoint(-baseWidth / 2d, 0d, 0d), CadPoint(-baseWidth / 2d, 0d, baseHeight),
                CadPoint(-gap * 0.7, -baseDepth / 2d - gap * 0.3, 0d), baseHeight);
            if (slotted)
            {
                return;
            }
            // Rib centres come from the support mode and the two widths.
            var ribs = DeskPlateGeometryRules.RibCenters(DeskPlateParameterResolver.E(v, "supportMode"), w, baseWidth);
            var ribY = DeskPlateGenerator.FaceFrame(v, "front").Item2.Origin.Y + t / s;
            // Pairs each centre with its index, so ids run base.rib0, base.rib1 and so on, and
            // only the first callout carries the thickness value.
            foreach (var (x, index) in ribs.Select((x, i) => (x, i)))
            {
                AddCallout(map, $"base.rib{index}", CadPoint(x, ribY + 2d, baseHeight), CadPoint(x, ribY + 6d, baseHeight + 2d),
                    index == 0
                        ? UiTexts.Format("DeskPlate.Dim.RibThickness", FormatDimension(DeskPlateParameterResolver.N(v, "supportThickness")))
                        : UiTexts["DeskPlate.Dim.Rib"]);
            }
            // A pitch is drawn only for exactly two ribs, e.g. centres -40 and 40 give a nominal
            // pitch of 80.
            if (ribs.Count == 2)
            {
                AddLinear(map, "base.ribPitch", UiTexts["DeskPlate.Dim.RibPitch"],
                    CadPoint(ribs[0], ribY + 2d, baseHeight), CadPoint(ribs[1], ribY + 2d, baseHeight),
                    CadPoint(0d, gap * 0.8, 0d), ribs[1] - ribs[0]);
            }
        }
    }
}
