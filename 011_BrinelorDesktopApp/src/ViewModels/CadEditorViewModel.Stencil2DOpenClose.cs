/*
 * Runs the opening, switching and closing of a 2D stencil editing session inside the CAD editor
 * view model. OpenStencil2D normalizes the requested mode and reuses or drops any active session.
 * If the active session has content, the switch goes through an async confirmation gate before
 * OpenStencil2DCore builds a fresh Stencil2DSession from the parsed stencil parameter values. The
 * session snapshots items, rings, bridges and holes, may load a reference outline, and picks its
 * starting tool, selection and view frame. Preview models are cached on the session by a composite
 * key, and the close paths clear the shared _stc2d fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Templates;
using PriraFen.Modeling;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// _stcConfirmSerial is matched against the pending ask's Serial in StaleStencil2DAsk, and
    /// _stcGeneration is copied into each new session's Sk.
    /// </summary>
    private long _stcConfirmSerial, _stcGeneration;
    private TorviNia.Geometry.Templates.Stencil.StencilEvaluation? _stcLastModel;
    /// <summary>
    /// Pre-incremented for each built session, so the first session gets Ck 1 and every later one a
    /// higher value; StaleStencil2DAsk compares it with the ask's Ck.
    /// </summary>
    private long _stc2dSerial;
    private Stencil2DState _stc2dShownState;
    /// <summary>
    /// Remembered selections are restored only when an item with that id still exists in the new
    /// session.
    /// </summary>
    private string? _stcSelectedBridge, _stcSelectedHole;
    internal void OpenStencil2D(string mode)
    {
        var edit = _stcEdit;
        if (edit is null || _stcPanel is null) return;
        // Matching is exact, so any other value, including "Bridge" with a capital letter, falls
        // back to "art".
        mode = mode is "outer" or "bridge" or "hole" ? mode : "art";
        var existing = Stencil2DActive();
        if (existing is not null)
        {
            // Re-entering the same mode keeps the session as it is and only shows a note and
            // refocuses.
            if (existing.Mode == mode)
            {
                _stc2dNote = () => CadTexts.Format("Design.Stencil.2D.Note.Reentered", CadTexts["Design.Stencil.2D.Target." + mode]);
                RefreshStencil2D();
                Stencil2D.RequestFocus();
                return;
            }
            // The task is discarded on purpose, so OpenStencil2D returns at once while the gate
            // runs on its own.
            if (Stencil2DHasContent) { _ = SwitchStencil2DAsync(edit, mode); return; }
            DropStencil2D();
        }
        OpenStencil2DCore(edit, mode);
    }
    private async Task SwitchStencil2DAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string mode)
    {
        if (!await PassStencil2DGateAsync(CadTexts["Design.Stencil.Target.Switch2D"], true)) return;
        // The gate may stay open for a while, so the edit session may have changed by the time it
        // returns; the switch is abandoned if it has.
        if (!ReferenceEquals(edit, _stcEdit)) return;
        var current = Stencil2DActive();
        if (current is not null)
        {
            // The active session is read again after the await, because it may already be in the
            // requested mode by then.
            if (current.Mode == mode) { RefreshStencil2D(); return; }
            DropStencil2D();
        }
        OpenStencil2DCore(edit, mode);
    }
    private void OpenStencil2DCore(TemplateEditSession<CadPartSetTemplateInstance> edit, string mode)
    {
        var panel = _stcPanel;
        if (panel is null) return;
        if (IsStencilImportPending)
        {
            panel.SetLocalizedStatus(() => CadTexts["Design.Stencil.2D.Note.ImportBusy"]);
            return;
        }
        var values = StencilValues();
        var items = StencilParameterResolver.Items(values);
        var drawing = StencilParameterResolver.Drawing(values);
        var bridges = StencilParameterResolver.Bridges(values);
        var holes = StencilParameterResolver.Holes(values);
        bool outerDrawn = StencilParameterResolver.OuterSource(values) == "draw";
        // A null drawing is accepted only when the "o.draw" text is blank; in that case Rings
        // starts empty instead of the data being reported as unreadable.
        if (items is null || bridges is null || holes is null || drawing is null && StencilParameterResolver.T(values, "o.draw").Trim().Length > 0)
        {
            panel.SetLocalizedStatus(() => CadTexts["Design.Stencil.2D.Note.Unreadable"]);
            return;
        }
        var session = new Stencil2DSession
        {
            Ck = ++_stc2dSerial,
            Sid = edit.InstanceId,
            Sk = _stcGeneration,
            Gen = _session.Document.ProjectId,
            Mode = mode,
            Items = [.. items],
            Rings = [.. drawing?.Rings ?? (IReadOnlyList<IReadOnlyList<CookieCutterPoint>>)[]],
            Ids = [.. StencilParameterResolver.DrawIds(drawing)],
            From = drawing?.From,
            Bridges = [.. bridges],
            Holes = [.. holes],
            BridgeN = Stencil2DCounter(values, "br.n"), HoleN = Stencil2DCounter(values, "hole.n"),
        };
        Stencil2DLoadReference(session, values);
        // Base snapshots the starting Key, and HandleStencilEscape compares Key with Base to tell
        // whether anything changed.
        session.Base = session.Key;
        session.SyncBridges = session.Bridges;
        session.SyncHoles = session.Holes;
        // Count0 records the starting size of the collection the mode edits, for example the
        // number of holes in "hole" mode.
        session.Count0 = mode switch
        {
            "outer" => session.Rings.Count,
            "bridge" => session.Bridges.Count,
            "hole" => session.Holes.Count,
            _ => session.Items.Count,
        };
        // Select is chosen only when there is something to pick, except in "hole" mode which
        // always starts with Select; "bridge" with zero bridges gets Line.
        session.Tool = mode switch { "outer" when session.Rings.Count > 0 => CookieCutterCanvasTool.Select, "bridge" when session.Bridges.Count > 0 => CookieCutterCanvasTool.Select, "hole" => CookieCutterCanvasTool.Select, _ => CookieCutterCanvasTool.Line };
        session.Sel = mode == "bridge" && session.Bridges.Any(b => b.Id == _stcSelectedBridge) ? _stcSelectedBridge : mode == "hole" && session.Holes.Any(h => h.Id == _stcSelectedHole) ? _stcSelectedHole : null;
        session.View = Stencil2DFrame(session, values);
        // The session must be stored before RefreshStencil2D so that the refresh renders it.
        _stc2d = session;
        _stc2dNote = null;
        RefreshStencil2D();
        Stencil2D.RequestFocus();
    }

    private static int Stencil2DCounter(IReadOnlyDictionary<string, TemplateParameterValue> values, string key)
    {
        var n = StencilParameterResolver.N(values, key);
        // NaN and infinities become 0, negatives clamp to 0, and the cast truncates, so 3.7 gives
        // 3.
        return double.IsFinite(n) ? (int)Math.Max(0, n) : 0;
    }
    private void Stencil2DLoadReference(Stencil2DSession session, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Clearing first means any early return or swallowed exception leaves no reference from an
        // earlier session.
        session.Ref = null; session.RefFrom = null; session.RefName = "";
        if (session.Mode != "outer" || StencilParameterResolver.OuterSource(values) == "draw") return;
        try
        {
            // Rotation is forced to 0, so the reference outline is shown unrotated.
            var outer = TorviNia.Geometry.Templates.Stencil.StencilOuter.Evaluate(StencilParameterResolver.Resolve(values).Outer with { Rotation = 0 });
            if (!outer.HasErrors && outer.Region.Count > 0)
            {
                session.Ref = TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.ToRings(outer.Region);
                // RefFrom has the form "source:detail", where the detail is the SVG resource for
                // "svg" and the library key otherwise.
                session.RefFrom = StencilParameterResolver.OuterSource(values) + ":" + (StencilParameterResolver.OuterSource(values) == "svg" ? StencilParameterResolver.SvgOutline(values)?.Resource ?? "" : StencilParameterResolver.OuterLibraryKey(values));
                session.RefName = StencilOuterName(values);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or System.IO.InvalidDataException) { }
    }
    /// <summary>
    /// In "outer" mode the frame covers drawn rings plus the reference; in other modes it covers
    /// the domain's O region when evaluation succeeded, and in "art" mode also every item path
    /// after the stencil transform.
    /// </summary>
    private CookieCutterWorldRect? Stencil2DFrame(Stencil2DSession session, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var pts = new List<CookieCutterPoint>();
        if (session.Mode == "outer")
        {
            pts.AddRange(session.Rings.SelectMany(r => r));
            if (session.Ref is not null) pts.AddRange(session.Ref.SelectMany(r => r));
        }
        else
        {
            var f = Stencil2DDomains(values);
            if (f is not null && f.Ok) pts.AddRange(TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.ToRings(f.O).SelectMany(r => r));
            if (session.Mode == "art")
            {
                var tr = Stencil2DTransform(values);
                foreach (var it in session.Items) pts.AddRange(Stencil2DItemPaths(it).SelectMany(p => p).Select(tr.Apply));
            }
        }
        return CookieCutterWorldRect.FromPoints(pts);
    }
    private static TorviNia.Geometry.Templates.Stencil.StencilFaceResult? Stencil2DDomains(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        try
        {
            // Only the three listed exception types are turned into null; any other exception
            // propagates to the caller.
            return TorviNia.Geometry.Templates.Stencil.StencilFace.Domains(StencilParameterResolver.Resolve(values));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or System.IO.InvalidDataException)
        {
            return null;
        }
    }
    private TorviNia.Geometry.Templates.Stencil.StencilTextInputs? Stencil2DTextInputs(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var b = StencilTextCached(values);
        // Returns null when no cached text exists, and Stencil2DPreview then uses "-" in its cache
        // key.
        return b is null ? null : new(b.Line1, b.Line2);
    }
    private TorviNia.Geometry.Templates.Stencil.StencilModel? Stencil2DPreview(Stencil2DSession s, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // During a drag, the preview stored by the drag is returned without checking the key.
        if (s.Drag is not null && s.Preview is { } drag) return drag.Model;
        var text = Stencil2DTextInputs(values);
        // The key combines session content, canonical parameters, mode and whether text exists, so
        // a change to any of them forces a rebuild.
        var key = s.Key + "|" + StencilParameterResolver.Canonical(values) + "|" + s.Mode + "|" + (text is null ? "-" : "t");
        if (s.Preview is { } pr && pr.Id == key) return pr.Model;
        TorviNia.Geometry.Templates.Stencil.StencilModel? m = null;
        try
        {
            // The session's in-progress bridge and hole lists override the saved parameter values
            // for this preview.
            var next = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
            {["br.items"] = new TemplateTextValue(StencilParameterResolver.FormatBridges(s.Bridges)), ["hole.items"] = new TemplateTextValue(StencilParameterResolver.FormatHoles(s.Holes))};
            // In "hole" mode holes are switched on, so they appear even when the saved parameters
            // have them off.
            if (s.Mode == "hole") next["hole.on"] = new TemplateBooleanValue(true);
            var spec = StencilParameterResolver.Resolve(StencilParameterResolver.Apply(values, next));
            if (spec.GeometryReady) m = TorviNia.Geometry.Templates.Stencil.StencilModel.Build(spec, text);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or System.IO.InvalidDataException) { }
        // A null model is cached as well, so a spec that is not ready or that failed is not
        // rebuilt until the key changes.
        s.Preview = (key, m);
        return m;
    }
    /// <summary>
    /// Prefers the last evaluated model and evaluates the current values only when none is stored.
    /// </summary>
    private TorviNia.Geometry.Templates.Stencil.StencilEvaluation Stencil2DModel(IReadOnlyDictionary<string, TemplateParameterValue> values) => _stcLastModel ?? StencilCurrentModel(values);
    private void EndStencil2DSession()
    {
        if (_stc2d is null && !Stencil2D.IsOverlay) return;
        // StaleStencil2DAsk runs after _stc2d is cleared, so a pending ask with the current
        // confirm serial always expires.
        _stc2d = null; _stc2dNote = null; _stc2dTrace = null; _stc2dShownState = Stencil2DState.None; StaleStencil2DAsk();
        Stencil2D.Clear();
        NotifyStencil2DHistoryAvailability();
    }
    private void DropStencil2D()
    {
        // Unlike EndStencil2DSession, this keeps the overlay and refreshes it instead of clearing
        // it, and it leaves _stc2dShownState as it is.
        _stc2d = null; _stc2dNote = null; _stc2dTrace = null; StaleStencil2DAsk(); RefreshStencil2D();
    }
    private void CloseStencil2DSession()
    {
        _stc2d = null; _stc2dNote = null; _stc2dTrace = null; StaleStencil2DAsk(); RefreshStencil2D();
    }
    private void StaleStencil2DAsk()
    {
        // The dialog is expired only if it belongs to the current confirm serial, is still open,
        // and its Ck no longer matches the active session.
        if (_stc2dAsk is { } x && x.Serial == _stcConfirmSerial && DeskPlateDialog.IsOpen && _stc2d?.Ck != x.Ck)
            DeskPlateDialog.Expire(CadTexts["Design.Stencil.2D.Gate.StaleBody"], CadTexts["Design.Stencil.2D.Gate.Close"]);
    }
    /// <summary>
    /// Escape is handled in priority order: cancel a pending reanchor, close an untouched session
    /// with no stroke points, or otherwise show a note. It returns false only when no session is
    /// active.
    /// </summary>
    internal bool HandleStencilEscape()
    {
        var s = Stencil2DActive();
        if (s is null) return false;
        if (s.Reanchor is not null) { s.Reanchor = null; s.Tool = CookieCutterCanvasTool.Select; Stencil2DSetNote(() => CadTexts["Design.Stencil.2D.Note.ReanchorCancelled"]); return true; }
        if (s.Pts.Count == 0 && s.Key == s.Base) { CancelStencil2D(); return true; }
        _stc2dNote = () => CadTexts[s.Pts.Count > 0 ? "Design.Stencil.2D.Note.EscStroke" : "Design.Stencil.2D.Note.EscContent"];
        RefreshStencil2D();
        return true;
    }
    internal bool Stencil2DEscape() => HandleStencilEscape();
    /// <summary>Zahodí rozpracovanou stavbu obrysu; dřív uložené čáry zůstanou.</summary>
    internal void CancelStencil2D()
    {
        // After the session closes, the panel status is set and RefreshStencilSavedState runs.
        if (_stc2d is null) return;
        CloseStencil2DSession();
        _stcPanel?.SetLocalizedStatus(() => CadTexts["Design.Stencil.2D.Note.Cancelled"]);
        RefreshStencilSavedState();
    }
}
