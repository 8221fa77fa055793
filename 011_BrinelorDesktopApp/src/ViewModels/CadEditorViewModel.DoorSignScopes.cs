/*
 * Builds the dimension annotations and reference outlines shown over a door sign model, plus
 * helper objects for the editor's graphic choice pickers, the example-text check and the hole
 * pitch rule dialog. DoorSignDimensionBuilder is filled with a world mapping, measured values,
 * parameter values, the mount kind and plate and envelope bounds. AddMountDimensions and
 * AddThicknessDimensions then append to its items and references lists, with every point passing
 * through map.Point. GraphicOptionFactory builds one TemplateSettingsGraphicOption per choice
 * value and hands label and description text to GraphicOptionText, which reads its Id, Field and
 * Owner back through the factory. FourBoltRuleDialog and FixedFromDerivedText format the rule
 * texts and ask the pitch question through the owner's dialog.
 */
using System.Numerics;
using Avalonia.Media;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.DoorSign;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    private sealed partial class DoorSignDimensionBuilder
    {
        public TemplateWorldMapping map = null!;
        /// <summary>
        /// The indexer throws for required keys such as "hole.d" or "ring.R" if they are absent,
        /// while GetValueOrDefault lookups turn a missing key into 0.
        /// </summary>
        public IReadOnlyDictionary<string, double> m = null!;
        public IReadOnlyDictionary<string, TemplateParameterValue> v = null!;
        /// <summary>
        /// Picks the branch in AddMountDimensions; "screw", "cord" and "knob" have their own
        /// branches, and any other value gets only plate width and height.
        /// </summary>
        public string mount = "";
        /// <summary>
        /// pr - pl and pt - pb are reported as plate width and height, et - eb as the overall or
        /// envelope height, and gap scales every offset that pushes a dimension line clear of the
        /// part.
        /// </summary>
        public double zf, zb, pl, pr, pb, pt, el, eb, et, gap;
        public List<ViewportDimension> items = null!;
        public List<ViewportReference> references = null!;

        internal Vector3 Point(double x, double y, double z) => map.Point(x, y, z);

        /// <summary>Linear dimension from a to b; the offset gives the side the line is drawn on.</summary>
        internal void AddLinear(string id, string name, (double X, double Y, double Z) a, (double X, double Y, double Z) b,
            (double X, double Y, double Z) offset, string text)
        {
            // The offset is added to a in template space and the mapped start is subtracted
            // afterwards, so the stored offset is a world-space vector; for example a = (10, 0,
            // zf) with offset (0, 5, 0) gives map(10, 5, zf) - map(10, 0, zf).
            var start = Point(a.X, a.Y, a.Z);
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, Point(b.X, b.Y, b.Z),
                Point(a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z) - start, name + " " + text + " mm", id));
        }

        /// <summary>Diameter leader from the centre out to the rim at the given angle in degrees.</summary>
        internal void AddRadial(string id, string name, double cx, double cy, double r, double angle)
        {
            // Degrees become radians, so 45 puts the rim point at about (cx + 0.707r, cy +
            // 0.707r); the leader always sits at zf, and its label is name followed directly by
            // the diameter 2r, with no space and no unit.
            var rad = angle * Math.PI / 180;
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, Point(cx, cy, zf),
                Point(cx + r * Math.Cos(rad), cy + r * Math.Sin(rad), zf), Vector3.Zero,
                name + DoorSignParameterResolver.F(2 * r), id));
        }

        /// <summary>
        /// A face that is missing from the dictionary counts as not engraved.
        /// </summary>
        internal static bool IsEngraved(string face, IReadOnlyDictionary<string, DoorSignFace> faces)
            => faces.TryGetValue(face, out var f) && f.Engrave;

        // Every sample of the ring is kept.
        internal static bool CirclePointFilter(Vector2 point) => true;

        internal void AddMountDimensions()
        {
            if (mount == "screw")
            {
                var count = (int)m.GetValueOrDefault("hole.count");
                var radius = m["hole.d"] / 2;
                var holes = Enumerable.Range(0, count).Select(i => (X: m[$"hole{i}.x"], Y: m[$"hole{i}.y"])).ToArray();
                var source = UiTexts[DoorSignParameterResolver.E(v, "holeMode") == "auto" ? "DoorSign.Panel.Derived" : "DoorSign.Panel.Fixed"];
                // Takes the hole with the largest X, breaking ties by the largest Y; with holes at
                // (±38, ±10) this is (38, 10).
                var right = holes.OrderByDescending(h => h.X).ThenByDescending(h => h.Y).First();
                // Searches only the row of that hole, with a 1e-6 tolerance, and takes its
                // leftmost member, (-38, 10) in the example, so the horizontal pitch reads 76.
                var left = holes.Where(h => Math.Abs(h.Y - right.Y) < 1e-6).OrderBy(h => h.X).First();
                AddRadial("mount.d", "φ", right.X, right.Y, radius, 45);
                // The offset lifts the line from the hole row to 0.6 gap above pt, which keeps it
                // outside the plate.
                AddLinear("mount.px", UiTexts.Format("DoorSign.Dim.Pitch", source),
                    (left.X, left.Y, zf), (right.X, right.Y, zf),
                    (0d, (count == 4 ? pt - right.Y : pt - right.Y) + gap * 0.6, 0d),
                    DoorSignParameterResolver.F(right.X - left.X));
                if (count == 4)
                {
                    // Takes the lowest hole in the same column as the top-right hole; the vertical
                    // pitch line is then shifted to 0.6 gap right of pr.
                    var lower = holes.Where(h => Math.Abs(h.X - right.X) < 1e-6).OrderBy(h => h.Y).First();
                    AddLinear("mount.py", UiTexts.Format("DoorSign.Dim.PitchVertical", source),
                        (right.X, lower.Y, zf), (right.X, right.Y, zf),
                        (pr - right.X + gap * 0.6, 0d, 0d),
                        DoorSignParameterResolver.F(right.Y - lower.Y));
                }
                // Clearance runs from the hole rim (centre plus radius) to the outline's right
                // edge at that hole's height, and the line is drawn below it by at most 4.
                var edge = DoorSignGeometry.Right(DoorSignGeometry.Outline(v, DoorSignParameterResolver.Plate(v)), right.Y);
                AddLinear("mount.clearX", UiTexts["DoorSign.Dim.ClearX"],
                    (right.X + radius, right.Y, zf), (edge, right.Y, zf),
                    (0d, -Math.Min(gap * 0.4, 4), 0d),
                    DoorSignParameterResolver.F(edge - right.X - radius));
                // Ranks holes by squared distance from the top-right hole; only that farthest hole
                // gets the screw head label, and none does when it is the top-right hole itself.
                var farthest = holes.OrderByDescending(h => (h.X - right.X) * (h.X - right.X) + (h.Y - right.Y) * (h.Y - right.Y)).First();
                // Each marker is a closed circle with 2.1 times the hole radius, lifted 0.01 above
                // zf so it draws over the front face.
                foreach (var hole in holes)
                    references.Add(new ViewportReference(Circle(hole.X, hole.Y, radius * 2.1, zf + 0.01), true,
                        hole == farthest && hole != right ? UiTexts["DoorSign.Dim.ScrewHead"] : null));
                return;
            }
            if (mount == "cord")
            {
                var radius = m["cord.d"] / 2;
                // Always reads exactly hole0 and hole1; hole1 carries the diameter leader and the
                // pitch is hole1.X - hole0.X.
                var holes = Enumerable.Range(0, 2).Select(i => (X: m[$"hole{i}.x"], Y: m[$"hole{i}.y"])).ToArray();
                AddRadial("mount.cd", "φ", holes[1].X, holes[1].Y, radius, 45);
                AddLinear("mount.cp", UiTexts["TemplateUi.Design.DoorSign.Field.cordPitch"],
                    (holes[0].X, holes[0].Y, zf), (holes[1].X, holes[1].Y, zf),
                    (0d, et - holes[1].Y + gap * 0.6, 0d),
                    DoorSignParameterResolver.F(holes[1].X - holes[0].X));
                // For an inner cord the drop runs from hole1 up to the outline top at hole1.X,
                // placed 2 beyond the hole rim.
                if (DoorSignParameterResolver.E(v, "cordType") == "inner")
                {
                    var top = DoorSignGeometry.Top(DoorSignGeometry.Outline(v, DoorSignParameterResolver.Plate(v)), holes[1].X);
                    AddLinear("mount.e", UiTexts["TemplateUi.Design.DoorSign.Field.cordDrop"],
                        (holes[1].X + radius + 2, holes[1].Y, zf), (holes[1].X + radius + 2, top, zf),
                        (gap * 0.5, 0d, 0d),
                        DoorSignParameterResolver.F(top - holes[1].Y));
                }
                else if (et - eb > pt - pb + 0.01)
                {
                    AddLinear("mount.total", UiTexts["Nameplate.Dim.EnvelopeHeight"],
                        (el, eb, zf), (el, et, zf), (-gap, 0d, 0d),
                        DoorSignParameterResolver.F(et - eb));
                }
                // The cord reference is an open polyline from hole0 through a point 1.2 gap above
                // et at x = 0 to hole1.
                var apex = et + gap * 1.2;
                references.Add(new ViewportReference(
                    [Point(holes[0].X, holes[0].Y, zf + 0.01), Point(0, apex, zf + 0.01), Point(holes[1].X, holes[1].Y, zf + 0.01)],
                    false, UiTexts["DoorSign.Dim.CordReference"]));
                return;
            }
            if (mount == "knob")
            {
                // The ring is centred on x = 0 at ring.cy; the clear hole leader uses the inner
                // radius at 60 degrees.
                var centerY = m["ring.cy"];
                var outer = m["ring.R"];
                var inner = m["ring.r"];
                AddRadial("mount.dh", UiTexts["DoorSign.Dim.ClearHole"], 0, centerY, inner, 60);
                AddLinear("mount.do", UiTexts["DoorSign.Dim.RingOuter"],
                    (-outer, centerY, zf), (outer, centerY, zf), (0d, outer + gap * 0.5, 0d),
                    DoorSignParameterResolver.F(2 * outer));
                // Wall thickness is outer - inner, measured along the centreline on the right
                // side.
                AddLinear("mount.wr", UiTexts["DoorSign.Dim.RingWall"],
                    (inner, centerY, zf), (outer, centerY, zf), (0d, -gap * 0.35, 0d),
                    DoorSignParameterResolver.F(outer - inner));
                // The neck width is measured at the plate top, centred on x = 0.
                var neckY = pt;
                var neck = m["ring.neck"];
                AddLinear("mount.neck", UiTexts["DoorSign.Dim.Neck"],
                    (-neck / 2, neckY, zf), (neck / 2, neckY, zf), (0d, -gap * 0.5, 0d),
                    DoorSignParameterResolver.F(neck));
                AddLinear("mount.plateH", UiTexts["DoorSign.Dim.LowerPlateHeight"],
                    (pr, pb, zf), (pr, pt, zf), (gap, 0d, 0d),
                    DoorSignParameterResolver.F(pt - pb));
                AddLinear("mount.total", UiTexts["DoorSign.Dim.OverallHeight"],
                    (el, eb, zf), (el, et, zf), (-gap, 0d, 0d),
                    DoorSignParameterResolver.F(et - eb));
                // knobSection is a diameter; it is halved for Circle and doubled again for the
                // label.
                var section = DoorSignParameterResolver.N(v, "knobSection") / 2;
                references.Add(new ViewportReference(Circle(0, centerY, section, zf + 0.01), true,
                    UiTexts.Format("DoorSign.Dim.KnobSection", DoorSignParameterResolver.F(2 * section))));
                return;
            }
            // Flat and unrecognised mounts get plate width below the plate and height to its
            // right.
            AddLinear("mount.w", UiTexts["DoorSign.Dim.PlateWidth"],
                (pl, pb, zf), (pr, pb, zf), (0d, -gap, 0d),
                DoorSignParameterResolver.F(pr - pl));
            AddLinear("mount.h", UiTexts["DoorSign.Dim.PlateHeight"],
                (pr, pb, zf), (pr, pt, zf), (gap, 0d, 0d),
                DoorSignParameterResolver.F(pt - pb));
        }

        internal void AddThicknessDimensions()
        {
            // All thickness lines are anchored at the plate corner (pr, pb).
            var x = pr;
            var y = pb;
            // Missing relief values read as 0, which skips the matching raise dimension.
            var front = m.GetValueOrDefault("relief.front");
            var back = m.GetValueOrDefault("relief.back");
            AddLinear("t.plate", UiTexts["TemplateUi.Design.DoorSign.Field.thickness"],
                (x, y, zb), (x, y, zf), (gap * 0.7, -gap * 0.3, 0d),
                DoorSignParameterResolver.F(zf - zb));
            // Maps each content face to its resolved settings with ordinal keys, so "front" and
            // "back" lookups are case-sensitive.
            var faces = DoorSignParameterResolver.ContentFaces(v)
                .ToDictionary(face => face, face => DoorSignParameterResolver.Face(v, face), StringComparer.Ordinal);
            // The front raise spans zf to zf + front, placed 6 left of the corner; its caption
            // changes when that face is engraved.
            if (front > 0)
                AddLinear("t.front", UiTexts[IsEngraved("front", faces) ? "DoorSign.Dim.FrontRaiseEngraved" : "DoorSign.Dim.FrontRaise"],
                    (x - 6, y, zf), (x - 6, y, zf + front), (gap * 1.5, -gap * 0.3, 0d),
                    DoorSignParameterResolver.F(front));
            // The back raise spans z = 0 to zb.
            if (back > 0)
                AddLinear("t.back", UiTexts[IsEngraved("back", faces) ? "DoorSign.Dim.BackRaiseEngraved" : "DoorSign.Dim.BackRaise"],
                    (x - 6, y, 0d), (x - 6, y, zb), (gap * 1.5, -gap * 0.3, 0d),
                    DoorSignParameterResolver.F(back));
            // Engraving depth is shown as a Diameter-kind leader with zero offset, 2 units long,
            // at 30% of the plate width for the front and 70% for the back.
            if (IsEngraved("front", faces))
                items.Add(new ViewportDimension(ViewportDimensionKind.Diameter,
                    Point(pl + (pr - pl) * 0.3, y, zf), Point(pl + (pr - pl) * 0.3, y - 2, zf), Vector3.Zero,
                    UiTexts.Format("DoorSign.Dim.FrontDepth", DoorSignParameterResolver.F(faces["front"].Depth)), "t.frontEngrave"));
            if (IsEngraved("back", faces))
                items.Add(new ViewportDimension(ViewportDimensionKind.Diameter,
                    Point(pl + (pr - pl) * 0.7, y, zb), Point(pl + (pr - pl) * 0.7, y - 2, zb), Vector3.Zero,
                    UiTexts.Format("DoorSign.Dim.BackDepth", DoorSignParameterResolver.F(faces["back"].Depth)), "t.backEngrave"));
            // The line spans 0 to env.maxZ, while its text is taken from env.t.
            AddLinear("t.total", UiTexts["DoorSign.Dim.TotalThickness"],
                (pl, y, 0d), (pl, y, m.GetValueOrDefault("env.maxZ")), (-gap * 0.7, -gap * 0.3, 0d),
                DoorSignParameterResolver.F(m.GetValueOrDefault("env.t")));
            // A shared residual is shown only when the measurements contain that key, as a leader
            // at the plate's horizontal centre on zb.
            if (m.TryGetValue("residual.shared", out var residual))
                items.Add(new ViewportDimension(ViewportDimensionKind.Diameter,
                    Point((pl + pr) / 2, y, zb), Point((pl + pr) / 2, y - 2, zb), Vector3.Zero,
                    UiTexts.Format("DoorSign.Dim.SharedResidual", DoorSignParameterResolver.F(residual)), "t.residual"));
        }

        /// <summary>
        /// Samples an equal-radius ellipse around (cx, cy) and lifts each sample to z through the
        /// mapping.
        /// </summary>
        internal Vector3[] Circle(double cx, double cy, double r, double z) =>
            NameplatePlanarGeometry.Ellipse(r, r, cx, cy)
                .Where(CirclePointFilter)
                .Select(p => Point(p.X, p.Y, z))
                .ToArray();
    }

    /// <summary>
    /// Field, Id and Owner must be set before Create; Id selects the thumbnail and text rules.
    /// </summary>
    private sealed class GraphicOptionFactory
    {
        public TemplateSettingsFieldViewModel Field = null!;
        public string Id = "";
        public CadEditorViewModel Owner = null!;

        /// <summary>
        /// Used as a predicate to find the descriptor whose Id matches this picker.
        /// </summary>
        internal bool HasId(TemplateParameterDescriptor p) => p.Id == Id;

        internal TemplateSettingsGraphicOption Create(string value)
        {
            var text = new GraphicOptionText { Value = value, Factory = this };
            // Each thumbnail previews one choice with the other parameters held fixed; for example
            // mount previews use a rounded-rectangle knob, two holes and a pitch of 76. Unknown
            // ids get no thumbnail.
            Avalonia.Media.Geometry? thumbnail = Id switch
            {
                "shape" => Thumbnail(value, PreviewSolid([("shape", value), ("mount", "flat")])),
                "knobShape" => Thumbnail(value, PreviewSolid([("mount", "knob"), ("knobShape", value)])),
                "mount" => Thumbnail(value, PreviewSolid([("mount", value), ("knobShape", "rrect"), ("holeCount", "2"), ("pitchX", "76")])),
                "purpose" => Thumbnail(value, PurposeGlyph(value)),
                "border" => Thumbnail(value, NameplatePlanarGeometry.ToDomain(NameplatePlanarGeometry.Shape("rounded-rectangle", 50, 28, 6, 0))),
                "frontLayout" or "backLayout" => Thumbnail(value, DoorLayoutThumbnail(value)),
                _ => null,
            };
            // Border choices other than "none" also get a band: the ring between insets of 2 and 3
            // (3.4 for "round") of a 50 by 28 rounded rectangle with radius 6.
            Avalonia.Media.Geometry? band = null;
            if (Id == "border" && value != "none")
            {
                var shape = NameplatePlanarGeometry.Shape("rounded-rectangle", 50, 28, 6, 0);
                var ring = NameplatePlanarGeometry.Difference(
                    NameplatePlanarGeometry.Offset(shape, -2),
                    NameplatePlanarGeometry.Offset(shape, value == "round" ? -3.4 : -3));
                // "double" unions a second ring, between insets 4.6 and 5.6, with the first.
                if (value == "double")
                    ring = NameplatePlanarGeometry.Union(ring.Concat(NameplatePlanarGeometry.Difference(
                        NameplatePlanarGeometry.Offset(shape, -4.6),
                        NameplatePlanarGeometry.Offset(shape, -5.6))));
                band = Thumbnail(value, NameplatePlanarGeometry.ToDomain(ring));
                band.Transform = new TranslateTransform(2, 2);
            }
            // IsSolid is false only for border options; label and description are passed as
            // delegates and the description is also evaluated once now.
            return new TemplateSettingsGraphicOption(value, text.Label(), thumbnail, Field.AutomationId + "." + value)
            {
                BandGeometry = band,
                IsSolid = Id != "border",
                IsWide = Field.IsWideChoice,
                LabelPresentation = text.Label,
                DescriptionPresentation = text.Description,
                Description = text.Description(),
            };
        }
    }

    private sealed class GraphicOptionText
    {
        public string Value = "";
        public GraphicOptionFactory Factory = null!;

        /// <summary>
        /// Border labels come from fixed keys, where any value other than none, flat or round falls
        /// to Double; other fields use the matching display choice, or the raw value when none
        /// matches.
        /// </summary>
        internal string Label() => Factory.Id == "border"
            ? Factory.Owner.CadTexts[Value switch
            {
                "none" => "Template.Border.None",
                "flat" => "Template.Border.Flat",
                "round" => "Template.Border.Rounded",
                _ => "Template.Border.Double",
            }]
            : Factory.Field.Parameter.DisplayChoices.FirstOrDefault(c => c.Value == Value)?.DisplayName ?? Value;

        /// <summary>
        /// Purpose and mount descriptions append the value to a key prefix; knobShape maps "rrect"
        /// to Flat and everything else to Arc; other ids get an empty description.
        /// </summary>
        internal string Description() => Factory.Id switch
        {
            "border" => Factory.Owner.CadTexts[Value switch
            {
                "none" => "Template.Border.Description.NoneSpace",
                "flat" => "Template.Border.Description.FlatTop",
                "round" => "Template.Border.Description.Rounded",
                _ => "Template.Border.Description.Double",
            }],
            "purpose" => Factory.Owner.CadTexts["DoorSign.Panel.PurposeDescription." + Value],
            "mount" => Factory.Owner.CadTexts["DoorSign.Panel.MountDescription." + Value],
            "knobShape" => Factory.Owner.CadTexts[Value == "rrect" ? "DoorSign.Panel.KnobShape.Flat" : "DoorSign.Panel.KnobShape.Arc"],
            _ => "",
        };
    }

    private sealed class DeskPlateExampleCheck
    {
        public IReadOnlyList<string> faces = [];
        public IReadOnlyDictionary<string, TemplateParameterValue> values = null!;
        public IReadOnlyDictionary<string, TemplateParameterValue> start = null!;

        /// <summary>
        /// Only parameters whose key starts with one of the face prefixes are compared, and a key
        /// absent from values compares against null; with no faces the result is true.
        /// </summary>
        internal bool IsUnchanged(IReadOnlyDictionary<string, TemplateParameterValue> candidate) =>
            candidate.Where(p => faces.Any(face => p.Key.StartsWith(face, StringComparison.Ordinal)))
                .All(p => Equals(values.GetValueOrDefault(p.Key), p.Value));

        /// <summary>
        /// Localizes the example start values for the language's culture before comparing them with
        /// the current values.
        /// </summary>
        internal bool MatchesExample(Brinelor.Desktop.Localization.DesktopLanguage language) =>
            IsUnchanged(Brinelor.Desktop.App.Services.TemplateExampleText.Localize(
                start, Brinelor.Desktop.App.Services.TemplateExampleText.DoorSignTextIds,
                new Brinelor.Desktop.Localization.DesktopLocalizationService(language.Culture)));
    }

    private sealed class FourBoltRuleDialog
    {
        public CadEditorViewModel Owner = null!;
        public bool four;
        public double px;
        public double py;
        public bool keepable;
        public List<(string, string, string)> options = [];
        public List<DeskPlateLine> lines = [];

        /// <summary>
        /// solved holds half pitches: (38, 20) matches px = 76, and matches py = 40 only when four
        /// is set; a null solution never matches.
        /// </summary>
        internal bool MatchesCurrent((double X, double Y)? solved) =>
            solved is { } s && Math.Abs(2 * s.X - px) < 1e-6 && (!four || Math.Abs(2 * s.Y - py) < 1e-6);

        internal string AutoEquivalentText() => Owner.CadTexts["DoorSign.Rules.AutoEquivalent"];

        /// <summary>
        /// The vertical part is appended only for four-hole layouts.
        /// </summary>
        internal string HorizontalText(double x, double y) =>
            Owner.CadTexts.Format("DoorSign.Rules.HorizontalValue", DoorSignParameterResolver.F(x),
                four ? Owner.CadTexts.Format("DoorSign.Rules.SlashVertical", DoorSignParameterResolver.F(y)) : "");

        /// <summary>
        /// The keep option and its label are empty strings unless keepable is set.
        /// </summary>
        internal Task<string> AskAsync() =>
            Owner.DeskPlateDialog.AskAsync(Owner.CadTexts["DoorSign.Rules.AutoTitle"], Owner.CadTexts["DoorSign.Rules.AutoBody"],
                keepable ? "keep" : "", keepable ? Owner.CadTexts["DoorSign.Rules.KeepHoles"] : "", options, lines, null, true, null);

        internal string KeptHolesText() => Owner.CadTexts["DoorSign.Rules.KeptHoles"];
    }

    private sealed class FixedFromDerivedText
    {
        public (double X, double Y)? auto;
        public FourBoltRuleDialog Dialog = null!;

        /// <summary>
        /// auto must be set before the call; its half pitches are doubled back to full pitch
        /// values, and the vertical part is added only when the dialog is for four holes.
        /// </summary>
        internal string Text() =>
            Dialog.Owner.CadTexts.Format("DoorSign.Rules.FixedFromDerived", DoorSignParameterResolver.F(2 * auto!.Value.X),
                Dialog.four ? Dialog.Owner.CadTexts.Format("DoorSign.Rules.SlashVertical", DoorSignParameterResolver.F(2 * auto.Value.Y)) : "");
    }
}
