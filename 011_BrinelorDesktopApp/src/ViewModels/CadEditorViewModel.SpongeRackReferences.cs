/*
 * Builds the reference geometry drawn around a sponge rack model in the CAD editor: outlines for
 * the sponge, counter, curb, flow path, edge solids, wall, screws, tool reach, drip and catch
 * zones, and any conflicting parts. It is one lazy iterator, so each outline is computed only as
 * the caller enumerates it. Which pieces appear depends on the model's style tag and the view
 * mode. Each item carries the points, whether the outline is closed, an optional label, and a
 * Force flag that is set from conflict tags, issue codes or a nearby check hit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Brinelor.Desktop.Localization;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using TorviNia.HostContracts;
using TorviNia.Importing;
using PriraFen.Core;
using PriraFen.Modeling;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject {
	#region SPONGE_RACK_CAD
	/// <summary>
	/// Yields tuples of outline, closed flag, label and Force flag; progress is compared with
	/// check-hit progress to decide highlighting.
	/// </summary>
	private static IEnumerable<(CadVector3[] Outline, bool Closed, string? Label, bool Force)> SpongeRackReferences17(SpongeRackModel model, string viewMode, int progress) {
		// In print mode nothing is yielded at all.
		if (viewMode == "print") yield break;
		var halfWidth = model.Hw;
		var halfDepth = model.Hd;
		// Ordinal set of conflict tags, so duplicates collapse and later lookups are
		// case-sensitive.
		var conflicts = model.Conflicts.Select(c => c.Tag).ToHashSet(StringComparer.Ordinal);
		if (model.SpongeOn && model.SpongeRadius is { } spongeRadius) {
			var offset = viewMode == "path" ? model.PathPose(progress).Move : new CadVector3(0, 0, 0);
			// Because && binds tighter than ||, this is a sponge conflict OR a path hit within 1.5
			// of progress; hit at 40 with progress 41 gives 1 (true), with progress 42 gives 2
			// (false).
			var force = conflicts.Contains("sponge") || viewMode == "path" && model.PathCheck?.Hit is { } path && Math.Abs(path.Progress - progress) <= 1.5;
			var spongeZ = model.ZSupport + offset.Z;
			var minimumY = model.SpongeRestY - model.SpongeY / 2 + offset.Y;
			var maximumY = model.SpongeRestY + model.SpongeY / 2 + offset.Y;
			// The corner radius is clamped to half the smaller side: SpongeX 60, SpongeZ 20,
			// radius 15 gives min(15, 10) = 10.
			var outline = SpongeRackPolygons.RoundedRectangle(model.SpongeX / 2, model.SpongeZ / 2, Math.Min(spongeRadius, Math.Min(model.SpongeX, model.SpongeZ) / 2), 0, spongeZ + model.SpongeZ / 2);
			foreach (var item in SrkAlongY(outline, minimumY, maximumY, UiTexts["SpongeRack.Ref.Sponge"], force)) yield return item;
		}
		if (model.Style == "S01") {
			var left = -halfWidth - 10;
			var right = halfWidth + 10;
			// Without a site, a negative spout length is treated as 0: YFront 100 and SpoutLength
			// -5 give 100 - 0 - 25 = 75.
			var line = model.Site?.YEdge ?? model.YFront - Math.Max(model.SpoutLength, 0) - 25;
			yield return (new CadVector3[] { new(left, line, 0), new(right, line, 0), new(right, halfDepth + 10, 0), new(left, halfDepth + 10, 0) }, true, UiTexts["SpongeRack.Ref.Counter"], false);
			// The curb box is only emitted when the site has a positive curb height, and it is
			// highlighted on an "env" conflict.
			if (model.Site is { CurbHeight: > 0 } site)
				foreach (var item in SrkBox([new CadVector2(left, site.YEdge), new CadVector2(right, site.YEdge), new CadVector2(right, site.YEdge + site.CurbThickness), new CadVector2(left, site.YEdge + site.CurbThickness)], 0, site.CurbHeight, UiTexts["SpongeRack.Ref.Curb"], conflicts.Contains("env"))) yield return item;
			if (viewMode == "section" && model.Outlet is { } outlet) {
				var x = (outlet.UL + outlet.UR) / 2;
				var topY = model.YFi + model.Slope.Length;
				// Each flow point sits 0.3 above its surface in z; the spout tip is appended last
				// when a spout exists.
				var points = new List<CadVector3> { new(x, topY, model.DrainAt(topY) + 0.3), new(x, model.YFi, model.DrainAt(model.YFi) + 0.3), new(x, model.YFront, model.ZSill + 0.3) };
				if (model.Spout is { } spout) points.Add(new CadVector3(x, spout.YTip, spout.ZTip + 0.3));
				yield return (points.ToArray(), false, UiTexts["SpongeRack.Ref.Flow"], false);
			}
		}
		if (model.Style == "S02" && model.Edge is { } edgeSolid) {
			// Same 1.5 progress window as the sponge, but against the hang check and only in
			// install view.
			var force = viewMode == "install" && model.HangCheck?.Hit is { } hang && Math.Abs(hang.Progress - progress) <= 1.5;
			foreach (var part in edgeSolid.Solids) {
				var outline = part.Solid.Polygon.Select(p => new CadVector2(p.X, p.Y)).ToArray();
				var label = UiTexts[part.IsObstacle ? "SpongeRack.Ref.Obstacle" : "SpongeRack.Ref.Edge"];
				foreach (var item in SrkAlongX(outline, -halfWidth - 10, halfWidth + 10, label, force)) yield return item;
			}
		}
		if (model.Style == "S03" && model.Holes is { } holes) {
			var wallY = halfDepth + model.PlateThickness;
			yield return (new CadVector3[] { new(-halfWidth - 10, wallY, -5), new(halfWidth + 10, wallY, -5), new(halfWidth + 10, wallY, model.H + 10), new(-halfWidth - 10, wallY, model.H + 10) }, true, UiTexts["SpongeRack.Ref.Wall"], false);
			var pose = viewMode == "install" ? SpongeRackModel.ScrewPose(progress) : new SpongeRackScrewPose(2, 1, 1);
			for (var i = 0; i < 2; i++) {
				var head = i == 0 ? pose.First : pose.Second;
				// In install view a screw whose head value is zero or below is not drawn yet.
				if (viewMode == "install" && head <= 0) continue;
				// The screw is pushed back along y as it drives in: head 0.25 gives (1 - 0.25) *
				// 20 = 15.
				var driveOffset = viewMode == "install" ? (1 - head) * 20 : 0;
				if (holes.HeadDiameter is { } hd && holes.HeadHeight is { } hh) {
					var circle = SpongeRackPolygons.Circle(holes.Xs[i], holes.Z, hd / 2, 16);
					// Only the first screw carries a label, so the caption appears once.
					foreach (var item in SrkAlongY(circle, halfDepth - hh - driveOffset, halfDepth - driveOffset, i == 0 ? UiTexts["SpongeRack.Ref.Screw"] : null, conflicts.Contains("screw"))) yield return item;
				}
				// Tool reach is drawn for one screw: in install view index 1 when pose.Step is
				// nonzero, otherwise index 0; in other views always index 1.
				if (holes.ToolRadius is { } tr && (viewMode == "install" ? i == (pose.Step != 0 ? 1 : 0) : i == 1)) {
					var circle = SpongeRackPolygons.Circle(holes.Xs[i], holes.Z, tr, 16);
					// Highlighted when the tool hit matches this index, or when OnHead is set and
					// this is the second screw.
					var tool = holes.ToolHit is { } th && th.Index == i || holes.OnHead && i == 1;
					foreach (var item in SrkAlongY(circle, -halfDepth - 20, halfDepth - holes.HeadHeight.GetValueOrDefault() - driveOffset, UiTexts["SpongeRack.Ref.Tool"], tool)) yield return item;
				}
			}
		}
		if ((model.Style is "S02" or "S03") && model.Drip is { } drip) {
			var dripZ = -5d;
			var dripIssue = model.Issues.Any(i => i.Code == "C-SPR-DRIP-MISS");
			yield return (new CadVector3[] { new(-halfWidth, SpongeRackDripY(drip, drip.Near), dripZ), new(halfWidth, SpongeRackDripY(drip, drip.Near), dripZ), new(halfWidth, SpongeRackDripY(drip, drip.Far), dripZ), new(-halfWidth, SpongeRackDripY(drip, drip.Far), dripZ) }, true, UiTexts["SpongeRack.Ref.Drip"], dripIssue);
			// The catch band is drawn only when both bounds exist and far exceeds near.
			if (drip.CatchNear is { } catchNear && drip.CatchFar is { } catchFar && catchFar > catchNear) {
				yield return (new CadVector3[] { new(-halfWidth - 5, SpongeRackDripY(drip, catchNear), dripZ - 1), new(halfWidth + 5, SpongeRackDripY(drip, catchNear), dripZ - 1), new(halfWidth + 5, SpongeRackDripY(drip, catchFar), dripZ - 1), new(-halfWidth - 5, SpongeRackDripY(drip, catchFar), dripZ - 1) }, true, UiTexts["SpongeRack.Ref.Catch"], false);
			}
		}
		// Each conflicting part is outlined by two caps at A0 and A1; parts whose axis is neither
		// 'z' nor 'y' yield nothing.
		foreach (var conflict in model.Conflicts) {
			foreach (var part in model.Parts.Where(p => p.Tag == conflict.Tag)) {
				if (part.Axis == 'z') {
					yield return (part.Outer.Select(q => new CadVector3(q.X, q.Y, part.A0)).ToArray(), true, null, true);
					yield return (part.Outer.Select(q => new CadVector3(q.X, q.Y, part.A1)).ToArray(), true, null, true);
				}
				else if (part.Axis == 'y') {
					// For 'y' parts the polygon's Y becomes the z coordinate and A0/A1 become y.
					yield return (part.Outer.Select(q => new CadVector3(q.X, part.A0, q.Y)).ToArray(), true, null, true);
					yield return (part.Outer.Select(q => new CadVector3(q.X, part.A1, q.Y)).ToArray(), true, null, true);
				}
			}
		}
	}
	#endregion
}
