/*
 * Drives the 2D stencil desk of the CAD editor view model. It places a trace image under the
 * drawing, builds the localized status line, and merges bridge and hole lists changed on the main
 * parameters into the desk session, including its undo and redo snapshots. A bridge id that
 * collides with a local one is renamed first. It also tracks which bridge, hole or island the
 * panel has selected and mirrors that into the session when the session's mode fits. Numeric
 * element fields are backed by cached number editors whose unfinished raw text is kept per key
 * until committed or discarded.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Localization;
using Avalonia.Input.Platform;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad.PhotoPlaque;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Stencil;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// The trace shows only outside bridge and hole modes, when the "tr.use" flag is set and the
    /// placed resource decodes; any other case clears both image and bounds.
    /// </summary>
    void RefreshStencil2DTrace(CookieCutter2DViewModel view, Stencil2DSession s, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        if (s.Mode == "bridge" || s.Mode == "hole")
        {
            view.TraceImage = null;
            view.TraceImageBounds = null;
            return;
        }
        var placed = StencilParameterResolver.Flag(values, "tr.use") ? StencilParameterResolver.Trace(values) : null;
        var source = placed == null ? null : Stencil2DTraceImage(placed.Resource);
        if (placed == null || source == null)
        {
            view.TraceImage = null;
            view.TraceImageBounds = null;
            return;
        }
        var (_, image, sourceWidth, sourceHeight) = source.Value;
        var scale = placed.Scale;
        double width;
        double height;
        // A null, zero, negative, NaN or infinite scale falls to the square fallback. With a 800
        // by 600 source and scale 0.1, the box is 80 by 60, so the bounds run X-40 to X+40 and
        // Y-30 to Y+30.
        if (scale is { } positive && positive > 0 && double.IsFinite(positive))
        {
            width = sourceWidth * positive;
            height = sourceHeight * positive;
        }
        else
            width = height = 0.87 * Stencil2DSpan(s);
        view.TraceImage = image;
        view.TraceImageOpacity = Math.Clamp(placed.Opacity, 0, 1);
        view.TraceImageBounds = new CookieCutterWorldRect(
            placed.X - width / 2, placed.Y - height / 2,
            placed.X + width / 2, placed.Y + height / 2);
    }
    (string Id, IImage Image, int SourceWidth, int SourceHeight)? Stencil2DTraceImage(string id)
    {
        // A single-entry cache keyed by resource id. Only a successful decode is stored (the
        // assignment in the return below), so a failing id is decoded again on every call.
        if (_stc2dTrace is var cached && cached?.Id == id)
            return cached.Value;
        // An id with no stored bytes yields null, which the caller treats the same as a trace that
        // is not in use.
        if (!_stcTraceImages.TryGetValue(id, out var bytes))
            return null;
        try
        {
            var decoded = PhotoPlaqueImageDecoder.Decode(bytes, null);
            if (decoded.Image == null)
                return null;
            // The preview is rendered with fixed settings. The displayed bitmap comes from this
            // raster, while the returned size is taken from the decoded image.
            var raster = PhotoPlaqueImagePreview.Source(decoded.Image,
                new PhotoPlaqueImageSettings("contain", "white", 0, false, false, 0.5, 0.5, 1,
                0, 1, 1, 60, 68, 0.3), 1024).Raster;
            // The returned width and height are the decoded image's oriented dimensions, not the
            // raster's, so the placed scale applies to the source pixel size.
            return _stc2dTrace = (id, PhotoPlaqueBitmaps.Create(raster), decoded.Image.OrientedWidth, decoded.Image.OrientedHeight);
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or InvalidDataException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
    /// <summary>
    /// Parts are joined with the localized separator. The mode part comes first, and any mode other
    /// than bridge, hole or art is reported as outer. The "not adopted" notice is always last.
    /// </summary>
    string Stencil2DStatus(Stencil2DSession s, Stencil2DTargetPaths? target, StencilModel? preview)
    {
        var parts = new List<string>();
        if (s.Mode == "bridge")
            parts.Add(CadTexts.Format("Design.Stencil.2D.Status.Bridge", s.Bridges.Count, preview?.Islands.Count(k => !k.Connected) ?? 0));
        else if (s.Mode == "hole")
            parts.Add(CadTexts.Format("Design.Stencil.2D.Status.Hole", s.Holes.Count));
        else if (s.Mode == "art")
            parts.Add(CadTexts.Format("Design.Stencil.2D.Status.Art", s.Items.Count, s.Items.Count(i => i.Namespace == "draw")));
        else
            parts.Add(s.From != null && s.RefName.Length > 0
                ? CadTexts.Format("Design.Stencil.2D.Status.OuterFrom", s.Rings.Count, s.RefName)
                : CadTexts.Format("Design.Stencil.2D.Status.Outer", s.Rings.Count));
        if (s.Pts.Count > 0)
            parts.Add(CadTexts.Format("Design.Stencil.2D.Status.Stroke", s.Pts.Count));
        // Target details take precedence in this order: bridge, then hole, then a generic ring or
        // art item.
        if (target?.Bridge is { } bridge)
            parts.Add(CadTexts.Format("Design.Stencil.2D.Status.SelectedBridge",
                target.Id,
                StencilParameterResolver.R(bridge.Width),
                StencilParameterResolver.R(Stencil2DPlace(s, bridge).Length)));
        else if (target?.Hole is { } hole)
            parts.Add(CadTexts.Format("Design.Stencil.2D.Status.SelectedHole",
                target.Id,
                StencilParameterResolver.R(hole.Diameter),
                StencilParameterResolver.R(hole.X),
                StencilParameterResolver.R(hole.Y)));
        else if (target is { } item)
        {
            // A fill whose rule is empty is reported as "nonzero".
            var kind = item.IsRing ? CadTexts["Design.Stencil.2D.Kind.Ring"]
                : item.Item.IsLine ? CadTexts[item.Item.Closed ? "Design.Stencil.2D.Kind.ClosedLine" : "Design.Stencil.2D.Kind.OpenLine"]
                : CadTexts.Format("Design.Stencil.2D.Kind.Fill", item.Item.Rule.Length > 0 ? item.Item.Rule : "nonzero");
            // The point count sums every path, so two paths of 4 and 6 points report 10, followed
            // by a two-path note.
            var point = CadTexts.Format("Design.Stencil.2D.Status.Selected", item.Id, kind, item.Paths.Sum(p => p.Count));
            if (item.Paths.Count > 1)
                point += CadTexts.Format("Design.Stencil.2D.Status.Paths", item.Paths.Count);
            // Node indices are stored zero-based and shown one-based.
            if (s.Node is { } node)
                point += CadTexts.Format("Design.Stencil.2D.Status.Node", node.PathIndex + 1, node.NodeIndex + 1);
            parts.Add(point);
        }
        if (s.Mode == "outer" && s.Rings.Count > 1)
            parts.Add(s.Overlaps.Count > 0
                ? CadTexts.Format("Design.Stencil.2D.Status.Overlap", s.Overlaps.Count)
                : CadTexts.Format("Design.Stencil.2D.Status.Separate", s.Rings.Count));
        if (s.Hist.Count > 0)
            parts.Add(CadTexts.Format("Design.Stencil.2D.Status.History", s.Hist.Count));
        if (s.Mode == "art")
            parts.Add(CadTexts["Design.Stencil.2D.Status.Text"]);
        parts.Add(CadTexts["Design.Stencil.2D.Status.NotAdopted"]);
        return string.Join(CadTexts["Design.Stencil.2D.Status.Separator"], parts);
    }
    /// <summary>
    /// The shown state is recorded before the edit and panel check. A change seen while either is
    /// missing is therefore not refreshed again once they exist, unless the state changes once
    /// more.
    /// </summary>
    void Stencil2DStateMaybeChanged()
    {
        var current = Stencil2DCurrentState;
        if (current == _stc2dShownState)
            return;
        _stc2dShownState = current;
        if (_stcEdit == null || _stcPanel == null)
            return;
        UpdateStencilEligibility();
        RefreshStencilPanel();
        RefreshStencilSavedState();
    }
    /// <summary>
    /// Nothing happens when either list is missing from the main values, or when both equal the
    /// session's last synced copies (element-wise Equals).
    /// </summary>
    void MergeStencil2DLists(Stencil2DSession s)
    {
        var main = StencilValues();
        if (StencilParameterResolver.Bridges(main) is not { } bridges
            || StencilParameterResolver.Holes(main) is not { } holes)
            return;
        var oldBridges = s.SyncBridges;
        var oldHoles = s.SyncHoles;
        if (oldBridges.SequenceEqual(bridges)
            && oldHoles.SequenceEqual(holes))
            return;
        // Counters only grow: each takes the larger of the session value and the value stored on
        // the mains.
        s.BridgeN = Math.Max(s.BridgeN, Stencil2DCounter(main, "br.n"));
        s.HoleN = Math.Max(s.HoleN, Stencil2DCounter(main, "hole.n"));
        // Collisions are renamed before merging, so the merge below sees local rows under their
        // new ids and does not pair them with unrelated new rows on the mains.
        Stencil2DYieldBridgeIds(s, oldBridges, bridges);
        // Ids that were synced before but are no longer on the mains, compared ordinally. History
        // and redo entries use this set to drop a selection that has vanished.
        var gone = oldBridges.Select(b => b.Id).Concat(oldHoles.Select(h => h.Id))
            .Except(bridges.Select(b => b.Id).Concat(holes.Select(h => h.Id)),
                StringComparer.Ordinal)
            .ToHashSet(StringComparer.Ordinal);
        s.Bridges = Stencil2DMerged(oldBridges, bridges, s.Bridges, b => b.Id,
            (b, k, v) => b.With(k, v));
        s.Holes = Stencil2DMerged(oldHoles, holes, s.Holes, h => h.Id,
            (h, k, v) => h.With(k, v));
        for (var i = 0; i < s.Hist.Count; i++)
            s.Hist[i] = Stencil2DRetargeted(s.Hist[i]);
        for (var i = 0; i < s.Fut.Count; i++)
            s.Fut[i] = Stencil2DRetargeted(s.Fut[i]);
        // History and redo entries get the same merge of the mains' lists, and lose a selection
        // the mains dropped (the EmbossTool/NapkinRing snapshot merge form).
        Stencil2DSnapshot Stencil2DRetargeted(Stencil2DSnapshot h) => h with
        {
            Bridges = Stencil2DMerged(oldBridges, bridges, h.Bridges, b => b.Id, (b, k, v) => b.With(k, v)),
            Holes = Stencil2DMerged(oldHoles, holes, h.Holes, x => x.Id, (x, k, v) => x.With(k, v)),
            Sel = h.Sel is { } sel && gone.Contains(sel) ? null : h.Sel,
        };
        // The sync baseline is stored only after merging, so the next call diffs against exactly
        // these lists.
        s.SyncBridges = bridges;
        s.SyncHoles = holes;
        s.Base = StencilParameterResolver.CropKeyOf(main);
        // A reanchor that points at a bridge the merge removed is cleared.
        if (s.Reanchor is { } reanchor
            && s.Bridges.All(b => b.Id != reanchor))
            s.Reanchor = null;
        // When the selection no longer resolves to any target, both selection and node are
        // cleared.
        if (Stencil2DTarget(s) == null)
        {
            s.Sel = null;
            s.Node = null;
        }
        RefreshStencil2D();
    }
    // keep the adopted numbering clear of ids the merged mains, history, and
    // redo entries all hold; only a colliding bridge moves (holes keep
    // theirs), and selection, undo, and redo follow it
    static void Stencil2DYieldBridgeIds(
        Stencil2DSession s,
        IReadOnlyList<StencilBridge> old,
        IReadOnlyList<StencilBridge> bridges)
    {
        // Only bridges that are new on the mains can collide. One counts as taken when the
        // session, any history entry or any redo entry already uses its id.
        var known = old.Select(b => b.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var taken in bridges.Where(b => !known.Contains(b.Id)))
        {
            if (s.Bridges.Any(b => b.Id == taken.Id) || s.Hist.Any(p => p.Bridges.Any(b => b.Id == taken.Id))
                || s.Fut.Any(p => p.Bridges.Any(b => b.Id == taken.Id)))
            {
                // Each colliding bridge gets the next free id from the session's id values, and
                // BridgeN advances to match.
                var (id, n) = StencilParameterResolver.NextBridgeId(Stencil2DIdValues(s));
                s.BridgeN = n;
                s.Bridges = s.Bridges.Select(b => b.Id == taken.Id ? b.WithId(id) : b).ToArray();
                for (var i = 0; i < s.Hist.Count; i++)
                    s.Hist[i] = s.Hist[i] with { Bridges = s.Hist[i].Bridges.Select(b => b.Id == taken.Id ? b.WithId(id) : b).ToArray() };
                for (var i = 0; i < s.Fut.Count; i++)
                    s.Fut[i] = s.Fut[i] with { Bridges = s.Fut[i].Bridges.Select(b => b.Id == taken.Id ? b.WithId(id) : b).ToArray() };
                if (s.Sel == taken.Id)
                    s.Sel = id;
                if (s.Reanchor == taken.Id)
                    s.Reanchor = id;
            }
        }
    }
    // adopt edits typed or drawn on the mains, keep every field the desk
    // leaves alone, drop rows the mains removed, and keep local rows the
    // mains have never stored
    static IReadOnlyList<T> Stencil2DMerged<T>(
        IReadOnlyList<T> old,
        IReadOnlyList<T> main,
        IReadOnlyList<T> work,
        Func<T, string> id,
        Func<T, string, JsonElement, T> with) where T : CookieCutterJsonObject
    {
        // For each main row that also exists in the work list, a row new on the mains replaces it
        // whole, and a known row is patched with the fields the mains changed. A main row missing
        // from the work list is re-added only when it is new or has changed since the last sync.
        // Work rows absent from the mains survive only if they were never synced.
        var before = Stencil2DById(old, id);
        var current = Stencil2DById(work, id);
        var list = new List<T>(main.Count + work.Count);
        foreach (var item in main)
        {
            before.TryGetValue(id(item), out var was);
            if (current.TryGetValue(id(item), out var antenna))
                list.Add(was == null ? item : Stencil2DPatched(was, item, antenna, with));
            else if (was is null || !was.Equals(item))
                list.Add(item);
        }
        // Rows that were synced but are gone from the mains are dropped, even when the work list
        // still holds them.
        var present = main.Select(id).ToHashSet(StringComparer.Ordinal);
        list.AddRange(work.Where(item => !present.Contains(id(item))
            && !before.ContainsKey(id(item))));
        return list;
    }
    static T Stencil2DPatched<T>(T was, T now, T target, Func<T, string, JsonElement, T> with)
        where T : CookieCutterJsonObject
    {
        // Only fields present on the new main row are applied. Example: old width 2, main width 3,
        // work width 2.5 and length 10 gives width 3 and length 10.
        foreach (var (key, value) in now.Fields)
        {
            // Equality is by raw JSON text, so a field written as 1 versus 1.0 counts as changed
            // and overwrites the work value.
            if (was.Get(key) is { } own && own.GetRawText() == value.GetRawText())
                continue;
            target = with(target, key, value);
        }
        return target;
    }
    /// <summary>
    /// On duplicate ids the first row wins.
    /// </summary>
    static Dictionary<string, T> Stencil2DById<T>(IReadOnlyList<T> list, Func<T, string> id)
    {
        var byId = new Dictionary<string, T>(StringComparer.Ordinal);
        foreach (var item in list)
            byId.TryAdd(id(item), item);
        return byId;
    }
    internal string StencilSelectedBridge => _stcSelectedBridge;
    internal string StencilSelectedHole => _stcSelectedHole;
    internal string StencilSelectedIsland => _stcSelectedIsland;
    /// <summary>
    /// A stored suggestion is offered only while the panel exists and its cavity key matches the
    /// canonical form of the current values, so any later edit hides it.
    /// </summary>
    internal StencilBridgeSuggestion? StencilSuggestion
        => _stcSuggestion is { } pair
            && _stcPanel != null
            && pair.Cavity == StencilParameterResolver.Canonical(StencilValues())
            ? pair.Suggestion : null;
    /// <summary>
    /// The hole section targets the selected hole; every other section targets the selected bridge.
    /// </summary>
    string StencilSectionTarget => _stcSection == "hole" ? _stcSelectedHole : _stcSelectedBridge;
    /// <summary>
    /// The panel selection always changes. The session follows only in bridge mode with no stroke
    /// in progress, and only if it holds that bridge; the node selection is then reset.
    /// </summary>
    public void SelectStencilBridge(string id)
    {
        if (_stcSelectedBridge == id)
            return;
        _stcSelectedBridge = id;
        var s = Stencil2DActive();
        if (s is { Mode: "bridge", Pts.Count: 0 } && s.Bridges.Any(b => b.Id == id))
        {
            s.Sel = id;
            s.Node = null;
        }
        RefreshStencilPanel();
    }
    /// <summary>
    /// Works the same way for holes, requiring hole mode, no stroke in progress and a matching hole
    /// in the session.
    /// </summary>
    public void SelectStencilHole(string id)
    {
        if (_stcSelectedHole == id)
            return;
        _stcSelectedHole = id;
        var s = Stencil2DActive();
        if (s is { Mode: "hole", Pts.Count: 0 } && s.Holes.Any(h => h.Id == id))
        {
            s.Sel = id;
            s.Node = null;
        }
        RefreshStencilPanel();
    }
    /// <summary>
    /// Island selection affects both the panel and the 2D view, so both are refreshed.
    /// </summary>
    public void SelectStencilIsland(string key)
    {
        if (_stcSelectedIsland == key) return;
        _stcSelectedIsland = key;
        RefreshStencilPanel();
        RefreshStencil2D();
    }
    /// <summary>
    /// One editor is created per key on first request and then reused. It restores any pending raw
    /// draft when created. Every call shows the current value.
    /// </summary>
    DeskPlateNumber StencilNumber(string key, double value)
    {
        if (!_stcNumbers.TryGetValue(key, out var number))
        {
            var field = StencilTemplateDefinition.Field(key);
            _stcNumbers[key] = number = new DeskPlateNumber(
                "Design.Stencil.Field." + key, StencilElementLabel(key),
                field.Unit, field.Min, field.Max, field.Step, 3,
                v => SetStencilElement(key, v), (raw, error) => StencilElementDraft(key, raw, error));
            number.RestoreDraft(_stcElementRaw.GetValueOrDefault(key));
        }
        number.Show(value);
        return number;
    }
    /// <summary>
    /// A null raw value means the draft ended, so the key is removed. Listeners get the key,
    /// whether a draft remains, and the error text.
    /// </summary>
    void StencilElementDraft(string key, string? raw, string error)
    {
        if (raw == null)
            _stcElementRaw.Remove(key);
        else
            _stcElementRaw[key] = raw;
        StencilDraftChanged(this, (key, raw != null, error));
    }
    /// <summary>
    /// The keys are copied to an array first, then each cached editor drops its draft. Drafts for
    /// keys without an editor are simply cleared.
    /// </summary>
    void DiscardStencilElementDrafts()
    {
        foreach (var key in _stcElementRaw.Keys.ToArray())
            if (_stcNumbers.TryGetValue(key, out var number))
                number.DiscardDraft();
        _stcElementRaw.Clear();
    }
    /// <summary>
    /// Keys that are not element keys are returned unchanged.
    /// </summary>
    string StencilElementPlace(string key)
        => StencilTemplateDefinition.ElementKey(key) is not { } element
            ? key
            : CadTexts.Format("Design.Stencil.Element.Place", element.Id, StencilElementLabel(key));
    /// <summary>
    /// The selection fields are set directly, bypassing the select methods, so the 2D session's
    /// selection is not mirrored here. The panel is refreshed before the field is revealed.
    /// </summary>
    void LocateStencilElement(StencilElementKey element)
    {
        if (element.Group == "br")
            _stcSelectedBridge = element.Id;
        else
            _stcSelectedHole = element.Id;
        RefreshStencilPanel();
        var (section, field) = StencilParameterResolver.PlaceOf(element.Group == "br"
            ? StencilTemplateDefinition.BridgeKey(element.Id, element.Field)
            : StencilTemplateDefinition.HoleKey(element.Id, element.Field));
        RevealStencilGroup(section, field);
    }
    // the field's own name, not the raw identifier the session stores
    string StencilElementLabel(string key)
        => StencilTemplateDefinition.ElementKey(key) is { } element
            ? CadTexts["Design.Stencil.Element." + element.Group + "." + element.Field]
            : key;
    /// <summary>
    /// Ignored without an edit, a panel or a valid element key. The single numeric change is
    /// applied to a copy of the values, and then only the whole bridge or hole items list is
    /// written back.
    /// </summary>
    internal void SetStencilElement(string key, double value)
    {
        if (_stcEdit == null || _stcPanel == null || StencilTemplateDefinition.ElementKey(key) is not { } element)
            return;
        var values = StencilValues();
        var next = StencilParameterResolver.Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            [key] = new TemplateNumberValue(value)
        });
        // When the canonical form is unchanged, the edit is a no-op: nothing is written, refreshed
        // or recorded.
        if (StencilParameterResolver.Canonical(next) == StencilParameterResolver.Canonical(values))
            return;
        var items = element.Group == "br" ? "br.items" : "hole.items";
        SetStencilValues(new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            [items] = next[items]
        });
        _stcPanel.RefreshResolution();
        _stcLastFieldGroup = element.Group == "br" ? "bridge" : "hole";
        // The step is recorded with the values from before the edit.
        StencilStepChanged("element", values);
    }
}
