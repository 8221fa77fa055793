/*
 * Holds per-template helpers for a partial CAD editor view model: staleness checks, output gates,
 * abandon steps, JSON entry readers, undo-key cleaners, chart transforms and small geometry
 * builders. Each template keeps a queue generation and a finish-request counter, and most have an
 * edit session and panel held in fields. A stale check compares a captured edit, panel and
 * generation against those fields. An abandon step increments the finish counter and hides the
 * panel's discard-draft prompt. The nested session class caches a crop key that is recomputed only
 * after its item list is replaced.
 */
using System.Numerics;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.Stencil;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// These counters come in pairs per template; the box template has only a finish counter, and
    /// the label template has neither. Incrementing a counter makes it differ from any value read
    /// before the increment, which is what the generation comparisons in the stale checks rely on.
    /// </summary>
    private long _shwQueueGeneration;
    private long _shwFinishRequest;
    private long _sdhQueueGeneration;
    private long _sdhFinishRequest;
    private long _sclQueueGeneration;
    private long _sclFinishRequest;
    private long _srkQueueGeneration;
    private long _srkFinishRequest;
    private long _stcQueueGeneration;
    private long _stcFinishRequest;
    private long _boxFinishRequest;
    /// <summary>
    /// The label stale check compares its captured session against this field by reference.
    /// </summary>
    private TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? _labelEdit;
    private long _tbrFinishRequest;
    private long _tcapFinishRequest;

    /// <summary>
    /// Returns "" when the property is missing or is not a JSON string, so {"name": 5} yields "". A
    /// null from GetString also becomes "", so callers never receive null.
    /// </summary>
    private static string PlateEntryString(string name, JsonElement entry)
    {
        if (!entry.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
        {
            return "";
        }
        return v.GetString() ?? "";
    }

    /// <summary>
    /// Returns null unless the property is a JSON number that fits Int32 and is at least min. For
    /// example, 2.5 fails TryGetInt32, and 0 with min 1 fails the range test.
    /// </summary>
    private static int? PlateEntryInt(string name, int min, JsonElement entry)
    {
        if (!entry.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number
            || !v.TryGetInt32(out var i) || i < min)
        {
            return null;
        }
        return i;
    }

    /// <summary>
    /// Replaces ':', '=' and ';' with '.', so "w=3;h:2" becomes "w.3.h.2".
    /// </summary>
    internal static string PlateUndoKey(string action)
    {
        return action.Replace(':', '.').Replace('=', '.').Replace(';', '.');
    }

    /// <summary>
    /// Subtracts the ring offset by -line from the ring itself and appends the resulting polygons
    /// to marks. Existing entries in marks are kept, so repeated calls accumulate marks.
    /// </summary>
    private static void AddPlateLandMarks(IReadOnlyList<(double x, double y)> ring, List<Vector2[]> marks, double line)
    {
        var pts = PlRing(ring);
        marks.AddRange(NameplatePlanarGeometry.Difference([pts], NameplatePlanarGeometry.Offset([pts], -line)));
    }

    private Task RebuildShimWedge()
    {
        return RebuildShimWedgeAsync();
    }
    /// <summary>
    /// The counter is incremented before the prompt is hidden, and it is incremented even when no
    /// panel is open.
    /// </summary>
    private void AbandonShimWedgeFinish()
    {
        _shwFinishRequest++;
        if (_shwPanel is { } s)
        {
            s.ShowDiscardDraft = false;
        }
    }
    /// <summary>
    /// With no active edit session, output is allowed.
    /// </summary>
    private bool CanOutputShimWedge()
    {
        return ActiveTemplateEdit?.CanOutput ?? true;
    }
    /// <summary>
    /// Objects are compared by reference, so a new session or panel counts as stale even if it
    /// holds equal data. Null compared with null is not stale.
    /// </summary>
    private bool IsShimWedgeEditStale(
        TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? edit,
        TemplateSettingsViewModel? vm, long generation)
    {
        return !ReferenceEquals(edit, _shwEdit) || !ReferenceEquals(vm, _shwPanel) || generation != _shwQueueGeneration;
    }

    // Splits after ',' ';' '，' '；' and after " · "; "。" is never a cut.
    internal static IEnumerable<string> ShimWedgeClauses(string s)
    {
        var start = 0;
        // Trace for "a, b · c": the comma gives "a,", the " · " at index 4 gives " b · ", and the
        // tail gives "c". Each piece keeps its separator, and an empty string yields nothing.
        for (var i = 0; i < s.Length; i++)
        {
            var cut = s[i] is ',' or ';' or '，' or '；'
                ? i + 1
                : string.CompareOrdinal(s, i, " · ", 0, 3) == 0 ? i + 3 : -1;
            if (cut < 0)
            {
                continue;
            }
            yield return s[start..cut];
            start = cut;
            // Setting i to cut - 1 lets the loop increment resume scanning exactly at cut, so the
            // three characters of " · " are not rescanned.
            i = cut - 1;
        }
        // A string ending in a separator produces no empty trailing piece.
        if (start < s.Length)
        {
            yield return s[start..];
        }
    }

    /// <summary>
    /// Inputs are narrowed to float before the transform, and Vector3.Transform applies m as a
    /// point, translation included.
    /// </summary>
    internal static Vector3 ShimWedgeToChart(double x, double y, double z, Matrix4x4 m)
    {
        return Vector3.Transform(new Vector3((float)x, (float)y, (float)z), m);
    }
    /// <summary>
    /// Follows the same missing-or-not-a-string rule as the plate reader and returns "".
    /// </summary>
    private static string SoapDishEntryString(string name, JsonElement entry)
    {
        if (!entry.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
        {
            return "";
        }
        return v.GetString() ?? "";
    }

    /// <summary>
    /// Follows the same rules as the plate integer reader: the value must be a number that fits
    /// Int32 and is at least min.
    /// </summary>
    private static int? SoapDishEntryInt(string name, int min, JsonElement entry)
    {
        if (!entry.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number
            || !v.TryGetInt32(out var i) || i < min)
        {
            return null;
        }
        return i;
    }

    private Task RebuildSoapDish()
    {
        return RebuildSoapDishAsync();
    }
    private void AbandonSoapDishFinish()
    {
        _sdhFinishRequest++;
        if (_sdhPanel is { } s)
        {
            s.ShowDiscardDraft = false;
        }
    }
    private bool CanOutputSoapDish()
    {
        return ActiveTemplateEdit?.CanOutput ?? true;
    }
    /// <summary>
    /// Maps each role to its display name and joins the names with the localized separator. An
    /// empty list gives "".
    /// </summary>
    private string SoapDishRoleNames(IReadOnlyList<string> roles)
    {
        return string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], roles.Select(SoapDishRoleName));
    }
    private bool IsSoapDishEditStale(
        TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? edit,
        TemplateSettingsViewModel? vm, long generation)
    {
        return !ReferenceEquals(edit, _sdhEdit) || !ReferenceEquals(vm, _sdhPanel) || generation != _sdhQueueGeneration;
    }

    internal static Vector3 SoapDishToChart(CadVector3 use, Matrix4x4 m)
    {
        return Vector3.Transform(new Vector3((float)use.X, (float)use.Y, (float)use.Z), m);
    }
    /// <summary>
    /// Corners go (u0,c0), (u1,c0), (u1,c1), (u0,c1) at height z. The order is counter-clockwise
    /// when u0 &lt; u1 and c0 &lt; c1.
    /// </summary>
    private static CadVector3[] SoapDishFaceQuad(double z, double u0, double u1, double c0, double c1)
    {
        return [
            new CadVector3(u0, c0, z), new CadVector3(u1, c0, z),
            new CadVector3(u1, c1, z), new CadVector3(u0, c1, z)];
    }

    internal static string SoapDishUndoKey(string action)
    {
        return action.Replace(':', '.').Replace('=', '.').Replace(';', '.');
    }

    /// <summary>
    /// The index appears in both the formatted text and the notice key, so each cut index gets its
    /// own key, for example "Design.SoapDish.Grid.Cut.2".
    /// </summary>
    private DeskPlateNotice SoapDishGridCutNotice(int i)
    {
        return new DeskPlateNotice(PpNoticeKind.Danger, CadTexts.Format("SoapDish.Grid.Cut", i),
            $"Design.SoapDish.Grid.Cut.{i}");
    }
    private Task RebuildSplitCollar()
    {
        return RebuildSplitCollarAsync();
    }
    private void AbandonSplitCollarFinish()
    {
        _sclFinishRequest++;
        if (_sclPanel is { } s)
        {
            s.ShowDiscardDraft = false;
        }
    }
    private bool CanOutputSplitCollar()
    {
        return ActiveTemplateEdit?.CanOutput ?? true;
    }
    private bool IsSplitCollarEditStale(
        TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? edit,
        TemplateSettingsViewModel? vm, long generation)
    {
        return !ReferenceEquals(edit, _sclEdit) || !ReferenceEquals(vm, _sclPanel) || generation != _sclQueueGeneration;
    }
    /// <summary>
    /// Returns false when there is no split collar session.
    /// </summary>
    private bool CanUseSplitCollarResult()
    {
        return _sclEdit?.CanUseCurrentResult ?? false;
    }
    /// <summary>
    /// All on an empty array is true, so calling with no values passes. Any NaN or infinity fails.
    /// </summary>
    internal static bool AllFinite(params double[] values)
    {
        return values.All(double.IsFinite);
    }

    /// <summary>
    /// The small margin above 100 keeps values that exceed 100 only by rounding, such as
    /// 100.0000000001, from counting. An empty list gives false.
    /// </summary>
    internal static bool AnyAboveHundred(IReadOnlyList<double> s)
    {
        return s.Any(v => v > 100.000000001);
    }

    internal static Vector3 ToVector3(double x, double y, double z)
    {
        return new Vector3((float)x, (float)y, (float)z);
    }
    /// <summary>
    /// Builds the lock member text from the role's display name and the short form of the id.
    /// </summary>
    internal static string SplitCollarLockMember(string role, Guid id)
    {
        return SclF(
            "Design.SplitCollar.Lock.Member",
            SplitCollarRoleName(role),
            TorviNia.Core.Templates.SplitCollarParameterResolver.ShortId(id));
    }

    /// <summary>
    /// Uses the shared delta-view picker with "dia"; the radius variant below passes "rad".
    /// </summary>
    private void PickSplitCollarDiameterView()
    {
        PickSplitCollarDeltaView("dia");
    }

    private void PickSplitCollarRadiusView()
    {
        PickSplitCollarDeltaView("rad");
    }

    private Task RebuildSpongeRack()
    {
        return RebuildSpongeRackAsync();
    }
    private void AbandonSpongeRackFinish()
    {
        _srkFinishRequest++;
        if (_srkPanel is { } s)
        {
            s.ShowDiscardDraft = false;
        }
    }
    private bool CanOutputSpongeRack()
    {
        return ActiveTemplateEdit?.CanOutput ?? true;
    }
    private bool IsSpongeRackEditStale(
        TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? edit,
        TemplateSettingsViewModel? vm, long generation)
    {
        return !ReferenceEquals(edit, _srkEdit) || !ReferenceEquals(vm, _srkPanel) || generation != _srkQueueGeneration;
    }
    internal static Vector3 SpongeRackToChart(double x, double y, double z, Matrix4x4 m)
    {
        return Vector3.Transform(new Vector3((float)x, (float)y, (float)z), m);
    }
    /// <summary>
    /// Returns face minus d, so face 10 and d 2.5 give 7.5. The result is negative when d exceeds
    /// face.
    /// </summary>
    private static double DripOffset(double d, double face)
    {
        return face - d;
    }
    internal static string SpongeRackUndoKey(string action)
    {
        return action.Replace(':', '.').Replace('=', '.').Replace(';', '.');
    }

    // Screen-plane cross product; + = counter-clockwise from +X to +Y.
    internal static double Cross((double x, double y) o, (double x, double y) a, (double x, double y) b)
    {
        // Example: o=(0,0), a=(1,0), b=(0,1) gives 1·1 − 0·0 = 1. The result is zero when the
        // three points are collinear.
        return (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
    }
    private Task RebuildStencil()
    {
        return RebuildStencilAsync();
    }
    private void AbandonStencilFinish()
    {
        _stcFinishRequest++;
        if (_stcPanel is { } s)
        {
            s.ShowDiscardDraft = false;
        }
    }
    private bool CanOutputStencil()
    {
        // Besides the shared output rule, stencil output is blocked while StencilOutputPending is
        // set.
        return (ActiveTemplateEdit?.CanOutput ?? true) && !StencilOutputPending;
    }
    private bool IsStencilEditStale(
        TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? edit,
        TemplateSettingsViewModel? vm, long generation)
    {
        return !ReferenceEquals(edit, _stcEdit) || !ReferenceEquals(vm, _stcPanel) || generation != _stcQueueGeneration;
    }
    internal static StencilTextInputs? ToStencilTextInputs(StencilTextBundle? bundle)
    {
        // A null bundle gives null; otherwise only Line1 and Line2 are carried over.
        return bundle is null ? null : new StencilTextInputs(bundle.Line1, bundle.Line2);
    }
    private bool HasOwnStencil2DSession()
    {
        // Returns true only when a 2D session exists and Stencil2DBelongs accepts it.
        return _stc2d is { } s && Stencil2DBelongs(s);
    }
    private string StencilImportBusyNote()
    {
        return CadTexts["Design.Stencil.2D.Note.ImportBusy"];
    }

    private string StencilUnreadableNote()
    {
        return CadTexts["Design.Stencil.2D.Note.Unreadable"];
    }
    private bool IsSelectedStencilBridge(StencilBridge b)
    {
        // Selection is matched by Id, not by reference, so a rebuilt bridge with the same Id still
        // counts as selected.
        return b.Id == _stcSelectedBridge;
    }

    private bool IsSelectedStencilHole(StencilHole h)
    {
        return h.Id == _stcSelectedHole;
    }

    // One net (12 edges): bottom loop, top loop and four corner pillars.
    internal static IEnumerable<(CadVector3[] pts, bool closed, string? label, string tone)> BoxEdgeLines(double x0, double x1,
        double y0, double y1, double z0, double z1, string? label, string tone)
    {
        // Only the bottom loop carries the label, so each box is labelled once. The two loops are
        // closed four-point outlines.
        yield return ([new(x0, y0, z0), new(x1, y0, z0), new(x1, y1, z0), new(x0, y1, z0)], true, label, tone);
        yield return ([new(x0, y0, z1), new(x1, y0, z1), new(x1, y1, z1), new(x0, y1, z1)], true, null, tone);
        foreach (var (x, y) in new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) })
        {
            // The pillars are open two-point segments from z0 to z1, one at each corner.
            yield return ([new(x, y, z0), new(x, y, z1)], false, null, tone);
        }
    }
    private static string StencilEntryString(string name, JsonElement entry)
    {
        if (!entry.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
        {
            return "";
        }
        return v.GetString() ?? "";
    }

    private static int? StencilEntryInt(string name, int min, JsonElement entry)
    {
        if (!entry.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number
            || !v.TryGetInt32(out var i) || i < min)
        {
            return null;
        }
        return i;
    }

    internal static bool IsStencilGeometryKey(string k)
    {
        // Prefix tests are ordinal, so "hole.3.d" matches. "br.items" must match exactly, so
        // "br.items.x" does not.
        return k.StartsWith("o.", StringComparison.Ordinal)
            || k.StartsWith("i.", StringComparison.Ordinal)
            || k.StartsWith("t1.", StringComparison.Ordinal)
            || k.StartsWith("t2.", StringComparison.Ordinal)
            || k.StartsWith("k.", StringComparison.Ordinal)
            || k.StartsWith("hole.", StringComparison.Ordinal)
            || k == "br.items";
    }

    internal static string StencilMmOrDash(double? v)
    {
        // Null shows as an em dash; other values are formatted by StcMm3.
        return v is not { } x ? "—" : StcMm3(x);
    }

    /// <summary>
    /// Keeps the text with the strictly smallest Han count seen so far. With left 5, a text
    /// counting 3 becomes best and sets left to 3; a later text also counting 3 is ignored, so ties
    /// keep the earlier text. Null texts are skipped.
    /// </summary>
    private static void KeepFewestHan(string? text, ref string? best, ref int left)
    {
        if (text is null)
        {
            return;
        }
        var n = StencilHanCount(text);
        if (n >= left)
        {
            return;
        }
        best = text;
        left = n;
    }
    private TemplateParameterResolution ResolveStorageBox(IReadOnlyDictionary<string, TemplateParameterValue> v)
    {
        // Resolution depends on the current _boxRegion as well as on the parameter values.
        return StorageBoxParameterResolver.Resolve(v, _boxRegion);
    }
    private Task RebuildStorageBox()
    {
        return RebuildStorageBoxAsync();
    }
    private void AbandonStorageBoxFinish()
    {
        _boxFinishRequest++;
        if (_boxPanel is { } s)
        {
            s.ShowDiscardDraft = false;
        }
    }
    private bool CanOutputStorageBox()
    {
        return ActiveTemplateEdit?.CanOutput ?? true;
    }

    internal static (IReadOnlyList<string> regions, int dividers) StorageBoxRegionsAndDividers(IReadOnlyDictionary<string, TemplateParameterValue> v)
    {
        try
        {
            // The inner size is the body width and depth minus two wall thicknesses "tw". For
            // example, W 100 with tw 2 gives 96, and the layout is solved with "td".
            var body = StorageBoxParameterResolver.SolveBody(v);
            var inset = body.W - 2d * StorageBoxParameterResolver.N(v, "tw");
            var lip = body.D - 2d * StorageBoxParameterResolver.N(v, "tw");
            var lay = StorageBoxParameterResolver.SolveLayout(v, inset, lip,
                StorageBoxParameterResolver.N(v, "td"));
            return (lay.Regions.Select(r => r.Id).ToArray(), lay.Dividers.Count);
        }
        catch (Exception e) when (e is InvalidCastException or KeyNotFoundException or ArgumentException)
        {
            return ([], 0);
        }
    }

    private bool IsLabelEditStale(
        TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? edit,
        TemplateSettingsViewModel? vm)
    {
        // The label check has no generation, so only replacing the session or the panel makes it
        // stale.
        return !ReferenceEquals(edit, _labelEdit) || !ReferenceEquals(vm, _labelPanel);
    }
    private static WorkspacePoint3 ToWorkspacePoint(int vertex, IReadOnlyList<Vector3> world)
    {
        // The float components of the chosen vertex are widened into the workspace point.
        var v = world[vertex];
        return new WorkspacePoint3(v.X, v.Y, v.Z);
    }
    private TemplateParameterResolution ResolveToothbrushRack(IReadOnlyDictionary<string, TemplateParameterValue> v)
    {
        // Uses the quick resolver together with the current _tbrPosition.
        return ToothbrushRackParameterResolver.ResolveQuick(v, _tbrPosition);
    }
    private Task RebuildToothbrushRack()
    {
        return RebuildToothbrushRackAsync();
    }
    private void AbandonToothbrushRackFinish()
    {
        _tbrFinishRequest++;
        if (_tbrPanel is { } s)
        {
            s.ShowDiscardDraft = false;
        }
    }
    private bool CanOutputToothbrushRack()
    {
        return ActiveTemplateEdit?.CanOutput ?? true;
    }
    private string ToothbrushRackRoleNames(IReadOnlyList<string> roles)
    {
        // Uses the same separator rule as the soap dish role names; an empty list gives "".
        return string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], roles.Select(ToothbrushRackRoleName));
    }
    private bool IsToothbrushRackEditStale(
        TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? edit,
        TemplateSettingsViewModel? vm, long generation)
    {
        return !ReferenceEquals(edit, _tbrEdit) || !ReferenceEquals(vm, _tbrPanel) || generation != _tbrQueueGeneration;
    }

    internal static Vector3 ToothbrushRackToChart(double x, double y, double z, Matrix4x4 m)
    {
        return Vector3.Transform(new Vector3((float)x, (float)y, (float)z), m);
    }

    internal static string ToothbrushRackUndoKey(string action)
    {
        return action.Replace(':', '.').Replace('=', '.').Replace(';', '.');
    }
    private Task RebuildTubeCap()
    {
        return RebuildTubeCapAsync();
    }
    private void AbandonTubeCapFinish()
    {
        _tcapFinishRequest++;
        if (_tcapPanel is { } s)
        {
            s.ShowDiscardDraft = false;
        }
    }
    private bool CanOutputTubeCap()
    {
        return ActiveTemplateEdit?.CanOutput ?? true;
    }
    private bool IsTubeCapEditStale(
        TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance>? edit,
        TemplateSettingsViewModel? vm, long generation)
    {
        return !ReferenceEquals(edit, _tcapEdit) || !ReferenceEquals(vm, _tcapPanel) || generation != _tcapQueueGeneration;
    }

    // Splits after ',' ';' '，' '；' and after " · "; "。" is never a cut.
    internal static IEnumerable<string> TubeCapClauses(string s)
    {
        var start = 0;
        for (var i = 0; i < s.Length; i++)
        {
            var cut = s[i] is ',' or ';' or '，' or '；'
                ? i + 1
                : string.CompareOrdinal(s, i, " · ", 0, 3) == 0 ? i + 3 : -1;
            if (cut < 0)
            {
                continue;
            }
            yield return s[start..cut];
            start = cut;
            i = cut - 1;
        }
        if (start < s.Length)
        {
            yield return s[start..];
        }
    }

    internal static Vector3 TubeCapToChart(double x, double y, double z, Matrix4x4 m)
    {
        return Vector3.Transform(new Vector3((float)x, (float)y, (float)z), m);
    }
    private static string TubeCapEntryString(string name, JsonElement entry)
    {
        if (!entry.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
        {
            return "";
        }
        return v.GetString() ?? "";
    }

    private static int? TubeCapEntryInt(string name, int min, JsonElement entry)
    {
        if (!entry.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number
            || !v.TryGetInt32(out var i) || i < min)
        {
            return null;
        }
        return i;
    }

    internal static (double X, double Y, double Z) SplitCollarAxis(CadRigidPose pose)
    {
        // The axis is built from the Z component of each of the pose's X, Y and Z vectors.
        var dx = pose.X.Z;
        var dy = pose.Y.Z;
        var dz = pose.Z.Z;
        var len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // A near-zero length falls back to +Z instead of dividing by almost nothing. Otherwise,
        // (3,0,4) normalizes to (0.6,0,0.8).
        if (len < SplitCollarAxisRotationTolerance)
        {
            return (0d, 0d, 1d);
        }
        return (dx / len, dy / len, dz / len);
    }

    /// <summary>
    /// Assigning Items increments a version counter, and Key caches its crop key tagged with that
    /// version, so the key is recomputed only after Items is replaced. Changing a list in place
    /// without reassigning it keeps the old key.
    /// </summary>
    private sealed class Bookmark2DSession
    {
        private int _version;
        /// <summary>
        /// The cached key is null until Key is first read. It is treated as valid only while its
        /// stored version equals _version.
        /// </summary>
        private (int version, string key)? _key;
        private IReadOnlyList<CookieCutterItem> _items = [];

        public required long Ck { get; init; }
        public required Guid Sid { get; init; }
        public required long Sk { get; init; }
        public required (Guid, long) Owner { get; init; }

        public IReadOnlyList<CookieCutterItem> Items
        {
            get => _items;
            set
            {
                // The version is incremented on every assignment, even when the same list is
                // assigned again, which forces the next Key read to recompute.
                _items = value;
                _version++;
            }
        }

        public int Count0 { get; set; }
        public CookieCutterCanvasTool Tool { get; set; }
        public string? Sel { get; set; }
        public CookieCutterNodeRef? Node { get; set; }
        public int N { get; set; }
        public CookieCutterWorldRect? View { get; set; }
        public Bookmark2DDrag? Drag { get; set; }
        public Bookmark2DGeo? Geo { get; set; }

        public string Key
        {
            get
            {
                // The cached key is returned without calling CropKey when no assignment has
                // happened since it was computed.
                if (_key is { } cached && cached.version == _version)
                {
                    return cached.key;
                }
                var key = BookmarkParameterResolver.CropKey(_items);
                _key = (_version, key);
                return key;
            }
        }

        public string Base { get; set; } = "";
        public IReadOnlyList<CookieCutterItem> SyncItems { get; set; } = [];
        /// <summary>
        /// These lists are created once with the session and have no setters, so callers change
        /// their contents but cannot replace them.
        /// </summary>
        public List<CookieCutterPoint> Pts { get; } = [];
        public List<Bookmark2DSnapshot> Hist { get; } = [];
        public List<Bookmark2DSnapshot> Fut { get; } = [];
    }

}
