/*
 * Holds helpers shared by several template editors in the CAD view model: flower frog, hand stamp,
 * headphone stand, holiday pendant, knob pull, lidded box and light hook. Each editor has the same
 * small set of helpers: a rebuild request, a discard-draft dismissal that bumps a finish-request
 * counter, an output gate, and a stale-request check that compares a captured edit session, panel
 * and queue generation against the current fields. The other members are pure helpers. They build
 * outline points, rectangles, box wireframes and scanline crossings, map local points into world
 * space, read JSON properties with fallbacks, and make the action and section buttons the panels
 * show.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.FlowerFrog;
using TorviNia.Geometry.Templates.Planter;
using System.Text.Json;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Queue generations are compared by the IsStale helpers, so a request that carries an older
    /// generation counts as stale. The finish-request counters are only incremented here, by the
    /// matching Dismiss helper.
    /// </summary>
    private long _hstQueueGeneration;
    private long _hstFinishRequest;
    private long _hphQueueGeneration;
    private long _hphFinishRequest;
    private long _hpdFinishRequest;
    private long _kplFinishRequest;
    private long _lidQueueGeneration;
    private long _lidFinishRequest;
    private long _lhkQueueGeneration;
    private long _lhkFinishRequest;

    /// <summary>
    /// Takes the 32-point outline that FlowerFrogShapes.Outline returns for radius r around the
    /// axis centre and lifts each 2D point to height z.
    /// </summary>
    static TorviNia.Core.Models.CadVector3[] FlowerFrogRing(double r, double z, (double Cx, double Cy) axis)
    {
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(FlowerFrogShapes.Outline(axis.Cx, axis.Cy, r, 32), q => new CadVector3(q.Item1, q.Item2, z)));
    }

    /// <summary>
    /// Corners run (x0,y0), (x1,y0), (x1,y1), (x0,y1), so with x0 &lt; x1 and y0 &lt; y1 the loop
    /// winds counterclockwise seen from +z.
    /// </summary>
    static TorviNia.Core.Models.CadVector3[] FlowerFrogRectangleAt(double z, double x0, double x1, double y0, double y1)
        => [new CadVector3(x0, y0, z), new CadVector3(x1, y0, z), new CadVector3(x1, y1, z), new CadVector3(x0, y1, z)];

    /// <summary>
    /// Returns "" when the property is missing, is not a JSON string, or is null. TryGetProperty
    /// throws if the entry itself is not a JSON object.
    /// </summary>
    private static string FlowerFrogJsonString(string name, JsonElement entry) { return entry.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : ""; }
    /// <summary>
    /// Yields null when the property is missing, is not a number, does not fit an Int32 (for
    /// example 2.5), or is below min. With min 1, a value of 0 gives null.
    /// </summary>
    private static int? FlowerFrogJsonInt(string name, int min, JsonElement entry) { return entry.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) && i >= min ? i : null; }

    /// <summary>
    /// Turns ':', '=' and ';' into '.', so "cut:a=1;b" becomes "cut.a.1.b".
    /// </summary>
    internal static string FlowerFrogActionId(string action) => action.Replace(':', '.').Replace('=', '.').Replace(';', '.');

    /// <summary>
    /// The label combines the localized action name with its step, and clicking sets progress to
    /// that step. The button is styled "soft" only in path view while progress equals this step,
    /// otherwise "ghost".
    /// </summary>
    private DeskPlateAction FlowerFrogActionButton((string Id, int Step) action)
        => new(CadTexts.Format("FlowerFrog.Action.Label", new object[] { UiTexts[FlowerFrogArgKey("action." + action.Id)], action.Step }),
            new RelayCommand(() => SetFlowerFrogProgress(action.Step)),
            "Design.FlowerFrog.Action." + action.Id,
            _ffgViewMode == "path" && _ffgProgress == action.Step ? "soft" : "ghost", "");

    /// <summary>Sorted x positions where the outlines of one region cross the horizontal line at <paramref name="y"/>.</summary>
    internal static System.Collections.Generic.List<double> ScanlineCrossings(Clipper2Lib.Paths64 region, double y)
    {
        // Each edge is tested against the line, including the closing edge from the last point
        // back to the first, which the modulo index supplies.
        var xs = new System.Collections.Generic.List<double>();
        foreach (var path in region)
        {
            for (int i = 0; i < path.Count; i++)
            {
                var a = path[i];
                var b = path[(i + 1) % path.Count];
                // Coordinates are converted with PlanterPlanar.U before testing, so y must be
                // given in the converted units.
                double ax = PlanterPlanar.U(a.X), ay = PlanterPlanar.U(a.Y);
                double bx = PlanterPlanar.U(b.X), by = PlanterPlanar.U(b.Y);
                double da = ay - y, db = by - y;
                // Horizontal edges (da == db) and edges whose ends lie on the same side are
                // skipped. A vertex exactly on the line counts as "not above" (0 is not > 0), so
                // two edges meeting there add one crossing, not two.
                if (da == db || (da > 0) == (db > 0)) continue;
                // Linear interpolation: for an edge from (0,0) to (4,10) at y = 5, da = -5 and db
                // = 5, so t = 0.5 and x = 2.
                xs.Add(ax + (bx - ax) * (da / (da - db)));
            }
        }
        xs.Sort();
        return xs;
    }

    private static string? ComposeFlowerFrogParts(string[]? parts, Func<string[], string> join, bool keepFallback, ref string? fallback)
    {
        // Null or single-part input yields null without touching fallback.
        if (parts is null || parts.Length <= 1) return null;
        var tagged = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(parts, FlowerFrogPart));
        // If any part fails the second flag that FlowerFrogPart reports, nothing is composed and
        // fallback stays unchanged.
        if (!System.Linq.Enumerable.All(tagged, i => i.Item2)) return null;
        var composed = join(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(tagged, i => i.Item1)));
        // The joined text is returned only when every part also has its third flag set. Otherwise
        // the first such join may be kept in fallback, and null is returned.
        if (System.Linq.Enumerable.All(tagged, i => i.Item3)) return composed;
        if (keepFallback && fallback is null) fallback = composed;
        return null;
    }

    /// <summary>
    /// Passing nulls asks the rebuild to use its default inputs.
    /// </summary>
    private System.Threading.Tasks.Task RequestHandStampRebuild() => RebuildHandStampAsync(null, null);

    private void DismissHandStampDiscardDraft()
    {
        // The counter is bumped before the prompt is hidden. The panel is read once into a local
        // so the null check and the write see the same instance.
        _hstFinishRequest++;
        var vm = _hstPanel; if (vm is not null) vm.ShowDiscardDraft = false;
    }
    /// <summary>
    /// Without an active template edit, output is allowed. It is refused while a hand stamp output
    /// is still pending.
    /// </summary>
    private bool CanOutputHandStamp() => (ActiveTemplateEdit?.CanOutput ?? true)
                       && !HandStampOutputPending;

    /// <summary>Fingerprint prefix of one committed output role; "" when there is none.</summary>
    private string HandStampRoleFingerprint(string role) { var f = _hstEdit?.Committed?.Output(role)?.GeometryFingerprint; return f is { Length: >= 16 } ? f[..16] : ""; }

    /// <summary>
    /// Builds ";key=&lt;first eight hex digits of the Guid&gt;;keyfp=&lt;fingerprint prefix&gt;".
    /// The fingerprint part is empty when the role has no committed fingerprint of 16 or more
    /// characters.
    /// </summary>
    private string HandStampRoleIdentity(System.Collections.Generic.KeyValuePair<string, Guid> p)
        => ";" + p.Key + "=" + p.Value.ToString("N")[..8] + ";" + p.Key + "fp=" + HandStampRoleFingerprint(p.Key);

    /// <summary>
    /// A request is stale once the session or panel has been swapped, or a newer request has
    /// advanced the queue generation.
    /// </summary>
    private bool IsStaleHandStampRequest(TemplateEditSession<CadPartSetTemplateInstance>? edit, TemplateSettingsViewModel? vm, long generation)
    { return edit != _hstEdit || vm != _hstPanel || generation != _hstQueueGeneration; }

    /// <summary>
    /// True only when a 2D session exists and HandStamp2DBelongs accepts it.
    /// </summary>
    private bool HasOwnHandStamp2DSession() => _hs2d is { } a && HandStamp2DBelongs(a);
    private string HandStamp2DImportBusyNote() => CadTexts["Design.HandStamp.2D.Note.ImportBusy"];
    private string HandStamp2DUnreadableNote() => CadTexts["Design.HandStamp.2D.Note.Unreadable"];

    /// <summary>Bounds of one region mirrored in x; null when the region has none.</summary>
    internal static (double X0, double X1, double Y0, double Y1)? MirroredBounds(Clipper2Lib.Paths64 region)
    {
        // Negating the x interval also swaps its ends so X0 stays the smaller one, e.g. 2..5
        // becomes -5..-2. The y bounds pass through.
        var bounds = TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.Bounds(region);
        return bounds is { } b ? (-b.X1, -b.X0, b.Y0, b.Y1) : null;
    }

    internal static System.Collections.Generic.IEnumerable<(TorviNia.Core.Models.CadVector3[] pts, bool closed, string? label, string tone)> BoxWireframe(
        double x0, double x1, double y0, double y1, double z0, double z1, string label, string tone)
    {
        // Yields six pieces: the closed bottom loop, the closed top loop, and four open vertical
        // edges. Only the bottom loop carries the label, so it is drawn once.
        yield return ([new CadVector3(x0, y0, z0), new CadVector3(x1, y0, z0), new CadVector3(x1, y1, z0), new CadVector3(x0, y1, z0)], true, label, tone);
        yield return ([new CadVector3(x0, y0, z1), new CadVector3(x1, y0, z1), new CadVector3(x1, y1, z1), new CadVector3(x0, y1, z1)], true, null, tone);
        foreach (var (cx, cy) in new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) })
            yield return ([new CadVector3(cx, cy, z0), new CadVector3(cx, cy, z1)], false, null, tone);
    }

    /// <summary>
    /// Same fallbacks as the flower frog readers: "" for a missing or non-string property, null for
    /// a missing, non-integer or below-min number.
    /// </summary>
    private static string HandStampJsonString(string name, JsonElement entry) { return entry.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : ""; }
    private static int? HandStampJsonInt(string name, int min, JsonElement entry) { return entry.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) && i >= min ? i : null; }

    /// <summary>
    /// Prefix tests are ordinal, so "t1.x" matches but "t3.x" does not. "pol" and "blank" match
    /// only as whole keys.
    /// </summary>
    internal static bool IsHandStampWarningKey(string k) => k.StartsWith("o.", StringComparison.Ordinal) || k.StartsWith("i.", StringComparison.Ordinal)
                                          || k.StartsWith("t1.", StringComparison.Ordinal) || k.StartsWith("t2.", StringComparison.Ordinal)
                                          || k.StartsWith("b.", StringComparison.Ordinal) || k.StartsWith("k.", StringComparison.Ordinal)
                                          || k.StartsWith("hl.", StringComparison.Ordinal) || k == "pol" || k == "blank";

    /// <summary>
    /// A missing value shows as an em dash instead of a number.
    /// </summary>
    internal static string FormatMm3OrDash(double? v) => v is { } n ? HstMm3(n) : "—";
    internal static string FormatMmOrDash(double? value) => value is { } n ? HstMm(n) : "—";

    /// <summary>
    /// Either the role string or the section tone is enough to mark a cell as handle.
    /// </summary>
    internal static bool IsHandleCell(TorviNia.Geometry.Templates.HandStamp.HandStampSectionCell c)
        => c.Role == "handle" || c.Tone == TorviNia.Geometry.Templates.HandStamp.HandStampSectionTone.Handle;

    private System.Threading.Tasks.Task RequestHeadphoneStandRebuild() => RebuildHeadphoneStandAsync(null);

    private void DismissHeadphoneStandDiscardDraft()
    {
        _hphFinishRequest++;
        var vm = _hphPanel; if (vm is not null) vm.ShowDiscardDraft = false;
    }
    private bool CanOutputHeadphoneStand() => ActiveTemplateEdit?.CanOutput ?? true;

    /// <summary>
    /// Lists the role names for each member of the given style, joined with the localized name
    /// separator.
    /// </summary>
    private string HeadphoneStandMemberNames(string style)
        => string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], System.Linq.Enumerable.Select(HeadphoneStandTemplateDefinition.Members(style), r => HeadphoneStandRoleName(r, style)));

    private bool IsStaleHeadphoneStandRequest(TemplateEditSession<CadPartSetTemplateInstance>? edit, TemplateSettingsViewModel? vm, long generation)
    { return edit != _hphEdit || vm != _hphPanel || generation != _hphQueueGeneration; }

    /// <summary>
    /// Same corner order as FlowerFrogRectangleAt.
    /// </summary>
    static TorviNia.Core.Models.CadVector3[] HeadphoneStandRectangleAt(double z, double x0, double x1, double y0, double y1)
        => [new CadVector3(x0, y0, z), new CadVector3(x1, y0, z), new CadVector3(x1, y1, z), new CadVector3(x0, y1, z)];

    internal static string HeadphoneStandActionId(string action) => action.Replace(':', '.').Replace('=', '.').Replace(';', '.');

    private System.Threading.Tasks.Task RequestHolidayPendantRebuild() => RebuildHolidayPendantAsync(null, null);

    private void DismissHolidayPendantDiscardDraft()
    {
        _hpdFinishRequest++;
        var vm = _hpdPanel; if (vm is not null) vm.ShowDiscardDraft = false;
    }
    private bool CanOutputHolidayPendant() => ActiveTemplateEdit?.CanOutput ?? true;

    /// <summary>Fingerprint prefix of one committed output role; "" when there is none.</summary>
    private string HolidayPendantRoleFingerprint(string role) { var f = _hpdEdit?.Committed?.Output(role)?.GeometryFingerprint; return f is { Length: >= 16 } ? f[..16] : ""; }

    private bool IsStaleHolidayPendantRequest(TemplateEditSession<CadPartSetTemplateInstance>? edit, TemplateSettingsViewModel? vm, long generation)
    { return edit != _hpdEdit || vm != _hpdPanel || generation != _hpdQueueGeneration; }

    /// <summary>
    /// Coordinates are narrowed to float before transforming. Vector3.Transform treats the point
    /// with w = 1, so the matrix translation applies.
    /// </summary>
    internal static System.Numerics.Vector3 HolidayPendantWorldPoint(double x, double y, double z, System.Numerics.Matrix4x4 a)
        => System.Numerics.Vector3.Transform(new System.Numerics.Vector3((float)x, (float)y, (float)z), a);

    private static string HolidayPendantJsonString(string name, JsonElement entry) { return entry.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : ""; }
    private static int? HolidayPendantJsonInt(string name, int min, JsonElement entry) { return entry.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) && i >= min ? i : null; }

    internal static string HolidayPendantActionId(string action) => action.Replace(':', '.').Replace('=', '.').Replace(';', '.');

    private DeskPlateAction HolidayPendantActionButton((string Id, int Step) action)
        => new(CadTexts.Format("HolidayPendant.Action.Label", new object[] { UiTexts[HolidayPendantArgKey("seq." + action.Id)], action.Step }),
            new RelayCommand(() => SetHolidayPendantProgress(action.Step)),
            "Design.HolidayPendant.Action." + action.Id,
            _hpdViewMode == "path" && _hpdProgress == action.Step ? "soft" : "ghost", "");

    private static string? ComposeHolidayPendantParts(string[]? parts, string? separator, Func<string[], string> join, bool keepFallback, ref string? fallback)
    {
        // Null or single-part input yields null before any merge is tried.
        if (parts is null || parts.Length <= 1) return null;
        if (separator is not null)
        {
            // When a separator is given and HolidayPendantMergedSplit returns parts, those are
            // joined directly, and the per-part flag checks below are skipped.
            var merged = HolidayPendantMergedSplit(parts, separator);
            if (merged is not null) return join(merged);
        }
        var tagged = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(parts, HolidayPendantPart));
        // From here on the logic matches ComposeFlowerFrogParts: every part must pass the second
        // flag, and a fully flagged join is returned. Otherwise the first join may be stored in
        // fallback.
        if (!System.Linq.Enumerable.All(tagged, i => i.Item2)) return null;
        var composed = join(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(tagged, i => i.Item1)));
        if (System.Linq.Enumerable.All(tagged, i => i.Item3)) return composed;
        if (keepFallback && fallback is null) fallback = composed;
        return null;
    }

    /// <summary>Whether one object is part of the current selection.</summary>
    private bool IsSelectedDesignItem(TorviNia.Core.Models.CadDesignItem item) => System.Linq.Enumerable.Contains(_selectedDesignItemIds, item.Id);
    /// <summary>An input equal to the shown value (within 1e-6) yields the actual value; any other input is taken as is.</summary>
    internal static double ResolveEditedValue(double input, double? shownValue, double actualValue)
        => shownValue is { } shown && Math.Abs(input - shown) <= 0.000001 ? actualValue : input;
    /// <summary>
    /// Only one null argument here, unlike the hand stamp and holiday pendant rebuilds.
    /// </summary>
    private System.Threading.Tasks.Task RequestKnobPullRebuild() => RebuildKnobPullAsync(null);
    private void DismissKnobPullDiscardDraft()
    {
        _kplFinishRequest++;
        var vm = _kplPanel; if (vm is not null) vm.ShowDiscardDraft = false;
    }
    private bool CanOutputKnobPull() => ActiveTemplateEdit?.CanOutput ?? true;
    private bool IsStaleKnobPullRequest(TemplateEditSession<CadPartSetTemplateInstance>? edit, TemplateSettingsViewModel? vm, long generation)
    { return edit != _kplEdit || vm != _kplPanel || generation != _kplQueueGeneration; }
    /// <summary>Splits text into sentences after ",", ";", "，", "；" and after " · " joins.</summary>
    internal static System.Collections.Generic.IEnumerable<string> SplitAdvisorySentences(string s)
    {
        // parts is the start index of the piece still being collected.
        int parts = 0;
        for (int i = 0; i < s.Length; i++)
        {
            bool mark = s[i] is ',' or ';' or '，' or '；';
            // A punctuation mark ends its piece just after itself. A " · " join ends it after all
            // three characters, so the separator stays with the preceding piece.
            int cut = mark ? i + 1 : string.CompareOrdinal(s, i, " · ", 0, 3) == 0 ? i + 3 : -1;
            if (cut < 0) continue;
            yield return s[parts..cut];
            // Setting i to cut - 1 lets the loop increment resume exactly at cut. For "a, b · c"
            // the pieces are "a,", " b · " and "c".
            parts = cut; i = cut - 1;
        }
        // Text after the last cut is yielded once. An empty string yields nothing, and a trailing
        // mark leaves no empty tail.
        if (parts < s.Length) yield return s[parts..];
    }
    internal static System.Numerics.Vector3 KnobPullWorldPoint(double x, double y, double z, System.Numerics.Matrix4x4 a)
        => System.Numerics.Vector3.Transform(new System.Numerics.Vector3((float)x, (float)y, (float)z), a);

    /// <summary>
    /// A conflict matches on equal tag when either side leaves the position null, or when both
    /// positions are equal.
    /// </summary>
    private static bool HasKnobPullConflict(System.Collections.Generic.IEnumerable<KnobPullConflict> tags, string tag, string? position = null)
    { return System.Linq.Enumerable.Any(tags, c => c.Tag == tag && (position is null || c.Position is null || c.Position == position)); }
    /// <summary>
    /// Rotates (r, s) by the angle whose cosine and sine are given. With ca = 0 and sa = 1, (1, 0)
    /// becomes (0, 1).
    /// </summary>
    static TorviNia.Core.Models.CadVector2 RotateKnobPullPoint(double r, double s, double ca, double sa) { return new CadVector2(ca * r - sa * s, sa * r + ca * s); }

    internal static string KnobPullActionId(string action) => action.Replace(':', '.').Replace('=', '.').Replace(';', '.');

    /// <summary>
    /// Formats one tool side as its localized part phrase plus the state text from
    /// KnobPullToolSideState.
    /// </summary>
    private string KnobPullToolSideText(KnobPullToolSide s)
        => CadTexts.Format("KnobPull.Tool.SideItem", new object[]
        {
            KnobPullArgumentText(KnobPullParameterResolver.Phrase(KnobPullParameterResolver.ToolPartKey(s.What), Array.Empty<object>())),
            KnobPullToolSideState(s)
        });

    /// <summary>
    /// Unlike the flower frog and holiday pendant buttons, this one is always styled "ghost",
    /// whatever the current progress.
    /// </summary>
    private DeskPlateAction KnobPullActionButton((string Id, int Step) action)
        => new(CadTexts.Format("KnobPull.Action.Label", new object[] { KnobPullActionName(action.Id), action.Step }),
            new RelayCommand(() => SetKnobPullProgress(action.Step)),
            "Design.KnobPull.Action." + action.Id, "ghost", "");

    private DeskPlateAction KnobPullSectionButton(KnobPullSectionPlane p)
    {
        var name = KnobPullSectionName(p);
        var command = new RelayCommand(() => SetKnobPullSection(p.Id, p.Position));
        var position = p.Position;
        // The automation id gains a ".position" suffix only for positioned planes. The button is
        // "soft" when it is the current section and either has no position or matches the current
        // side.
        return new DeskPlateAction(name, command, "Design.KnobPull.Section." + p.Id + (position is not null ? "." + position : ""),
            p.Id == _kplSection && (p.Position is null || p.Position == _kplSide) ? "soft" : "ghost", "");
    }

    /// <summary>
    /// Resolution depends on _lidTarget as well as the given values.
    /// </summary>
    private TemplateParameterResolution ResolveLiddedBoxParameters(System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> v)
        => LiddedBoxParameterResolver.Resolve(v, _lidTarget);

    private System.Threading.Tasks.Task RequestLiddedBoxRebuild()
        => RebuildLiddedBoxAsync(null);

    private void DismissLiddedBoxDiscardDraft()
    {
        _lidFinishRequest++;
        var vm = _lidPanel; if (vm is not null) vm.ShowDiscardDraft = false;
    }
    /// <summary>
    /// Without an active template edit, output is allowed.
    /// </summary>
    private bool CanOutputLiddedBox() => ActiveTemplateEdit?.CanOutput ?? true;

    private bool IsStaleLiddedBoxRequest(TemplateEditSession<CadPartSetTemplateInstance>? edit, TemplateSettingsViewModel? vm, long generation)
    { return edit != _lidEdit || vm != _lidPanel || generation != _lidQueueGeneration; }

    /// <summary>Lookup one JSON string property; "" when absent or not a string.</summary>
    private static string LiddedBoxJsonString(string name, JsonElement entry) => entry.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>Switch the lidded box panel to its box tab.</summary>
    private void SelectLiddedBoxTab()
    {
        // Enumerable.First throws if the panel has no tab with id "box". Nothing happens when no
        // panel is open.
        if (_lidPanel is { } vm) vm.SelectedTab = System.Linq.Enumerable.First(vm.Tabs, t => t.Id == "box");
    }

    /// <summary>Whether a document object is an auxiliary item of the lidded box being edited.</summary>
    private bool IsLiddedBoxAuxiliary(TorviNia.Core.Models.CadDesignItem i) => i.Auxiliary is { } a && a.SourceInstanceId == _lidEdit?.InstanceId;

    /// <summary>
    /// The chip is shown as selected when it matches the current coupon material. Clicking it
    /// stores that material and refreshes the panel.
    /// </summary>
    private DeskPlateChip LiddedBoxCouponMaterialChip(string material) => new(CadTexts["LiddedBox.Panel.Coupon.Material." + material], "", "Design.LiddedBox.Coupon.Material." + material,
        new RelayCommand(() => { _lidCouponMaterial = material; RefreshLiddedBoxPanel(); }), _lidCouponMaterial == material);
    private System.Threading.Tasks.Task RequestLightHookRebuild()
        => RebuildLightHookAsync(null);

    private void DismissLightHookDiscardDraft()
    {
        // Same order as the other dismiss helpers: the counter is bumped first, then the prompt is
        // hidden on the panel if one is open.
        _lhkFinishRequest++;
        var vm = _lhkPanel; if (vm is not null) vm.ShowDiscardDraft = false;
    }
    private bool CanOutputLightHook() => ActiveTemplateEdit?.CanOutput ?? true;
    private bool IsStaleLightHookRequest(TemplateEditSession<CadPartSetTemplateInstance>? edit, TemplateSettingsViewModel? vm, long generation)
    { return edit != _lhkEdit || vm != _lhkPanel || generation != _lhkQueueGeneration; }
    internal static System.Numerics.Vector3 LightHookWorldPoint(double x, double y, double z, System.Numerics.Matrix4x4 a)
        => System.Numerics.Vector3.Transform(new System.Numerics.Vector3((float)x, (float)y, (float)z), a);

    /// <summary>Shift every point of one outline by <paramref name="sy"/> in y and <paramref name="sz"/> in z.</summary>
    internal static TorviNia.Core.Models.CadVector3[] ShiftOutline(TorviNia.Core.Models.CadVector3[] points, double sy, double sz)
        => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(points, p => new CadVector3(p.X, p.Y + sy, p.Z + sz)));
}
