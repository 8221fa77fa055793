/*
 * Builds the stencil panel's route and process readouts, and writes route choices back into the
 * stencil values. RefreshStencilRouteBlock fills the "path-readout" block with scope, length and
 * status lines. When position-and-path mode is on, it also adds a target selector and reference
 * chips, and their callbacks go through WriteStencilRoute, which stores the values, re-resolves
 * the panel and reports a step change. RefreshStencilProcessBlocks reads the same evaluation at
 * the current step, _stcProgress, to fill the "proc-readout" strip and the "path-zoom" close-up of
 * the segment under that step. Both figures share one layering: layer 0 holds the base track, and
 * layers 1 to 3 go to the notice, warning and danger geometries.
 */
using System.Globalization;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.Stencil;
using TorviNia.HostContracts;
using TorviNia.Importing;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Resources;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
	private void RefreshStencilRouteBlock(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values,
		StencilEvaluation? source, DeskPlateNotice[] readOnly)
	{
		var block = StcBlock("path-readout");
		// The block is cleared before refilling; without relations in the evaluation, only the
		// status line from StcLayerLine can end up among its lines.
		StcClear(block, false);
		var lines = new List<DeskPlateLine>();
		var rel = source?.Relations;
		if (rel is not null)
		{
			// The scope value's resource key is built by appending PathScope to the scope key.
			lines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Route.Scope"], CadTexts["Design.Stencil.Route.Scope." + rel.PathScope], "Design.Stencil.Route.Scope"));
			if (rel.Path.Ok)
			{
				// Sums every stroke's length, passes the sum through R with 3, and puts the stroke
				// count into the same text.
				lines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Route.Length"], CadTexts.Format(
					"Design.Stencil.Route.LengthValue",
					StencilParameterResolver.R(rel.Path.Strokes.Sum(static s => s.Length), 3), rel.Path.Strokes.Count), "Design.Stencil.Route.Length"));
				// The minimum is shown only when the path is OK and PathMin has a value, and it is
				// shown in mm.
				if (rel.PathMin is { } minimum)
					lines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Route.Min"], StencilParameterResolver.G(minimum) + " mm", "Design.Stencil.Route.Min"));
			}
		}
		var status = StcLayerLine(source, "path", "Design.Stencil.Route.Status");
		if (status is not null)
			lines.Add(status);
		block.Lines = lines;
		// Выбор цели — ТОЛЬКО когда режим «позиция и путь» включён: иначе он не влияет на вывод.
		if (StencilParameterResolver.Flag(values, "pa.use", false) && source?.Model is { } model)
		{
			var target = StencilParameterResolver.PathTarget(values);
			var options = model.DrawOpenings.Select(o => new DeskPlateSelectorOption(o.Key, StencilArgumentText(o.Name), false)).ToList();
			// A stored target that matches no opening is kept as a flagged first option so the
			// selector can still display it; an empty target adds nothing.
			if (model.OpeningByKey(target) is null && target.Length > 0)
				options.Insert(0, new DeskPlateSelectorOption(target, CadTexts.Format("Design.Stencil.Route.TargetMissing", target), true));
			// Created on the first refresh and reused afterwards; its callback writes the chosen
			// key as the route target.
			var selector = _stcRouteSelector ??= new DeskPlateSelector(
				"Design.Stencil.Route.Target", CadTexts["Design.Stencil.Route.Target"], SetStencilRouteTarget);
			// Если цель найдена среди вариантов — выбираем её ключ, иначе оставляем введённый.
			var opening = model.OpeningByKey(target);
			var selected = opening is not null && options.Any(o => o.Key == opening.Key) ? opening.Key : target;
			selector.Show(options, selected, CadTexts["Design.Stencil.Route.Target"]);
			block.Selector = selector;
			// Chips appear only for path kind "item" and only for items of kind "line"; the chip
			// whose id equals the stored reference is marked, and clicking a chip writes both
			// reference and target.
			if (StencilParameterResolver.PathKind(values) == "item" &&
				StencilParameterResolver.Items(values) is { } items)
				block.Chips = [.. items.Where(i => i.Kind == "line")
					.Select(i => new DeskPlateChip(StencilArgumentText(StencilParameterResolver.ItemName(i)), "",
						"Design.Stencil.Route.Ref." + i.Id, new RelayCommand(() => SetStencilRouteReference(i.Id)),
						i.Id == StencilParameterResolver.PathReference(values)))];
		}
		// The rule notice always comes first, followed by the read-only notices passed in.
		block.Notices = [
			new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.Stencil.Route.Rule"], "Design.Stencil.Route.Rule"),
			.. readOnly];
		vm.SetBlock("path-readout", block);
	}

	// Выбор ссылки пишет и ссылку, и ключ цели: иначе старый ключ выиграл бы у ссылки.
	private void SetStencilRouteTarget(string key) => WriteStencilRoute("pa.tgt", key);
	private void SetStencilRouteReference(string itemId)
	{
		if (_stcEdit is null || _stcPanel is null) return;
		// The target is derived from the item id through ItemKey, so the reference and the target
		// are written together in one call.
		WriteStencilRoute("pa.ref", itemId, ("pa.tgt", StencilParameterResolver.ItemKey(itemId)));
	}
	private void WriteStencilRoute(string key, string value, params (string Key, string Value)[] more)
	{
		if (_stcEdit is null || _stcPanel is not { } vm) return;
		// This snapshot serves both the no-change check and StencilStepChanged, which receives the
		// values as they were before the write.
		var before = StencilValues();
		// Уже выбрано — пересобирать модель незачем.
		if (StencilParameterResolver.T(before, key) == value && more.All(m => StencilParameterResolver.T(before, m.Key) == m.Value)) return;
		// Ordinal keys; the extra pairs are written after the main one, so a pair with the same
		// key replaces it.
		var values = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [key] = new TemplateTextValue(value) };
		foreach (var (tokenKey, tokenValue) in more)
			values[tokenKey] = new TemplateTextValue(tokenValue);
		// Order matters: the values are stored first, then the panel re-resolves, then the step
		// change is reported against the earlier snapshot.
		SetStencilValues(values);
		vm.RefreshResolution();
		StencilStepChanged("correction", before);
	}

	/// <summary>
	/// Fills the process readout and the zoom block from one evaluation at the current step; both
	/// blocks are handed to the panel even when the evaluation is null.
	/// </summary>
	private void RefreshStencilProcessBlocks(TemplateSettingsViewModel vm, StencilEvaluation? source, DeskPlateNotice[] readOnly)
	{
		var block = StcBlock("proc-readout");
		StcClear(block, true);
		var notices = new List<DeskPlateNotice>
		{
			new(PpNoticeKind.Info, CadTexts["Design.Stencil.Path.Rule"], "Design.Stencil.Path.Rule")
		};
		var zoom = StcBlock("path-zoom");
		StcClear(zoom, false);
		if (source?.Relations is { } rel)
		{
			// _stcProgress is a whole percent, so a progress of 40 samples the path at t = 0.4.
			var at = StencilProcess.PathAt(rel, _stcProgress / 100d);
			block.Lines =
			[
				new(CadTexts["Design.Stencil.Path.Overview"], StencilPathConclusionName(rel), "Design.Stencil.Path.Overview"),
				new(CadTexts["Design.Stencil.Path.Current"], StencilArgumentText(StencilProcess.PathAtText(at)), "Design.Stencil.Path.Current"),
				new(CadTexts["Design.Stencil.Path.Pose"], StencilPoseNow(at), "Design.Stencil.Path.Pose"),
			];
			// Adds one button per step from StencilPathActions; the button whose percent equals
			// the current progress in path view gets the "soft" style, and the others get "ghost".
			block.Actions = [.. StencilPathActions(rel).Select(a => new DeskPlateAction(
				CadTexts.Format("Design.Stencil.Action.Label", CadTexts["Design.Stencil.Step." + a.Key], a.Percent),
				new RelayCommand(() => SetStencilProgress(a.Percent)), "Design.Stencil.Action." + a.Key,
				_stcViewMode == "path" && _stcProgress == a.Percent ? "soft" : "ghost", ""))];
			// Created once and reused; dragging it calls SetStencilProgress.
			_stcPathProgress ??= new DeskPlateProgress("Design.Stencil.Path.Progress", SetStencilProgress);
			_stcPathProgress.Show(_stcProgress, CadTexts.Format("Design.Stencil.Path.ProgressLabel", _stcProgress));
			block.Progress = _stcPathProgress;
			if (!rel.InputInvalid)
			{
				StencilPathFigure(rel, block);
				StencilZoomBlock(rel, zoom);
			}
			block.FigureCaption = CadTexts["Design.Stencil.Path.FigureCaption"];
			// Warns when anything is listed as away at the current step.
			if (at.Away.Count > 0)
				notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["Design.Stencil.Path.AwayHit"], "Design.Stencil.Path.AwayHit"));
			if (rel.ZApprox || rel.Approx)
				notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["Design.Stencil.Path.Approx"], "Design.Stencil.Path.Approx"));
		}
		else if (source is not null)
		{
			notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.Stencil.Path.None"], "Design.Stencil.Path.None"));
		}
		// Drops the progress control whenever relations are absent, including when the evaluation
		// itself is null.
		if (source?.Relations is null) block.Progress = null;
		block.Notices = [.. notices, .. readOnly];
		// Зум заполняется только при корректном входе; иначе он остаётся очищенным.
		vm.SetBlock("proc-readout", block);
		vm.SetBlock("path-zoom", zoom);
	}

	private string StencilPathConclusionName(StencilRelationResult rel) => rel.InputInvalid
		? CadTexts["Design.Stencil.Path.Conclusion.Input"]
		: CadTexts["Design.Stencil.Path.Conclusion." + rel.Conclusion];

	/// <summary>
	/// Falls back to the invalid text when input is invalid or no phase applies; a missing Z is
	/// shown as a dash.
	/// </summary>
	private string StencilPoseNow(StencilPathAt at) => at.InputInvalid || at.Phase is not { } phase
		? CadTexts["Design.Stencil.Path.PoseInvalid"]
		: CadTexts.Format("Design.Stencil.Path.PoseValue", _stcProgress, StencilArgumentText(phase.Name),
			StencilParameterResolver.G(phase.Delta), phase.Z is { } z ? StencilParameterResolver.G(z) : "—");

	// Слой фигуры по классу пера: 0 — не рисуется, 1..3 — слои подсветки.
	private static int StencilClassLayer(StencilPenClass cls) => cls switch
	{
		// 016 StencilPenClasses order: Penetrating > Unconfirmed > Unknown > PossibleTouch > Touch.
		StencilPenClass.Separated => 0,
		StencilPenClass.Penetrating => 3,
		StencilPenClass.Unconfirmed or StencilPenClass.Unknown or StencilPenClass.Touch => 2,
		StencilPenClass.PossibleTouch => 1,
		_ => 0,
	};

	// Полый круг — внешний контур и внутренний в обратном обходе: при заливке nonzero середина остаётся пустой.
	private static IEnumerable<Vector2[]> StcHollow(double x, double y, double radius)
	{
		// Sixteen points evenly spaced 22.5 degrees apart on the full radius.
		yield return [.. Enumerable.Range(0, 16).Select(i => StcV(x + radius * Math.Cos(i * 2 * Math.PI / 16), y + radius * Math.Sin(i * 2 * Math.PI / 16)))];
		// The same sixteen angles in reverse order at 0.55 of the radius; for example, a radius of
		// 0.7 gives an inner ring of 0.385.
		yield return [.. Enumerable.Range(0, 16).Reverse().Select(i => StcV(x + radius * 0.55 * Math.Cos(i * 2 * Math.PI / 16), y + radius * 0.55 * Math.Sin(i * 2 * Math.PI / 16)))];
	}

	/// <summary>
	/// Draws the whole path as a strip 0 to 100 across, one unit per percent of t: segments and
	/// runs above, sampled contact states below, and step bridges and the cursor spanning both.
	/// </summary>
	private void StencilPathFigure(StencilRelationResult rel, DeskPlateBlockViewModel block)
	{
		// Слои: 0 — основа, 1..3 — подсветка по классу.
		var layers = new List<Vector2[]>[] { [], [], [], [] };
		var cursor = new List<Vector2[]>();
		foreach (var seg in rel.Segments)
		{
			// Each segment adds a thin base-track bar between its start and end percent, from 1.2
			// to 1.8 on the other axis.
			layers[0].Add(StcRect(seg.T0 * 100, 1.2, seg.T1 * 100, 1.8));
			foreach (var run in seg.Runs)
			{
				int layer = StencilClassLayer(run.Class);
				if (run.IsPoint)
				{
					// Point runs always show: a class that maps to layer 0, such as Separated, is
					// lifted to layer 1.
					layers[System.Math.Max(layer, 1)].AddRange(StcHollow(run.T0 * 100, 4, 0.7));
				}
				else if (layer > 0)
				{
					// Range runs whose class maps to layer 0 are not drawn.
					layers[layer].Add(StcRect(run.T0 * 100, 0, run.T1 * 100, 3));
				}
			}
		}
		// Samples each of the 100 columns at its centre, for example column 0 at t = 0.005 and
		// column 99 at t = 0.995, so the columns tile the strip.
		for (int i = 0; i < 100; i++)
		{
			// Pen-obstacle rows (016: not checked) are ignored, so they never colour the strip.
			var states = StencilProcess.PathAt(rel, (i + 0.5) / 100d).Rows.Where(r => r.Kind != StencilRowKind.PenObstacle).Select(r => r.State).ToArray();
			// The worst state wins (016 StencilProcess.PathOrder): Hit gives 3, Possible or Unknown
			// gives 2, PossibleTouch or Touch gives 1, otherwise 0.
			int c = states.Contains(StencilContactState.Hit) ? 3
				: (states.Contains(StencilContactState.Possible) || states.Contains(StencilContactState.Unknown)) ? 2
				: (states.Contains(StencilContactState.PossibleTouch) || states.Contains(StencilContactState.Touch)) ? 1 : 0;
			// A column with no contact becomes a thin base-layer bar from -3 to -2.4; any other
			// column becomes a taller bar from -4.2 to -1.2 in its highlight layer.
			layers[c].Add(c == 0 ? StcRect(i, -3, i + 1, -2.4) : StcRect(i, -4.2, i + 1, -1.2));
		}
		// Перемычки на границах шагов, кроме крайних.
		foreach (var (_, n) in StencilPathActions(rel).Skip(1).SkipLast(1))
			layers[0].Add(StcRect(n - Stencil2DBridgeWidthStep, -5.2, n + Stencil2DBridgeWidthStep, 3.5));
		// The cursor is 0.3 wide, centred on the current progress.
		cursor.Add(StcRect(_stcProgress - 0.15, -5.4, _stcProgress + 0.15, 3.7));
		// The frame spans -1 to 101 and -5.4 to 4.8, enclosing every shape above; all geometries
		// use its Left and Top as origin.
		var f = StcFrame([StcRect(-1, -5.4, 101, 4.8)]);
		block.Figure = FigureGeometry([.. layers[0]], f.Left, f.Top);
		block.FigureAccent = FigureGeometry(cursor, f.Left, f.Top);
		// An empty highlight layer yields null rather than empty geometry.
		block.FigureDanger = layers[3].Count > 0 ? FigureGeometry(layers[3], f.Left, f.Top) : null;
		block.FigureWarning = layers[2].Count > 0 ? FigureGeometry(layers[2], f.Left, f.Top) : null;
		block.FigureNotice = layers[1].Count > 0 ? FigureGeometry(layers[1], f.Left, f.Top) : null;
		block.FigureMuted = null;
	}

	// ===== ЗУМ ШАГА: тот же t, что и у линейки =====
	private void StencilZoomBlock(StencilRelationResult rel, DeskPlateBlockViewModel block)
	{
		// Uses the same t as the strip, so the zoom shows the segment under the strip's cursor.
		double t = _stcProgress / 100d;
		var seg = StencilPenTimeline.SegmentAt(rel.Segments, t);
		// Допуск 1e-12: граница сегмента не теряется из-за погрешности суммы.
		if (seg is null || t < seg.T0 - 1e-12 || t > seg.T1 + 1e-12)
		{
			// After this early return, the block holds only this notice.
			block.Notices = [new(PpNoticeKind.Info, CadTexts["Design.Stencil.Zoom.None"], "Design.Stencil.Zoom.None")];
			return;
		}
		var layers = new List<Vector2[]>[] { [], [], [], [] };
		// A zero-length segment would make X divide by zero; the 1e-12 floor keeps the result
		// finite.
		double span = Math.Max(seg.T1 - seg.T0, 1e-12);
		// Maps t into the segment as 0 to 100, clamped; for a segment from 0.2 to 0.4, t = 0.25
		// maps to 25.
		double X(double x) => Math.Clamp((x - seg.T0) / span, 0, 1) * 100;
		var lines = new List<DeskPlateLine>
		{
			new(CadTexts["Design.Stencil.Zoom.Segment"], CadTexts.Format("Design.Stencil.Zoom.SegmentValue",
				CadTexts["Design.Stencil.Zoom.Phase." + seg.Phase], seg.Stroke + 1,
				StencilParameterResolver.G(seg.T0 * 100), StencilParameterResolver.G(seg.T1 * 100)), "Design.Stencil.Zoom.Segment"),
		};
		layers[0].Add(StcRect(0, 1.2, 100, 1.8));
		foreach (var (run, i) in seg.Runs.Select((r, i) => (r, i)))
		{
			int layer = StencilClassLayer(run.Class);
			if (run.IsPoint) layers[Math.Max(layer, 1)].AddRange(StcHollow(X(run.T0), 4, 0.9));
			else if (layer > 0) layers[layer].Add(StcRect(X(run.T0), 0, X(run.T1), 3));
			// Only the first 12 runs get text lines, but every run is drawn.
			if (i < 12)
				lines.Add(new DeskPlateLine(CadTexts.Format(run.IsPoint ? "Design.Stencil.Zoom.Point" : "Design.Stencil.Zoom.Run", StencilParameterResolver.G(run.T0 * 100), StencilParameterResolver.G(run.T1 * 100)),
					StencilResolve(StencilParameterResolver.ResourceKey("pen.cls." + StencilPenClassKey(run.Class)), StencilParameterResolver.PenClassName(StencilPenClassKey(run.Class))), "Design.Stencil.Zoom.Run." + i.ToString(CultureInfo.InvariantCulture)));
		}
		// The frame pads the 0 to 100 zoom range by one unit on every side.
		var zf = StcFrame([StcRect(-1, -1, 101, 5)]);
		double cx = X(t);
		block.Figure = FigureGeometry([.. layers[0]], zf.Left, zf.Top);
		block.FigureAccent = FigureGeometry([StcRect(cx - 0.25, -0.8, cx + 0.25, 3.8)], zf.Left, zf.Top);
		block.FigureDanger = layers[3].Count > 0 ? FigureGeometry(layers[3], zf.Left, zf.Top) : null;
		block.FigureWarning = layers[2].Count > 0 ? FigureGeometry(layers[2], zf.Left, zf.Top) : null;
		block.FigureNotice = layers[1].Count > 0 ? FigureGeometry(layers[1], zf.Left, zf.Top) : null;
		block.FigureCaption = CadTexts["Design.Stencil.Zoom.Caption"];
		block.Lines = lines;
	}
	private static string StencilPenClassKey(StencilPenClass cls) => StencilPenClasses.Key(cls);
	internal long StencilDraftGeneration => _stcDraftGeneration;
	internal IReadOnlyDictionary<string, string> StencilSvgSources => _stcSvgSources;
	internal IReadOnlyDictionary<string, byte[]> StencilTraceImages => _stcTraceImages;
	private DeskPlateProgress? _stcPathProgress;
	private DeskPlateSelector? _stcRouteSelector;

	// Шаг — прогресс [0,100].
	private int _stcProgress;
}
