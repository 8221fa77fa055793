/*
 * Rebuilds the split-collar readout blocks on a template settings view model and supplies the
 * member picker shown in the style block. RefreshSplitCollarDimBlocks builds one readout per block
 * key and registers it with vm.SetBlock. The keys are style, bore, body, split, lug, hole and
 * material. Most values come from the source evaluation, the bore delta from the parameter values,
 * and the labels from the localized SclT and SclF texts. SplitCollarMemberSelector keeps one
 * selector in _sclMemberSelector, ties it to the _sclEdit value it was built under, and refreshes
 * only its options and current role on later calls.
 */
using TorviNia.AiClient;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Services;
using System.Runtime.CompilerServices;
using TorviNia.Geometry.Templates.SplitCollar;
using System.Numerics;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Clipper2Lib;
using TorviNia.Geometry;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>CAD editor VM: split-collar template readouts and member picker.</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    // GCS-0.73 — SCL Dh/Re/Rr/ti readback display block (ARG-1 token · GC-1).
    private void RefreshSplitCollarDimBlocks(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values, SplitCollarEvaluation? current, bool pending, SplitCollarEvaluation? source, CadPartSetTemplateInstance? shown)
    {
        // The notice is built once and appended as the tail of the bore, body, split, lug, hole
        // and material blocks, but not the style block.
        var notice = SplitCollarSourceNotice(current, pending, source, shown, "dim");
        // With no notice, the tail is empty, so each `.. tail` spread below adds nothing.
        var tail = notice == null ? Array.Empty<DeskPlateNotice>() : new[] { notice };
        // The structure key picks the current style card and its summary text. The S02 flag
        // switches the style and split rule texts and decides whether the member picker is
        // attached.
        var structureKey = SplitCollarParameterResolver.StructureKey(values);
        var strengthS02 = SplitCollarParameterResolver.IsS02(values);
        // GCS-0.81 idx 17 — named style: one card per structure; the current structure and
        // its printed/purchased members are shown read-only.
        var structureImages = SclBlock("style-readout").Images;
        // The images read just above come from the block still registered under "style-readout",
        // before SetBlock replaces it. The members line joins printed and purchased role names
        // with the localized separator.
        var styleBlock = SclReadout("style-readout", [
            new(SclT("Design.SplitCollar.Style.Current"), SclF("Design.SplitCollar.Style.CurrentValue", SplitCollarStructureName(structureKey), SplitCollarCatalogText($"structure.{structureKey}.sub", SplitCollarTemplateDefinition.StructureSummary(structureKey))), "Design.SplitCollar.Style.Current") { WrapLabel = true },
            new(SclT("Design.SplitCollar.Style.Members"), SclF("Design.SplitCollar.Style.MembersValue", string.Join(SclT("Design.SplitCollar.Arg.ListSeparator"), SplitCollarParameterResolver.PrintMembers(values).Select(SplitCollarRoleName)), string.Join(SclT("Design.SplitCollar.Arg.ListSeparator"), SplitCollarParameterResolver.PurchasedMembers(values).Select(SplitCollarRoleName))), "Design.SplitCollar.Style.Members") { WrapLabel = true },
        ], [new DeskPlateNotice(PpNoticeKind.Info, SclT(strengthS02 ? "Design.SplitCollar.Style.RuleS02" : "Design.SplitCollar.Style.RuleS01"), "Design.SplitCollar.Style.Rule")], true, false);
        // ARG-2 — the shared val-card family, per card by capability state [#663/#664]:
        // current card IS-NOW, the other NOT-NOW.
        styleBlock.Images = SplitCollarCardButtons(structureImages, SplitCollarStructureCardKeys, structureKey);
        // The member picker is offered only for the S02 strength structure.
        styleBlock.Selector = strengthS02 ? SplitCollarMemberSelector(values) : null;
        // Card buttons and the selector are attached before registering, so the block is set once
        // with its final content.
        vm.SetBlock("style-readout", styleBlock);

        // C-1 — view-dependent scope: toggling Ø/R NEVER mutates parameters [#663/#664].
        var radial = SplitCollarRadialView;
        // Readings that come back null add no row, so the bore block may hold only the delta line,
        // or no line at all.
        var dimLines = new List<DeskPlateLine>();
        // Every dimension reading in this method passes 3 as its last argument; the bore delta
        // below uses 4.
        var dh = SplitCollarReading(source, "d.Dh", SplitCollarDerivedName("d.Dh"), 3);
        if (dh != null) dimLines.Add(dh);
        // The bore delta is read from the parameter values rather than from the source evaluation.
        var bore = SplitCollarParameterResolver.N(values, "bore.diameterDelta");
        // A non-finite delta adds no row. The radial view shows the converted value beside the
        // diametral one; the diametral view shows only the diametral value.
        if (double.IsFinite(bore))
            dimLines.Add(new DeskPlateLine(radial ? SclT("Design.SplitCollar.Bore.Radial") : SclT("Design.SplitCollar.Bore.Diametral"), radial ? SclF("Design.SplitCollar.Bore.RadialValue", SplitCollarParameterResolver.R(SplitCollarParameterResolver.DeltaInView(bore, "rad"), 4), SplitCollarParameterResolver.R(bore, 4)) : SclF("Design.SplitCollar.Bore.DiametralValue", SplitCollarParameterResolver.R(bore, 4)), "Design.SplitCollar.Bore.Delta") { WrapLabel = true });
        // The two chips attached next carry !radial and radial as their last argument, so exactly
        // one of them is marked at a time.
        var bvm = SclReadout("bore-readout", dimLines, [new DeskPlateNotice(PpNoticeKind.Info, SclT("Design.SplitCollar.Bore.Rule"), "Design.SplitCollar.Bore.Rule"), .. tail], false, true);
        bvm.Chips = [new DeskPlateChip(SclT("Design.SplitCollar.Bore.ViewDia"), "", "Design.SplitCollar.DeltaView.dia", new RelayCommand(() => PickSplitCollarDeltaView("dia")), !radial),
            new DeskPlateChip(SclT("Design.SplitCollar.Bore.ViewRad"), "", "Design.SplitCollar.DeltaView.rad", new RelayCommand(() => PickSplitCollarDeltaView("rad")), radial)];
        // D3-a — one second-view number over the separated D value only.
        IReadOnlyList<DeskPlateNumber> numbers = radial ? [SplitCollarRadialNumber(bore)] : Array.Empty<DeskPlateNumber>();
        // Numbers is replaced only when its elements differ, so an unchanged list keeps the
        // current instance on the block.
        if (!bvm.Numbers.SequenceEqual(numbers)) bvm.Numbers = numbers;
        // The bore block is registered after its chips and numbers are set.
        vm.SetBlock("bore-readout", bvm);
        // The nullable line array is filtered with OfType, which drops null readings. For example,
        // if "d.Rr.r" returns null, the body block shows two lines.
        vm.SetBlock("body-readout", SclReadout("body-readout", new DeskPlateLine?[]
        {
            SplitCollarReading(source, "d.Rr.R", SclT("Design.SplitCollar.Body.OuterRadius"), 3),
            SplitCollarReading(source, "d.Rr.r", SclT("Design.SplitCollar.Body.BoreRadius"), 3),
            SplitCollarReading(source, "d.t.tRing", SclT("Design.SplitCollar.Body.tRing"), 3),
        }.OfType<DeskPlateLine>(), [new DeskPlateNotice(PpNoticeKind.Info, SclT("Design.SplitCollar.Body.Rule"), "Design.SplitCollar.Body.Rule"), .. tail], false, false));
        // Same filtered pattern with a single reading. The rule text is chosen by the S02 flag, as
        // in the style block.
        vm.SetBlock("split-readout", SclReadout("split-readout", new DeskPlateLine?[] { SplitCollarReading(source, "d.Rr.a", SclT("Design.SplitCollar.Split.a"), 3) }.OfType<DeskPlateLine>(), [new DeskPlateNotice(PpNoticeKind.Info, SclT(strengthS02 ? "Design.SplitCollar.Split.RuleS02" : "Design.SplitCollar.Split.RuleS01"), "Design.SplitCollar.Split.Rule"), .. tail], false, false));
        // Lug dimensions: five readings, each dropped when null.
        vm.SetBlock("lug-readout", SclReadout("lug-readout", new DeskPlateLine?[] { SplitCollarReading(source, "d.x.x0", SclT("Design.SplitCollar.Lug.x0"), 3), SplitCollarReading(source, "d.x.x1", SclT("Design.SplitCollar.Lug.x1"), 3), SplitCollarReading(source, "d.t.tRoot", SclT("Design.SplitCollar.Lug.tRoot"), 3), SplitCollarReading(source, "d.t.tEar", SclT("Design.SplitCollar.Lug.tEar"), 3), SplitCollarReading(source, "d.Ge.G", SclT("Design.SplitCollar.Lug.G"), 3) }.OfType<DeskPlateLine>(), [new DeskPlateNotice(PpNoticeKind.Info, SclT("Design.SplitCollar.Lug.Rule"), "Design.SplitCollar.Lug.Rule"), .. tail], false, false));
        // Hole dimensions: five readings, each dropped when null.
        vm.SetBlock("hole-readout", SclReadout("hole-readout", new DeskPlateLine?[] { SplitCollarReading(source, "d.x.xb", SclT("Design.SplitCollar.Hole.xb"), 3), SplitCollarReading(source, "d.x.zb", SclT("Design.SplitCollar.Hole.zb"), 3), SplitCollarReading(source, "d.t.tEnd", SclT("Design.SplitCollar.Hole.tEnd"), 3), SplitCollarReading(source, "d.t.tInner", SclT("Design.SplitCollar.Hole.tInner"), 3), SplitCollarReading(source, "d.t.tZ", SclT("Design.SplitCollar.Hole.tZ"), 3) }.OfType<DeskPlateLine>(), [new DeskPlateNotice(PpNoticeKind.Info, SclT("Design.SplitCollar.Hole.Rule"), "Design.SplitCollar.Hole.Rule"), .. tail], false, false));
        // GCS-0.73 ARG-1 material readback — the analytic per-check rows, then the
        // measured vs analytic comparison, when a source evaluation exists.
        var materialLines = new List<DeskPlateLine>();
        // Without a source evaluation, the material block holds only its rule notice and the tail.
        if (source != null)
        {
            // Adds one line per analytic check. The check id goes into both the label and the line
            // key, so each check gets its own key.
            foreach (var row in source.Checks) materialLines.Add(new DeskPlateLine(SclF("Design.SplitCollar.Material.Analytic", row.Id), SplitCollarArgumentText(row.Message), $"Design.SplitCollar.Material.Check.{row.Id}") { WrapLabel = true });
            // States Ok, Unconfirmed and Low map to their own format keys, and any other state
            // falls to the Bad format. Measured and analytic values both pass through SclMm3.
            if (source.ReadbackVerdict is { } verdict) foreach (var item in verdict.Items) materialLines.Add(new DeskPlateLine(SplitCollarArgumentText(item.Name), SclF(item.State switch { SplitCollarReadbackState.Ok => "Design.SplitCollar.Readback.Ok", SplitCollarReadbackState.Unconfirmed => "Design.SplitCollar.Readback.Unconfirmed", SplitCollarReadbackState.Low => "Design.SplitCollar.Readback.Low", _ => "Design.SplitCollar.Readback.Bad" }, SclMm3(item.Measured), SclMm3(item.Analytic)), $"Design.SplitCollar.Readback.{item.Key}") { WrapLabel = true });
        }
        // The material block is registered even when it has no lines.
        vm.SetBlock("material-readout", SclReadout("material-readout", materialLines, [new DeskPlateNotice(PpNoticeKind.Info, SclT("Design.SplitCollar.Material.Rule"), "Design.SplitCollar.Material.Rule"), .. tail], false, false));
    }
    // GCS-0.81 idx 20 — the shared member picker: its options list EVERY printed member
    // as a click target, labelled with the member's short id when it has one.
    private DeskPlateSelector SplitCollarMemberSelector(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The selector is rebuilt when none exists or when it was built under a different _sclEdit
        // value; otherwise the cached one is reused.
        if (_sclMemberSelector == null || _sclMemberSelectorEdit != _sclEdit)
        {
            // GCS-0.84 #732 — GENERATION-GUARDED: a selector built for an older edit session
            // must not write the current one; the guard drops such picks.
            var edit = _sclEdit;
            // Recording the edit value here lets later calls in the same session reuse this
            // selector.
            _sclMemberSelectorEdit = edit;
            // The callback captures the local copy of the edit value rather than the field, so a
            // later change to _sclEdit makes the comparison fail.
            _sclMemberSelector = new DeskPlateSelector("Design.SplitCollar.MemberPicker", SclT("Design.SplitCollar.Style.MemberPicker"), role => { if (edit == _sclEdit) SelectSplitCollarMember(role); });
        }
        // Options come from the printed members only. A role with an entry in _sclItemIds gets a
        // label with its short id; the rest show the role name alone.
        var options = SplitCollarParameterResolver.PrintMembers(values).Select(r => new DeskPlateSelectorOption(r, _sclItemIds.TryGetValue(r, out var memberId) ? SclF("Design.SplitCollar.Style.MemberOption", SplitCollarRoleName(r), SplitCollarParameterResolver.ShortId(memberId)) : SplitCollarRoleName(r), false)).ToArray();
        // GCS-0.84 idx 23.1 #10 — the current role is the one-shot click intent if set,
        // otherwise the single selected item resolved through its template membership;
        // no single selection → no current role.
        var role = _sclSelectedRole ?? (_selectedDesignItemIds is { Length: 1 } selected ? _sclItemIds.FirstOrDefault(p => p.Value == selected[0]).Key : null) ?? "";
        // If the reverse lookup in _sclItemIds finds no match, FirstOrDefault returns a default
        // pair with a null Key, so the role falls back to "", as it does with zero or several
        // selected items.
        _sclMemberSelector.Show(options, role, SclT("Design.SplitCollar.Style.MemberPicker"));
        // Callers get the same cached instance each time, with refreshed options and role.
        return _sclMemberSelector;
    }

}
