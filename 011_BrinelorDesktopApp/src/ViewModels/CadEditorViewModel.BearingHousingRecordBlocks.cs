/*
 * Builds one read-only panel block per bearing-housing record kind and performs that kind's link
 * and unlink actions. The refresh walks every kind in RecordKinds. For each kind it asks
 * BearingHousingParameterResolver for the record state, link data and history held in the template
 * values. It turns these into label lines, notices and actions under keys prefixed with the kind,
 * then stores the block and a status hint on the settings view model. Link and unlink are run from
 * the commands in that block. Each writes the resolver's new value set through
 * ApplyBearingHousingSet and leaves a deferred note in _brhNote.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Brinelor.Desktop.App.Controls;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BearingHousing;

namespace Brinelor.Desktop.App.ViewModels;

// The bearing housing's record blocks and their link / unlink actions, in the Bushing form
// (CadEditorViewModel.Bushing.RecordSectionTexts.cs RefreshBushingRecordBlocks, CadEditorViewModel.BushingJ01Block.cs RefreshBushingRecordBlock, CadEditorViewModel.Bushing.RecordLinks.cs
// LinkBushingRecord / UnlinkBushingRecord) over 019 BearingHousingParameterResolver's Record*
// members and the Design.BearingHousing.Record.* texts.
public sealed partial class CadEditorViewModel
{
    /// <summary>One block per record kind, all compared against the same record base.</summary>
    private void RefreshBearingHousingRecordBlocks(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        BearingHousingEvaluation? current, bool pending,
        BearingHousingEvaluation? source, CadPartSetTemplateInstance? shown)
    {
        BearingHousingRecordBase();
        foreach (var kind in BearingHousingTemplateDefinition.RecordKinds)
            RefreshBearingHousingRecordBlock(vm, values, current, pending, source, shown, kind);
    }

    private void RefreshBearingHousingRecordBlock(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        BearingHousingEvaluation? current, bool pending,
        BearingHousingEvaluation? source, CadPartSetTemplateInstance? shown, string kind)
    {
        const string NS = "Design.BearingHousing.Record.";
        var ns = NS + kind + ".";
        // Facts come from the source evaluation when one is given, then from the last stored
        // evaluation, then from BearingHousingRecordFacts.None, so the block can still be drawn
        // before any evaluation exists.
        var facts = (source ?? _brhLastEvaluation)?.RecordFacts ?? BearingHousingRecordFacts.None;
        var state = BearingHousingParameterResolver.RecordState(values, facts, kind);
        var linked = BearingHousingParameterResolver.RecordLinked(values, kind);
        var history = BearingHousingParameterResolver.RecordHistory(values, kind);
        var lines = new List<DeskPlateLine>
        {
            new(BrhT(NS + "State"), BearingHousingArgumentText(BearingHousingParameterResolver.RecordLabel(state)), ns + "State") { WrapLabel = true },
        };
        foreach (var change in state.Changes)
        {
            // A change's own Detail text wins. Keys under "geo." or "x." only say that the value
            // changed, because no readable before/after pair is printed for them. Any other key
            // shows its From and To values as formatted by RecordShow.
            var text = !string.IsNullOrEmpty(change.Detail) ? BearingHousingArgumentText(change.Detail)
                : change.Key.StartsWith("geo.", StringComparison.Ordinal) || change.Key.StartsWith("x.", StringComparison.Ordinal)
                    ? BrhT(NS + "Changed")
                    : BrhF(NS + "FromTo",
                        BearingHousingArgumentText(BearingHousingParameterResolver.RecordShow(change.Key, change.From)),
                        BearingHousingArgumentText(BearingHousingParameterResolver.RecordShow(change.Key, change.To)));
            lines.Add(new(BrhF(NS + "Change", BearingHousingArgumentText(change.Group), BearingHousingArgumentText(change.Name)),
                text, ns + "Change." + change.Key) { WrapLabel = true });
        }
        foreach (var miss in state.Missing)
            lines.Add(new(BrhT(NS + "Missing"), BrhF(NS + "MissingValue", BearingHousingArgumentText(miss.Name)),
                ns + "Missing." + miss.Key) { WrapLabel = true });
        // A Broken line is added only when the state carries a non-empty broken text; null and ""
        // add nothing.
        if (state.Broken is { Length: > 0 } broken)
            lines.Add(new(BrhT(NS + "Broken"), BearingHousingArgumentText(broken), ns + "Broken") { WrapLabel = true });

        if (linked)
        {
            var link = BearingHousingParameterResolver.RecordLinkInfo(values, kind);
            // Both helpers return "" when there is no link info, the key is absent, or the node is
            // not a value of the expected type, so each optional fragment below simply drops out.
            string Get(string k) => (link?[k] as JsonValue)?.TryGetValue<string>(out var s) == true ? s ?? "" : "";
            string Num(string k) => (link?[k] as JsonValue)?.TryGetValue<int>(out var n) == true
                ? n.ToString(CultureInfo.InvariantCulture) : "";
            var bits = new List<string>();
            if (Get("item") is { Length: > 0 } item) bits.Add(item);
            // Only the first 8 characters of the geometry reference are shown; shorter references
            // are shown whole.
            if (Get("geo") is { Length: > 0 } geo) bits.Add(BrhF(NS + "LinkGeo", geo.Length > 8 ? geo[..8] : geo));
            if (Num("n") is { Length: > 0 } count) bits.Add(BrhF(NS + "LinkCount", count));
            if (Get("at") is { Length: > 0 } at) bits.Add(at);
            if (Get("sum") is { Length: > 0 } sum) bits.Add(BrhF(NS + "LinkSum", BearingHousingArgumentText(sum)));
            // A linked kind whose link info cannot be read still gets a Link line, with the NoLink
            // text instead of the joined fragments.
            lines.Add(new(BrhT(NS + "Link"),
                link is null ? BrhT(NS + "NoLink") : string.Join(BrhT("Design.BearingHousing.Arg.ReadingSeparator"), bits),
                ns + "LinkInfo") { WrapLabel = true });
            var revAt = Get("revAt");
            var version = BearingHousingParameterResolver.RecordVersion(values, kind);
            // The kept count is 0 when the history cannot be read, so the version line is still
            // formatted.
            var kept = history?.Count ?? 0;
            lines.Add(new(BrhT(NS + "Version"),
                revAt.Length > 0 ? BrhF(NS + "VersionRevised", version, revAt, kept) : BrhF(NS + "VersionValue", version, kept),
                ns + "Version") { WrapLabel = true });
            // Only entries whose value is a JSON value are listed; nested objects and arrays under
            // "content" are skipped.
            if (link?["content"] is JsonObject content && content.Count > 0)
                lines.Add(new(BrhT(NS + "LinkContent"),
                    string.Join(BrhT("Design.BearingHousing.Arg.ClauseSeparator"), content
                        .Where(p => p.Value is JsonValue)
                        .Select(p => BrhF(NS + "ContentItem",
                            BearingHousingArgumentText(BearingHousingTemplateDefinition.RecordFieldName(p.Key)),
                            p.Value!.GetValue<string>()))),
                    ns + "LinkContent") { WrapLabel = true });
        }
        else if (history is { Count: > 0 })
        {
            lines.Add(new(BrhT(NS + "Version"),
                BrhF(NS + "VersionDormant", BearingHousingParameterResolver.RecordVersion(values, kind), history.Count),
                ns + "Version") { WrapLabel = true });
        }
        // An unreadable (null) history is reported whether or not the kind is linked, because both
        // link and unlink depend on it.
        if (history is null)
            lines.Add(new(BrhT(NS + "History"), BrhF(NS + "HistoryBroken", BearingHousingRecordName(kind)), ns + "History") { WrapLabel = true });
        lines.Add(new(BrhT(NS + "Scope"), BrhT(NS + "Scope." + kind), ns + "Scope") { WrapLabel = true });

        var notices = new List<DeskPlateNotice>();
        if (BearingHousingSourceNotice(current, pending, source, shown, "record." + kind) is { } sourceNotice)
            notices.Add(sourceNotice);
        notices.Add(new(PpNoticeKind.Info, BrhT(NS + "Depends." + kind), ns + "Depends"));
        notices.Add(new(PpNoticeKind.Info, BrhT(NS + "Rule"), ns + "Rule"));
        // The extra Separate notice is only added for the "us" kind.
        if (kind == "us")
            notices.Add(new(PpNoticeKind.Info, BrhT(NS + "Separate"), ns + "Separate"));

        // Linking needs a settled edit (no unfinished input, no awaited build), a cached valid
        // evaluation of the current values and a readable history.
        var ready = _brhEdit is { } edit && BearingHousingPendingInput(edit) is null && _brhAwait is null;
        var eval = ready ? BearingHousingCachedEvaluation(values) : null;
        var canLink = eval is not null && eval.RecordFacts.Valid && history is not null;
        // The reason is chosen in priority order. If the edit is not settled, or the cached
        // evaluation has invalid facts, the reason is NoGeometry. If the edit is settled but no
        // cached evaluation exists, it is Pending. If the history is unreadable, it is
        // HistoryBroken. Otherwise it is empty, which matches canLink being true.
        var reason = !ready || (eval is not null && !eval.RecordFacts.Valid)
            ? BrhF(NS + "NoGeometry", BearingHousingRecordName(kind))
            : eval is null
                ? BrhF(NS + "Pending", BearingHousingRecordName(kind))
                : history is null ? BrhF(NS + "HistoryBroken", BearingHousingRecordName(kind)) : string.Empty;
        var captured = kind;
        var actions = new List<DeskPlateAction>();
        if (!linked)
        {
            // A null command leaves the action without a handler when linking is not possible; the
            // reason string travels with it.
            actions.Add(new(BrhT(NS + "LinkAction"), canLink ? new RelayCommand(() => LinkBearingHousingRecord(captured)) : null,
                ns + "Link", "soft", reason));
        }
        else
        {
            // Relink is offered only while the state is not "record", that is, while the linked
            // record no longer matches. Unlink is always offered for a linked kind but needs a
            // readable history.
            if (state.State != "record")
                actions.Add(new(BrhT(NS + "Relink"), canLink ? new RelayCommand(() => LinkBearingHousingRecord(captured)) : null,
                    ns + "Relink", "soft", reason));
            actions.Add(new(BrhT(NS + "Unlink"), history is not null ? new RelayCommand(() => UnlinkBearingHousingRecord(captured)) : null,
                ns + "Unlink", "ghost", history is null ? BrhF(NS + "HistoryBroken", BearingHousingRecordName(kind)) : string.Empty));
        }

        // The block object for this kind is fetched by key and cleared before its three lists are
        // replaced, so no lines from an earlier refresh survive.
        var block = BrhBlock(kind + "-record");
        BrhClear(block);
        block.Lines = lines;
        block.Notices = notices;
        block.Actions = actions;
        vm.SetBlock(kind + "-record", block);
        // The status hint key follows the state name, for example Hint.record when the record
        // matches.
        vm.SetBlockStatus(kind + "-record", BrhT(NS + "Hint." + state.State));
    }

    internal void LinkBearingHousingRecord(string kind)
    {
        // Each guard below runs in the same order as the conditions behind canLink in the block.
        // Each failure only sets a localized status and returns, so the values are left unchanged.
        if (_brhEdit is not { } edit || _brhPanel is not { } vm || !BearingHousingTemplateDefinition.RecordKinds.Contains(kind)) return;
        var name = BearingHousingRecordName(kind);
        if (BearingHousingPendingInput(edit) is not null || _brhAwait is not null) { Report("NoGeometry"); return; }
        var values = BearingHousingValues();
        if (BearingHousingParameterResolver.RecordHistory(values, kind) is null) { Report("HistoryBroken"); return; }
        if (BearingHousingCachedEvaluation(values) is not { } model) { Report("Pending"); return; }
        var facts = model.RecordFacts;
        // Linking a kind whose state is already "record" is refused with AlreadyCurrent rather
        // than re-stamped.
        if (BearingHousingParameterResolver.RecordState(values, facts, kind).State == "record") { Report("AlreadyCurrent"); return; }
        var relink = BearingHousingParameterResolver.RecordLinked(values, kind);
        // The item tag is the first 8 hex digits of the first item id, using the hyphen-free "N"
        // format. It is "" when there is no id or the id is Guid.Empty.
        var item = _brhItemIds.Values.FirstOrDefault() is { } id && id != Guid.Empty ? id.ToString("N")[..8] : "";
        // A null result from RecordLink is reported as NoGeometry.
        var set = BearingHousingParameterResolver.RecordLink(values, facts, kind, BearingHousingRecordStamp(), item);
        if (set is null) { Report("NoGeometry"); return; }
        // The new version is read back from the "<kind>.v" text value of the returned set; it is
        // "" if that entry is absent.
        var version = (set.GetValueOrDefault(kind + ".v") as TemplateTextValue)?.Value ?? "";
        var summary = BearingHousingArgumentText(BearingHousingParameterResolver.RecordLabel(BearingHousingParameterResolver.RecordState(set, facts, kind)));
        // The note is stored as a function, so its text is formatted only when it is invoked.
        _brhNote = relink
            ? () => BrhF("Design.BearingHousing.Record.Relinked", name, version)
            : () => BrhF("Design.BearingHousing.Record.Linked", name, version, summary);
        ApplyBearingHousingSet(set, "evidence");

        // The status is also passed as a function and formatted when shown, with the record name
        // captured from this call.
        void Report(string key) => vm.SetLocalizedStatus(() => BrhF("Design.BearingHousing.Record." + key, name));
    }

    internal void UnlinkBearingHousingRecord(string kind)
    {
        if (_brhEdit is null || _brhPanel is not { } vm || !BearingHousingTemplateDefinition.RecordKinds.Contains(kind)) return;
        var values = BearingHousingValues();
        // Unlinking a kind that is not linked does nothing and sets no status.
        if (!BearingHousingParameterResolver.RecordLinked(values, kind)) return;
        var name = BearingHousingRecordName(kind);
        if (BearingHousingParameterResolver.RecordHistory(values, kind) is null)
        {
            vm.SetLocalizedStatus(() => BrhF("Design.BearingHousing.Record.HistoryBroken", name));
            return;
        }
        // Unlike linking, unlinking accepts facts from the last evaluation or
        // BearingHousingRecordFacts.None, so it works without a valid current evaluation.
        var facts = (BearingHousingCachedEvaluation(values) ?? _brhLastEvaluation)?.RecordFacts ?? BearingHousingRecordFacts.None;
        // If the resolver returns no set, the call ends silently with no note.
        if (BearingHousingParameterResolver.RecordUnlink(values, facts, kind, BearingHousingRecordStamp()) is not { } set) return;
        _brhNote = () => BrhF("Design.BearingHousing.Record.Unlinked", name);
        ApplyBearingHousingSet(set, "evidence");
    }
}
