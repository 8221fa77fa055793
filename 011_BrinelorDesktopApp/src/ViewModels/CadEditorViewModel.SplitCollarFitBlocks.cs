/*
 * Builds the split-collar readout blocks (shaft, fasteners, spec, target) on a template settings
 * view model from the parameter values and an optional evaluation, then hands off to the process
 * block. RefreshSplitCollarFitBlocks sets the blocks in a fixed order: shaft, fast, spec through
 * RefreshSplitCollarSpecBlock, target, and then process. The shaft, fast and target blocks end
 * with the same source notice. The spec block's chips and actions write through
 * SetSplitCollarSpecSource, SetSplitCollarDemoSpec or ApplySplitCollarSet with the "spec" scope.
 * SetSplitCollarDemoSpec adds a demo pair's snapshot numbers to the spec patch before that single
 * set call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using Avalonia.Media.Imaging;
using Brinelor.Desktop.App.Controls;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.SplitCollar;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Localization;
using TorviNia.AiClient;
using Brinelor.Desktop.Accounts;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Every reading, check and relation comes from source. The arguments current, pending and
    /// shown only reach SplitCollarSourceNotice, so a null source still yields the policy lines,
    /// the flag notices and the rule notices.
    /// </summary>
    private void RefreshSplitCollarFitBlocks(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        SplitCollarEvaluation? current,
        bool pending,
        SplitCollarEvaluation? source,
        CadPartSetTemplateInstance shown) {
        // The "fit" context asks for the notice that describes where the readings came from. A
        // null result means there is nothing to add.
        DeskPlateNotice? specNotice =
            SplitCollarSourceNotice(current, pending, source, shown, "fit");
        // The tail is spread after each block's own notices, so the source notice always comes
        // last in the shaft, fast and target blocks.
        DeskPlateNotice[] noticeTail = specNotice is null
            ? Array.Empty<DeskPlateNotice>()
            : new[] { specNotice };
        // --- 杆径贯过槽 / Split collar through shaft: its own readout.
        var shaftLines = new List<DeskPlateLine>();
        // The rule notice is the base, and each flag case inserts at index 0, so a conflict or off
        // notice always leads the rule.
        var shaftNotices = new List<DeskPlateNotice> {
            new(PpNoticeKind.Info,
                SclT("Design.SplitCollar.Shaft.Rule"), "Design.SplitCollar.Shaft.Rule"),
        };
        bool shaftOn = SplitCollarParameterResolver.Flag(values, "shaft.enabled");
        bool shaftIn = SplitCollarParameterResolver.Flag(values, "shaft.inProduct");
        // With shaft.enabled false and shaft.inProduct true, the result is a Danger conflict
        // placed first, then the rule. With both flags false, an Info "off" notice comes first.
        // With shaft.enabled true, only the rule remains.
        if (!shaftOn && shaftIn) {
            shaftNotices.Insert(0, new DeskPlateNotice(PpNoticeKind.Danger,
                SclT("Design.SplitCollar.Shaft.ScopeConflict"),
                "Design.SplitCollar.Shaft.ScopeConflict"));
        } else if (!shaftOn) {
            shaftNotices.Insert(0, new DeskPlateNotice(PpNoticeKind.Info,
                SclT("Design.SplitCollar.Shaft.Off"),
                "Design.SplitCollar.Shaft.Off"));
        }
        // Lines are built when either flag is set, so the conflict case still shows the source,
        // scope and readings that explain it.
        if (shaftOn || shaftIn) {
            string src = SplitCollarParameterResolver.ShaftSource(values);
            // The label text is looked up in the catalog under "shaftSrc.<src>" and
            // "shaftSrc.<src>.sub". When no catalog text exists, it falls back to the definition's
            // name and summary for that source key.
            shaftLines.Add(new DeskPlateLine(
                SclT("Design.SplitCollar.Shaft.Source"),
                SclF("Design.SplitCollar.Shaft.SourceValue",
                    SplitCollarCatalogText("shaftSrc." + src, SplitCollarTemplateDefinition.ShaftSourceName(src)),
                    SplitCollarCatalogText("shaftSrc." + src + ".sub",
                        SplitCollarTemplateDefinition.ShaftSourceSummary(src))),
                AutomationId: "Design.SplitCollar.Shaft.Source") { WrapLabel = true });
            shaftLines.Add(new DeskPlateLine(SclT("Design.SplitCollar.Shaft.Scope"),
                SclT(shaftIn ? "Design.SplitCollar.Shaft.ScopeIn"
                    : "Design.SplitCollar.Shaft.ScopeOut"),
                AutomationId: "Design.SplitCollar.Shaft.Scope") { WrapLabel = true });
            // OfType drops any null that SplitCollarReading returns, so a missing reading leaves
            // no empty row, and the remaining rows keep this order.
            shaftLines.AddRange(new[] {
                SplitCollarReading(source, "d.Cd.Cd", SclT("Design.SplitCollar.Shaft.Cd"), 3),
                SplitCollarReading(source, "d.Cd.Cr", SclT("Design.SplitCollar.Shaft.Cr"), 3),
                SplitCollarReading(source, "d.Lov", SplitCollarDerivedName("d.Lov"), 3),
            }.OfType<DeskPlateLine>());
            SplitCollarShaftFit? shaftFit = source?.ShaftFit;
            if (shaftFit is not null) {
                // Coverage and result rows appear only when their text is non-empty. Each row is
                // independent of the other.
                if (shaftFit.CoverageText.Length > 0)
                    shaftLines.Add(new DeskPlateLine(SclT("Design.SplitCollar.Shaft.Coverage"),
                        SplitCollarArgumentText(shaftFit.CoverageText),
                        AutomationId: "Design.SplitCollar.Shaft.Coverage") { WrapLabel = true });
                if (shaftFit.Why.Length > 0)
                    shaftLines.Add(new DeskPlateLine(SclT("Design.SplitCollar.Shaft.Result"),
                        SplitCollarArgumentText(shaftFit.Why),
                        AutomationId: "Design.SplitCollar.Shaft.Result") { WrapLabel = true });
            }
        }
        // The collection expression keeps the shaft notices first and the source notice last.
        vm.SetBlock("shaft-readout", SclReadout("shaft-readout", shaftLines,
            [.. shaftNotices, .. noticeTail]));
        // --- 紧固件 / Fasteners: the whole evaluation, reading by reading.
        var fastLines = new List<DeskPlateLine>();
        // When present, the "d.Ge.e" reading leads the fastener lines, ahead of any check rows.
        DeskPlateLine? eLine = SplitCollarReading(
            source, "d.Ge.e", SclT("Design.SplitCollar.Fast.e"), 3);
        if (eLine is not null) fastLines.Add(eLine);
        SplitCollarFastenerChecks? fasteners = source?.Fasteners;
        if (fasteners is not null) {
            if (fasteners.Hole.Why.Length > 0)
                fastLines.Add(new DeskPlateLine(SclT("Design.SplitCollar.Fast.Hole"),
                    SplitCollarArgumentText(fasteners.Hole.Why),
                    AutomationId: "Design.SplitCollar.Fast.Hole") { WrapLabel = true });
            if (fasteners.Length.Why.Length > 0)
                fastLines.Add(new DeskPlateLine(SclT("Design.SplitCollar.Fast.Length"),
                    SplitCollarArgumentText(fasteners.Length.Why),
                    AutomationId: "Design.SplitCollar.Fast.Length") { WrapLabel = true });
            // Whenever fastener checks exist, the support row is added. It shows either the OK
            // text or every violation joined with the localized list separator.
            fastLines.Add(new DeskPlateLine(SclT("Design.SplitCollar.Fast.Support"),
                fasteners.Support.Ok
                    ? SclT("Design.SplitCollar.Fast.SupportOk")
                    : string.Join(SclT("Design.SplitCollar.Arg.ListSeparator"),
                        fasteners.Support.Violations.Select(SplitCollarArgumentText)),
                AutomationId: "Design.SplitCollar.Fast.Support") { WrapLabel = true });
            fastLines.Add(new DeskPlateLine(SclT("Design.SplitCollar.Fast.Bearing"),
                SclT(fasteners.BearingComplete
                    ? "Design.SplitCollar.Fast.BearingFull"
                    : "Design.SplitCollar.Fast.BearingPartial"),
                AutomationId: "Design.SplitCollar.Fast.Bearing") { WrapLabel = true });
            // Each bearing result adds one row. A Side above zero reads "+X" with id suffix "pos";
            // zero or below reads "−X" with "neg".
            foreach (SplitCollarBearingResult b in fasteners.Bearing) {
                string side = b.Side > 0 ? "+X" : "−X";
                fastLines.Add(new DeskPlateLine(
                    SclF("Design.SplitCollar.Fast.BearingSide", side),
                    SclF("Design.SplitCollar.Fast.BearingSideValue",
                        SplitCollarBearingPartText(b.Head, true),
                        SplitCollarBearingPartText(b.Nut, false)),
                    AutomationId: "Design.SplitCollar.Fast.Bearing." + (b.Side > 0 ? "pos" : "neg")) { WrapLabel = true });
            }
        }
        // The relations summary and rows need a non-null source with at least one relation row. An
        // empty list adds nothing.
        if (source is not null && source.Relations is { Count: > 0 }) {
            SplitCollarEvaluation real = source;
            // Separated (Sep, the 016 rows' own "nothing to show" class; once "Spec") rows are hidden unless they bear load. The summary shows the total and
            // the visible count, so for example 7 rows with 2 hidden spec rows reads 7 and 5.
            List<SplitCollarRelationRow> visible =
                real.Relations.Where(r => r.Class != SplitCollarRelationClass.Sep || r.Bearing).ToList();
            fastLines.Add(new DeskPlateLine(SclT("Design.SplitCollar.Fast.Relations"),
                SclF("Design.SplitCollar.Fast.RelationsValue",
                    real.Relations.Count, visible.Count),
                AutomationId: "Design.SplitCollar.Fast.Relations") { WrapLabel = true });
            // The index counts visible rows only, so the automation ids run 0 to visible.Count − 1
            // whatever rows were hidden. With 7 rows and 2 hidden, the ids are 0 to 4.
            foreach ((SplitCollarRelationRow r, int i) in visible.Select((x, i) => (x, i))) {
                fastLines.Add(new DeskPlateLine(
                    SplitCollarArgumentText(r.Pair),
                    SclF("Design.SplitCollar.Fast.RelationValue",
                        SplitCollarArgumentText(SplitCollarRelations.Word(r)),
                        SplitCollarArgumentText(SplitCollarRelations.Distance(r)),
                        SplitCollarArgumentText(r.MethodText)),
                    AutomationId: "Design.SplitCollar.Fast.Relation." + i.ToString(CultureInfo.InvariantCulture)) { WrapLabel = true });
            }
        }
        // The fast block's notices are its rule followed by the source tail.
        vm.SetBlock("fast-readout", SclReadout("fast-readout", fastLines,
            [new DeskPlateNotice(PpNoticeKind.Info,
                    SclT("Design.SplitCollar.Fast.Rule"), "Design.SplitCollar.Fast.Rule"), .. noticeTail]));
        // The spec block is refreshed between the fast and target blocks. It reads only values and
        // source, not the source notice.
        RefreshSplitCollarSpecBlock(vm, values, source);
        // --- 目标 / Target.
        string target = SplitCollarParameterResolver.Target(values);
        // The policy row is always present and is built from the target key alone, so it shows
        // even when source is null.
        var targetLines = new List<DeskPlateLine> {
            new(SclT("Design.SplitCollar.Target.Policy"),
                SclF("Design.SplitCollar.Target.PolicyValue",
                    SplitCollarCatalogText("target." + target, SplitCollarTemplateDefinition.TargetName(target)),
                    SplitCollarCatalogText("target." + target + ".sub",
                        SplitCollarTemplateDefinition.TargetSummary(target))),
                AutomationId: "Design.SplitCollar.Target.Policy") { WrapLabel = true },
        };
        if (source is not null) {
            // Install needs are numbered in evaluation order for their automation ids. Ok chooses
            // between the pass and fail formats, and both embed the need's Why text.
            foreach ((SplitCollarInstallNeed n, int i) in source.InstallNeeds.Select((x, i) => (x, i)))
                targetLines.Add(new DeskPlateLine(SplitCollarArgumentText(n.Name),
                    SclF(n.Ok ? "Design.SplitCollar.Target.NeedOk" : "Design.SplitCollar.Target.NeedFail",
                        SplitCollarArgumentText(n.Why)),
                    AutomationId: "Design.SplitCollar.Target.Need." + i.ToString(CultureInfo.InvariantCulture)) { WrapLabel = true });
            targetLines.Add(new DeskPlateLine(SclT("Design.SplitCollar.Target.Result"),
                SplitCollarArgumentText(source.InstallResult), AutomationId: "Design.SplitCollar.Target.Result") {
                    WrapLabel = true,
                });
        }
        // The rule text depends on whether the target is "install", but the notice id stays
        // "Design.SplitCollar.Target.Rule" for both texts.
        vm.SetBlock("target-readout", SclReadout("target-readout", targetLines,
            [new DeskPlateNotice(PpNoticeKind.Info,
                    SclT(target == "install"
                        ? "Design.SplitCollar.Target.RuleInstall" : "Design.SplitCollar.Target.RuleDesign"),
                    "Design.SplitCollar.Target.Rule"), .. noticeTail]));
        // The process block is refreshed last and takes only the values.
        RefreshSplitCollarProcessBlock(vm, values);
    }

    /// <summary>Spec block: the recorded pair and its two parts, each with its source and id,
    /// and this document's snapshot; the demo pairs; source chips per part; clear the record.
    /// Writes go through the one set path.</summary>
    private void RefreshSplitCollarSpecBlock(TemplateSettingsViewModel vm, IReadOnlyDictionary<string, TemplateParameterValue> values,
        SplitCollarEvaluation? source) {
        DeskPlateBlockViewModel block = SclBlock("spec-readout"); SclClear(block);
        // The spec's state comes from the desk reading when present, else from the values alone.
        SplitCollarSpecState state = source?.Spec.SpecState
            ?? SplitCollarTemplateDefinition.SpecState(
                values, k => SplitCollarParameterResolver.N(values, k));
        // A desk reading's spec state wins over one derived from values. When source is null, the
        // state is rebuilt from the values, with numbers read through the resolver.
        SplitCollarFastenerSpec spec = state.Spec;
        var lines = new List<DeskPlateLine>();
        // DemoPairName returns null for a pair that is not a demo. The pair row then shows the raw
        // pair text, or the catalog's "pair.unrec" fallback when that text is empty.
        string pair = SplitCollarTemplateDefinition.DemoPairName(spec.Pair);
        lines.Add(new(SclT("Design.SplitCollar.Spec.Pair"),
            pair is not null ? SplitCollarCatalogText("pair." + spec.Pair, pair)
                : (spec.Pair.Length > 0 ? spec.Pair
                    : SplitCollarCatalogText("pair.unrec", "未记录配套")),
            AutomationId: "Design.SplitCollar.Spec.Pair") { WrapLabel = true });
        // A part's text translates only where it is the demo pair's own reading.
        foreach ((SplitCollarSpecPart part, string key) in new[] {
            (spec.Screw, "screw"), (spec.Nut, "nut") }) {
            // An absent part gets no rows here, but it still gets source chips further down.
            if (!part.Present) continue;
            // Per-key translation: each part translates independently.
            string shownValue = SplitCollarTemplateDefinition.DemoPairName(spec.Pair) is not null
                && part.SourceText == (key == "screw"
                    ? SplitCollarTemplateDefinition.DemoSpec(spec.Pair).Screw.SourceText
                    : SplitCollarTemplateDefinition.DemoSpec(spec.Pair).Nut.SourceText)
                ? SplitCollarCatalogText("pair." + spec.Pair + "." + key, part.SourceText)
                : part.SourceText;
            // Each present part adds two rows: its source kind with the shown value, then its id,
            // version and confirmation.
            lines.Add(new(SclT("Design.SplitCollar.Spec." + key),
                SclF("Design.SplitCollar.Spec.PartValue",
                    SplitCollarCatalogText("specSrc." + part.SourceKind,
                        SplitCollarTemplateDefinition.SpecSourceKindName(part.SourceKind)),
                    shownValue),
                AutomationId: "Design.SplitCollar.Spec." + key) { WrapLabel = true });
            // Empty fields show placeholders: an empty id shows the Unrecorded text, an empty
            // version shows "—", and an empty confirmation shows NotConfirmed.
            lines.Add(new(SclT("Design.SplitCollar.Spec." + key + "Id"),
                SclF("Design.SplitCollar.Spec.IdValue",
                    part.Id.Length > 0 ? part.Id : SclT("Design.SplitCollar.Spec.Unrecorded"),
                    part.Version.Length > 0 ? part.Version : "—",
                    part.ConfirmedAt.Length > 0 ? part.ConfirmedAt : SclT("Design.SplitCollar.Spec.NotConfirmed")),
                AutomationId: "Design.SplitCollar.Spec." + key + "Id") { WrapLabel = true });
        }
        // With a snapshot, each FastKeys key appears in order as "key value", using "—" when the
        // value is missing or empty. The entries are joined with the reading separator, and an
        // edited or same suffix follows, chosen by state.Differs.
        lines.Add(new(SclT("Design.SplitCollar.Spec.Snapshot"),
            spec.HasSnapshot
                ? string.Join(SclT("Design.SplitCollar.Arg.ReadingSeparator"),
                    SplitCollarTemplateDefinition.FastKeys.Select(
                        k => k.Item1 + " " + (spec.Snapshot.TryGetValue(k.Item1, out string? v) && v.Length > 0 ? v : "—")))
                    + SclT(state.Differs
                        ? "Design.SplitCollar.Spec.SnapshotEdited" : "Design.SplitCollar.Spec.SnapshotSame")
                : SclT("Design.SplitCollar.Spec.SnapshotNone"),
            AutomationId: "Design.SplitCollar.Spec.Snapshot") { WrapLabel = true });
        // The notices keep this order: rule, demo mark, differs warning, unknown pair, missing
        // thread. Each notice after the rule appears only when its flag holds.
        var specNotices = new List<DeskPlateNotice> {
            new(PpNoticeKind.Info, SclT("Design.SplitCollar.Spec.Rule"),
                "Design.SplitCollar.Spec.Rule"),
        };
        if (state.Demo) specNotices.Add(new(PpNoticeKind.Info,
            SplitCollarCatalogText("demoMark", "演示尺寸（不是标准件、不是实物）"), "Design.SplitCollar.Spec.Demo"));
        // Every differing field is named through SplitCollarFieldLabel and joined into one
        // warning.
        if (state.Differs) specNotices.Add(new(PpNoticeKind.Warning,
            SclF("Design.SplitCollar.Spec.Differs", string.Join(SclT("Design.SplitCollar.Arg.ListSeparator"),
                state.Diff.Select(SplitCollarFieldLabel))),
            "Design.SplitCollar.Spec.Differs"));
        if (!state.PairOk) specNotices.Add(new(PpNoticeKind.Warning,
            SclT("Design.SplitCollar.Spec.PairUnknown"), "Design.SplitCollar.Spec.PairUnknown"));
        if (state.ThreadMissing) specNotices.Add(new(PpNoticeKind.Info,
            SclT("Design.SplitCollar.Spec.ThreadMissing"), "Design.SplitCollar.Spec.Thread"));
        // The chips below are made for both screw and nut, one per source kind, even for an absent
        // part. An empty recorded kind counts as "unrec" when the selected chip is chosen.
        block.Lines = lines;
        block.Notices = specNotices;
        // Source chips: one per part and source kind; the active one is the part's recorded source.
        block.Chips = [.. new[] { (key: "screw", part: spec.Screw), (key: "nut", part: spec.Nut) }
            .SelectMany(x => SplitCollarTemplateDefinition.SpecSourceKinds.Select(kind => new DeskPlateChip(
                SclF("Design.SplitCollar.Spec.SourceChip",
                    SclT("Design.SplitCollar.Spec." + x.key),
                    SplitCollarCatalogText("specSrc." + kind,
                        SplitCollarTemplateDefinition.SpecSourceKindName(kind))),
                detail: "",
                automationId: SplitCollarSpecSourceChipId(x.key, kind),
                command: new RelayCommand(() => SetSplitCollarSpecSource(x.key, kind)),
                isSelected: (x.part.SourceKind.Length > 0 ? x.part.SourceKind : "unrec") == kind)))];
        // Ready is false when _sclEdit is null or has any draft error. The demo and clear actions
        // then carry a null command alongside the DraftFirst text.
        bool ready = _sclEdit?.DraftErrors is { Count: 0 };
        // One action is made per demo pair, in DemoPairs order, and the clear action is appended
        // after them.
        List<DeskPlateAction> actions = SplitCollarTemplateDefinition.DemoPairs.Select(pair => new DeskPlateAction(
            SclF("Design.SplitCollar.Spec.UseDemo",
                SplitCollarCatalogText("pair." + pair, SplitCollarTemplateDefinition.DemoPairName(pair))),
            ready ? new RelayCommand(() => SetSplitCollarDemoSpec(pair)) : null,
            "Design.SplitCollar.Spec.Use." + pair, "ghost", SclT("Design.SplitCollar.Panel.DraftFirst"))).ToList();
        // Clearing sends ClearSpecPatch through the same "spec" set path that the demo and source
        // writes use.
        actions.Add(new(SclT("Design.SplitCollar.Spec.Clear"),
            ready ? new RelayCommand(() => ApplySplitCollarSet(
                SplitCollarTemplateDefinition.ClearSpecPatch(), "spec")) : null,
            "Design.SplitCollar.Spec.Clear", "ghost", SclT("Design.SplitCollar.Panel.DraftFirst")));
        // The new action list is assigned only when TryKeep returns false. Otherwise the block
        // keeps its current Actions.
        if (!DeskPlateAction.TryKeep(block.Actions, actions))
            block.Actions = actions;
        // The block was filled in place, so this call registers it under the same "spec-readout"
        // id it was fetched by.
        vm.SetBlock("spec-readout", block);
    }
    /// <summary>Writes a demo pair's spec together with its snapshot numbers in one spec set.</summary>
    internal void SetSplitCollarDemoSpec(string pair) {
        SplitCollarFastenerSpec spec = SplitCollarTemplateDefinition.DemoSpec(pair);
        // The patch starts from the spec fields, and the snapshot numbers then go into the same
        // dictionary.
        Dictionary<string, TemplateParameterValue> values = SplitCollarTemplateDefinition.SpecPatch(spec);
        // Each FastKeys pair maps a snapshot key to a parameter. A snapshot string that parses as
        // an invariant-culture float overwrites that parameter, so "12.5" becomes 12.5. A missing
        // or unparsable entry leaves the patch as SpecPatch built it.
        foreach ((string key, string parameter) in SplitCollarTemplateDefinition.FastKeys)
            if (spec.Snapshot.TryGetValue(key, out string? raw) &&
                double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                values[parameter] = new TemplateNumberValue(d);
        // One set call carries both the spec and its numbers, so they are applied together under
        // the "spec" scope.
        ApplySplitCollarSet(values, "spec");
    }

}
