/*
 * Provides the bushing editor's record-panel refresh, a trial dialog listing hole/shaft fit
 * conditions, the 2D cross-section overlay drawn over the 3D view, and the localized text lookups
 * these use. RefreshBushingViewOverlay picks a plane through BushingSectionNow, then fills the
 * view from BushingSectionFigure, BushingSectionCaption and BushingSectionChips. All three share
 * the fallback rule that "zmin" is drawn only when a thinnest section exists and the axial view is
 * used otherwise. Text helpers try host strings, then the phrase table, then the key itself. A
 * formatting failure returns the unformatted template.
 */
using System.Globalization;
using System.Collections.Concurrent;
using System.Numerics;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bushing;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// 衬套编辑：记录栏、2D 横截面与读话文案。
/// </summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Reset together with _bshRecordBase and _bshJ01Selector in ForgetBushingRecordSession, so a
    /// new session does not inherit a stale selector edit.
    /// </summary>
    private TemplateEditSession<CadPartSetTemplateInstance>? _bshJ01SelectorEdit;

    /// <summary>评估出的错误；评估抛出时为 null。</summary>
    private static IReadOnlyList<BushingIssue>? BushingAdoptErrors(BushingInputs? inputs)
    {
        // Only InvalidOperationException and ArgumentException are turned into null; any other
        // exception propagates. An empty result means the evaluation ran and found no errors,
        // which callers must not confuse with null.
        try
        {
            var errors = new List<BushingIssue>();
            errors.AddRange(BushingEvaluator.Evaluate(inputs).Errors);
            return [.. errors];
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    internal async Task ShowBushingJ01TrialAsync()
    {
        // Without both an edit session and a panel there are no values to resolve, so the dialog
        // is silently not shown.
        if (_bshEdit is null || _bshPanel is null)
            return;
        var values = BushingValues();
        var resolved = BushingParameterResolver.Resolve(values);
        var fit = BushingParameterResolver.FitCondition(resolved);
        // Each fit pair becomes one row. A non-null value is rendered by HoleShaftFitProfile. A
        // null value shows the reason from fit.Why, or "—" when no reason is recorded. The
        // automation id is the key appended to "Design.Bushing.J01.Trial.".
        var lines = fit.Pairs.Select(e => new DeskPlateLine(
            BushingArgumentText(BushingFitCondition.KeyName(e.Key)),
            e.Value is null ? BushingArgumentText(fit.Why.GetValueOrDefault(e.Key) ?? "—")
                : TorviNia.Core.Templates.Engineering.HoleShaftFitProfile.ValueText(e.Value),
            "Design.Bushing.J01.Trial." + e.Key) { WrapLabel = true })
            .ToList();
        // The independence note is appended after every fit row, so it always ends the list.
        lines.Add(new DeskPlateLine(BshT("Design.Bushing.J01.TrialNote"),
            BshT("Design.Bushing.J01.TrialIndependent"), "Design.Bushing.J01.Trial.Independent")
        { WrapLabel = true });
        await AskBushingAsync(BshT("Design.Bushing.J01.TrialTitle"),
            BshT("Design.Bushing.J01.TrialBody"), "", "", [], lines,
            false, BshT("Design.Bushing.J01.TrialClose"));
    }

    /// <summary>记录栏：先 J01 块，再每种记录一块。</summary>
    private void RefreshBushingRecordBlocks(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        BushingEvaluation? current, bool pending,
        BushingEvaluation source, CadPartSetTemplateInstance? shown)
    {
        // The record base is reset before any block is rebuilt. The J01 block therefore precedes
        // the per-kind blocks, which follow the order of RecordKinds.
        BushingRecordBase();
        RefreshBushingJ01Block(vm, values, source, current, pending);
        foreach (var kind in BushingTemplateDefinition.RecordKinds)
            RefreshBushingRecordBlock(vm, values, source, current, pending, kind);
    }

    private void ReviseBushingRecordContent(string field) =>
        ReviseBushingRecordContentCore(field);

    private void ForgetBushingRecordSession()
    {
        // All three fields are cleared at once, so the next record session starts with no selector
        // or base carried over.
        _bshRecordBase = null;
        _bshJ01Selector = null;
        _bshJ01SelectorEdit = null;
    }


    // ---------- 横截面（2D 视图） ----------

    /// <summary>横截面步的标识。</summary>
    internal static IReadOnlyList<string> BushingSectionIds { get; } = ["zmin", "ax"];

    /// <summary>当前可画出的步；模型画不出时为空。</summary>
    internal static IReadOnlyList<string> BushingSectionPlanes(BushingEvaluation model)
    {
        // An undrawable model yields no planes, so BushingSectionNow returns null for it.
        if (!model.Drawable)
            return [];
        // "ax" is always first when drawable, so it is the fallback choice. Example: if "zmin" is
        // selected but ThinnestPlaneZ returns NaN, planes is ["ax"] and the view falls back to
        // axial.
        var planes = new List<string> { "ax" };
        if (model.Solid?.Indexed is not null &&
            double.IsFinite(BushingSection.ThinnestPlaneZ(model.Chain)))
            planes.Add("zmin");
        return planes;
    }

    /// <summary>当前选中的步；指向一个这一刻画不出的步就顺延到第一个可画的步。</summary>
    private string? BushingSectionNow(BushingEvaluation model)
    {
        var planes = BushingSectionPlanes(model);
        // Keeps the stored selection only while that plane is currently drawable; _bshSection
        // itself is not changed here.
        return planes.Contains(_bshSection) ? _bshSection : planes.FirstOrDefault();
    }

    /// <summary>「最薄处」横截面；画不出时为 null。</summary>
    internal static BushingHorizontalSection? BushingThinnestSection(BushingEvaluation model) =>
        model.Drawable && model.Solid?.Indexed is { } indexed &&
        double.IsFinite(BushingSection.ThinnestPlaneZ(model.Chain))
            ? BushingSection.Thinnest(indexed, model.Chain)
            : null;

    /// <summary>横截面步的显示名。</summary>
    private static string BushingSectionName(string id) =>
        BshT("Design.Bushing.Section." + id);

    /// <summary>横截面步的切换器。</summary>
    private List<DeskPlateChip> BushingSectionChips(BushingEvaluation model)
    {
        var now = BushingSectionNow(model);
        // Chips follow the planes order. Each RelayCommand captures its own id, and the last
        // argument is true only for the plane currently shown.
        return BushingSectionPlanes(model)
            .Select(id => new DeskPlateChip(BushingSectionName(id), "", "Design.Bushing.Section." + id,
                new RelayCommand(() => SetBushingSection(id)), id == now)).ToList();
    }

    private void RefreshBushingViewOverlay(CadPartSetTemplateInstance? instance, BushingEvaluation? model)
    {
        var view = BushingView;
        // A plane is chosen only in a 2D view mode, with an instance or an active edit, and a
        // drawable model; any other case clears the overlay.
        var plane = IsBushing2DView(
            _bshViewMode) && (instance is not null || _bshEdit is not null) && model?.Drawable == true
                ? BushingSectionNow(model)
                : null;
        if (plane is null)
        {
            view.ClearOverlay();
            return;
        }

        // The back command is created on the first refresh and reused afterwards.
        view.BackCommand ??= new RelayCommand(() => SetBushingViewMode("whole"));
        view.BackText = BshT("Design.Bushing.View.Back3D");
        // A non-null plane implies the model was non-null and drawable, which is why the
        // null-forgiving operator is used here.
        view.Figure = BushingSectionFigure(model!, plane, out var accent, out var muted, out var warning, out var danger);
        view.FigureAccent = accent;
        view.FigureMuted = muted;
        view.FigureWarning = warning;
        view.FigureDanger = danger;
        view.Caption = BushingSectionCaption(model!, plane);
        view.Options = BushingSectionChips(model!);
        view.Notice = BushingDisplaySourceNote() ?? "";
        view.Mode = _bshViewMode;
        view.IsOverlay = true;
    }

    /// <summary>半径 r、宽 w 的圆环：外圈，以及内半径为正时的内圈。</summary>
    private static IEnumerable<Vector2[]> BushingCircleBand(double r, double w)
    {
        // The band is centered on radius r. Example: r = 5, w = 0.1 gives circles at 5.05 and
        // 4.95. The inner circle is skipped when r − w/2 ≤ 0.
        yield return CirclePolygon(r + w / 2);
        if (r - w / 2 > 0)
            yield return CirclePolygon(r - w / 2);
    }

    internal static Avalonia.Media.Geometry BushingSectionFigure(BushingEvaluation model, string plane,
        out Avalonia.Media.Geometry? accent, out Avalonia.Media.Geometry? muted,
        out Avalonia.Media.Geometry? warning, out Avalonia.Media.Geometry? danger)
    {
        // Each list becomes its own geometry layer so the view can style them separately.
        var paths = new List<Vector2[]>();       // 截面本身（容线）
        var accentPaths = new List<Vector2[]>(); // 强调部分：通孔 / 止口 / 最薄处
        var mutedPaths = new List<Vector2[]>();  // 附件轮廓（轴 / 座腔）：画但静，不盖过截面
        var warningPaths = new List<Vector2[]>(); // 切面位置标记
        var dangerPaths = new List<Vector2[]>(); // 壁厚碰下限：只有真的撞线才开口

        var c = model.Chain;
        // Plane "zmin" without a thinnest section falls through to the axial drawing, matching the
        // caption's fallback.
        if (plane == "zmin" && BushingThinnestSection(model) is { } thin)
        {
            foreach (var loop in thin.Slice.Loops)
                paths.Add([.. loop.Points.Select(p => StcV(p.X, p.Y))]);
            // 切面的大致位置：中心处的十字标记
            var span = Math.Max(c.Rf, c.R);
            var line = Math.Max(0.03, span / 150.0);
            // Each arm of the cross reaches span × EmbossTool2DSeamMargin on both sides of the
            // origin.
            warningPaths.Add(StcRect(-span * EmbossTool2DSeamMargin, -line / 2, span * EmbossTool2DSeamMargin, line / 2));
            warningPaths.Add(StcRect(-line / 2, -span * EmbossTool2DSeamMargin, line / 2, span * EmbossTool2DSeamMargin));
            // 通孔 pass（J01）——有这一项就标出来，让人看出来它跟 ID 不是一回事；pass=0 时环就退化成一个点，不画
            if (double.IsFinite(thin.Row.Pass) && thin.Row.Pass > 0)
                accentPaths.AddRange(BushingCircleBand(thin.Row.Pass / 2, line));
        }
        else
        {
            // The axial profile supplies right and left outlines as two separate paths.
            var a = BushingSection.Axial(c);
            paths.Add([.. a.Right.Select(p => StcV(p.X, p.Y))]);
            paths.Add([.. a.Left.Select(p => StcV(p.X, p.Y))]);
            // Example: MaxRadius 10 and length ZB − ZA = 30 give max(10, 30)/200 = 0.15.
            var line = Math.Max(0.03, Math.Max(a.MaxRadius, a.ZB - a.ZA) / 200.0);
            // z0 and z1 start at the bushing's extent and widen to include the shaft and mount, so
            // the axis line spans every drawn part.
            var z0 = a.ZA;
            var z1 = a.ZB;
            // 附件 = 轮廓线（不填色，不盖过衬套）。
            if (c.Shaft is { On: true, Zs: var zs, Z1: var z1a, Rs: var rs } && double.IsFinite(zs) && double.IsFinite(z1a) && double.IsFinite(rs) && rs > 0)
            {
                mutedPaths.Add(StcRect(-rs, zs, rs, z1a));
                z0 = Math.Min(z0, zs); z1 = Math.Max(z1, z1a);
            }
            // The mount is drawn as two mirrored rings between rb and rsup, and only when rsup
            // exceeds rb.
            if (c.Mount is { On: true, FaceZ: var fz, Z1: var z1m, Rb: var rb, Rsup: var rsup } &&
                double.IsFinite(fz) && double.IsFinite(z1m) && double.IsFinite(rb) && double.IsFinite(rsup) && rsup > rb)
            {
                mutedPaths.Add(StcRect(rb, fz, rsup, z1m));
                mutedPaths.Add(StcRect(-rsup, fz, -rb, z1m));
                z0 = Math.Min(z0, fz); z1 = Math.Max(z1, z1m);
            }
            // 轴线：贯穿衬套与附件，两端各多出 1
            warningPaths.Add(StcRect(-line / 2, z0 - 1, line / 2, z1 + 1));
            // The minimum-wall marker spans Rin to Rout at height w.Z, ±1.5 stroke widths,
            // mirrored to the negative side. The threshold 1.199999999 puts a wall of exactly 1.2
            // on the accent layer; 1.19 goes to danger. The caption uses the same threshold.
            if (model.Wall is { } zm)
            {
                var w = zm.At;
                // 最小壁厚处的横向标记：厚的是正常外观；<1.2mm 才进壁厚危险层
                (zm.W < 1.199999999 ? dangerPaths : accentPaths).Add(StcRect(w.Rin, w.Z - line * 1.5, w.Rout, w.Z + line * 1.5));
                (zm.W < 1.199999999 ? dangerPaths : accentPaths).Add(StcRect(-w.Rout, w.Z - line * 1.5, -w.Rin, w.Z + line * 1.5));
            }
            // Only a Contact stop with finite radii and Rout > Rin is drawn, as a band of ±2
            // strokes around z = 0, mirrored.
            if (model.Stop is { Kind: BushingStopKind.Contact } stop &&
                double.IsFinite(stop.Rin) && double.IsFinite(stop.Rout) && stop.Rout > stop.Rin)
            {
                accentPaths.Add(StcRect(stop.Rin, -line * 2, stop.Rout, line * 2));
                accentPaths.Add(StcRect(-stop.Rout, -line * 2, -stop.Rin, line * 2));
            }
        }

        // Framing uses every layer, so attachments and markers stay in view and are not clipped.
        var allHere = paths.Concat(accentPaths).Concat(mutedPaths).Concat(warningPaths).Concat(dangerPaths).ToList();
        // With no section outline, a 0.01 placeholder square is returned. Accent gets an empty
        // geometry and the other layers get null, so accent is never null on return.
        if (paths.Count == 0)
        {
            accent = FigureGeometry(Array.Empty<Vector2[]>(), 0, 0);
            muted = null;
            warning = null;
            danger = null;
            return FigureGeometry([StcRect(0, 0, 0.01, 0.01)], 0, 0);
        }
        // 统一取景：所有路径共用一个中心
        var (cx, cy) = StcFrame(allHere);
        accent = FigureGeometry(accentPaths, cx, cy);
        muted = mutedPaths.Count > 0 ? FigureGeometry(mutedPaths, cx, cy) : null;
        warning = warningPaths.Count > 0 ? FigureGeometry(warningPaths, cx, cy) : null;
        danger = dangerPaths.Count > 0 ? FigureGeometry(dangerPaths, cx, cy) : null;
        return FigureGeometry(paths, cx, cy);
    }

    /// <summary>横截面各步的读话：「这张切在这里，壁厚是几，圈着 Ø?（所属零件）」。</summary>
    internal static string BushingSectionCaption(BushingEvaluation model, string plane)
    {
        var c = model.Chain;
        var sep = BshT("Design.Bushing.Arg.ReadingSeparator");
        var rows = new List<string>();
        // Computed once and used by both caption branches, with "—" when the model has no wall
        // location.
        var where = model.WallWhere is { } scope ? BushingArgumentText(scope) : "—";
        // Uses the same fallback as the figure: plane "zmin" without a thinnest section produces
        // the axial caption.
        if (plane == "zmin" && BushingThinnestSection(model) is { } thin)
        {
            var r = thin.Row;
            rows.Add(BshF(r.IsRing
                ? "Design.Bushing.Section.Title.zmin.Ring"
                : "Design.Bushing.Section.Title.zmin.Other",
                BushingGeometryText.Fmt(r.Z, 6), r.LoopCount));
            // Lists the section's measured wall beside the model's minimum wall, the chord bound,
            // the outer radius and the coaxiality value. Missing values show as "—".
            rows.Add(BshF("Design.Bushing.Section.Readback",
                BushingGeometryText.Fmt(r.Wall, 4), model.Wall is { } zm ? BushingGeometryText.Fmt(zm.W, 4) : "—",
                model.Readback?.ChordBound is { } cz ? BushingGeometryText.Fmt(cz, 4) : "—",
                BushingGeometryText.Fmt(r.OuterRadiusMax, 4), BushingGeometryText.Fmt(r.Coax, 9)));
            rows.Add(BshF("Design.Bushing.Section.Pass", BushingGeometryText.Fmt(r.Pass, 4)));
            rows.Add(BshF("Design.Bushing.Section.Where", where));
            // The segment count is added only when the solid reports more than zero segments.
            if (model.Solid is { Segments: > 0 } w)
                rows.Add(BshF("Design.Bushing.Section.Segments", w.Segments));
            rows.Add(BshT("Design.Bushing.Section.Foot.zmin"));
            return string.Join(sep, rows);
        }

        // S02 chains use a title and dimension row with three extra values (Tf, Lb, Df).
        rows.Add(BshT(c.IsS02 ? "Design.Bushing.Section.Title.ax.S02" : "Design.Bushing.Section.Title.ax"));
        rows.Add(c.IsS02
            ? BshF("Design.Bushing.Section.Dims.S02",
                BushingGeometryText.Fmt(c.Dh, 4), BushingGeometryText.Fmt(c.D, 4), BushingGeometryText.Fmt(c.L, 3),
                BushingGeometryText.Fmt(c.Tf, 3), BushingGeometryText.Fmt(c.Lb, 3), BushingGeometryText.Fmt(c.Df, 4))
            : BshF("Design.Bushing.Section.Dims", BushingGeometryText.Fmt(c.Dh, 4), BushingGeometryText.Fmt(c.D, 4), BushingGeometryText.Fmt(c.L, 3)));
        // Chamfers at or below 1e-12 count as zero, so the row appears only when at least one is
        // real.
        if (c.ChamferA > 1e-12 || c.ChamferB > 1e-12)
            rows.Add(BshF("Design.Bushing.Section.Chamfer", BushingGeometryText.Fmt(c.ChamferA, 3), BushingGeometryText.Fmt(c.ChamferB, 3)));
        // Uses the same 1.199999999 threshold as the figure; 1.2 is passed in as the displayed
        // limit.
        if (model.Wall is { } wm)
            rows.Add(BshF(wm.W < 1.199999999
                ? "Design.Bushing.Section.WallThin"
                : "Design.Bushing.Section.WallOk", BushingGeometryText.Fmt(wm.W, 4), BushingGeometryText.Fmt(1.2, 2), where));
        if (model.Stop is { } st)
        {
            var kind = BushingArgumentText(st.KindName);
            // Contact shows ring radii and area, Gap with a finite gap shows the gap, and any
            // other stop shows only its kind name.
            rows.Add(st.Kind is BushingStopKind.Contact
                ? BshF("Design.Bushing.Section.StopRing", kind, BushingGeometryText.Fmt(st.Rin, 3), BushingGeometryText.Fmt(st.Rout, 3), BushingGeometryText.Fmt(st.AreaPi, 4))
                : st.Kind == BushingStopKind.Gap && double.IsFinite(st.Gap)
                    ? BshF("Design.Bushing.Section.StopGap", kind, BushingGeometryText.Fmt(st.Gap, 4))
                    : BshF("Design.Bushing.Section.Stop", kind));
        }
        if (model.Fit?.Shaft is { } sh)
            rows.Add(BshF("Design.Bushing.Section.Shaft", BushingGeometryText.Fmt(sh.Ds, 4), BushingGeometryText.Fmt(sh.Cd, 4),
                BshT("Design.Bushing.Section.Overlap." + (sh.Overlap.Kind switch
                {
                    BushingOverlapKind.None => "none",
                    BushingOverlapKind.Partial => "partial",
                    _ => "through",
                }))));
        var parts = new List<string>();
        // The part list uses radius conditions close to those the figure checks before outlining
        // the shaft and mount.
        if (c.Shaft is { On: true, Rs: var shaftR } && double.IsFinite(shaftR) && shaftR > 0)
            parts.Add(BshT(c.Shaft.InProduct ? "Design.Bushing.Section.Part.shaftProd" : "Design.Bushing.Section.Part.shaft"));
        if (c.Mount is { On: true, Rsup: var mountR, Rb: var mountB } && double.IsFinite(mountR) && mountR > mountB)
            parts.Add(BshT("Design.Bushing.Section.Part.mount"));
        // With no attached parts, a fixed Parts row replaces the reference list.
        rows.Add(parts.Count > 0 ? BshF("Design.Bushing.Section.PartsRefs", string.Join(BshT("Design.Bushing.Arg.ListSeparator"), parts))
            : BshT("Design.Bushing.Section.Parts"));
        rows.Add(BshT("Design.Bushing.Section.Foot.ax"));
        return string.Join(sep, rows);
    }

    internal static string BshT(string key)
    {
        // Passes the fallback chain (host strings, then the phrase table, then the raw key) to
        // TemplateUiText.Resolve.
        return TemplateUiText.Resolve(key,
            BushingHostStrings.Find(key) ?? BushingPhraseTable.Value.GetValueOrDefault(key) ?? key);
    }

    internal static string BshF(string key, params object[] args)
    {
        var template = BshT(key);
        try
        {
            // Uses the current culture. A template with more placeholders than args, such as {2}
            // with two args, throws FormatException, and the raw template is returned.
            return string.Format(CultureInfo.CurrentCulture, template, args);
        }
        catch (FormatException)
        {
            return template;
        }
    }

    private static string BushingResolve(string key, string fallback) => TemplateUiText.Resolve(key, fallback);

    private static string BushingCatalogText(string shortKey, string fallback) =>
        BushingResolve(BushingParameterResolver.ResourceKey(shortKey), fallback);

    /// <summary>已登记的 i18n key → 局域化句子（找不到时落到兜底词表，再落到 key 本身）。</summary>
    internal static string BushingPhraseFormat(string key, object[] args)
    {
        // Looks up the phrase table by the full resource key but falls back to the short key.
        // Invariant culture is used here, unlike BshF. With no args, formatting is skipped, so
        // braces in the template stay literal.
        var full = BushingParameterResolver.ResourceKey(key);
        var template = BushingResolve(full, BushingPhraseTable.Value.GetValueOrDefault(full) ?? key);
        try
        {
            return args.Length == 0 ? template : string.Format(CultureInfo.InvariantCulture, template, args);
        }
        catch (FormatException)
        {
            return template;
        }
    }

    internal static string BushingStructureName(string structure) =>
        BushingCatalogText("structure." + structure, BushingTemplateDefinition.StructureName(structure));

    internal static string BushingRoleName(BushingStructure structure) =>
        BushingCatalogText("role.bushing." + BushingTemplateDefinition.StructureKey(structure), BushingTemplateDefinition.RoleBodyName(structure));

    private string BushingMemberName() => _bshName;

    /// <summary>
    /// Tries the lowercased e02 preset key first, then the catalog key with the id in its original
    /// case, then the definition's preset name.
    /// </summary>
    internal static string BushingPresetName(string presetId) =>
        BushingResolve($"Template.Preset.e02-{presetId.ToLowerInvariant()}.Name",
            BushingCatalogText("preset." + presetId + ".name", BushingTemplateDefinition.PresetName(presetId)));

    /// <summary>
    /// The literal is the built-in Chinese fallback used when no catalog entry resolves.
    /// </summary>
    internal static string BushingInstallSceneName() => BushingCatalogText("scene.installScene.name", "安装关系演示");

    internal static string BushingLayerName(string layer) =>
        BushingArgumentText(BushingStatusBuilder.LayerName(layer));

    /// <summary>
    /// Falls back to the raw key when no derived entry has a matching Key.
    /// </summary>
    internal static string BushingDerivedName(string key) =>
        BushingCatalogText("derived." + key, BushingTemplateDefinition.Derived.FirstOrDefault(d => d.Key == key)?.Label ?? key);

    /// <summary>枚举取值的简称（structure / wallLoc / …）。</summary>
    internal static string BushingChoiceName(string field, string value)
    {
        // Structure values come from the catalog instead of the settings fields.
        if (field == "structure")
            return BushingStructureName(value);
        // Takes the first field across all tabs and groups whose ParameterId matches. Its inline
        // label, or the raw value if there is none, becomes the fallback for the choice key.
        var choice = BushingSettingsPresentation.Definition.Tabs.SelectMany(t => t.Groups).SelectMany(g => g.Fields)
            .FirstOrDefault(f => f.ParameterId == field);
        var inline = choice?.ChoiceLabels?.GetValueOrDefault(value) ?? value;
        var id = TemplateUiText.ChoiceKey(BushingSettingsPresentation.Definition.AutomationPrefix, field, value);
        return BushingResolve(id, inline);
    }
}
