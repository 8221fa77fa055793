/*
 * Builds the measurement overlays for the nameplate template and holds small helpers for the
 * napkin ring, pattern coaster, pen holder and photo plaque templates. Base, Hole and Content each
 * read parameter values through VN and VE and append ViewportDimension items to one
 * NameplateDimensionArgs passed by ref. Coordinates go through args.map, so every overlay is built
 * from plan coordinates while its label shows the distance measured after mapping. The other
 * members are per-template rebuild shortcuts, cancel handlers that bump a request counter and hide
 * the discard-draft prompt, output gating, fingerprint and identity strings, and point transforms.
 */
namespace Brinelor.Desktop.App.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Importing;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;

public sealed partial class CadEditorViewModel : ObservableObject {
	/// <summary>
	/// Request counter for the napkin ring finish step, bumped by CancelNapkinRingFinish.
	/// </summary>
	long _nkrFinishRequest;

	Task RebuildNameplate() => RebuildNameplateAsync();
	/// <summary>
	/// Increments the counter instead of resetting it, so each cancel leaves a value different from
	/// any earlier one, then hides the discard-draft prompt if a settings panel exists.
	/// </summary>
	void CancelNameplateFinish() {
		_nameplateFinishRequest++;
		TemplateSettingsViewModel? panel = TemplateSettings;
		if (panel is not null) panel.ShowDiscardDraft = false;
	}
	bool NameplateCanOutput() => _nameplateEdit?.CanOutput ?? true;

	/// <summary>
	/// Casts the stored value, so a key that holds a value of another kind throws
	/// InvalidCastException instead of returning a default.
	/// </summary>
	static double VN(string key, ref NameplateDimensionArgs state) => ((TemplateNumberValue)state.v[key]).Value;
	static string VE(string key, ref NameplateDimensionArgs state) => ((TemplateEnumValue)state.v[key]).Value;

	/// <summary>
	/// Keeps at most two decimals with a dot separator whatever the UI culture, e.g. 40 gives "40"
	/// and 2.456 gives "2.46".
	/// </summary>
	internal static string Number(double value) => value.ToString("0.##",
		System.Globalization.CultureInfo.InvariantCulture);

	/// <summary>Appends one linear dimension.</summary>
	static void Dim(string id, string name, (double X, double Y, double Z) a,
		(double X, double Y, double Z) b, (double X, double Y, double Z) offset,
		double nominal, ref NameplateDimensionArgs state) {
		// Both ends and the offset go through the same map, so the label shows the distance in
		// mapped space while nominal is the parameter value.
		System.Numerics.Vector3 start = state.map.Point(a.X, a.Y, a.Z),
			end = state.map.Point(b.X, b.Y, b.Z);
		// The offset is added to point a, then a's mapped position is subtracted, which gives the
		// direction in which the dimension line is pushed away from the part.
		System.Numerics.Vector3 outsideNormal = state.map.Point(a.X + offset.X, a.Y + offset.Y,
			a.Z + offset.Z) - start;
		double measured = System.Numerics.Vector3.Distance(start, end);
		// A scaled map always gets the scaled suffix; otherwise the parameter suffix appears only
		// when the measured distance differs from nominal by more than 0.05 mm, e.g. nominal 80
		// with 80.03 measured adds nothing, with 79.9 measured it adds the suffix.
		string suffix = state.map.IsScaled ? UiTexts.Format("Template.Dim.ScaledSuffix", Number(nominal)) :
			Math.Abs(measured - nominal) > 0.05 ? UiTexts.Format("Nameplate.Dim.ParamSuffix", Number(nominal)) : "";
		state.items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end,
			outsideNormal, name + " " + Number(measured) + " mm" + suffix, id));
	}

	/// <summary>Appends one leader-style callout.</summary>
	static void Leader(string id, (double X, double Y, double Z) at,
		(double X, double Y, double Z) toward, string text, ref NameplateDimensionArgs state) =>
		state.items.Add(new ViewportDimension(ViewportDimensionKind.Diameter,
			state.map.Point(at.X, at.Y, at.Z), state.map.Point(toward.X, toward.Y,
				toward.Z), System.Numerics.Vector3.Zero, text, id));

	/// <summary>Outline overlays: width or diameter, height for non-circular shapes,
	/// base thickness, and the body envelope where it is wider or taller than the
	/// main outline.</summary>
	static void Base(ref NameplateDimensionArgs args) {
		// Widest supplies the run where the outline is widest and its Y level, so the dimension
		// spans real geometry even for shapes that are not rectangles.
		bool circular = VE("shape", ref args) == "circle";
		(double Top, double Start, double End) width = Widest(args.layout.Main, false,
			args.main.Bottom, args.main.Top);
		double vy = width.Top, wx0 = width.Start, wx1 = width.End;
		// The offset lands the line at main.Bottom minus gap: with bottom 0, vy 50 and gap 5 the Y
		// offset is -55, placing the line at y = -5 below the outline.
		Dim("outline.w", circular ? UiTexts["Nameplate.Dim.Diameter"] : UiTexts["Nameplate.Dim.Width"],
			(wx0, vy, 0), (wx1, vy, 0), (0, args.main.Bottom - vy - args.gap, 0),
			VN("width", ref args), ref args);
		// A circle's diameter already covers its height, so only other shapes get a separate
		// height dimension, placed gap to the right of main.Right.
		if (!circular) {
			(double Side, double Start, double End) h = Widest(args.layout.Main, true,
				args.main.Left, args.main.Right);
			double hx = h.Side, hy0 = h.Start, hy1 = h.End;
			Dim("outline.h", UiTexts["Nameplate.Dim.Height"], (hx, hy0, 0), (hx, hy1, 0),
				(args.main.Right - hx + args.gap, 0, 0), VN("height", ref args), ref args);
		}
		// Thickness runs from z = 0 to t at the right end of the width run, with a small diagonal
		// offset so it does not overlap the width line.
		Dim("outline.t", UiTexts["Nameplate.Dim.BaseThickness"], (wx1, vy, 0), (wx1, vy, args.t),
			(args.gap * 0.7, -args.gap * 0.3, 0), args.t, ref args);
		NameplateRectangle envelope = NameplatePlanarGeometry.Bounds(args.layout.Body);
		// The 0.01 tolerance keeps rounding noise from adding envelope lines that repeat the main
		// width; envelope width goes above the envelope top and envelope height to the left of it.
		if (envelope.Width > args.main.Width + 0.01) {
			(double Top, double Start, double End) ew = Widest(args.layout.Body, false,
				envelope.Bottom, envelope.Top);
			double evy = ew.Top, ewx0 = ew.Start, ewx1 = ew.End;
			Dim("outline.envW", UiTexts["Nameplate.Dim.EnvelopeWidth"], (ewx0, evy, 0), (ewx1, evy, 0),
				(0, envelope.Top - evy + args.gap, 0), envelope.Width, ref args);
		}
		if (envelope.Height > args.main.Height + 0.01) {
			(double Side, double Start, double End) eh = Widest(args.layout.Body, true,
				envelope.Left, envelope.Right);
			double ehx = eh.Side, ehy0 = eh.Start, ehy1 = eh.End;
			Dim("outline.envH", UiTexts["Nameplate.Dim.EnvelopeHeight"], (ehx, ehy0, 0), (ehx, ehy1, 0),
				(envelope.Left - ehx - args.gap, 0, 0), envelope.Height, ref args);
		}
	}

	/// <summary>Hole overlays: the diameter, the distance from the hole center to the
	/// edge, and the wall beside each hole.</summary>
	static void Hole(ref NameplateDimensionArgs args) {
		// The hole kind chooses both the offset label and how the wall dimension is measured,
		// below.
		bool ear = VE("holeKind", ref args) == "ear";
		double margin = VN("holeMargin", ref args);
		foreach ((NameplateHole hole, int i) in args.layout.Holes.Select((hole, i) => (hole, i))) {
			Leader($"hole{i}.d", (hole.X, hole.Y, args.t), (hole.X + hole.Radius * 0.7,
				hole.Y + hole.Radius * 0.7, args.t), UiTexts.Format("Nameplate.Dim.HoleDiameter", Number(2 * hole.Radius)), ref args);
			// A top hole is measured along Y toward the upper edge; a left hole along X toward the
			// left edge; any other position along X toward the right edge.
			bool top = hole.Position == "top";
			double dir = hole.Position == "left" ? -1 : 1;
			(double a, double b) span = Span(args.layout.Main, top, top ? hole.X : hole.Y);
			// For a right hole at X = 90 with radius 2.5 and span.b = 100, inner is 90, near is
			// 92.5 and the boundary is 100; for a left hole at X = 10 with span.a = 0, sign is -1
			// and near is 7.5.
			double boundary = top ? span.b : dir < 0 ? span.a : span.b,
				inner = top ? hole.Y : hole.X, sign = top ? 1d : dir, near = inner + sign * hole.Radius;
			// The offset leader starts on the hole edge facing away from the boundary and points 3
			// mm further out, with its end lifted 1 above the base top.
			var on = HolePoint(inner - sign * hole.Radius, hole, top, ref args);
			var toward = HolePoint(inner - sign * (hole.Radius + 3), hole, top, ref args);
			(double X, double Y, double Z) center = HolePoint(inner, hole, top, ref args),
				edge = HolePoint(boundary, hole, top, ref args);
			// The label shows the mapped center-to-edge distance, 10 in the right-hole example.
			double measured = System.Numerics.Vector3.Distance(
				args.map.Point(center.X, center.Y, args.t),
				args.map.Point(edge.X, edge.Y, args.t));
			Leader($"hole{i}.pos", on, (toward.X, toward.Y, args.t + 1), UiTexts.Format(ear ? "Nameplate.Dim.HoleOffsetEar" : "Nameplate.Dim.HoleOffsetEdge", Number(measured)), ref args);
			// An ear wall spans the fixed holeMargin outward from the near edge, while other holes
			// measure from the near edge to the outline boundary, 7.5 in both examples; the offset
			// of radius plus 0.6 gap clears the hole sideways.
			if (ear)
				Dim($"hole{i}.wall", UiTexts["Nameplate.Dim.EarWall"], HolePoint(near, hole, top, ref args),
					HolePoint(near + sign * margin, hole, top, ref args),
					HoleOffset(hole.Radius + args.gap * 0.6, top), margin, ref args);
			else
				Dim($"hole{i}.wall", UiTexts["Nameplate.Dim.HoleMargin"], HolePoint(near, hole, top, ref args),
					HolePoint(boundary, hole, top, ref args),
					HoleOffset(hole.Radius + args.gap * 0.6, top),
					Math.Abs(boundary - near), ref args);
		}
	}

	/// <summary>A point on the hole's axis at the base top: along Y for a top hole,
	/// along X otherwise.</summary>
	static (double X, double Y, double Z) HolePoint(double along, NameplateHole hole, bool top,
		ref NameplateDimensionArgs args) =>
		top ? (hole.X, along, args.t) : (along, hole.Y, args.t);

	/// <summary>Dimension offset across the hole's axis.</summary>
	static (double X, double Y, double Z) HoleOffset(double distance, bool top) =>
		top ? (distance, 0d, 0d) : (0d, distance, 0d);

	/// <summary>Text relief depth or raise, plus the pattern raise when there is artwork.</summary>
	static string ContentReliefText(ref NameplateDimensionArgs args) {
		// textRelief is read tolerantly: a missing value or anything other than "engrave" is shown
		// as a raise, while textDepth, textRaise and patternRaise use VN and must be present.
		string text = args.v.GetValueOrDefault("textRelief") is TemplateEnumValue { Value: "engrave" }
			? UiTexts.Format("Nameplate.Dim.ContentDepth", Number(VN("textDepth", ref args)))
			: UiTexts.Format("Nameplate.Dim.ContentRaise", Number(VN("textRaise", ref args)));
		if (args.layout.Artwork is not null)
			return text + UiTexts.Format("Nameplate.Dim.ContentPatternRaise", Number(VN("patternRaise", ref args)));
		return text;
	}

	/// <summary>Content overlays: the letter height and, when there is artwork, the
	/// pattern size along its longer side.</summary>
	static void Content(ref NameplateDimensionArgs args) {
		NameplateRectangle text = NameplatePlanarGeometry.Bounds(args.layout.Lettering);
		// Engraved text is dimensioned at the base top, raised text at the top of its raise, so
		// the line sits on the visible letter surface.
		double top = args.v.GetValueOrDefault("textRelief") is TemplateEnumValue { Value: "engrave" }
			? args.t : args.t + VN("textRaise", ref args);
		// Takes the highest lettering point and runs the height line through its X; First throws
		// InvalidOperationException when the lettering has no points.
		var a = args.layout.Lettering.SelectMany(ring => ring).OrderByDescending(p => p.Y).First();
		double ax = a.X;
		Dim("content.textH", UiTexts["Nameplate.Dim.TextHeight"], (ax, text.Top, top), (ax, text.Bottom, top),
			(text.Right - ax + args.gap * 0.5, 0, 0),
			args.instance.Measurements.TextHeight, ref args);
		// Without artwork only the text height is added.
		if (args.layout.Artwork is not { } pattern) return;
		NameplateRectangle geometric = NameplatePlanarGeometry.Bounds(pattern);
		double patternTop = args.t + VN("patternRaise", ref args);
		// The pattern is measured along its longer side, with width chosen when the sides are
		// equal, and the line is pushed half a gap below or to the left of the bounds.
		if (geometric.Width >= geometric.Height) {
			double railY = geometric.Bottom;
			Dim("content.pattern", UiTexts["Nameplate.Dim.PatternWidth"],
				(geometric.Left, railY, patternTop), (geometric.Right, railY, patternTop),
				(0, -args.gap * 0.5, 0), VN("patternSize", ref args), ref args);
		} else {
			double railX = geometric.Left;
			Dim("content.pattern", UiTexts["Nameplate.Dim.PatternHeight"],
				(railX, geometric.Bottom, patternTop), (railX, geometric.Top, patternTop),
				(-args.gap * 0.5, 0, 0), VN("patternSize", ref args), ref args);
		}
	}

	Task RebuildNapkinRing() => RebuildNapkinRingAsync(null, null);

	void CancelNapkinRingFinish() {
		_nkrFinishRequest++;
		TemplateSettingsViewModel? panel = _nkrPanel;
		if (panel is not null) panel.ShowDiscardDraft = false;
	}
	/// <summary>
	/// Output is also blocked while a napkin ring output is pending, even when the edit allows it.
	/// </summary>
	bool NapkinRingCanOutput() => (ActiveTemplateEdit?.CanOutput ?? true) && !NapkinRingOutputPending;


	/// <summary>
	/// Whether the 2D Decor editor is open and belongs to this design.
	/// </summary>
	bool NapkinRing2DOpen() {
		// The field is read once into a local, so the null check and the ownership check see the
		// same session.
		NapkinRing2DSession? n = _nkr2d;
		return n is not null && NapkinRing2DBelongs(n);
	}

	/// <summary>
	/// Items are matched by Id and changed through With(name, value), with the old and current
	/// lists in a.
	/// </summary>
	static IReadOnlyList<CookieCutterItem> MergeNapkinRingItems(IReadOnlyList<CookieCutterItem> work,
		ref MotifCaps a) =>
		Stencil2DMerged(a.old, a.items, work, i => i.Id,
			(i, name, value) => i.With(name, value));

	static NapkinRing2DSnapshot MergeNapkinRingSnapshot(NapkinRing2DSnapshot h, ref MotifCaps a) {
		NapkinRing2DSnapshot r = h with { Items = MergeNapkinRingItems(h.Items, ref a) };
		// A selection whose id is in a.gone is cleared, so the snapshot does not keep pointing at
		// a removed item.
		r = r with { Sel = h.Sel is { } s && a.gone.Contains(s) ? null : h.Sel };
		return r;
	}



	void OpenNapkinRingArt() => OpenNapkinRing2D("art");
	void ImportNapkinRingArt() => ImportNapkinRingSvg("art");

	/// <summary>Project, revision and loose hole ids of the current document.</summary>
	string PatternCoasterIdentity() =>
		$"{_session.Document.ProjectId:N}/{_session.Document.Revision}/" +
		string.Join(",", LooseOutputHoles.Select(x => x.Id).Order());

	Task RebuildPatternCoaster() => RebuildPatternCoasterAsync(null, null);
	void CancelPatternCoasterFinish() {
		_pcoFinishRequest++;
		TemplateSettingsViewModel? panel = _pcoPanel;
		if (panel is not null) panel.ShowDiscardDraft = false;
	}
	bool PatternCoasterCanOutput() => ActiveTemplateEdit?.CanOutput ?? true;

	string PatternCoasterFingerprint(string role) {
		string? fingerprint = _pcoEdit?.Committed?.Output(role)?.GeometryFingerprint;
		// Only the first 16 characters are kept; a missing or shorter fingerprint yields an empty
		// string.
		return fingerprint is { Length: >= 16 } ? fingerprint[..16] : "";
	}

	/// <summary>
	/// Coordinates are narrowed to float, and Vector3.Transform treats the result as a point, so
	/// the matrix translation is applied.
	/// </summary>
	internal static System.Numerics.Vector3 CoasterPoint(double x, double y, double z, System.Numerics.Matrix4x4 a) =>
		System.Numerics.Vector3.Transform(new((float)x, (float)y, (float)z), a);



	/// <summary>Replaces the feedback separators in an action name.</summary>
	internal static string CoasterFeedbackAction(string action) => action
		.Replace(':', '.').Replace('=', '.').Replace(';', '.');

	/// <summary>One progress-step action button of the pattern coaster.</summary>
	DeskPlateAction PatternCoasterAction((string Step, int Steps) a) => new(CadTexts.Format("PatternCoaster.Action.Label", UiTexts[PatternCoasterArgKey("step." + a.Step)], a.Steps),
			new RelayCommand(() => SetPatternCoasterProgress(a.Steps)),
			$"Design.PatternCoaster.Action.{a.Step}",
			_pcoViewMode == "path" && _pcoProgress == a.Steps ? "soft" : "ghost", "");


	/// <summary>
	/// Resolves the values against the current pen region and target fields.
	/// </summary>
	TemplateParameterResolution ResolvePenHolder(
		IReadOnlyDictionary<string, TemplateParameterValue> v) =>
		PenHolderParameterResolver.Resolve(v, _penRegion, _penTarget);
	Task RebuildPenHolder() => RebuildPenHolderAsync(null);
	void CancelPenHolderFinish() {
		_penFinishRequest++;
		TemplateSettingsViewModel? panel = _penPanel;
		if (panel is not null) panel.ShowDiscardDraft = false;
	}
	bool PenHolderCanOutput() => ActiveTemplateEdit?.CanOutput ?? true;

	/// <summary>Plan-space center of one pen-holder cell.</summary>
	internal static CadVector2 PenHolderCellCenter(PenHolderCell cell) =>
		PenHolderPlanar.Centroid(cell.Polygon);

	/// <summary>
	/// Interleaves the coordinates, e.g. (1, 2), (3, 4) becomes [1, 2, 3, 4].
	/// </summary>
	internal static double[] FlattenRing(IEnumerable<CadVector2> ring) =>
		ring.SelectMany(p => new[] { p.X, p.Y }).ToArray();
	Task RebuildPhotoPlaque() => RebuildPhotoPlaqueAsync(null, null);
	void CancelPhotoPlaqueFinish() {
		_plqFinishRequest++;
		TemplateSettingsViewModel? panel = _plqPanel;
		if (panel is not null) panel.ShowDiscardDraft = false;
	}
	/// <summary>
	/// Like the napkin ring, output waits while a photo plaque output is pending.
	/// </summary>
	bool PhotoPlaqueCanOutput() => (ActiveTemplateEdit?.CanOutput ?? true) && !PhotoPlaqueOutputPending;

	string PhotoPlaqueFingerprint(string role) {
		string? fingerprint = _plqEdit?.Committed?.Output(role)?.GeometryFingerprint;
		return fingerprint is { Length: >= 16 } ? fingerprint[..16] : "";
	}

	/// <summary>One slot segment: the slot's short id and its output fingerprint.</summary>
	string PhotoPlaqueSlotSegment(KeyValuePair<string, Guid> p) =>
		";" + p.Key + "=" + p.Value.ToString("N")[..8] + ";" + p.Key + "fp=" + PhotoPlaqueFingerprint(p.Key);

	/// <summary>Keeps a normalized center inside the unit range for the given
	/// half-size; a half-size of .5 or more pins the center.</summary>
	internal static double ClampCenter(double v, double half) =>
		half >= .5 ? .5 : Math.Clamp(v, half, 1 - half);

	internal static System.Numerics.Vector3 PlaquePoint(double x, double y, double z, System.Numerics.Matrix4x4 a) =>
		System.Numerics.Vector3.Transform(new((float)x, (float)y, (float)z), a);

	/// <summary>Axis-aligned box edges as transient model-space overlay lines.</summary>
	internal static IEnumerable<(CadVector3[] Points, bool Primary,
		string Label, string Tone)> BoxEdges(double x0, double x1,
		double y0, double y1, double z0, double z1, string label, string tone) {
		// The first loop is the rectangle in the y0 plane and the only item that carries the
		// label.
		yield return (new CadVector3[] {
			new(x0, y0, z0), new(x1, y0, z0), new(x1, y0, z1), new(x0, y0, z1)
		}, true, label, tone);
		// The matching rectangle in the y1 plane, also primary but unlabeled.
		yield return (new CadVector3[] {
			new(x0, y1, z0), new(x1, y1, z0), new(x1, y1, z1), new(x0, y1, z1)
		}, true, null, tone);
		// The four corner edges along Y join the two rectangles and are marked non-primary.
		foreach ((double x, double z) in new[] { (x0, z0), (x1, z0), (x1, z1), (x0, z1) })
			yield return (new CadVector3[] {
				new(x, y0, z), new(x, y1, z)
			}, false, null, tone);
	}



	/// <summary>Replaces the feedback separators in an action name.</summary>
	internal static string PlaqueFeedbackAction(string action) => action
		.Replace(':', '.').Replace('=', '.').Replace(';', '.');
}
