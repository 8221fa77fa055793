/*
 * Holds the cancel, output-gate and staleness helpers for several template editors (desk plate,
 * desk tray, device stand, door sign, emboss tool, flower frog), plus shared geometry, formatting
 * and numeric-input helpers. Each template has its own finish-request counter. Its Cancel…Finish
 * method increments that counter and hides the discard-draft prompt on the template's panel. The
 * Is…Stale checks compare a captured session, panel and, where present, a queue generation against
 * the current fields. Any mismatch means the captured work no longer belongs to the live editor.
 */
using System.Globalization;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.FlowerFrog;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    // ===== 桌牌模板 =====
    private long _deskFinishRequest;
    // 托盘面板。
    private TemplateSettingsViewModel? _trayPanel;
    /// <summary>
    /// Finish-request counter for the tray; CancelDeskTrayFinish increments it, so a value captured
    /// before the cancel no longer equals it.
    /// </summary>
    private long _trayFinishRequest;
    /// <summary>
    /// Region argument passed to DeskTrayParameterResolver on every resolve.
    /// </summary>
    private string? _trayRegion;
    /// <summary>
    /// Generation compared in IsDeviceStandQueueStale; a queue that captured an older value counts
    /// as stale.
    /// </summary>
    private long _standQueueGeneration;
    private long _standFinishRequest;
    private long _doorFinishRequest;
    private long _emtQueueGeneration;
    private long _emtFinishRequest;
    /// <summary>
    /// Hard cap on the ghost list in AddEmbossTool2DGhost; once the list holds this many entries,
    /// further ghosts are dropped.
    /// </summary>
    private const int EmbossTool2DGhostBudget = 480;
    private TemplateSettingsViewModel? _ffgPanel;
    private long _ffgQueueGeneration;
    private long _ffgFinishRequest;

    /// <summary>
    /// Takes the mesh vertices, transforms each from double to float through the PrintFrame pose
    /// matrix, and returns the axis-aligned min/max in that transformed space. An empty mesh yields
    /// zero bounds instead of throwing in Min/Max.
    /// </summary>
    internal static (Matrix4x4 Frame, Vector3 Min, Vector3 Max) PartBounds(CadPartSetTemplateOutput o)
    {
        var frame = PoseMatrix(o.PrintFrame);
        var p = o.Mesh.Vertices.Select(v => Vector3.Transform(new Vector3((float)v.Position.X, (float)v.Position.Y, (float)v.Position.Z), frame)).ToArray();
        return p.Length == 0 ? (frame, Vector3.Zero, Vector3.Zero)
            : (frame, new Vector3(p.Min(v => v.X), p.Min(v => v.Y), p.Min(v => v.Z)), new Vector3(p.Max(v => v.X), p.Max(v => v.Y), p.Max(v => v.Z)));
    }
    /// <summary>
    /// Plain indexer lookup, so the key must exist in CadTexts.
    /// </summary>
    private string CadText(string key) => CadTexts[key];

    // ===== 桌牌模板 =====
    private TorviNia.Core.Templates.TemplateParameterResolution ResolveDeskPlate(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> v)
        => TorviNia.Core.Templates.DeskPlateParameterResolver.Resolve(v, _deskFace);
    // 异步出件。
    private Task RebuildDeskPlate() => RebuildDeskPlateAsync();
    /// <summary>
    /// The desk plate uses the shared TemplateSettings panel, while tray, stand, emboss and flower
    /// frog clear the prompt on their own panel fields.
    /// </summary>
    private void CancelDeskPlateFinish() { _deskFinishRequest++; var vmF = TemplateSettings; if (vmF is not null) vmF.ShowDiscardDraft = false; }
    /// <summary>
    /// With no active edit, output is allowed.
    /// </summary>
    private bool CanOutputDeskPlate() => ActiveTemplateEdit?.CanOutput ?? true;
    /// <summary>
    /// Invariant culture, at most two decimals and no grouping: 3.14159 gives "3.14", 2.0 gives
    /// "2", 1234.5 gives "1234.5".
    /// </summary>
    internal static string FormatNumber(double value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    internal static TorviNia.Core.Models.CadVector3 V3(double x, double y, double z) => new(x, y, z);
    /// <summary>
    /// Returns from + dir·k without normalising dir, so k is measured in units of dir's length:
    /// from (1,0,0), dir (0,2,0), k 3 gives (1,6,0).
    /// </summary>
    internal static TorviNia.Core.Models.CadVector3 OffsetAlong(TorviNia.Core.Models.CadVector3 from, TorviNia.Core.Models.CadVector3 dir, double k) => V3(from.X + dir.X * k, from.Y + dir.Y * k, from.Z + dir.Z * k);
    // 关联性：背面 QR 模块跟随正面。
    private void SyncQrBackModule()
    {
        // Copies the front module value into the back key, then raises the field-changed
        // notification so the back field reacts as if the user edited it.
        SetDeskPlateValues(new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> { ["qrBackModule"] = DeskPlateValues()["qrFrontModule"] });
        DeskPlateFieldChanged(this, "qrBackModule");
    }
    private string DeskPlatePassedText() => CadTexts["DeskPlate.Status.State.Passed"];
    private string DeskPlateLastValidText() => CadTexts["DeskPlate.Status.State.LastValid"];
    private string DeskPlateFailedText() => CadTexts["DeskPlate.Status.State.Failed"];
    /// <summary>
    /// Rotates (v, n) by the angle whose cosine and sine are co and s, then translates by origin:
    /// with co 0, s 1 and v 2, n 0 the result is (origin.U, origin.V + 2).
    /// </summary>
    private static (double U, double V) ToPlane(double v, double n, (double U, double V) origin, double co, double s) => (origin.U + (v * co) - (n * s), origin.V + (v * s) + (n * co));
    /// <summary>
    /// Each ring becomes one closed, filled figure. U is shifted by minY, and V is flipped as maxZ
    /// − V so larger V draws higher on a y-down canvas. A ring needs at least one point because
    /// pts[0] is read directly.
    /// </summary>
    private static Avalonia.Media.Geometry BuildSideGeometry(IEnumerable<IEnumerable<(double U, double V)>> rings, double minY, double maxZ)
    {
        var g = new Avalonia.Media.StreamGeometry();
        using (var c = g.Open())
        {
            foreach (var ring in rings)
            {
                var pts = ring.ToArray();
                c.BeginFigure(new Avalonia.Point(pts[0].U - minY, maxZ - pts[0].V), true);
                foreach (var q in pts.Skip(1)) c.LineTo(new Avalonia.Point(q.U - minY, maxZ - q.V), true);
                c.EndFigure(true);
            }
        }
        return g;
    }

    // ===== 桌面托盘模板 =====
    private TorviNia.Core.Templates.TemplateParameterResolution ResolveDeskTray(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> v)
        => TorviNia.Core.Templates.DeskTrayParameterResolver.Resolve(v, _trayRegion);
    private Task RebuildDeskTray() => RebuildDeskTrayAsync();
    private void CancelDeskTrayFinish() { _trayFinishRequest++; var vmF = _trayPanel; if (vmF is not null) vmF.ShowDiscardDraft = false; }
    private bool CanOutputDeskTray() => ActiveTemplateEdit?.CanOutput ?? true;
    /// <summary>
    /// Finds the extreme coordinates lo and hi along X or Y. It then picks an angle theta and
    /// returns the points at radii lo and hi on the ray from the origin at theta.
    /// </summary>
    internal static (TorviNia.Core.Models.CadVector2 Lo, TorviNia.Core.Models.CadVector2 Hi) AxisEnds(TorviNia.Core.Models.CadVector2[] ring, bool alongY)
    {
        double Along(TorviNia.Core.Models.CadVector2 p) => alongY ? p.Y : p.X;
        var lo = ring.Min(Along); var hi = ring.Max(Along);
        // Tolerance scales with the span but never drops below 1e-6: a span of 100 gives 1e-4.
        var eps = 1e-6 * Math.Max(1.0, hi - lo);
        List<(double A, double B)> Gaps(Func<TorviNia.Core.Models.CadVector2, bool> pick)
        {
            // Collects the polar angles of the ring points lying at one extreme, sorted. In the Y
            // case the angle is measured from the Y axis.
            var angs = ring.Where(pick).Select(p => alongY ? Math.Atan2(p.X, p.Y) : Math.Atan2(p.Y, p.X)).OrderBy(a => a).ToList();
            // Appending the first angle plus 2π closes the circle, so the last gap runs from the
            // largest angle back round to the smallest. A single point yields one full-turn gap.
            angs = angs.Concat(angs.Take(1).Select(a => a + Math.PI * 2)).ToList();
            return angs.Zip(angs.Skip(1)).Select(g => (A: g.First, B: g.Second)).ToList();
        }
        var lowGaps = Gaps(p => Along(p) < lo + eps);
        var highGaps = Gaps(p => Along(p) > hi - eps);
        double? best = null;
        // Intersects every low gap with every high gap; overlaps shorter than a negative eps are
        // skipped.
        foreach (var a in lowGaps) foreach (var b in highGaps)
        {
            var s = Math.Max(a.A, b.A); var e = Math.Min(a.B, b.B);
            if (s > e + eps) continue;
            // Picks the angle nearest zero inside the overlap [s, e]. Low (0.5, 1.5) and high
            // (1.0, 2.0) give s 1.0, e 1.5, so c is 1.0. Max(s, e) keeps the upper bound from
            // falling below s when e trails s within eps.
            var c = Math.Clamp(0.0, s, Math.Max(s, e));
            if (best is null || Math.Abs(c) < Math.Abs(best.Value)) best = c;
        }
        // With no overlapping pair, falls back to the low gap start closest to zero.
        var theta = best ?? lowGaps.MinBy(r => Math.Abs(r.A)).A;
        // In the Y case sine and cosine are swapped, so theta is measured from the other axis.
        TorviNia.Core.Models.CadVector2 PointAt(double a) => alongY
            ? new TorviNia.Core.Models.CadVector2(Math.Sin(theta) * a, Math.Cos(theta) * a)
            : new TorviNia.Core.Models.CadVector2(Math.Cos(theta) * a, Math.Sin(theta) * a);
        return (PointAt(lo), PointAt(hi));
    }
    /// <summary>
    /// Interleaves coordinates as [x0, y0, x1, y1, …].
    /// </summary>
    internal static double[] Flatten(TorviNia.Core.Models.CadVector2[] ring) => ring.SelectMany(p => new[] { p.X, p.Y }).ToArray();
    // 字体资源状态：需要且未解析则提示缺失。
    private string FontResourceText(string fontSlot, bool needed, DesktopTemplateFontFace? face)
        => needed ? face is null ? CadTexts["DeskTray.Panel.Resource.Missing"] : face.DisplayName
            : CadTexts["DeskTray.Panel.Resource.NotNeeded"];

    // ===== 设备支架模板 =====
    private Task RebuildDeviceStand() { return RebuildDeviceStandAsync(null); }
    private void CancelDeviceStandFinish() { _standFinishRequest++; var vmF = _standPanel; if (vmF is not null) vmF.ShowDiscardDraft = false; }
    private bool CanOutputDeviceStand() => ActiveTemplateEdit?.CanOutput ?? true;
    // 代际或会话身份变化 => 本队列陈旧。
    private bool IsDeviceStandQueueStale(TemplateEditSession<CadPartSetTemplateInstance>? edit, TemplateSettingsViewModel? vm, long generation)
        => edit != _standEdit || vm != _standPanel || generation != _standQueueGeneration;
    /// <summary>
    /// Names without a fragment key are shown unchanged; others are replaced by their UiTexts
    /// entry.
    /// </summary>
    internal static string DeviceStandDisplayName(string name)
    {
        var key = DeviceStandFragmentKey(name);
        return key is null ? name : UiTexts[key];
    }
    /// <summary>
    /// Returns "" when the property is absent, not a JSON string, or null.
    /// </summary>
    private static string DeviceStandEntryString(string name, System.Text.Json.JsonElement entry)
        => entry.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : "";

    // ===== 门牌模板 =====
    private TorviNia.Core.Templates.TemplateParameterResolution ResolveDoorSign(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> v)
        => TorviNia.Core.Templates.DoorSignParameterResolver.Resolve(v, _doorFace);
    private Task RebuildDoorSign() => RebuildDoorSignAsync();
    private void CancelDoorSignFinish() { _doorFinishRequest++; var vmF = TemplateSettings; if (vmF is not null) vmF.ShowDiscardDraft = false; }
    private bool CanOutputDoorSign() => ActiveTemplateEdit?.CanOutput ?? true;
    /// <summary>
    /// Unlike the stand, emboss and flower frog checks, this one carries no queue generation: only
    /// the session and panel identity are compared.
    /// </summary>
    private bool IsDoorSignSessionStale(TemplateEditSession<CadPartSetTemplateInstance>? edit, TemplateSettingsViewModel? vm) => edit != _doorEdit || vm != TemplateSettings;
    /// <summary>
    /// Distance is computed in float, formatted by the resolver's F, and given a " mm" suffix.
    /// </summary>
    internal static string DistanceText(Vector3 a, Vector3 b) => TorviNia.Core.Templates.DoorSignParameterResolver.F(Vector3.Distance(a, b)) + " mm";
    // 该面是否启用文字且刻字。
    private static bool FaceHasEngravedText(string face, IReadOnlyDictionary<string, DoorSignFace> faces) => faces.TryGetValue(face, out var f) && f.TextOn && f.Engrave;

    /// <summary>
    /// Unlike FormatNumber this uses the current culture, so the decimal separator follows the
    /// user's locale; null prints as "0".
    /// </summary>
    internal static string FormatOptional(double? value) => (value ?? 0).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);

    // ===== 压花模具模板 =====
    // 异步重建。
    private Task RebuildEmbossTool() => RebuildEmbossToolAsync(null, null);
    private void CancelEmbossToolFinish() { _emtFinishRequest++; var vmF = _emtPanel; if (vmF is not null) vmF.ShowDiscardDraft = false; }
    /// <summary>
    /// Besides the shared gate, output is blocked while an emboss output is still pending.
    /// </summary>
    private bool CanOutputEmbossTool() => (ActiveTemplateEdit?.CanOutput ?? true) && !EmbossToolOutputPending;
    private bool IsEmbossToolSessionCurrent(TemplateEditSession<CadPartSetTemplateInstance>? edit, TemplateSettingsViewModel? vm) => edit == _emtEdit && vm == _emtPanel;
    // 代际 + 会话身份 => 队列失效。
    private bool IsEmbossToolQueueStale(TemplateEditSession<CadPartSetTemplateInstance>? edit, TemplateSettingsViewModel? vm, long generation)
        => edit != _emtEdit || vm != _emtPanel || generation != _emtQueueGeneration;
    /// <summary>
    /// Reads _emt2d once into a local so the null test and the ownership check see the same
    /// snapshot.
    /// </summary>
    private bool HasEmbossTool2D() { var h = _emt2d; return h is not null && EmbossTool2DBelongs(h); }
    private static IReadOnlyList<CookieCutterItem> MergeEmbossTool2DItems(IReadOnlyList<CookieCutterItem> work, IReadOnlyList<CookieCutterItem> old, IReadOnlyList<CookieCutterItem> items)
        => Stencil2DMerged(old, items, work, i => i.Id, (i, name, value) => i.With(name, value));
    /// <summary>
    /// After merging items, the selection is cleared only if the selected id is in the removed set.
    /// </summary>
    private static EmbossTool2DSnapshot MergeEmbossTool2DSnapshot(EmbossTool2DSnapshot h, IReadOnlyList<CookieCutterItem> old, IReadOnlyList<CookieCutterItem> items, IReadOnlySet<string> gone)
    { var m = h with { Items = MergeEmbossTool2DItems(h.Items, old, items) }; var s = h.Sel; return m with { Sel = s is not null && gone.Contains(s) ? null : h.Sel }; }
    // 刀路幽灵。
    private static void AddEmbossTool2DGhost(CookieCutterItemProjection item, double dx, double dy, List<CookieCutterItemProjection> ghosts, CookieCutterWorldRect view)
    {
        // Checked before any work, so a full list costs nothing further.
        if (ghosts.Count >= EmbossTool2DGhostBudget) return;
        var paths = item.Paths.Select(p => p.Select(q => new TorviNia.Core.Templates.CookieCutterPoint(q.X + dx, q.Y + dy)).ToArray()).ToArray();
        var box = CookieCutterWorldRect.FromPoints(paths.SelectMany(p => p));
        // Skips ghosts with no points or whose box lies wholly outside the view; a box touching
        // the view edge is kept.
        if (box is null || box.Value.MaxX < view.MinX || box.Value.MinX > view.MaxX || box.Value.MaxY < view.MinY || box.Value.MinY > view.MaxY) return;
        // The id gets "#" plus the current count (for example "a#3"), so copies of one item stay
        // distinct. Ghosts are never shown selected.
        ghosts.Add(item with { Id = item.Id + "#" + ghosts.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), Paths = paths, IsSelected = false });
    }
    /// <summary>
    /// An explicit set overrides the fallback, so an empty set hides every kind.
    /// </summary>
    private static bool IsEmbossToolRefShown(string kind, bool fallback, IReadOnlySet<string>? shown)
        => shown is not null ? shown.Contains(kind) : fallback;
    private static string EmbossToolEntryString(string name, System.Text.Json.JsonElement entry)
        => entry.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Accepts only JSON numbers that fit an int and are at least min; fractions or out-of-range
    /// values give null.
    /// </summary>
    private static int? EmbossToolEntryInt(string name, int min, System.Text.Json.JsonElement entry)
        => entry.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetInt32(out var n) && n >= min ? n : null;
    /// <summary>
    /// Matches "style" exactly or one of the listed prefixes, with case-sensitive ordinal
    /// comparison: "o.width" matches, "O.width" and "styles" do not.
    /// </summary>
    internal static bool IsEmbossToolStyleKey(string k)
        => k == "style" || k.StartsWith("o.", StringComparison.Ordinal) || k.StartsWith("i.", StringComparison.Ordinal) || k.StartsWith("t1.", StringComparison.Ordinal)
            || k.StartsWith("t2.", StringComparison.Ordinal) || k.StartsWith("k.", StringComparison.Ordinal) || k.StartsWith("r.", StringComparison.Ordinal)
            || k.StartsWith("ar.", StringComparison.Ordinal) || k.StartsWith("cy.", StringComparison.Ordinal);
    /// <summary>
    /// The caller seeds best and left. A candidate replaces them only with strictly fewer residual
    /// Han characters, so on a tie the earlier text wins. Null candidates are ignored.
    /// </summary>
    private static void KeepFewestResidualHan(string? text, ref string? best, ref int left)
    {
        if (text is null) return;
        var residual = EmbossToolResidualHan(text);
        if (residual < left) { best = text; left = residual; }
    }

    // ===== 数值与坐标输入 =====
    internal static double ParseNumber(string value)
    {
        // Invariant culture means "1.5" parses and "1,5" does not. NumberStyles.Float allows
        // surrounding spaces. NaN and infinities are rejected by the finiteness test.
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number))
            throw new System.IO.InvalidDataException("请输入有效数值或坐标。");
        return number;
    }
    internal static TorviNia.Core.Models.CadVector3 ParseVector(string value)
    {
        // Splitting on commas makes "1, 2, 3" valid, since each part may carry spaces. "1,2" or
        // "1,2,3,4" throws.
        var parts = value.Split(',');
        if (parts.Length != 3) throw new System.IO.InvalidDataException("坐标需要三个分量。");
        return new TorviNia.Core.Models.CadVector3(ParseNumber(parts[0]), ParseNumber(parts[1]), ParseNumber(parts[2]));
    }
    private void OnFeaturePrimitiveParameterChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only changes to Value trigger a rebuild of the operation; other property notifications
        // are ignored.
        if (args.PropertyName == "Value") ChangeFeatureOperation(ApplyFeaturePrimitiveParameters);
    }
    private CadOperation ApplyFeaturePrimitiveParameters(CadOperation current)
    {
        // Copying first leaves the incoming operation untouched when PrimitiveParameters is
        // assigned below.
        var next = current with { };
        // Without existing parameters, defaults come from the shape kind, so ShapeKind must then
        // be non-null.
        next.PrimitiveParameters = BuildPrimitiveParameters(current.PrimitiveParameters ?? CadPrimitiveParameters.ForShape(current.ShapeKind.Value), FeaturePrimitiveParameters);
        return next;
    }
    /// <summary>
    /// When FeatureTargetA is null, this compares each option's reference against null.
    /// </summary>
    private bool IsNotFeatureTargetA(CadFeatureTargetOption item) => item.Reference != FeatureTargetA?.Reference;

    // ===== 花插模板 =====
    private Task RebuildFlowerFrog() => RebuildFlowerFrogAsync(null, null);
    private void CancelFlowerFrogFinish() { _ffgFinishRequest++; var vmF = _ffgPanel; if (vmF is not null) vmF.ShowDiscardDraft = false; }
    private bool CanOutputFlowerFrog() => ActiveTemplateEdit?.CanOutput ?? true;
    /// <summary>
    /// Returns the first 16 characters of the committed output's fingerprint, or "" when the
    /// session, output or fingerprint is missing or shorter than 16.
    /// </summary>
    private string FlowerFrogFingerprint(string role) => _ffgEdit?.Committed?.Output(role)?.GeometryFingerprint is { Length: >= 16 } f ? f[..16] : "";
    private bool IsFlowerFrogQueueStale(TemplateEditSession<CadPartSetTemplateInstance>? edit, TemplateSettingsViewModel? vm, long generation)
        => edit != _ffgEdit || vm != _ffgPanel || generation != _ffgQueueGeneration;
    /// <summary>
    /// Narrows the double coordinates to float before the transform.
    /// </summary>
    internal static Vector3 Transform(double x, double y, double z, Matrix4x4 a) => Vector3.Transform(new Vector3((float)x, (float)y, (float)z), a);
    /// <summary>
    /// Lifts each 2D polygon point of the shape to 3D at the given height z.
    /// </summary>
    internal static TorviNia.Core.Models.CadVector3[] FlowerFrogOutline(FlowerFrogShape shape, double z)
        => FlowerFrogShapes.Polygon(shape, false, 48).Select(q => new TorviNia.Core.Models.CadVector3(q.Item1, q.Item2, z)).ToArray();
}
