/*
 * Builds the toothbrush rack template's side-panel blocks and style previews inside the CAD editor
 * view model. RefreshToothbrushRackTrayBlocks and RefreshToothbrushRackSummary take each named
 * block from TbrBlock and fill it with localized lines, notices and figures from a computed
 * ToothbrushRackModel. They then hand it to the settings view model through SetBlock, or pass null
 * for blocks that do not apply to the current style. FillToothbrushRackStyleChoices evaluates a
 * draft model for every style to draw a plan preview for each choice. The figure helpers turn
 * model polygons into Vector2 rings and combine them with planar boolean operations. They return a
 * main geometry and an accent geometry placed in one shared frame, with _tbrPosition choosing the
 * highlighted slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.ToothbrushRack;
using NameplateRectangle = TorviNia.Geometry.Templates.NameplateRectangle;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
/**
	Обновить блоки лотка, воды, очистки, стока и вытягивания по вычисленной модели.
*/
private void RefreshToothbrushRackTrayBlocks(
	TemplateSettingsViewModel vm,
	IReadOnlyDictionary<string, TemplateParameterValue> values,
	ToothbrushRackModel current,
	bool pending,
	ToothbrushRackModel source,
	CadPartSetTemplateInstance shown)
{
	// The value returned for "style" drives every branch below: "S03" turns the tray blocks on and
	// the destination block off.
	var tray = ToothbrushRackParameterResolver.E(
		values,
		"style");
	// At most one source notice comes back, or null; it is appended after the fixed rule notice of
	// every block this method fills.
	var notice = ToothbrushRackSourceNotice(
		current,
		pending,
		source,
		shown,
		"tray");
	// Wrapping the notice in an empty or one-element array lets each block append it with the same
	// Concat call.
	var notices = notice == null ? Array.Empty<DeskPlateNotice>() : new[] { notice };
	// The tray and water blocks need the S03 style plus a source model that has geometry and tray
	// data; if any check fails, the else branch sets both blocks to null.
	var trayReady = tray == "S03" &&
		source != null &&
		source.HasGeometry &&
		source.Tray != null;
	if (trayReady)
	{
		// The null-forgiving operator is sound here because trayReady already required source to
		// be non-null.
		var resultModel = source!;
		var figure = TbrBlock("tray-figure");
		TbrClear(figure);
		// OutHw, OutHd, SkirtHw and SkirtHd are doubled before formatting, so an OutHw of 40
		// prints as 80 mm.
		figure.Lines = new[]
		{
			new DeskPlateLine(
				CadTexts["ToothbrushRack.Tray.Outer"],
				CadTexts.Format(
					"ToothbrushRack.Tray.OuterValue",
					TbrMm(2.0 * resultModel.Tray!.OutHw),
					TbrMm(2.0 * resultModel.Tray!.OutHd),
					TbrMm(resultModel.Tray!.HT),
					TbrMm(resultModel.Tray!.Wall),
					TbrMm(resultModel.Tray!.Floor)),
				"Design.ToothbrushRack.Tray.Outer"),
			new DeskPlateLine(
				CadTexts["ToothbrushRack.Tray.Fit"],
				CadTexts.Format(
					"ToothbrushRack.Tray.FitValue",
					TbrMm(resultModel.Tray!.C),
					TbrMm(2.0 * resultModel.Tray!.SkirtHw),
					TbrMm(2.0 * resultModel.Tray!.SkirtHd),
					TbrMm(resultModel.Tray!.Sd)),
				"Design.ToothbrushRack.Tray.Fit"),
			new DeskPlateLine(
				CadTexts["ToothbrushRack.Tray.Seat"],
				CadTexts.Format(
					"ToothbrushRack.Tray.SeatValue",
					TbrMm(resultModel.Tray!.Band),
					TbrMm(resultModel.Tray!.BandX),
					TbrMm(resultModel.Tray!.BandY),
					TbrMm(1.6)),
				"Design.ToothbrushRack.Tray.Seat")
		};
		// With trayOnly set, the section keeps only dripTray-role and skirt parts and draws no
		// brush marks, so the accent comes from an empty mark list.
		figure.Figure = ToothbrushRackSectionFigure(
			resultModel,
			_tbrPosition,
			out var figureAccent,
			true);
		figure.FigureAccent = figureAccent;
		figure.FigureCaption = CadTexts["ToothbrushRack.Tray.FigureCaption"];
		figure.Notices = new[]
		{
			new DeskPlateNotice(
				PpNoticeKind.Info,
				CadTexts["ToothbrushRack.Tray.Rule"],
				"Design.ToothbrushRack.Tray.Rule")
		}.Concat(notices).ToArray();
		vm.SetBlock("tray-figure", figure);

		var water = TbrBlock("water-readout");
		TbrClear(water);
		// Levels are formatted as millimetres and volumes as millilitres; the rest height comes
		// from the model, not from the tray.
		var waterLines = new List<DeskPlateLine>
		{
			new(
				CadTexts["ToothbrushRack.Water.Levels"],
				CadTexts.Format(
					"ToothbrushRack.Water.LevelsValue",
					TbrMm(resultModel.Tray.ZFloor),
					TbrMm(resultModel.Tray.ZRecommended),
					TbrMm(resultModel.Tray.ZOverflow),
					TbrMm(resultModel.ZRest)),
				"Design.ToothbrushRack.Water.Levels"),
			new(
				CadTexts["ToothbrushRack.Water.Volume"],
				CadTexts.Format(
					"ToothbrushRack.Water.VolumeValue",
					TbrMl(resultModel.Tray.VolumeRecommended),
					TbrMl(resultModel.Tray.VolumeOverflow)),
				"Design.ToothbrushRack.Water.Volume")
		};
		// The target line is added only when both the target level and its volume have values.
		if (resultModel.Tray.Level is { } levelMm && resultModel.Tray.VolumeLevel is { } levelMl)
		{
			waterLines.Add(new DeskPlateLine(
				CadTexts["ToothbrushRack.Water.Target"],
				CadTexts.Format(
					"ToothbrushRack.Water.TargetValue",
					TbrMm(levelMm),
					TbrMl(levelMl)),
				"Design.ToothbrushRack.Water.Target"));
		}
		water.Lines = waterLines;
		water.Notices = new[]
		{
			new DeskPlateNotice(
				PpNoticeKind.Info,
				CadTexts["ToothbrushRack.Water.Rule"],
				"Design.ToothbrushRack.Water.Rule")
		}.Concat(notices).ToArray();
		vm.SetBlock("water-readout", water);
	}
	else
	{
		vm.SetBlock("tray-figure", null);
		vm.SetBlock("water-readout", null);
	}

	// The clean block is always published: its lines are set only when the source has geometry,
	// but its notices are set in every case.
	var clean = TbrBlock("clean-note");
	TbrClear(clean);
	if (source != null && source.HasGeometry)
	{
		var geometryReadyModel = source;
		var cleanLines = new List<DeskPlateLine>();
		var editorTray = geometryReadyModel.Tray;
		// Without tray data the order line is skipped. When LiftHit has a value, its two items
		// fill the hit text; otherwise the clear text reports LiftSamples.
		if (editorTray != null)
		{
			cleanLines.Add(new DeskPlateLine(
				CadTexts["ToothbrushRack.Clean.Order"],
				CadTexts.Format(
					"ToothbrushRack.Clean.OrderValue",
					TbrMm(editorTray.LiftRise),
					TbrMm(5.0),
					editorTray.LiftHit.HasValue
						? CadTexts.Format(
							"ToothbrushRack.Clean.LiftHit",
							ToothbrushRackParameterResolver.R(editorTray.LiftHit!.Value.Item1, 0),
							TbrMm(editorTray.LiftHit!.Value.Item2))
						: CadTexts.Format(
							"ToothbrushRack.Clean.LiftClear",
							editorTray.LiftSamples)),
				"Design.ToothbrushRack.Clean.Order"));
		}
		// A non-finite CleanOpen (NaN or infinity) leaves out the opening line; Form "cells" picks
		// the cells wording and any other form picks the holes wording.
		if (double.IsFinite(geometryReadyModel.CleanOpen))
		{
			cleanLines.Add(new DeskPlateLine(
				CadTexts["ToothbrushRack.Clean.Open"],
				CadTexts.Format(
					geometryReadyModel.Form == "cells"
						? "ToothbrushRack.Clean.OpenCells"
						: "ToothbrushRack.Clean.OpenHoles",
					TbrMm(geometryReadyModel.CleanOpen)),
				"Design.ToothbrushRack.Clean.Open"));
		}
		clean.Lines = cleanLines;
	}
	// The rule text depends on the style, so the tray style gets its own clean rule.
	clean.Notices = new[]
	{
		new DeskPlateNotice(
			PpNoticeKind.Info,
			CadTexts[tray == "S03"
				? "ToothbrushRack.Clean.RuleTray"
				: "ToothbrushRack.Clean.Rule"],
			"Design.ToothbrushRack.Clean.Rule")
	}.Concat(notices).ToArray();
	vm.SetBlock("clean-note", clean);

	// The destination block exists only for non-tray styles and is set to null for S03.
	if (tray != "S03")
	{
		var dest = TbrBlock("dest-readout");
		TbrClear(dest);
		// When Drip is null, no lines are set. For mode "catch", a catches value of false picks
		// the miss text and anything else picks the value text. Other modes look up a key built
		// from the mode name.
		if (source != null &&
			source.Drip is (var mode, var catches, var gravityPath, var limit))
		{
			dest.Lines = new[]
			{
				new DeskPlateLine(
					CadTexts["ToothbrushRack.Dest.Mode"],
					mode == "catch"
						? CadTexts.Format(
							catches == false ? "ToothbrushRack.Dest.CatchMiss" : "ToothbrushRack.Dest.CatchValue",
							TbrMm(gravityPath), TbrMm(limit),
							TbrMm(source.W), TbrMm(source.D))
						: CadTexts[$"ToothbrushRack.Dest.Mode.{mode}"],
					"Design.ToothbrushRack.Dest.Mode")
			};
		}
		dest.Notices = new[]
		{
			new DeskPlateNotice(
				PpNoticeKind.Info,
				CadTexts["ToothbrushRack.Dest.Rule"],
				"Design.ToothbrushRack.Dest.Rule")
		}.Concat(notices).ToArray();
		vm.SetBlock("dest-readout", dest);
	}
	else
	{
		vm.SetBlock("dest-readout", null);
	}

	var figureBlock = TbrBlock("pull-figure");
	TbrClear(figureBlock);
	if (source != null && source.HasGeometry)
	{
		var pullModel = source;
		var pullLines = new List<DeskPlateLine>();
		// Lines follow the order of Ids, and ids without a Pull entry are skipped.
		foreach (var id in pullModel.Ids)
		{
			if (!pullModel.Pull.TryGetValue(id, out var pull))
				continue;
			var label = pullModel.LabelOf(id);
			// Arms are tried in order: "off", then "unknown", then any state with a hit, then "ok"
			// versus every other state (partial). A negative Direction reads as front, and a
			// non-finite NeedTop shows a dash.
			var line = pull.State switch
			{
				"off" => CadTexts["ToothbrushRack.Pull.Off"],
				"unknown" => CadTexts["ToothbrushRack.Pull.Unknown"],
				_ when pull.Hit is { } hit => CadTexts.Format(
					"ToothbrushRack.Pull.Hit",
					TbrMm(pull.Rise), ToothbrushRackParameterResolver.R(hit.Progress, 0),
					TbrMm(hit.Amount)),
				_ => CadTexts.Format(
					pull.State == "ok" ? "ToothbrushRack.Pull.Ok" : "ToothbrushRack.Pull.Partial",
					TbrMm(pull.Rise),
					CadTexts[pull.Direction < 0 ? "ToothbrushRack.Pull.Front" : "ToothbrushRack.Pull.Back"],
					double.IsFinite(pull.NeedTop) ? TbrMm(pull.NeedTop) : "—")
			};
			pullLines.Add(new DeskPlateLine(label, line, $"Design.ToothbrushRack.Pull.{id}"));
		}
		// One top-clearance line always follows the per-slot lines; a null EnvironmentTop switches
		// to the unknown wording, and a non-finite PullNeedTop shows a dash.
		pullLines.Add(new DeskPlateLine(
			CadTexts["ToothbrushRack.Pull.Top"],
			pullModel.EnvironmentTop is { } top
				? CadTexts.Format("ToothbrushRack.Pull.TopValue", TbrMm(top), double.IsFinite(pullModel.PullNeedTop) ? TbrMm(pullModel.PullNeedTop) : "—")
				: CadTexts.Format("ToothbrushRack.Pull.TopUnknown", double.IsFinite(pullModel.PullNeedTop) ? TbrMm(pullModel.PullNeedTop) : "—"),
			"Design.ToothbrushRack.Pull.Top"));
		figureBlock.Lines = pullLines;
		figureBlock.Figure = ToothbrushRackPullFigure(pullModel, _tbrPosition, out var pullAccent);
		figureBlock.FigureAccent = pullAccent;
		figureBlock.FigureCaption = CadTexts.Format("ToothbrushRack.Pull.FigureCaption", pullModel.LabelOf(_tbrPosition));
	}
	figureBlock.Notices = new[]
	{
		new DeskPlateNotice(
			PpNoticeKind.Info,
			CadTexts.Format("ToothbrushRack.Pull.Rule", 101),
			"Design.ToothbrushRack.Pull.Rule")
	}.Concat(notices).ToArray();
	vm.SetBlock("pull-figure", figureBlock);

}

/**
	Показывает обзор даже без успешного вычисления, чтобы пользователь
	сразу видел карту входных параметров.
*/
private void RefreshToothbrushRackSummary(
	TemplateSettingsViewModel vm,
	IReadOnlyDictionary<string, TemplateParameterValue> values,
	ToothbrushRackModel? model,
	bool pending,
	CadPartSetTemplateInstance shown)
{
	// With no shown instance the summary has no lines but still gets its notices.
	var summary = TbrBlock("summary");
	summary.Lines = shown == null ? Array.Empty<DeskPlateLine>() : ToothbrushRackSummaryLines(shown);
	var notices = new List<DeskPlateNotice>();
	// The expectation notice appears only when the inputs after SyncDerived differ from the inputs
	// of the shown instance. For example, a null model that is not pending gives a Warning with
	// the pending text. The envelope value is appended only for a valid model with geometry and a
	// three-element EnvelopeSize, and only when nothing is pending.
	if (shown != null && !ToothbrushRackSameInput(ToothbrushRackParameterResolver.SyncDerived(values), shown))
	{
		notices.Add(new DeskPlateNotice(
			(model?.IsValid == true) || pending ? PpNoticeKind.Info : PpNoticeKind.Warning,
			CadTexts[(model != null) && !model.IsValid && !pending
				? "PenHolder.Panel.Expected.Conflict"
				: "PenHolder.Panel.Expected.Pending"]
				+ (model?.HasGeometry == true && model.IsValid && model.EnvelopeSize is { Length: 3 } && !pending
					? CadTexts.Format(
						"PenHolder.Panel.Expected.Value",
						TbrT3(model.EnvelopeSize),
						shown.ResultVersion)
					: ""),
			"Design.ToothbrushRack.Summary.Expected"));
	}
	notices.Add(new DeskPlateNotice(
		PpNoticeKind.Info,
		CadTexts.Format(
			"PenHolder.Panel.DefaultRule",
			ToothbrushRackParameterResolver.R(90.0, 2)),
		"Design.ToothbrushRack.Summary.DefaultRule"));
	notices.Add(new DeskPlateNotice(
		PpNoticeKind.Info,
		CadTexts["ToothbrushRack.Panel.ReferenceNote"],
		"Design.ToothbrushRack.Summary.Reference"));
	summary.Notices = notices;
	// The caption is cleared on every refresh.
	summary.Caption = "";
	vm.SetBlock("summary", summary);
}

/// <summary>
/// Templates without a "style" field get no graphic options.
/// </summary>
private void FillToothbrushRackStyleChoices(TemplateSettingsViewModel vm)
{
	if (!vm.Fields.TryGetValue("style", out var field))
		return;
	// The current field values are copied once, with ordinal keys, and form the base for every
	// per-style draft.
	var values = vm.Fields.ToDictionary(
		p => p.Key,
		p => p.Value.Parameter.ToContractValue(),
		StringComparer.Ordinal);
	field.GraphicOptions = new List<TemplateSettingsGraphicOption>(
		ToothbrushRackTemplateDefinition.Styles
			.Select(style =>
			{
				// Each style gets its own dictionary copy, so overriding "style" never touches the
				// shared snapshot.
				var draft = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal)
				{
					["style"] = new TemplateEnumValue(style)
				};
				// The cached lookup is tried first; evaluation runs only when it returns null.
				var model = ToothbrushRackParameterResolver.TryCached(draft)
					?? ToothbrushRackParameterResolver.EvaluateCached(draft);
				var label = ToothbrushRackChoiceName("style", style);
				// A style whose model has no geometry still appears, with a label and no figure.
				if (!model.HasGeometry)
					return new TemplateSettingsGraphicOption(style, label, null, "");
				var figure = ToothbrushRackPlanFigure(model, _tbrPosition, out var accent);
				return new TemplateSettingsGraphicOption(style, label, figure, "") { BandGeometry = accent };
			}));
	// Resources are refreshed after the option list is replaced.
	field.RefreshResources();
}

/// <summary>
/// Coordinates are narrowed from double to float.
/// </summary>
private static Vector2 TbrV(double x, double y) => new((float)x, (float)y);

private static Vector2[] TbrRing(IEnumerable<CadVector2> ring) =>
	ring.Select(q => TbrV(q.X, q.Y)).ToArray();

private static Avalonia.Media.Geometry TbrFigure(
	Vector2[][] main,
	IReadOnlyList<Vector2[]> marks,
	out Avalonia.Media.Geometry accent)
{
	// Bounds cover both main and mark rings, so both geometries share one origin and line up.
	var all = main.Concat(marks).ToArray();
	var bounds = NameplatePlanarGeometry.Bounds(all);
	// The margin is the larger side divided by 60, with a floor of 1: a 120 by 30 area gives 2,
	// and a 30 by 20 area gives 1.
	var free = Math.Max(1.0, Math.Max(bounds.Width, bounds.Height) / 60.0);
	var left = bounds.Left - free;
	var top = bounds.Top + free;
	// Marks are unioned only when there are any; otherwise the accent is built from an empty set.
	accent = FigureGeometry(
		marks.Count > 0 ? NameplatePlanarGeometry.Union(marks) : Array.Empty<Vector2[]>(),
		left, top);
	return FigureGeometry(main, left, top);
}

/** Внутренний контур заданной ширины вдоль кольца. */
private static Vector2[][] TbrOutline(Vector2[] ring, double width) =>
	NameplatePlanarGeometry.Difference(
		new[] { ring },
		NameplatePlanarGeometry.Offset(new[] { ring }, -width));

/// <summary>
/// Draws the plan view. The holes form uses its guide part with the holes cut out; any other form,
/// or a holes form without a guide, uses the frame, divider and lip parts. Ring parts and the
/// selected slot are added as outlined accent marks.
/// </summary>
private static Avalonia.Media.Geometry ToothbrushRackPlanFigure(
	ToothbrushRackModel model,
	string position,
	out Avalonia.Media.Geometry accent)
{
	var main = new List<Vector2[]>();
	var marks = new List<Vector2[]>();
	var guide = model.Form == "holes"
		? model.Parts.FirstOrDefault(p => p.Tag == "guide")
		: null;
	if (guide != null)
	{
		main.AddRange(NameplatePlanarGeometry.Difference(
			new[] { TbrRing(guide.Outer) },
			guide.Holes.Select(TbrRing)));
	}
	else
	{
		foreach (var part in model.Parts.Where(p =>
				p.Tag is "frame" or "divider" or "lip"))
			main.AddRange(part.Holes.Count > 0
				? NameplatePlanarGeometry.Difference(
					new[] { TbrRing(part.Outer) },
					part.Holes.Select(TbrRing))
				: new[] { TbrRing(part.Outer) });
	}
	// The outline width scales with the rack width and has a floor of 0.2: W of 60 gives 0.5, and
	// W of 12 gives 0.2.
	var dash = Math.Max(0.2, model.W / 120.0);
	foreach (var ring in model.Parts.Where(p => p.Tag == "ring"))
		marks.AddRange(TbrOutline(TbrRing(ring.Outer), dash));
	var point = model.PointOf(position);
	// The selected slot is drawn only when the position has both a point and a slot. Holes show a
	// 32-segment circle of diameter Dtop; cells show a rectangle of CellWidth spanning the inner
	// depth. Both outlines are twice the dash width.
	if (point != null && model.Slots.TryGetValue(position, out var slot))
	{
		if (model.Form == "holes")
			marks.AddRange(TbrOutline(
				TbrRing(ToothbrushRackPolygons.Circle(point.X, point.Y, slot.Dtop / 2.0, 32)), dash * 2));
		else if (double.IsFinite(point.CellWidth))
			marks.AddRange(TbrOutline(
				new[]
				{
					TbrV(point.X - point.CellWidth / 2.0, -model.Hd + model.Tw),
					TbrV(point.X + point.CellWidth / 2.0, -model.Hd + model.Tw),
					TbrV(point.X + point.CellWidth / 2.0, model.Hd - model.Tw),
					TbrV(point.X - point.CellWidth / 2.0, model.Hd - model.Tw)
				}, dash * 2));
	}
	// Main rings are unioned before framing, so overlapping parts draw as one outline.
	return TbrFigure(NameplatePlanarGeometry.Union(main), marks, out accent);
}

private static Avalonia.Media.Geometry ToothbrushRackSectionFigure(
	ToothbrushRackModel model,
	string position,
	out Avalonia.Media.Geometry accent,
	bool trayOnly = false)
{
	// Every part is cut with the same section positions returned for the chosen slot.
	var xs = ToothbrushRackGenerator.SectionX(model, position);
	var parts = trayOnly
		? model.Parts.Where(p => p.Role == "dripTray" || p.Tag == "skirt")
		: model.Parts;
	var main = NameplatePlanarGeometry.Union(parts.SelectMany(
		p => ToothbrushRackCoverGeometry.Section(model, p, xs)));
	// Brush marks are added only to the full section, never to the tray-only view.
	var marks = trayOnly
		? new List<Vector2[]>()
		: ToothbrushRackCoverGeometry.BrushSection(model, xs).ToList();
	return TbrFigure(main, marks, out accent);
}
}
