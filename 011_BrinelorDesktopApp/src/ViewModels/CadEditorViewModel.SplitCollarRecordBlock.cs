/*
 * Builds the readout block for one split-collar record kind from the parameter values. It adds
 * lines for state, reason, each change and each missing item, then link details, conditions,
 * version and history rows. Notices and link, relink or unlink actions follow. The block is
 * installed in the settings panel under kind + "-record", with a status hint keyed by the record
 * state. Linking is offered only when an edit exists with no pending input and no await, a valid
 * cached evaluation exists, and the history is readable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brinelor.Desktop.App.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SplitCollar;

namespace Brinelor.Desktop.App.ViewModels;

// The split-collar record block, in the form of the bushing record block (CadEditorViewModel.BushingJ01Block.cs).
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// kind prefixes every parameter key and line id; e.g. "us" reads "us.cond" and yields ids like
    /// "Design.SplitCollar.Record.us.State". current, pending and shown only feed the source
    /// notice.
    /// </summary>
    private void RefreshSplitCollarRecordBlock(TemplateSettingsViewModel vm,
                                               IReadOnlyDictionary<string, TemplateParameterValue> values,
                                               SplitCollarEvaluation? source,
                                               SplitCollarEvaluation? current,
                                               bool pending,
                                               CadPartSetTemplateInstance? shown,
                                               string kind)
    {
        const string NS = "Design.SplitCollar.Record.";
        string ns = NS + kind + ".";
        var state = SplitCollarRecordStateOf(values, source, kind);
        bool linked = SplitCollarParameterResolver.RecordLinked(values, kind);
        var history = SplitCollarParameterResolver.RecordHistory(values, kind);
        var lines = new List<DeskPlateLine>
        {
            new(SclT(NS + "State"),
                SplitCollarArgumentText(SplitCollarParameterResolver.RecordLabel(state, false)),
                ns + "State") { WrapLabel = true }
        };
        // The reason line appears only for a non-empty Why; null and empty both skip it.
        if (state.Why is { Length: > 0 } why)
        {
            lines.Add(new(SclT(NS + "Why"), SplitCollarArgumentText(why), ns + "Why") { WrapLabel = true });
        }

        foreach (var change in state.Changes)
        {
            string text;
            // Text is chosen in order: an explicit Detail wins; keys under "geo." or "x." get only
            // the generic changed text; any other key shows its from and to values formatted by
            // RecordShow.
            if (!string.IsNullOrEmpty(change.Detail))
            {
                text = SplitCollarArgumentText(change.Detail);
            }
            else if (change.Key.StartsWith("geo.", StringComparison.Ordinal)
                     || change.Key.StartsWith("x.", StringComparison.Ordinal))
            {
                text = SclT(NS + "Changed");
            }
            else
            {
                text = SclF(NS + "FromTo",
                            SplitCollarArgumentText(SplitCollarParameterResolver.RecordShow(change.Key, change.From)),
                            SplitCollarArgumentText(SplitCollarParameterResolver.RecordShow(change.Key, change.To)));
            }
            // The line id ends in the change key, so each changed key gets its own id.
            lines.Add(new(SclF(NS + "Change", SplitCollarArgumentText(change.Group), SplitCollarArgumentText(change.Name)),
                          text, ns + "Change." + change.Key) { WrapLabel = true });
        }
        foreach (var miss in state.Missing)
        {
            lines.Add(new(SclF(NS + "MissingItem", SplitCollarArgumentText(miss.Name)),
                          SplitCollarArgumentText(miss.Why), ns + "Missing." + miss.Key) { WrapLabel = true });
        }

        if (linked)
        {
            var link = SplitCollarParameterResolver.RecordLinkInfo(values, kind);

            // A null link, an absent key, a non-value node or a wrong type all give an empty
            // string, so each optional part below is skipped when missing; Num prints an int in
            // invariant culture.
            string Get(string k) => (link?[k] as System.Text.Json.Nodes.JsonValue)?.TryGetValue<string>(out var s) == true ? s ?? "" : "";
            string Num(string k) => (link?[k] as System.Text.Json.Nodes.JsonValue)?.TryGetValue<int>(out var n) == true
                ? n.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
            var bits = new List<string>();
            string item = Get("item");
            if (item.Length > 0) bits.Add(item);
            string geoLink = Get("geo");
            // The geo reference is cut to its first eight characters; shorter ones show whole.
            if (geoLink.Length > 0) bits.Add(SclF(NS + "LinkGeo", geoLink.Length > 8 ? geoLink[..8] : geoLink));
            string nLink = Num("n");
            if (nLink.Length > 0) bits.Add(SclF(NS + "LinkCount", nLink));
            string atLink = Get("at");
            if (atLink.Length > 0) bits.Add(atLink);
            string sumLink = Get("sum");
            if (sumLink.Length > 0) bits.Add(SclF(NS + "LinkSum", SplitCollarArgumentText(sumLink)));

            // A null link shows the no-link text; otherwise the present bits are joined with the
            // reading separator, giving an empty string when none were found.
            lines.Add(new(SclT(NS + "Link"),
                          link is null ? SclT(NS + "NoLink")
                          : string.Join(SclT("Design.SplitCollar.Arg.ReadingSeparator"), bits),
                          ns + "LinkInfo") { WrapLabel = true });
            // The condition text is built from the kind + ".cond" and kind + ".fmt" parameters.
            lines.Add(new(SclT(NS + "Conditions"),
                          SplitCollarArgumentText(SplitCollarParameterResolver.RecordConditionText(
                              SplitCollarParameterResolver.T(values, kind + ".cond"),
                              SplitCollarParameterResolver.T(values, kind + ".fmt"),
                              kind)), ns + "Conditions") { WrapLabel = true });

            string revAt = Get("revAt");
            int version = SplitCollarParameterResolver.RecordVersion(values, kind);
            // A null history counts as zero kept versions.
            int keptCount = history?.Count ?? 0;
            // With a revision time the line shows version, revAt and kept count; without one,
            // version and count only.
            lines.Add(new(SclT(NS + "Version"),
                          revAt.Length > 0
                              ? SclF(NS + "VersionRevised", version, revAt, keptCount)
                              : SclF(NS + "VersionValue", version, keptCount),
                          ns + "Version") { WrapLabel = true });

            // Only entries whose node is a JsonValue are listed, each labelled by RecordFieldName
            // of its key and joined with the clause separator.
            if (link?["content"] is System.Text.Json.Nodes.JsonObject content && content.Count > 0)
            {
                lines.Add(new(SclT(NS + "LinkContent"),
                              string.Join(SclT("Design.SplitCollar.Arg.ClauseSeparator"), content
                                  .Where(p => p.Value is System.Text.Json.Nodes.JsonValue)
                                  .Select(p => SclF(NS + "ContentItem",
                                      SplitCollarArgumentText(SplitCollarTemplateDefinition.RecordFieldName(p.Key)),
                                      p.Value!.GetValue<string>()))),
                              ns + "LinkContent") { WrapLabel = true });
            }
        }
        else if (history is not null && history.Count > 0)
        {
            // An unlinked record that still has history shows a dormant version line with the
            // history count.
            lines.Add(new(SclT(NS + "Version"),
                          SclF(NS + "VersionDormant",
                                SplitCollarParameterResolver.RecordVersion(values, kind), history.Count),
                          ns + "Version") { WrapLabel = true });
        }

        // A null history is the broken case, distinct from an empty list; it also withholds the
        // link, relink and unlink commands below.
        if (history is null)
        {
            lines.Add(new(SclT(NS + "History"),
                          SclF(NS + "HistoryBroken", SplitCollarRecordName(kind)),
                          ns + "History") { WrapLabel = true });
        }
        else
        {
            // Rows pair with history from the newest end: row i takes history[Count - 1 - i]; e.g.
            // versions 1, 2, 3 give row 0 the id suffix "v3". The loop relies on there being no
            // more rows than history entries.
            var rows = SplitCollarParameterResolver.RecordHistoryRows(values, kind) ?? Array.Empty<(string, string)>();
            for (int i = 0; i < rows.Count; i++)
            {
                int v = history[history.Count - 1 - i].Version;
                lines.Add(new(SplitCollarArgumentText(rows[i].Item1), SplitCollarArgumentText(rows[i].Item2),
                              ns + "History.v" + v.ToString(System.Globalization.CultureInfo.InvariantCulture))
                          { WrapLabel = true });
            }
        }

        lines.Add(new(SclT(NS + "Scope"), SclT(NS + "Scope." + kind), ns + "Scope") { WrapLabel = true });

        var notices = new List<DeskPlateNotice>();
        // The source notice, if any, comes first, then the rule notice; kind "us" adds one more
        // notice.
        if (SplitCollarSourceNotice(current, pending, source, shown, "record." + kind) is { } srcNotice)
        {
            notices.Add(srcNotice);
        }
        notices.Add(new(PpNoticeKind.Info, SclT(NS + "Rule"), ns + "Rule"));
        if (kind == "us")
        {
            notices.Add(new(PpNoticeKind.Info, SclT(NS + "Separate"), ns + "Separate"));
        }

        var edit = _sclEdit;
        // The cached evaluation is consulted only when an edit exists with no pending input and no
        // outstanding await.
        bool ready = edit is not null
                     && SplitCollarPendingInput(edit) is null
                     && _sclAwait is null;
        var eval = ready ? SplitCollarCachedEvaluation(values) : null;
        bool canLink = eval is not null && SplitCollarFactsOf(eval).Valid && history is not null;
        // Reason precedence: not ready or invalid geometry gives NoGeometry, then a missing
        // evaluation gives Pending, then a null history gives HistoryBroken, else empty. E.g.
        // ready, valid evaluation and null history yield HistoryBroken with canLink false.
        string reason = !ready || (eval is not null && !SplitCollarFactsOf(eval).Valid)
            ? SclF(NS + "NoGeometry", SplitCollarRecordName(kind))
            : eval is null
                ? SclF(NS + "Pending", SplitCollarRecordName(kind))
                : (history is null
                   ? SclF(NS + "HistoryBroken", SplitCollarRecordName(kind))
                   : string.Empty);

        // The commands below capture this local rather than re-reading kind.
        string captured = kind;
        var actions = new List<DeskPlateAction>();
        // Unlinked records offer Link; linked ones offer Relink unless the state is already
        // "record", plus Unlink, which needs only a readable history. An action without a command
        // carries the reason string.
        if (!linked)
        {
            actions.Add(new(SclT(NS + "LinkAction"),
                            canLink ? new RelayCommand(() => LinkSplitCollarRecord(captured)) : null,
                            ns + "Link", tone: "soft", reason: reason));
        }
        else
        {
            if (state.State != "record")
            {
                actions.Add(new(SclT(NS + "Relink"),
                                canLink ? new RelayCommand(() => LinkSplitCollarRecord(captured)) : null,
                                ns + "Relink", tone: "soft", reason: reason));
            }
            actions.Add(new(SclT(NS + "Unlink"),
                            history is not null ? new RelayCommand(() => UnlinkSplitCollarRecord(captured)) : null,
                            ns + "Unlink", tone: "ghost",
                            reason: history is null ? SclF(NS + "HistoryBroken", SplitCollarRecordName(kind)) : string.Empty));
        }

        // Block, actions and status hint share the kind + "-record" id; the hint key follows
        // state.State.
        var block = SclReadout(kind + "-record", lines, notices);
        block.Actions = actions;
        vm.SetBlock(kind + "-record", block);
        vm.SetBlockStatus(kind + "-record", SclT(NS + "Hint." + state.State));
    }
}
