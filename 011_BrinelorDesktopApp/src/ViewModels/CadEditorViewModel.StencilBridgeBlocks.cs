/*
 * Builds the stencil panel's four readout blocks for the template settings view: islands, bridges,
 * connecting web and holes. It works from the current parameter values and the latest evaluation,
 * and it also opens a single bridge for editing. RefreshStencilBridgeBlocks fills each block's
 * lines, chips, numbers, actions and notices, then passes it to vm.SetBlock under the same key it
 * was fetched with. It shares _stcSelectedBridge and _stcSelectedHole with the editing commands,
 * and resets either one when its id is no longer among the parameter values. Editing actions get a
 * command only when the open draft has no errors (and, for some, no import is pending); otherwise
 * they carry a null command plus a reason text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Stencil;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Pairs each stencil dimension group key with its text key. Being expression-bodied, the array
    /// is built anew on every read.
    /// </summary>
    private static ViewportDimensionGroupOption[] StencilDimensionGroups =>
        DimensionGroups("stencil",
            ("auto", "Template.Dim.Group.AutoShort"), ("plate", "Design.Stencil.Dim.Group.Plate"),
            ("bridge", "Design.Stencil.Dim.Group.Bridge"), ("hole", "Design.Stencil.Dim.Group.Hole"),
            ("pen", "Design.Stencil.Dim.Group.Pen"), ("output", "Design.Stencil.Dim.Group.Output"));

    /// <summary>
    /// Picks the item whose dimensions are shown. While the editor window is open, it is the id
    /// stored under "body" in _stcItemIds, or null. Otherwise there must be exactly one selected
    /// design item whose part set uses the "craft.stencil" template; zero or several selected items
    /// give null.
    /// </summary>
    private Guid? StencilDimensionTarget()
    {
        Guid id;
        if (_stcEdit is not null)
        {
            return _stcItemIds.TryGetValue("body", out var body) ? body : null;
        }
        if (_selectedDesignItemIds is { Length: 1 })
        {
            id = _selectedDesignItemIds[0];
        }
        else
        {
            return null;
        }
        // A missing part set or any other template id yields null.
        return _session.FindPartSetByItem(id, true)?.Instance.TemplateId == "craft.stencil" ? id : null;
    }

    /// <summary>Szerkesztő ablakban a legutóbbi mezőcsoport, egyébként <c>plate</c>.</summary>
    private string StencilAutoGroup => _stcEdit is not null ? _stcLastFieldGroup : "plate";

    /// <summary>
    /// Rebuilds the four stencil readouts. Parameter values drive the bridge and hole lists, source
    /// supplies the island/bridge model and dims, and current, pending, source and shown only feed
    /// the shared source notice.
    /// </summary>
    private void RefreshStencilBridgeBlocks(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values, StencilEvaluation? current, bool pending,
        StencilEvaluation? source, CadPartSetTemplateInstance? shown)
    {
        // When present, this notice is appended after each block's own notices, so all four blocks
        // show it.
        var ui = StencilSourceNotice(current, pending, source, shown, "art2");
        DeskPlateNotice[] notices = ui is null ? [] : [ui];
        // draftOk is false when no editor is open (_stcEdit null) or the draft has errors. access
        // also needs no pending import; it gates the 2D-window and re-anchor actions, while
        // rotate, delete and suggest only need draftOk.
        var draftOk = _stcEdit?.DraftErrors is { Count: 0 };
        var access = draftOk && !IsStencilImportPending;
        var editingMode = CadTexts["Design.Stencil.Panel.DraftFirst"];
        // Disabled reason for access-gated actions: the import message while an import is pending,
        // otherwise the draft-first text.
        var busy = IsStencilImportPending ? CadTexts["Design.Stencil.Panel.ImportBusy"] : editingMode;
        var model = source?.Model;
        var islandBlock = StcBlock("island-readout");
        StcClear(islandBlock, false);
        var lines = new List<DeskPlateLine>();
        // The island rule notice comes first; enclosed-island and suggestion notices follow, then
        // the source notice.
        var notices2 = new List<DeskPlateNotice> { new(PpNoticeKind.Info, CadTexts["Design.Stencil.Island.Rule"], "Design.Stencil.Island.Rule") };
        if (model is not null)
        {
            foreach (var st in model.Islands)
            {
                // One line per island: connected or free wording with its area and the Via names
                // joined by the localized separator. The row key ends in the island's index.
                lines.Add(new DeskPlateLine(
                    StencilArgumentText(st.Name),
                    CadTexts.Format(st.Connected ? "Design.Stencil.Island.Connected" : "Design.Stencil.Island.Free",
                        StcMm3(st.Area), string.Join(CadTexts["Design.Stencil.Arg.ListSeparator"], st.Via)),
                    "Design.Stencil.Island." + st.Index.ToString(CultureInfo.InvariantCulture)));
            }
            islandBlock.Chips = [.. model.Islands.Select(i => new DeskPlateChip(StencilArgumentText(i.Name), "", i.Name, null, false))];
            // The "none" line appears only when a model exists but has no islands. Without a model
            // the block has no island lines at all.
            if (model.Islands.Count == 0)
            {
                lines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Island.Count"], CadTexts["Design.Stencil.Island.None"], "Design.Stencil.Island.None"));
            }
            if (model.Islands.Any(i => i.Enclosed))
            {
                notices2.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["Design.Stencil.Island.Enclosed"], "Design.Stencil.Island.Enclosed"));
            }
        }
        // Suggestion rows are appended below the island rows in the same block, keyed by their
        // position in suggest.Items.
        var suggest = StencilSuggestion;
        if (suggest is not null)
        {
            foreach (var (it, i) in suggest.Items.Select((x, i) => (x, i)))
            {
                lines.Add(new DeskPlateLine(
                    CadTexts.Format("Design.Stencil.Suggest.Item", it.Bridge.Id),
                    CadTexts.Format("Design.Stencil.Suggest.ItemValue", StencilArgumentText(it.IslandName),
                        CadTexts[it.ToRoot ? "Design.Stencil.Suggest.ToRoot" : "Design.Stencil.Suggest.ToPiece"], StcMm3(it.Occlusion), StcMm3(it.Width)),
                    "Design.Stencil.Suggest.Item." + i.ToString(CultureInfo.InvariantCulture)));
            }
            // Each unresolved island becomes a warning whose text key is built from its Reason, so
            // every reason value needs a matching text.
            foreach (var (u, i) in suggest.Unresolved.Select((x, i) => (x, i)))
            {
                notices2.Add(new DeskPlateNotice(
                    PpNoticeKind.Warning,
                    CadTexts.Format("Design.Stencil.Suggest.Fail", StencilArgumentText(u.Name),
                        CadTexts["Design.Stencil.Suggest.Fail." + u.Reason]),
                    "Design.Stencil.Suggest.Fail." + i.ToString(CultureInfo.InvariantCulture)));
            }
            // A suggestion with neither items nor unresolved islands shows an info notice instead
            // of staying empty.
            if (suggest.Items.Count == 0 && suggest.Unresolved.Count == 0)
            {
                notices2.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.Stencil.Suggest.Nothing"], "Design.Stencil.Suggest.Nothing"));
            }
        }
        islandBlock.Lines = lines;
        islandBlock.Notices = [.. notices2, .. notices];
        // With no model, hasFree is false, so the run command is disabled.
        var hasFree = model is not null && model.Islands.Any(i => !i.Connected);
        // Run needs draftOk and at least one unconnected island; its disabled text is NoNeed when
        // the draft is fine (nothing free) and the draft-first text otherwise. Adopt needs a
        // suggestion holding at least one item.
        islandBlock.Actions =
        [
            new DeskPlateAction(CadTexts["Design.Stencil.Suggest.Run"],
                draftOk & hasFree ? new AsyncRelayCommand(SuggestStencilBridgesAsync) : null,
                "Design.Stencil.Suggest.Run", "soft", draftOk ? CadTexts["Design.Stencil.Suggest.NoNeed"] : editingMode),
            new DeskPlateAction(CadTexts["Design.Stencil.Suggest.Adopt"],
                suggest is null || suggest.Items.Count == 0 ? null : new RelayCommand(AdoptStencilSuggestion),
                "Design.Stencil.Suggest.Adopt", "soft", CadTexts["Design.Stencil.Suggest.AdoptFirst"]),
        ];
        vm.SetBlock("island-readout", islandBlock);
        // Bridges come from the parameter values, not the evaluation; a null result is treated as
        // an empty list.
        var bridges = TorviNia.Core.Templates.StencilParameterResolver.Bridges(values) ?? [];
        var pickedId = _stcSelectedBridge;
        if (pickedId is not null && bridges.All(bb => bb.Id != pickedId)) _stcSelectedBridge = null; /// A törölt híd a kiválasztásból is kikerül.
        // A híd-szintű sorok és a jogosultság: hídonként egy sor, legfeljebb az útelemzés adatai szerint.
        var bridgeBlock = StcBlock("bridge-readout");
        StcClear(bridgeBlock, false);
        var bridgeLines = new List<DeskPlateLine>();
        var bridgeNotices = new List<DeskPlateNotice> { new(PpNoticeKind.Info, CadTexts["Design.Stencil.Bridge.Rule"], "Design.Stencil.Bridge.Rule") };
        // Each bridge is matched to its evaluated state by Id. With no state, only the source name
        // is shown; a stale state gets the stale text; otherwise the row shows both end names plus
        // effective width and occlusion rounded to 3 places.
        var states = model?.Bridges ?? [];
        foreach (var b in bridges)
        {
            var state = states.FirstOrDefault(s => s.Id == b.Id);
            var value = state is null ? StencilBridgeSourceName(b.Source)
                : state.Stale ? CadTexts.Format("Design.Stencil.Bridge.StaleValue", StencilBridgeSourceName(b.Source))
                : CadTexts.Format("Design.Stencil.Bridge.Value", StencilBridgeSourceName(b.Source),
                    StencilArgumentText(state.EndNameA), StencilArgumentText(state.EndNameB),
                    TorviNia.Core.Templates.StencilParameterResolver.R(state.EffectiveWidth, 3),
                    TorviNia.Core.Templates.StencilParameterResolver.R(state.Occlusion, 3));
            bridgeLines.Add(new DeskPlateLine(b.Id, value, $"Design.Stencil.Bridge.{b.Id}.Line"));
        }
        bridgeBlock.Lines = bridgeLines;
        bridgeBlock.Chips = [.. bridges.Select(b => new DeskPlateChip(b.Id, "", b.Id, null, false))];
        // The 2D bridge action is always listed. Edit, rotate, delete and the number fields are
        // added only when the selection matches a bridge in the values.
        var actions = new List<DeskPlateAction> { new(CadTexts["Design.Stencil.Bridge.Edit2D"], access ? new RelayCommand(() => OpenStencil2D("bridge")) : null, "Design.Stencil.Edit2D.Bridge", "soft", busy) };
        IReadOnlyList<DeskPlateNumber> numbers = [];
        if (bridges.FirstOrDefault(x => x.Id == pickedId) is { } pickedBridge)
        {
            var id = pickedBridge.Id;
            actions.Add(new DeskPlateAction(CadTexts.Format("Design.Stencil.Bridge.Edit", id), access ? new RelayCommand(() => EditStencilBridge(id)) : null, $"Design.Stencil.Bridge.{id}.Edit", "ghost", busy));
            actions.Add(new DeskPlateAction(CadTexts.Format("Design.Stencil.Bridge.Rotate", id), draftOk ? new RelayCommand(() => RotateStencilBridge(id)) : null, $"Design.Stencil.Bridge.{id}.Rotate", "ghost", editingMode));
            actions.Add(new DeskPlateAction(CadTexts.Format("Design.Stencil.Bridge.Delete", id), draftOk ? new RelayCommand(() => DeleteStencilBridge(id)) : null, $"Design.Stencil.Bridge.{id}.Delete", "ghost", editingMode));
            // Five editable numbers for the picked bridge, keyed through BridgeKey with cx, cy,
            // ang, len and w.
            numbers =
            [
                StencilNumber(TorviNia.Core.Templates.StencilTemplateDefinition.BridgeKey(id, "cx"), pickedBridge.Cx),
                StencilNumber(TorviNia.Core.Templates.StencilTemplateDefinition.BridgeKey(id, "cy"), pickedBridge.Cy),
                StencilNumber(TorviNia.Core.Templates.StencilTemplateDefinition.BridgeKey(id, "ang"), pickedBridge.Angle),
                StencilNumber(TorviNia.Core.Templates.StencilTemplateDefinition.BridgeKey(id, "len"), pickedBridge.Length),
                StencilNumber(TorviNia.Core.Templates.StencilTemplateDefinition.BridgeKey(id, "w"), pickedBridge.Width),
            ];
            // Re-anchoring is offered only when the evaluation marks this bridge as stale.
            if (states.FirstOrDefault(s => s.Id == id) is { Stale: true })
            {
                bridgeNotices.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["Design.Stencil.Bridge.StaleNote"], "Design.Stencil.Bridge.StaleNote"));
                actions.Add(new DeskPlateAction(CadTexts.Format("Design.Stencil.Bridge.Reanchor", id), access ? new RelayCommand(() => ReanchorStencilBridge(id)) : null, $"Design.Stencil.Bridge.{id}.Reanchor", "soft", busy));
            }
        }
        // Numbers are replaced only when the sequence differs, so an unchanged selection keeps the
        // existing list instance.
        if (!bridgeBlock.Numbers.SequenceEqual(numbers)) bridgeBlock.Numbers = numbers;
        bridgeBlock.Actions = actions;
        bridgeBlock.Notices = [.. bridgeNotices, .. notices];
        vm.SetBlock("bridge-readout", bridgeBlock);
        // The web readout is built fresh through StcReadout rather than by clearing an existing
        // block.
        var web = new List<DeskPlateLine>();
        var dims = source?.Dims;
        if (dims is not null)
        {
            web.Add(new DeskPlateLine(CadTexts["Design.Stencil.Web.Components"], dims.Components.ToString(CultureInfo.InvariantCulture), "Design.Stencil.Web.Components"));
            // Guards Min, which throws on an empty sequence; with no bridges the minimum-width
            // line is omitted.
            if (dims.Bridges.Count > 0)
            {
                web.Add(new DeskPlateLine(CadTexts["Design.Stencil.Web.MinBridge"], $"{TorviNia.Core.Templates.StencilParameterResolver.R(dims.Bridges.Min(b => b.EffectiveWidth), 3)} mm", "Design.Stencil.Web.MinBridge"));
            }
            if (model is not null)
            {
                web.Add(new DeskPlateLine(CadTexts["Design.Stencil.Web.Necks"], model.Webs.Count.ToString(CultureInfo.InvariantCulture), "Design.Stencil.Web.Necks"));
            }
        }
        // The connection status line is added only when StcLayerLine returns one for the "conn"
        // layer, even when dims is null.
        if (StcLayerLine(source, "conn", "Design.Stencil.Web.Status") is { } connStatus)
        {
            web.Add(connStatus);
        }
        vm.SetBlock("web-readout", StcReadout("web-readout", web, [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.Stencil.Web.Rule"], "Design.Stencil.Web.Rule"), .. notices]));
        var holes = TorviNia.Core.Templates.StencilParameterResolver.Holes(values) ?? [];
        var pickedHole = _stcSelectedHole;
        if (pickedHole is not null && holes.All(hole => hole.Id != pickedHole)) _stcSelectedHole = null; /// Az eltűnt sor táblázata nem kér tovább beállítást.
        var holeBlock = StcBlock("holes-readout");
        StcClear(holeBlock, false);
        var holeLines = new List<DeskPlateLine>();
        // With holes switched off, the block gets no lines, chips or numbers, and its 2D action is
        // disabled with the off reason text.
        var holesOn = TorviNia.Core.Templates.StencilParameterResolver.HoleOn(values);
        if (holesOn)
        {
            foreach (var hole in holes)
            {
                holeLines.Add(new DeskPlateLine(
                    StencilArgumentText(TorviNia.Core.Templates.StencilParameterResolver.HoleName(hole)),
                    CadTexts.Format("Design.Stencil.Hole.Value", TorviNia.Core.Templates.StencilParameterResolver.R(hole.Diameter, 2),
                        TorviNia.Core.Templates.StencilParameterResolver.R(hole.X, 2), TorviNia.Core.Templates.StencilParameterResolver.R(hole.Y, 2)),
                    $"Design.Stencil.Hole.{hole.Id}.Line"));
            }
            // The hole distance line is shown only when the evaluation's dims provide one; values
            // are rounded to 2 places.
            if (source?.Dims?.HoleDistance is { } hd)
            {
                holeLines.Add(new DeskPlateLine(CadTexts["Design.Stencil.Hole.Distance"], $"{TorviNia.Core.Templates.StencilParameterResolver.R(hd, 2)} mm", "Design.Stencil.Hole.Distance"));
            }
        }
        holeBlock.Lines = holeLines;
        holeBlock.Chips = holesOn
            ? [.. holes.Select(h => new DeskPlateChip(TorviNia.Core.Templates.StencilParameterResolver.HoleName(h), "", h.Id, null, false))]
            : [];
        IReadOnlyList<DeskPlateNumber> selNums = [];
        // Three editable numbers (d, x, y) for the picked hole, keyed through HoleKey.
        if (holesOn && holes.FirstOrDefault(hh => hh.Id == pickedHole) is { } hm)
        {
            selNums =
            [
                StencilNumber(TorviNia.Core.Templates.StencilTemplateDefinition.HoleKey(hm.Id, "d"), hm.Diameter),
                StencilNumber(TorviNia.Core.Templates.StencilTemplateDefinition.HoleKey(hm.Id, "x"), hm.X),
                StencilNumber(TorviNia.Core.Templates.StencilTemplateDefinition.HoleKey(hm.Id, "y"), hm.Y),
            ];
        }
        // Same rule as for bridges: the list is reassigned only when its contents change.
        if (!holeBlock.Numbers.SequenceEqual(selNums)) holeBlock.Numbers = selNums;
        holeBlock.Actions = [new DeskPlateAction(CadTexts["Design.Stencil.Hole.Edit2D"], access & holesOn ? new RelayCommand(() => OpenStencil2D("hole")) : null, "Design.Stencil.Edit2D.Hole", "soft", holesOn ? busy : CadTexts["Design.Stencil.Hole.OffReason"])];
        var lHole = new DeskPlateNotice(PpNoticeKind.Info, CadTexts["Design.Stencil.Hole.Rule"], "Design.Stencil.Hole.Rule");
        holeBlock.Notices = [lHole, .. notices];
        vm.SetBlock("holes-readout", holeBlock);
    }

    // Opens the 2D window in bridge mode with this bridge selected (ReanchorStencilBridge's form,
    // without starting a re-anchor).
    internal void EditStencilBridge(string id)
    {
        _stcSelectedBridge = id;
        OpenStencil2D("bridge");
        // If no 2D session is active, it is not in bridge mode, or it lacks this bridge, the
        // method stops here with only _stcSelectedBridge set.
        if (Stencil2DActive() is not { Mode: "bridge" } session || session.Bridges.All(b => b.Id != id))
        {
            return;
        }
        // The session selects the bridge and drops its node selection, then RefreshStencil2D
        // redraws it.
        session.Sel = id;
        session.Node = null;
        RefreshStencil2D();
    }
}
