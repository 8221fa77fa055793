/*
 * Nested helper classes on the CAD editor view model each hold a few public fields and expose
 * small methods that use them. Their constructors set nothing, so every field must be assigned
 * before any method is called. DeskPlateDimensionScope turns resolved desk-plate parameters and
 * measured values into dimension annotations through Edge, Span and Leader. DeskPlateOutputScope
 * opens outputs through the view model. MemberScope, ItemScope, IdScope and OutputScope are
 * id-based predicates for filtering. GraphicFieldScope builds thumbnail choice options and pairs
 * each one with a GraphicOptionScope that supplies its label and description.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriraFen.Modeling;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using Brinelor.Desktop.Resources;
using TorviNia.Importing;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.AiCad;
using System;
using System.Linq;
using System.Numerics;
using System.ComponentModel;
using System.Text.Json;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private sealed partial class DeskPlateDimensionScope
    {
        /// <summary>
        /// Reads clearance, insertDepth and tongueWidth from v, asks DeskPlateGeometryRules.SlotFit
        /// for the slot geometry, then adds five annotations: insert depth, slot width, tongue
        /// width, tongue length and a slot-stop leader.
        /// </summary>
        internal void AddSlotFitDimensions()
        {
            double clearance = DeskPlateParameterResolver.N(v, "clearance");
            double insertDepth = DeskPlateParameterResolver.N(v, "insertDepth");
            double tongueWidth = DeskPlateParameterResolver.N(v, "tongueWidth");
            DeskPlateSlotFit fit = DeskPlateGeometryRules.SlotFit(t, clearance, insertDepth, angle, DeskPlateParameterResolver.N(v, "slotBaseHeight"), tongueWidth);
            // The slot centre sits at x 0 and at slot-base height, shifted from the base's middle
            // by the fit's front offset; with slotBaseDepth 40 and SlotOriginFromFront 12, Y is
            // -20 + 12 = -8.
            CadVector3 center = Coord(0d, -DeskPlateParameterResolver.N(v, "slotBaseDepth") / 2d + fit.SlotOriginFromFront, DeskPlateParameterResolver.N(v, "slotBaseHeight"));
            // rayDir (0, c, s) and slotDir (0, -s, c) have a dot product of -cs + sc = 0, so the
            // two are perpendicular in the YZ plane.
            CadVector3 rayDir = Coord(0d, c, s);
            CadVector3 slotDir = Coord(0d, -s, c);
            // Half widths include clearance on each side; t = 4 with clearance 0.2 gives slotHalf
            // 2.2, so the slot edge below spans 4.4.
            double slotHalf = t / 2d + clearance;
            double tongueHalf = tongueWidth / 2d + clearance;

            // The depth dimension starts on the +X side of the tongue at the slot centre's height
            // and runs insertDepth back along -rayDir, offset further to +X by 0.6 gap.
            CadVector3 scribe = Coord(tongueHalf, center.Y, center.Z);
            Edge(
                baseMap,
                "fit.depth",
                CadEditorViewModel.UiTexts["DeskPlate.Dim.InsertDepth"],
                scribe,
                Offset(scribe, rayDir, -insertDepth),
                Coord(gap * 0.6d, 0d, 0d),
                insertDepth);
            // The width dimension sits on the opposite (-X) side, halfway down the insert depth,
            // so it does not overlap the depth dimension drawn at +X.
            CadVector3 runway = Offset(Coord(-tongueHalf, center.Y, center.Z), rayDir, -insertDepth / 2d);
            // The endpoints are 2 × slotHalf apart along slotDir, but the number shown is
            // fit.SlotNormal.
            Edge(
                baseMap,
                "fit.slot",
                CadEditorViewModel.UiTexts["DeskPlate.Dim.SlotWidth"],
                Offset(runway, slotDir, -slotHalf),
                Offset(runway, slotDir, slotHalf),
                Coord(-gap * 0.6d, 0d, 0d),
                fit.SlotNormal);
            // Span works in 2D coordinates on the "front" view; this one crosses the tongue at its
            // tip (y = -TongueLength) and is pushed down by half a gap.
            Span(
                "front",
                "fit.tongueW",
                CadEditorViewModel.UiTexts["DeskPlate.Dim.TongueWidth"],
                (-tongueWidth / 2d, -fit.TongueLength),
                (tongueWidth / 2d, -fit.TongueLength),
                (0d, -gap * 0.5d),
                tongueWidth);
            // The tongue-length span runs up the right edge of the tongue from its tip to y 0 and
            // is pushed out to +X.
            Span(
                "front",
                "fit.tongueL",
                CadEditorViewModel.UiTexts["DeskPlate.Dim.TongueLength"],
                (tongueWidth / 2d, -fit.TongueLength),
                (tongueWidth / 2d, 0d),
                (gap * 0.6d, 0d),
                fit.TongueLength);
            // Both points start at the slot floor, which is centre moved insertDepth back along
            // rayDir; a slotDir offset of 0 leaves the first point there, and the second sits 2
            // units along -slotDir. The label uses the constant 0.3, not a value from v.
            Leader(
                baseMap,
                "fit.floor",
                Offset(Offset(center, rayDir, -insertDepth), slotDir, 0d),
                Offset(Offset(center, rayDir, -insertDepth), slotDir, -2d),
                UiTexts.Format("DeskPlate.Dim.SlotStop", UiNumber(0.3)));
        }
        /// <summary>
        /// For each content face named by the resolver, collects text measurements from m into one
        /// leader and adds a QR zone edge plus a module leader when that face has QR values; keys
        /// take the form face + "." + name.
        /// </summary>
        internal void AddContentDimensions()
        {
            // cy is the vertical midpoint between bottom and top and serves as the text leader's
            // anchor height.
            double cy = (bottom + top) / 2d;
            foreach (string face in DeskPlateParameterResolver.ContentFaces(v))
            {
                // Only the back face gets a label prefix, so front annotations show without one.
                string prefix = face == "back" ? CadEditorViewModel.UiTexts["DeskPlate.Dim.BackPrefix"] : "";
                // Text: character height, with text raise and pattern length
                // when a pattern is selected.
                var faceLines = new System.Collections.Generic.List<string>();
                if (m.TryGetValue(face + ".titleHeight", out double th))
                {
                    faceLines.Add(UiTexts.Format("DeskPlate.Dim.TitleHeight", UiNumber(th)));
                }
                if (m.TryGetValue(face + ".subtitleHeight", out double sh))
                {
                    faceLines.Add(UiTexts.Format("DeskPlate.Dim.SubtitleHeight", UiNumber(sh)));
                }
                // Text raise is listed only when a title or subtitle height exists; a pattern
                // length on its own does not add it.
                if (faceLines.Count > 0)
                {
                    faceLines.Add(UiTexts.Format("DeskPlate.Dim.TextRaise", UiNumber(DeskPlateParameterResolver.N(v, "textRaise"))));
                }
                if (m.TryGetValue(face + ".patternSize", out double ps))
                {
                    faceLines.Add(UiTexts.Format("DeskPlate.Dim.PatternLength", UiNumber(ps)));
                }
                // The leader is anchored a quarter of the way across from left; with left -25 and
                // right 25 that is x = -12.5, and it rises 3 units. Faces with no text or pattern
                // values get no leader.
                if (faceLines.Count > 0)
                {
                    Leader(
                        faceMap,
                        "content." + face + ".text",
                        Uv(face, left + (right - left) * 0.25d, cy, 0d),
                        Uv(face, left + (right - left) * 0.25d, cy + 3d, 0d),
                        prefix + string.Join(" · ", faceLines));
                }
                // QR: whole zone, and the module inside it
                if (m.TryGetValue(face + ".qr.total", out double zone)
                    && m.TryGetValue(face + ".qr.x", out double zx)
                    && m.TryGetValue(face + ".qr.y", out double zy))
                {
                    // The QR edge runs along the zone's lower edge from (zx, zy) to (zx + zone,
                    // zy); the zone is skipped unless all three keys exist.
                    CadVector3 from = Uv(face, zx, zy, 0d);
                    CadVector3 to = Uv(face, zx + zone, zy, 0d);
                    // The offset is a difference of two Uv points, which moves the dimension half
                    // a gap below the zone in that face's frame.
                    Edge(
                        faceMap,
                        "content." + face + ".qr",
                        prefix + CadEditorViewModel.UiTexts["DeskPlate.Dim.QrZone"],
                        from,
                        to,
                        Uv(face, zx, zy - gap * 0.5d, 0d) - from,
                        zone);
                    // The module leader starts at the zone centre and heads 3 units diagonally;
                    // unlike the three keys checked above, the module and size values are read
                    // without a presence check.
                    Leader(
                        faceMap,
                        "content." + face + ".module",
                        Uv(face, zx + zone / 2d, zy + zone / 2d, 0d),
                        Uv(face, zx + zone / 2d + 3d, zy + zone / 2d + 3d, 0d),
                        prefix + UiTexts.Format("DeskPlate.Dim.QrModule", UiNumber(m.GetValueOrDefault(face + ".qr.module")), UiNumber(m.GetValueOrDefault(face + ".qr.size"))));
                }
            }
        }
    }
    /// <summary>
    /// Opens desk-plate outputs and tests occurrences against the outputs of the shown part-set
    /// instance.
    /// </summary>
    private sealed class DeskPlateOutputScope
    {
        /// <summary>
        /// Used only to route open requests.
        /// </summary>
        public CadEditorViewModel viewModel;
        /// <summary>
        /// Part-set instance whose outputs are opened and matched; must be non-null before any
        /// method runs.
        /// </summary>
        public TorviNia.Core.Templates.CadPartSetTemplateInstance shown;
        /// <summary>
        /// Single output opened by OpenFocusedOutputAsync.
        /// </summary>
        public TorviNia.Core.Templates.CadPartSetTemplateOutput focus;
        public DeskPlateOutputScope()
        {
        }
        internal System.Threading.Tasks.Task OpenAllOutputsAsync()
        {
            // Passes the item ids of every output of the shown instance in one call, in output
            // order.
            return viewModel.OpenDeskPlateOutputAsync(shown.Outputs.Select(o => o.ItemId).ToArray());
        }
        internal System.Threading.Tasks.Task OpenFocusedOutputAsync()
        {
            return viewModel.OpenDeskPlateOutputAsync(new Guid[] { focus.ItemId });
        }
        /// <summary>
        /// Matches an occurrence by comparing its Id with each output's ItemId, not by comparing
        /// output objects.
        /// </summary>
        internal bool IsShownOutput(TorviNia.Core.Models.CadPartOccurrence o)
        {
            return shown.Outputs.Any(x => x.ItemId == o.Id);
        }
    }
    /// <summary>
    /// Predicates that test occurrences, fixed connections and assembly anchors against one id set.
    /// </summary>
    private sealed class MemberScope
    {
        /// <summary>
        /// Must be assigned before use; each predicate looks ids up in this set.
        /// </summary>
        public System.Collections.Generic.HashSet<System.Guid> members;
        public MemberScope()
        {
        }
        internal bool ContainsOccurrence(TorviNia.Core.Models.CadPartOccurrence o)
        {
            return members.Contains(o.Id);
        }
        /// <summary>
        /// A connection counts if either its parent or its child is a member, so connections that
        /// cross the set's boundary are included.
        /// </summary>
        internal bool TouchesConnection(TorviNia.Core.Models.CadFixedConnection c)
        {
            return members.Contains(c.ParentId) || members.Contains(c.ChildId);
        }
        /// <summary>
        /// True only when the anchor's occurrence is a member and the anchor is itself flagged for
        /// review.
        /// </summary>
        internal bool NeedsAnchorReview(TorviNia.Core.Models.CadAssemblyAnchor a)
        {
            return members.Contains(a.OccurrenceId) && a.RequiresReview;
        }
    }
    /// <summary>
    /// Links a settings field to the view model so parameter descriptors can be matched to the
    /// field by id.
    /// </summary>
    private sealed class FieldScope
    {
        public TemplateSettingsFieldViewModel field;
        public CadEditorViewModel viewModel;
        public FieldScope()
        {
        }
        /// <summary>
        /// Matches by parameter Id alone, so two descriptor objects with the same Id both match.
        /// </summary>
        internal bool IsFieldParameter(TorviNia.Core.Templates.TemplateParameterDescriptor p)
        {
            return p.Id == field.Parameter.Id;
        }
    }
    /// <summary>
    /// Builds graphic choice options for one settings field; id selects how each value's thumbnail
    /// is drawn.
    /// </summary>
    private sealed class GraphicFieldScope
    {
        /// <summary>
        /// Field id string that selects the thumbnail and band branches in CreateOption and the
        /// label and description branches in GraphicOptionScope.
        /// </summary>
        public string id;
        public CadEditorViewModel.FieldScope fieldScope;
        public GraphicFieldScope()
        {
        }
        /// <summary>
        /// Builds one option for value with a thumbnail, an optional border band, a label, a
        /// description and an automation id made of the field's AutomationId, a dot and the value.
        /// </summary>
        internal Brinelor.Desktop.App.ViewModels.TemplateSettingsGraphicOption CreateOption(string value)
        {
            var option = new GraphicOptionScope { graphicField = this, value = value };
            // The "when" guard applies to all three pattern ids, so a "none" pattern falls through
            // to a null thumbnail; ids with no branch also get null.
            Geometry? thumb = id switch
            {
                "frontPattern" or "backPattern" or "qrIconPattern" when value != "none" => NameplatePatternLibrary.Thumbnail(NameplatePatternLibrary.Load(value)),
                "shape" => NameplatePatternLibrary.Thumbnail(new TemplateVectorRegion(value, 1, NameplatePlanarGeometry.ToDomain(DeskPlateGeometryKit.FaceOutline(value, 50d, 28d, 5d, 6d)), "")),
                "structure" => NameplatePatternLibrary.Thumbnail(new TemplateVectorRegion(value, 1, CadEditorViewModel.StructureThumbnail(value), "")),
                "use" => NameplatePatternLibrary.Thumbnail(new TemplateVectorRegion(value, 1, CadEditorViewModel.UseThumbnail(value), "")),
                "border" => NameplatePatternLibrary.Thumbnail(new TemplateVectorRegion(value, 1, NameplatePlanarGeometry.ToDomain(NameplatePlanarGeometry.Shape("rounded-rectangle", 50d, 28d, 6d, 0d)), "")),
                "frontLayout" or "backLayout" => NameplatePatternLibrary.Thumbnail(new TemplateVectorRegion(value, 1, CadEditorViewModel.LayoutThumbnail(value), "")),
                "qrLayout" => NameplatePatternLibrary.Thumbnail(new TemplateVectorRegion(value, 1, CadEditorViewModel.QrLayoutThumbnail(value), "")),
                "supportMode" => NameplatePatternLibrary.Thumbnail(new TemplateVectorRegion(value, 1, CadEditorViewModel.SupportThumbnail(value), "")),
                _ => null
            };
            Geometry? band = null;
            // The border thumbnail above is the same plain rounded rectangle for every value; the
            // band is what makes border styles look different.
            if (id == "border" && value != "none")
            {
                var outer = NameplatePlanarGeometry.Shape("rounded-rectangle", 50d, 28d, 6d, 0d);
                // The frame is the ring between insets of 1 and 2.2 for "rounded" (1.2 wide) or
                // between 1 and 4 for any other style (3 wide), on a 50 × 28 rounded rectangle.
                var frame = NameplatePlanarGeometry.Difference(NameplatePlanarGeometry.Offset(outer, -1d), NameplatePlanarGeometry.Offset(outer, value == "rounded" ? -2.2d : -4d));
                if (value == "double")
                {
                    // "double" adds a second ring between insets 6 and 8 and unions it with the
                    // first.
                    frame = NameplatePlanarGeometry.Union(frame.Concat(NameplatePlanarGeometry.Difference(NameplatePlanarGeometry.Offset(outer, -6d), NameplatePlanarGeometry.Offset(outer, -8d))));
                }
                band = NameplatePatternLibrary.Thumbnail(new TemplateVectorRegion(value, 1, NameplatePlanarGeometry.ToDomain(frame), ""));
                // The band is drawn shifted by one unit on each axis.
                band.Transform = new TranslateTransform(1d, 1d);
            }
            // Label and Description are computed now and also handed over as delegates through the
            // presentation properties; "shape" and "border" are the only ids with a branch that
            // are not marked solid.
            return new TemplateSettingsGraphicOption(value, option.Label(), thumb, fieldScope.field.AutomationId + "." + value)
            {
                BandGeometry = band,
                IsSolid = id is "frontPattern" or "backPattern" or "frontLayout" or "supportMode" or "qrIconPattern" or "backLayout"
                    or "structure" or "use" or "qrLayout",
                IsWide = fieldScope.field.IsWideChoice,
                LabelPresentation = option.Label,
                DescriptionPresentation = option.Description,
                Description = option.Description()
            };
        }
    }
    private sealed partial class GraphicOptionScope
    {
        /// <summary>
        /// Owning field scope; its id and field decide the text branches below, so it must be set
        /// before Label or Description is called.
        /// </summary>
        public CadEditorViewModel.GraphicFieldScope graphicField;
        public GraphicOptionScope()
        {
        }
        /// <summary>
        /// Border values take their label from TemplateGraphicText; others use the matching
        /// choice's DisplayName and fall back to the raw value when no choice matches or the name
        /// is null.
        /// </summary>
        internal string Label()
        {
            return graphicField.id == "border"
                    ? TemplateGraphicText.BorderLabel(value)
                    : graphicField.fieldScope.field.Parameter.DisplayChoices.FirstOrDefault(c => c.Value == value)?.DisplayName ?? value;
        }
        /// <summary>
        /// Each of use, supportMode and structure has two texts: "qr", "mid" and "S02" select one,
        /// and any other value selects the other. Ids without a branch get an empty string.
        /// </summary>
        internal string Description()
        {
            return graphicField.id switch
            {
                "border" => TemplateGraphicText.BorderDescription(value),
                "use" => graphicField.fieldScope.viewModel.CadTexts[value == "qr" ? "DeskPlate.Choice.Use.QrDescription" : "DeskPlate.Choice.Use.ClassicDescription"],
                "supportMode" => graphicField.fieldScope.viewModel.CadTexts[value == "mid" ? "DeskPlate.Choice.Support.MidDescription" : "DeskPlate.Choice.Support.SideDescription"],
                "structure" => graphicField.fieldScope.viewModel.CadTexts[value == "S02" ? "DeskPlate.Choice.Structure.TwoPieces" : "DeskPlate.Choice.Structure.OnePiece"],
                _ => ""
            };
        }
    }
    /// <summary>
    /// Predicates that match design items, the nameplate object and part-set outputs against one
    /// item id.
    /// </summary>
    private sealed class ItemScope
    {
        /// <summary>
        /// Item id compared by every item and output predicate here.
        /// </summary>
        public System.Guid itemId;
        /// <summary>
        /// Only Item2 is read here, as the nameplate object's id.
        /// </summary>
        public System.ValueTuple<TorviNia.Core.Templates.CadTemplateInstance, System.Guid, System.Guid> nameplate;
        /// <summary>
        /// Cached output predicate; HoldsItemOutput fills it with IsItemOutput on first use if it
        /// is still null.
        /// </summary>
        public System.Func<TorviNia.Core.Templates.CadPartSetTemplateOutput, bool> outputMatch;
        public ItemScope()
        {
        }
        internal bool IsItem(TorviNia.Core.Models.CadDesignItem i)
        {
            return i.Id == itemId;
        }
        internal bool IsNameplateObject(TorviNia.Core.Models.CadObject o)
        {
            return o.Id == nameplate.Item2;
        }
        internal bool HoldsItemOutput(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            // ??= stores the delegate once and reuses it on later calls; a delegate assigned
            // beforehand is used in place of IsItemOutput.
            return x.Instance.Outputs.Any(outputMatch ??= IsItemOutput);
        }
        internal bool IsItemOutput(TorviNia.Core.Templates.CadPartSetTemplateOutput o)
        {
            return o.ItemId == itemId;
        }
        internal bool MatchesItemOutput(TorviNia.Core.Templates.CadPartSetTemplateOutput o)
        {
            return o.ItemId == itemId;
        }
        internal bool MatchesItem(TorviNia.Core.Models.CadDesignItem i)
        {
            return i.Id == itemId;
        }
        internal bool IsSameItem(TorviNia.Core.Models.CadDesignItem i)
        {
            return i.Id == itemId;
        }
    }
    /// <summary>
    /// Holds a single id and matches both design items and part-set outputs against it.
    /// </summary>
    private sealed class IdScope
    {
        public System.Guid id;
        public IdScope()
        {
        }
        internal bool IsItem(TorviNia.Core.Models.CadDesignItem i)
        {
            return i.Id == id;
        }
        internal bool IsItemOutput(TorviNia.Core.Templates.CadPartSetTemplateOutput o)
        {
            return o.ItemId == id;
        }
    }
    /// <summary>
    /// Tests whether a part-set location comes from a given template and includes this output.
    /// </summary>
    private sealed class OutputScope
    {
        /// <summary>
        /// Output looked up with Contains in each location's output list, so the match depends on
        /// that type's equality.
        /// </summary>
        public TorviNia.Core.Templates.CadPartSetTemplateOutput output;
        public OutputScope()
        {
        }
        /// <summary>
        /// Every predicate below follows this shape: an exact, case-sensitive match on the
        /// category-qualified template id, and the location's instance must list this output.
        /// </summary>
        internal bool IsCableWinder(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "stands-holders.cable-winder" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsHeadphoneStand(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "stands-holders.headphone-stand" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsSoapDish(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "kitchen-bath.soap-dish" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsSpongeRack(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "kitchen-bath.sponge-rack" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsToothbrushRack(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "kitchen-bath.toothbrush-rack" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsBagClip(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "kitchen-bath.bag-clip" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsLightHook(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "home-hardware.light-hook" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsFurnitureKnobPull(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "home-hardware.furniture-knob-pull" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsTubeEndCap(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "home-hardware.tube-end-cap" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsShimWedge(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "home-hardware.shim-wedge" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsPlantLabel(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "garden.plant-label" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsPlanter(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "garden.planter" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsPlantClip(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "garden.plant-clip" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsFlowerFrog(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "garden.flower-frog" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsPictureFrame(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "decor.picture-frame" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsHolidayPendant(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "decor.holiday-pendant" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsPatternCoaster(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "decor.pattern-coaster" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsPhotoPlaque(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "decor.photo-plaque" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsCookieCutterStamp(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "craft.cookie-cutter-stamp" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsHandStamp(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "craft.hand-stamp" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsStencil(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "craft.stencil" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsEmbossTool(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "craft.emboss-tool" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsNapkinRing(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "kitchen-bath.napkin-ring" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsBookmark(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "decor.bookmark" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsBearingHousing(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "engineering-parts.bearing-housing" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsBushing(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "engineering-parts.bushing" && x.Instance.Outputs.Contains(output);
        }
        internal bool IsSplitCollar(Brinelor.Desktop.Cad.CadPartSetLocation x)
        {
            return x.Instance.TemplateId == "engineering-parts.split-collar" && x.Instance.Outputs.Contains(output);
        }
    }
}
