/*
 * Adds helpers to the CAD editor view model that other members call before acting. Selection
 * predicates check whether a JSON B-rep node's id matches SelectedBrepNode and, where needed, its
 * kind and version. Staleness gates compare a generation, edit session and panel captured when
 * work started with the current fields, so late results are dropped. Supersede methods bump a
 * finish-request counter and hide the panel's discard-draft option. The rest are culture-aware
 * number formatters, localized text builders, and point generators for rings, circles and box
 * outlines.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Geometry;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Id of the object whose B-rep is being edited; while null, IsEditedBrepSource matches no
    /// source.
    /// </summary>
    private Guid? _brepObjectId;
    /// <summary>
    /// Generation that IsEdgeBatchCurrent and IsSurfaceDiagnosticCurrent compare with the value a
    /// request captured; a result produced under any other value is rejected.
    /// </summary>
    private long _brepInputGeneration;
    /// <summary>
    /// Second counter checked only by IsSurfaceDiagnosticCurrent, so a diagnostic result must match
    /// both counters.
    /// </summary>
    private long _brepSurfaceDiagnosticGeneration;
    /// <summary>
    /// Bumped by SupersedeBushingFinish, so any copy taken before the bump no longer equals it.
    /// </summary>
    private long _bshFinishRequest;
    private long _clipQueueGeneration;
    private long _clipFinishRequest;
    /// <summary>
    /// Flipped by ToggleCableOrganizerTranslucent, which passes its negation to
    /// SetCableOrganizerTranslucent.
    /// </summary>
    private bool _clipTranslucent;
    private long _windFinishRequest;
    /// <summary>
    /// Compared by reference in IsCookieCutterRequestStale; when set, SupersedeCookieCutterFinish
    /// hides its discard-draft option.
    /// </summary>
    private TemplateSettingsViewModel? _ccsPanel;
    private long _ccsQueueGeneration;
    private long _ccsFinishRequest;

    private bool IsSourceSelected(CadBrepObjectSource source)
        => _session.Document.SelectedObjectIds.Contains(source.ObjectId);

    /// <summary>
    /// Both id and kind must match. A null node fails even when nothing is selected and both ids
    /// read as null, because its kind reads as null.
    /// </summary>
    private bool IsSelectedNodeOfKind(JsonNode? n, string kind)
        => n?["id"]?.GetValue<string>() == SelectedBrepNode?.Value && n?["kind"]?.GetValue<string>() == kind;

    private bool IsSelectedExtendFaceNode(JsonNode? n) => IsSelectedNodeOfKind(n, "extendFace");

    private bool IsSelectedFillBoundaryNode(JsonNode? n) => IsSelectedNodeOfKind(n, "fillBoundary");

    /// <summary>
    /// The version must read as integer 2, so a node with no version field fails.
    /// </summary>
    private bool IsSelectedFillBoundaryV2Node(JsonNode? n)
        => IsSelectedNodeOfKind(n, "fillBoundary") && n?["version"]?.GetValue<int>() == 2;

    private bool IsSelectedIntersectOrSplitNode(JsonNode? n)
    {
        // If the ids differ, the kind is never read.
        if (n?["id"]?.GetValue<string>() != SelectedBrepNode?.Value) return false;
        var kind = n?["kind"]?.GetValue<string>();
        return kind == "intersectFaces" || kind == "splitFace";
    }

    private bool IsSelectedTrimFaceNode(JsonNode? n) => IsSelectedNodeOfKind(n, "trimFace");

    /// <summary>
    /// Drops trailing zeros and rounds to four places in the current culture, e.g. 2.50 gives "2.5"
    /// and 1.23456 gives "1.2346".
    /// </summary>
    internal static string FormatDecimal4(double v)
        => v.ToString("0.####", CultureInfo.CurrentCulture);

    private bool IsSelectedArcRectSweepV2Node(JsonNode? n)
        => IsSelectedNodeOfKind(n, "arcRectSweep") && n?["version"]?.GetValue<int>() == 2;

    private string MaxContinuityText(IEnumerable<CadSurfaceContinuitySample> samples, Func<CadSurfaceContinuitySample, double?> read)
    {
        // DefaultIfEmpty supplies NaN when no sample yields a value, so the finiteness check below
        // turns an empty set into a dash, as it does an infinite maximum.
        var max = samples.Select(read).Where(v => v.HasValue).Select(v => v!.Value).DefaultIfEmpty(double.NaN).Max();
        if (!double.IsFinite(max)) return "—";
        return max.ToString("0.######", CultureInfo.CurrentCulture);
    }

    internal static string FormatDecimal6(double value)
        => value.ToString("0.######", CultureInfo.CurrentCulture);

    /// <summary>
    /// An edge batch result applies only if the editor is still open, the input generation and
    /// source fingerprint are unchanged, and the selected edge keys match in the same order. With
    /// keys ["a","b"] against a selection of ["b","a"], the result is rejected.
    /// </summary>
    private bool IsEdgeBatchCurrent(long generation, CadBrepObjectSource source, IEnumerable<string> keys)
    {
        if (!IsBrepEditorOpen || generation != _brepInputGeneration) return false;
        if (CurrentBrepSource?.SourceFingerprint != source.SourceFingerprint) return false;
        return keys.SequenceEqual(BrepEdges.Where(e => e.IsSelected).Select(e => e.Edge.Key));
    }

    /// <summary>
    /// Compares the id only. The kind is not checked, and the id property must be present.
    /// </summary>
    private bool IsSelectedNodeObject(JsonObject n)
        => n["id"]!.GetValue<string>() == SelectedBrepNode?.Value;

    private bool IsEditedBrepSource(CadBrepObjectSource source)
        => _brepObjectId.HasValue && source.ObjectId == _brepObjectId.GetValueOrDefault();

    /// <summary>
    /// Eight significant digits, e.g. 1/3 gives "0.33333333".
    /// </summary>
    internal static string FormatG8(double value)
        => value.ToString("G8", CultureInfo.CurrentCulture);

    private bool IsSelectedRoundNode(JsonNode? n)
    {
        if (n?["id"]?.GetValue<string>() != SelectedBrepNode?.Value) return false;
        var kind = n?["kind"]?.GetValue<string>();
        return kind == "faceFillet" || kind == "fullRound" || kind == "cornerSetback";
    }

    private bool IsSelectedControlledFilletNode(JsonObject n)
        => n["id"]?.GetValue<string>() == SelectedBrepNode?.Value && n["kind"]?.GetValue<string>() == "controlledFillet";

    /// <summary>
    /// Builds an order-independent signature from an array of references: each entry becomes
    /// "instance/role", the entries are sorted ordinally and joined with "|". Entries b/x and a/y
    /// give "a/y|b/x" in either input order.
    /// </summary>
    internal static string ReferenceSignature(JsonNode reference)
        => string.Join("|", reference.AsArray()
            .Select(x => x!["instance"]!.GetValue<string>() + "/" + x["role"]!.GetValue<string>())
            .Order(StringComparer.Ordinal));

    private bool IsSelectedBrepNode(CadBrepNode n) => n.Id == SelectedBrepNode?.Value;

    /// <summary>
    /// Id, kind and version must all be present here, unlike the null-tolerant JsonNode variants.
    /// </summary>
    private bool IsSelectedGuidedSketchLoftV2Node(JsonObject n)
        => n["id"]!.GetValue<string>() == SelectedBrepNode?.Value
           && n["kind"]!.GetValue<string>() == "guidedSketchLoft"
           && n["version"]!.GetValue<int>() == 2;

    private bool IsSelectedSketchLoftNode(JsonObject n)
        => n["id"]!.GetValue<string>() == SelectedBrepNode?.Value && n["kind"]!.GetValue<string>() == "sketchLoft";

    private bool IsSelectedPathRectSweepNode(JsonNode? n) => IsSelectedNodeOfKind(n, "pathRectSweep");

    private bool IsSelectedCutPatternNode(JsonObject n)
        => n["id"]?.GetValue<string>() == SelectedBrepNode?.Value && n["kind"]?.GetValue<string>() == "cutPattern";

    private bool IsSelectedProjectTrimNode(JsonObject n)
        => n["id"]?.GetValue<string>() == SelectedBrepNode?.Value && n["kind"]?.GetValue<string>() == "projectTrim";

    private bool IsSelectedSketchCornerNode(JsonNode? n)
    {
        if (n?["id"]?.GetValue<string>() != SelectedBrepNode?.Value) return false;
        var kind = n?["kind"]?.GetValue<string>();
        return kind == "sketchFillet" || kind == "sketchChamfer";
    }

    private bool IsSelectedNodeEntry(JsonObject n)
        => n["id"]!.GetValue<string>() == SelectedBrepNode?.Value;

    internal static string FormatG6(double v)
        => v.ToString("G6", CultureInfo.CurrentCulture);

    /// <summary>
    /// Like IsEdgeBatchCurrent, but both generation counters must match and the selected diagnostic
    /// face must equal the face the request was made for.
    /// </summary>
    private bool IsSurfaceDiagnosticCurrent(long generation, long diagnosticGeneration, CadBrepObjectSource source, NativeChoice<DesktopCadBrepFaceReference>? face)
    {
        if (!IsBrepEditorOpen || generation != _brepInputGeneration || diagnosticGeneration != _brepSurfaceDiagnosticGeneration) return false;
        if (CurrentBrepSource?.SourceFingerprint != source.SourceFingerprint) return false;
        return SelectedBrepDiagnosticFace == face;
    }

    private bool HasNoBrepSource(Guid id)
    {
        var brep = _session.Document.Brep;
        // A document with no B-rep counts as having no source for any id.
        if (brep is null) return true;
        return !brep.Sources.Any(s => s.ObjectId == id);
    }

    /// <summary>
    /// Null gives an empty string; otherwise at most two decimals, e.g. 3.14159 gives "3.14".
    /// </summary>
    internal static string FormatNodeNumber(JsonNode? value)
        => value != null ? value.GetValue<double>().ToString("0.##", CultureInfo.CurrentCulture) : "";

    private bool IsSelectedVariableFilletNode(JsonObject n)
        => n["id"]?.GetValue<string>() == SelectedBrepNode?.Value && n["kind"]?.GetValue<string>() == "variableFillet";

    private Task RebuildBushingNowAsync() => RebuildBushingAsync(null, null);

    /// <summary>
    /// The counter is bumped before the panel is touched, and the panel step is skipped when no
    /// bushing panel exists.
    /// </summary>
    private void SupersedeBushingFinish()
    {
        _bshFinishRequest++;
        if (_bshPanel is { } panel) panel.ShowDiscardDraft = false;
    }

    /// <summary>
    /// With no active template edit, output is allowed.
    /// </summary>
    private bool CanOutputBushing() => ActiveTemplateEdit?.CanOutput ?? true;

    /// <summary>
    /// Stale if the edit or panel object was replaced, compared by reference, or the queue
    /// generation moved on since the request captured it.
    /// </summary>
    private bool IsBushingRequestStale(TemplateEditSession<CadPartSetTemplateInstance>? edit, TemplateSettingsViewModel? panel, long generation)
        => !ReferenceEquals(edit, _bshEdit) || !ReferenceEquals(panel, _bshPanel) || generation != _bshQueueGeneration;

    /// <summary>
    /// With no bushing edit, the current result is never usable.
    /// </summary>
    private bool CanUseBushingResult() => _bshEdit?.CanUseCurrentResult ?? false;

    /// <summary>
    /// Each of 32 points is offset by half a step, so i = 0 sits at π/32 (5.625°), not on the x
    /// axis. Coordinates are cast to single precision.
    /// </summary>
    internal static System.Numerics.Vector3 RingPoint(double r, double z, int i)
        => new((float)(r * Math.Cos(2 * Math.PI * (i + 0.5) / 32d)), (float)(r * Math.Sin(2 * Math.PI * (i + 0.5) / 32d)), (float)z);

    /// <summary>
    /// Exactly 32 points; the first is not repeated at the end.
    /// </summary>
    internal static System.Numerics.Vector3[] RingPoints(double r, double z)
        => Enumerable.Range(0, 32).Select(i => RingPoint(r, z, i)).ToArray();

    internal static string WallMinimumText(BushingChain chain)
    {
        var wall = BushingMechanics.WallMin(chain);
        // A missing wall result or a non-finite thickness shows a dash instead of a number.
        if (wall is null || !double.IsFinite(wall.W)) return "—";
        return BushingParameterResolver.R(wall.W, 3);
    }

    /// <summary>
    /// 96 vertices starting at angle 0, without a closing duplicate, each built through StcV.
    /// </summary>
    internal static System.Numerics.Vector2[] CirclePolygon(double radius)
        => Enumerable.Range(0, 96)
            .Select(i => StcV(radius * Math.Cos(2 * Math.PI * i / 96d), radius * Math.Sin(2 * Math.PI * i / 96d)))
            .ToArray();

    private TemplateParameterResolution ResolveCableOrganizer(IReadOnlyDictionary<string, TemplateParameterValue> v)
        => CableOrganizerParameterResolver.Resolve(v, _clipSlot);

    private Task RebuildCableOrganizerNowAsync() => RebuildCableOrganizerAsync(null);

    private void SupersedeCableOrganizerFinish()
    {
        _clipFinishRequest++;
        if (_clipPanel is { } panel) panel.ShowDiscardDraft = false;
    }

    /// <summary>
    /// Null when no count is pending; otherwise the localized status includes the reason.
    /// </summary>
    private string? CableOrganizerCountStatus()
        => CableOrganizerCountPending ? CadTexts.Format("CableOrganizer.Host.CountStatus", CableOrganizerCountReason()) : null;

    private bool CanOutputCableOrganizer() => ActiveTemplateEdit?.CanOutput ?? true;

    private bool IsCableOrganizerRequestStale(TemplateEditSession<CadPartSetTemplateInstance>? edit, TemplateSettingsViewModel? panel, long generation)
        => !ReferenceEquals(edit, _clipEdit) || !ReferenceEquals(panel, _clipPanel) || generation != _clipQueueGeneration;

    /// <summary>
    /// i runs from 0 to 32, so the 33rd point lands at angle 2π and repeats the first, closing the
    /// loop. The circle lies in the XZ plane at constant y.
    /// </summary>
    internal static IEnumerable<(double, double, double)> CircleXz(double x, double y, double z, double r)
        => Enumerable.Range(0, 33).Select(i => (x + r * Math.Cos(2 * Math.PI * i / 32d), y, z + r * Math.Sin(2 * Math.PI * i / 32d)));

    /// <summary>
    /// Same closed 33-point loop, in the XY plane at constant z.
    /// </summary>
    internal static IEnumerable<(double, double, double)> CircleXy(double x, double y, double z, double r)
        => Enumerable.Range(0, 33).Select(i => (x + r * Math.Cos(2 * Math.PI * i / 32d), y + r * Math.Sin(2 * Math.PI * i / 32d), z));

    internal static string ClipValueText(double v) => ClipMm(v);

    /// <summary>
    /// Turns a zero-based index into a one-based label with invariant digits, e.g. 0 gives "C1".
    /// </summary>
    internal static string ClipColumnLabel(int index)
        => "C" + (index + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Each change becomes a localized "field from → to" entry, and the entries are joined with the
    /// localized list separator.
    /// </summary>
    private string ClipChangesText(IReadOnlyList<CableOrganizerValueChange> list)
        => string.Join(CadTexts["Template.Host.ListSeparator"], list.Select(c =>
            CadTexts.Format("CableOrganizer.DMode.Change", ClipFieldName(c.Field), ClipValueText(c.From), ClipValueText(c.To))));

    private DeskPlateChip ClipViewChip(string mode)
    {
        var label = CadTexts["CableOrganizer.View." + mode];
        // An unknown mode falls back to the Assembled icon, but the label key is still built from
        // the raw mode.
        var icon = mode switch
        {
            "insert" => "Insert",
            "section" => "Section",
            "print" => "Print",
            _ => "Assembled",
        };
        // The chip is marked active when its mode equals the current view mode.
        return new DeskPlateChip(label, "", "Viewport.ObserveMode." + icon,
            new RelayCommand(() => SetCableOrganizerViewMode(mode)), mode == _clipViewMode);
    }

    /// <summary>
    /// Active only while in insert mode with this exact progress step. The percent text uses
    /// current-culture digits.
    /// </summary>
    private DeskPlateChip ClipInsertChip(int step)
        => new(step.ToString() + "%", "", "Design.CableOrganizer.View.Insert." + step.ToString(),
            new RelayCommand(() => SetCableOrganizerInsertProgress(step)),
            _clipViewMode == "insert" && _clipInsertProgress == step);

    private void ToggleCableOrganizerTranslucent() => SetCableOrganizerTranslucent(!_clipTranslucent);

    private bool IsCurrentSlotRoute(CableOrganizerRoute r) => r.Slot == _clipSlot;

    /// <summary>
    /// Uses the quick resolver with the current winder end.
    /// </summary>
    private TemplateParameterResolution ResolveCableWinder(IReadOnlyDictionary<string, TemplateParameterValue> v)
        => CableWinderParameterResolver.ResolveQuick(v, _windEnd);

    private Task RebuildCableWinderNowAsync() => RebuildCableWinderAsync(null);

    private void SupersedeCableWinderFinish()
    {
        _windFinishRequest++;
        if (_windPanel is { } panel) panel.ShowDiscardDraft = false;
    }

    private bool CanOutputCableWinder() => ActiveTemplateEdit?.CanOutput ?? true;

    private bool IsCableWinderRequestStale(TemplateEditSession<CadPartSetTemplateInstance>? edit, TemplateSettingsViewModel? panel, long generation)
        => !ReferenceEquals(edit, _windEdit) || !ReferenceEquals(panel, _windPanel) || generation != _windQueueGeneration;

    /// <summary>
    /// Maps ':', '=' and ';' to '.', e.g. "a:b=c;d" gives "a.b.c.d".
    /// </summary>
    internal static string ActionKey(string action)
        => action.Replace(':', '.').Replace('=', '.').Replace(';', '.');

    private static string WinderLengthText(double mm, string unit) => CableWinderLength(mm, unit);

    private string StyleChangeSiteText(string end, (string, double?) site)
    {
        // The angle variant is chosen only when an angle is present; otherwise 0 is still passed
        // as the numeric argument.
        var key = site.Item2.HasValue ? "CableWinder.StyleChange.SiteAngle" : "CableWinder.StyleChange.Site";
        return CadTexts.Format(key, end, UiTexts["CableWinder.Arg.site." + site.Item1], WindNumber(ValueOrZero(site.Item2), 0));
    }

    internal static double ValueOrZero(double? value) => value.GetValueOrDefault();

    private string StyleChangeLengthText(double? length, string unit)
        => length.HasValue ? CableWinderLength(length.GetValueOrDefault(), unit) : CadTexts["CableWinder.StyleChange.Unknown"];

    /// <summary>
    /// Null shows a dash instead of zero.
    /// </summary>
    internal static string CountText(int? count)
        => count.HasValue ? count.GetValueOrDefault().ToString(CultureInfo.CurrentCulture) : "—";

    private Task RebuildCookieCutterNowAsync() => RebuildCookieCutterAsync(null, null);

    private void SupersedeCookieCutterFinish()
    {
        _ccsFinishRequest++;
        if (_ccsPanel is { } panel) panel.ShowDiscardDraft = false;
    }

    /// <summary>
    /// Unlike the other templates, output is also blocked while a cookie-cutter output is pending.
    /// </summary>
    private bool CanOutputCookieCutter() => (ActiveTemplateEdit?.CanOutput ?? true) && !CookieCutterOutputPending;

    private string OutputFingerprintPrefix(string role)
    {
        // Every step is null-tolerant: no edit, no committed state, no output for the role or no
        // fingerprint all give null.
        var fingerprint = _ccsEdit?.Committed?.Output(role)?.GeometryFingerprint;
        // Fingerprints shorter than 16 characters give an empty prefix rather than a partial one.
        if (fingerprint == null || fingerprint.Length < 16) return "";
        return fingerprint.Substring(0, 16);
    }

    /// <summary>
    /// For key "outer" it yields ";outer=" plus the first 8 hex digits of the id in "N" format (no
    /// hyphens), then ";outerfp=" plus the 16-character fingerprint prefix, which may be empty.
    /// </summary>
    private string OutputStamp(KeyValuePair<string, Guid> p)
        => ";" + p.Key + "=" + p.Value.ToString("N").Substring(0, 8) + ";" + p.Key + "fp=" + OutputFingerprintPrefix(p.Key);

    private bool IsCookieCutterRequestStale(TemplateEditSession<CadPartSetTemplateInstance>? edit, TemplateSettingsViewModel? panel, long generation)
        => !ReferenceEquals(edit, _ccsEdit) || !ReferenceEquals(panel, _ccsPanel) || generation != _ccsQueueGeneration;

    private bool IsCookie2DOpen()
    {
        // The field is read once into a local, so the null check and the Cookie2DBelongs call see
        // the same session.
        var session = _cc2d;
        return session != null && Cookie2DBelongs(session);
    }

    private string Cookie2DImportBusyNote() => CadTexts["Design.CookieCutter.2D.Note.ImportBusy"];

    private string Cookie2DNeedsS02Note() => CadTexts["Design.CookieCutter.2D.Note.NeedsS02"];

    private string Cookie2DUnreadableNote() => CadTexts["Design.CookieCutter.2D.Note.Unreadable"];

    /// <summary>
    /// Yields six items: the bottom and top rectangles flagged true, then four vertical edges
    /// flagged false. Only the bottom rectangle carries the label, and every item carries the tone.
    /// </summary>
    internal static IEnumerable<(CadVector3[], bool, string?, string)> BoxOutline(double x0, double x1, double y0, double y1, double z0, double z1, string label, string tone)
    {
        yield return (new[] { new CadVector3(x0, y0, z0), new CadVector3(x1, y0, z0), new CadVector3(x1, y1, z0), new CadVector3(x0, y1, z0) }, true, label, tone);
        yield return (new[] { new CadVector3(x0, y0, z1), new CadVector3(x1, y0, z1), new CadVector3(x1, y1, z1), new CadVector3(x0, y1, z1) }, true, null, tone);
        foreach (var (x, y) in new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) })
            yield return (new[] { new CadVector3(x, y, z0), new CadVector3(x, y, z1) }, false, null, tone);
    }

    private static string EntryString(JsonElement entry, string name)
    {
        // A missing property or a non-string value gives an empty string rather than null.
        if (!entry.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return "";
        return v.GetString() ?? "";
    }

    private static int? EntryInt(JsonElement entry, string name, int min)
    {
        // Null for a missing property, a non-number, a number that doesn't fit Int32 (such as 2.5)
        // or a value below min.
        if (!entry.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var n) || n < min) return null;
        return n;
    }

    /// <summary>
    /// Matches by ordinal prefix on five two-character prefixes, or by exact equality with "mt".
    /// </summary>
    internal static bool IsShapeKey(string k)
        => k.StartsWith("o.", StringComparison.Ordinal) || k.StartsWith("i.", StringComparison.Ordinal)
           || k.StartsWith("t.", StringComparison.Ordinal) || k.StartsWith("c.", StringComparison.Ordinal)
           || k.StartsWith("k.", StringComparison.Ordinal) || k == "mt";

    /// <summary>
    /// Null shows a dash; otherwise the value is formatted as a volume.
    /// </summary>
    internal static string VolumeText(double? v) => v.HasValue ? CcsMm3(v.GetValueOrDefault()) : "—";

    private Task PickOuterLibraryAsync() => PickCookieCutterLibraryAsync("outer", null);

    private Task PickSetLibraryAsync() => PickCookieCutterLibraryAsync("set", null);

    private void ImportOuterSvg() => ImportCookieCutterSvg("outer");

    private void OpenOuter2D() => OpenCookieCutter2D("outer");

    /// <summary>
    /// Same set picker as PickSetLibraryAsync, but it passes "S02" where that passes null.
    /// </summary>
    private Task PickS02SetLibraryAsync() => PickCookieCutterLibraryAsync("set", "S02");

    private void OpenInner2D() => OpenCookieCutter2D("inner");

    private void ImportInnerSvg() => ImportCookieCutterSvg("inner");

    private void ChooseS02Structure() => SetCookieCutterStructureChoice("S02");

    private void ShowImprintView() => SetCookieCutterViewMode("imprint");

    private void ShowFaceView() => SetCookieCutterViewMode("face");
}
