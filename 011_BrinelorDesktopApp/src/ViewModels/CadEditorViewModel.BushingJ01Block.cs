/*
 * Builds the bushing panel's per-kind record blocks and the j01 readout block from the current
 * parameter values and evaluations. Each refresh method gathers lines, notices and actions, passes
 * them to BushingFillBlock, and stores the block on the settings view model under a fixed key.
 * Link, relink, unlink and adopt commands are passed as null, with a reason text, when their
 * preconditions fail. The j01 selector is cached per edit session, and its pick callback checks
 * that session against the live one before writing fit.j01ProfileRef. BushingJ01Now either reuses
 * the evaluation's j01 result or recomputes it from loaded profiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.Bushing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    #region Bushing
    /// <summary>
    /// Cached selector, returned by BushingJ01Selector while _bshJ01SelectorEdit still matches
    /// _bshEdit; it is replaced when the edit session changes.
    /// </summary>
    private DeskPlateSelector? _bshJ01Selector;

    /// <summary>
    /// Builds the "&lt;kind&gt;-record" block. Lines follow a fixed order: state, reason, changes,
    /// missing items, broken text, link details or dormant version, history, then scope.
    /// </summary>
    private void RefreshBushingRecordBlock(TemplateSettingsViewModel vm,
                                           IReadOnlyDictionary<string, TemplateParameterValue> values,
                                           BushingEvaluation? source,
                                           BushingEvaluation? current,
                                           bool pending,
                                           string kind)
    {
        const string NS = "Design.Bushing.Record.";
        // NS is the prefix for text lookups, while ns adds the kind for line keys, so kind "us"
        // gives keys such as "Design.Bushing.Record.us.State" and two kinds never share a key.
        string ns = NS + kind + ".";
        var state = BushingRecordStateOf(values, source, kind);
        bool linked = BushingParameterResolver.RecordLinked(values, kind);
        var history = BushingParameterResolver.RecordHistory(values, kind);
        var lines = new List<DeskPlateLine>
        {
            new(BshT(NS + "State"),
                BushingArgumentText(BushingParameterResolver.RecordLabel(state, false)),
                ns + "State") { WrapLabel = true }
        };
        if (state.Why.Length > 0)
        {
            lines.Add(new(BshT(NS + "Why"), BushingArgumentText(state.Why), ns + "Why") { WrapLabel = true });
        }

        // A change's text is chosen in order: an explicit Detail wins, "geo." and "x." keys show
        // only a generic Changed text, and all other keys show from and to values formatted by
        // RecordShow.
        foreach (var change in state.Changes)
        {
            string text;
            if (!string.IsNullOrEmpty(change.Detail))
            {
                text = BushingArgumentText(change.Detail);
            }
            else if (change.Key.StartsWith("geo.", StringComparison.Ordinal)
                     || change.Key.StartsWith("x.", StringComparison.Ordinal))
            {
                text = BshT(NS + "Changed");
            }
            else
            {
                text = BshF(NS + "FromTo",
                            BushingArgumentText(BushingParameterResolver.RecordShow(change.Key, change.From)),
                            BushingArgumentText(BushingParameterResolver.RecordShow(change.Key, change.To)));
            }
            // Each line key ends in the change key, so the lines stay distinct per changed
            // parameter.
            lines.Add(new(BshF(NS + "Change", BushingArgumentText(change.Group), BushingArgumentText(change.Name)),
                          text, ns + "Change." + change.Key) { WrapLabel = true });
        }
        foreach (var miss in state.Missing)
        {
            lines.Add(new(BshF(NS + "MissingItem", BushingArgumentText(miss.Name)),
                          BushingArgumentText(miss.Why), ns + "Missing." + miss.Key) { WrapLabel = true });
        }
        if (state.Broken.Length > 0)
        {
            lines.Add(new(BshT(NS + "Broken"), BushingArgumentText(state.Broken), ns + "Broken") { WrapLabel = true });
        }

        if (linked)
        {
            var link = BushingParameterResolver.RecordLinkInfo(values, kind);

            // Get yields "" when the link is null, the key is absent or the value is not a string;
            // Num does the same for non-int values and formats ints with invariant culture, e.g.
            // 12 becomes "12".
            string Get(string k) => (link?[k] as System.Text.Json.Nodes.JsonValue)?.TryGetValue<string>(out var s) == true ? s ?? "" : "";
            string Num(string k) => (link?[k] as System.Text.Json.Nodes.JsonValue)?.TryGetValue<int>(out var n) == true
                ? n.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
            // Only non-empty parts are collected, so a link object with none of these keys gives
            // an empty joined text, while a null link shows NoLink instead.
            var bits = new List<string>();
            string item = Get("item");
            if (item.Length > 0) bits.Add(item);
            string geoLink = Get("geo");
            // The geo id is cut to its first 8 characters; a 10-character id shows only 8.
            if (geoLink.Length > 0) bits.Add(BshF(NS + "LinkGeo", geoLink.Length > 8 ? geoLink[..8] : geoLink));
            string nLink = Num("n");
            if (nLink.Length > 0) bits.Add(BshF(NS + "LinkCount", nLink));
            string atLink = Get("at");
            if (atLink.Length > 0) bits.Add(atLink);
            string sumLink = Get("sum");
            if (sumLink.Length > 0) bits.Add(BshF(NS + "LinkSum", BushingArgumentText(sumLink)));

            lines.Add(new(BshT(NS + "Link"),
                          link is null ? BshT(NS + "NoLink")
                          : string.Join(BshT("Design.Bushing.Arg.ReadingSeparator"), bits),
                          ns + "LinkInfo") { WrapLabel = true });
            lines.Add(new(BshT(NS + "Conditions"),
                          BushingArgumentText(BushingParameterResolver.RecordConditionText(
                              BushingParameterResolver.T(values, kind + ".cond"),
                              BushingParameterResolver.T(values, kind + ".fmt"),
                              kind)), ns + "Conditions") { WrapLabel = true });

            // revAt picks the format: when present, the line shows version, revision time and kept
            // count, otherwise only version and kept count.
            string revAt = Get("revAt");
            int version = BushingParameterResolver.RecordVersion(values, kind);
            // A null history counts as zero kept versions here.
            int keptCount = history?.Count ?? 0;
            lines.Add(new(BshT(NS + "Version"),
                          revAt.Length > 0
                              ? BshF(NS + "VersionRevised", version, revAt, keptCount)
                              : BshF(NS + "VersionValue", version, keptCount),
                          ns + "Version") { WrapLabel = true });

            // Only scalar JSON values are listed; nested objects or arrays under content are
            // skipped, and each key is renamed through RecordFieldName.
            if (link?["content"] is System.Text.Json.Nodes.JsonObject content && content.Count > 0)
            {
                lines.Add(new(BshT(NS + "LinkContent"),
                              string.Join(BshT("Design.Bushing.Arg.ClauseSeparator"), content
                                  .Where(p => p.Value is System.Text.Json.Nodes.JsonValue)
                                  .Select(p => BshF(NS + "ContentItem",
                                      BushingArgumentText(BushingTemplateDefinition.RecordFieldName(p.Key)),
                                      p.Value!.GetValue<string>()))),
                              ns + "LinkContent") { WrapLabel = true });
            }
        }
        else if (history is not null && history.Count > 0)
        {
            // An unlinked record with kept history shows a dormant version; an unlinked record
            // with no history adds no version line.
            lines.Add(new(BshT(NS + "Version"),
                          BshF(NS + "VersionDormant",
                                BushingParameterResolver.RecordVersion(values, kind), history.Count),
                          ns + "Version") { WrapLabel = true });
        }

        // A null history means it could not be read; besides this line, it also disables linking
        // and unlinking below.
        if (history is null)
        {
            lines.Add(new(BshT(NS + "History"),
                          BshF(NS + "HistoryBroken", BushingRecordName(kind)),
                          ns + "History") { WrapLabel = true });
        }
        else
        {
            // Row i is paired with history entry Count-1-i, so with versions 1, 2, 3 stored in
            // that order the rows get keys History.v3, History.v2, History.v1.
            var rows = BushingParameterResolver.RecordHistoryRows(values, kind) ?? Array.Empty<(string, string)>();
            for (int i = 0; i < rows.Count; i++)
            {
                int v = history[history.Count - 1 - i].Version;
                lines.Add(new(BushingArgumentText(rows[i].Item1), BushingArgumentText(rows[i].Item2),
                              ns + "History.v" + v.ToString(System.Globalization.CultureInfo.InvariantCulture))
                          { WrapLabel = true });
            }
        }

        lines.Add(new(BshT(NS + "Scope"), BshT(NS + "Scope." + kind), ns + "Scope") { WrapLabel = true });

        var notices = new List<DeskPlateNotice>();
        // The source notice compares against _bshResult, falling back to the session's committed
        // evaluation, under the scope "record.<kind>".
        if (BushingSourceNotice(current, pending, source, _bshResult ?? _bshEdit?.Committed, "record." + kind) is { } srcNotice)
        {
            notices.Add(srcNotice);
        }
        notices.Add(new(PpNoticeKind.Info, BshT(NS + "Rule"), ns + "Rule"));
        // Only the "us" kind gets the extra Separate notice.
        if (kind == "us")
        {
            notices.Add(new(PpNoticeKind.Info, BshT(NS + "Separate"), ns + "Separate"));
        }

        var edit = _bshEdit;
        // Linking needs an edit session with no pending input and no awaited operation.
        bool ready = edit is not null
                     && BushingPendingInput(edit) is null
                     && _bshAwait is null;
        var eval = ready ? BushingCachedEvaluation(values) : null;
        bool canLink = eval is not null && BushingFactsOf(eval).Valid && history is not null;
        // Reason precedence: not ready or an invalid evaluation gives NoGeometry, ready without a
        // cached evaluation gives Pending, an unreadable history gives HistoryBroken. The empty
        // case is exactly when canLink is true.
        string reason = !ready || (eval is not null && !BushingFactsOf(eval).Valid)
            ? BshF(NS + "NoGeometry", BushingRecordName(kind))
            : eval is null
                ? BshF(NS + "Pending", BushingRecordName(kind))
                : (history is null
                   ? BshF(NS + "HistoryBroken", BushingRecordName(kind))
                   : string.Empty);

        // The relay commands below capture this local and call the link or unlink method with this
        // block's kind.
        string captured = kind;
        var actions = new List<DeskPlateAction>();
        if (!linked)
        {
            actions.Add(new(BshT(NS + "LinkAction"),
                            canLink ? new RelayCommand(() => LinkBushingRecord(captured)) : null,
                            ns + "Link", tone: "soft", reason: reason));
        }
        else
        {
            // Relink is offered only when the linked record is not in the "record" state.
            if (state.State != "record")
            {
                actions.Add(new(BshT(NS + "Relink"),
                                canLink ? new RelayCommand(() => LinkBushingRecord(captured)) : null,
                                ns + "Relink", tone: "soft", reason: reason));
            }
            // Unlink needs only a readable history, not a ready session.
            actions.Add(new(BshT(NS + "Unlink"),
                            history is not null ? new RelayCommand(() => UnlinkBushingRecord(captured)) : null,
                            ns + "Unlink", tone: "ghost",
                            reason: history is null ? BshF(NS + "HistoryBroken", BushingRecordName(kind)) : string.Empty));
        }

        var block = BshBlock(kind + "-record");
        BushingFillBlock(block, lines, notices, actions);
        vm.SetBlock(kind + "-record", block);
        // The block status text follows the state, through the key "Hint.<state>".
        vm.SetBlockStatus(kind + "-record", BshT(NS + "Hint." + state.State));
    }

    /// <summary>
    /// ブロックに 行 / 注記 / 操作 を与え、Figure 系・チップ・状態行・画像・進捗は空に戻す。
    /// </summary>
    private static void BushingFillBlock(
        DeskPlateBlockViewModel block,
        IReadOnlyList<DeskPlateLine> lines,
        IReadOnlyList<DeskPlateNotice> notices,
        IReadOnlyList<DeskPlateAction> actions)
    {
        // Every display member is assigned, so the result does not depend on what the block held
        // before.
        block.Chips = [];
        block.Figure = null;
        block.FigureAccent = null;
        block.FigureDanger = null;
        block.FigureWarning = null;
        block.FigureNotice = null;
        block.FigureMuted = null;
        block.FigureCaption = "";
        block.Caption = "";
        block.Statuses = [];
        block.Images = [];
        block.Progress = null;
        block.Lines = lines;
        block.Notices = notices;
        block.Actions = actions;
    }

    /// <summary>
    /// 組手の読取り結果。組手一覧を読めて静止版が無い時は評価時の結果をそのまま使い、
    /// それ以外は静止版 (無ければ空) から引き直す。
    /// </summary>
    internal BushingJ01Result? BushingJ01Now(BushingEvaluation? source)
    {
        if (source is null)
        {
            // With no evaluation there is no readout, and the j01 block omits its state lines.
            return null;
        }
        var status = _bshFitSource.Status;
        // Example: a readable source with profiles not yet loaded returns source.J01 unchanged.
        // Once profiles are loaded, or the source is unreadable, the result is recomputed from the
        // spec.
        return status.CanRead && _bshProfiles is null
            ? source.J01
            : BushingParameterResolver.J01State(source.Spec, _bshProfiles ?? [], status);
    }

    /// <summary>
    /// 組手の選択陣。編集中のセッションが変わった時だけ作り直す。
    /// </summary>
    private DeskPlateSelector BushingJ01Selector()
    {
        var edit = _bshEdit;
        // The cached selector is reused only while it belongs to the same session reference.
        if (_bshJ01Selector is not null && _bshJ01SelectorEdit == edit)
        {
            return _bshJ01Selector;
        }
        _bshJ01SelectorEdit = edit;
        // The callback captures the session current at creation, and BushingJ01Picked compares it
        // with the live one.
        return _bshJ01Selector = new DeskPlateSelector("Design.Bushing.J01.Pick",
            BshT("Design.Bushing.J01.PickName"),
            key => BushingJ01Picked(edit, key));
    }

    /// <summary>
    /// 組手の選択。選択陣を作った時のセッションが今も編集中で、組手一覧を読める時だけ、
    /// 値が変わった場合に参照を書き換える。
    /// </summary>
    private void BushingJ01Picked(TemplateEditSession<CadPartSetTemplateInstance>? edit, string key)
    {
        // Picks are dropped when the session has changed or ended, when no panel exists, or when
        // the fit source cannot be read.
        if (edit is null || ReferenceEquals(edit, _bshEdit) is false || _bshPanel is null || !_bshFitSource.Status.CanRead)
        {
            return;
        }
        // Picking the value already stored (compared after trimming) issues no change.
        if (key == BushingParameterResolver.T(BushingValues(), "fit.j01ProfileRef").Trim())
        {
            return;
        }
        // The reference is written through the same dimension-change path as other parameters.
        ChangeBushingDimensionAsync("fit.j01ProfileRef", key);
    }

    /// <summary>
    /// 選択陣の選択肢。profile × grade ごとに 1 つ並べる。外す入口は呼び出し側が置く。
    /// </summary>
    private static IEnumerable<DeskPlateSelectorOption> BushingJ01Options(IReadOnlyList<HoleShaftFitProfile> profiles)
    {
        // Each grade of each profile yields one option, so a profile with no grades contributes
        // nothing.
        foreach (var profile in profiles)
        {
            foreach (var grade in profile.Grades)
            {
                string description = BshF("Design.Bushing.J01.Option",
                    profile.Name.Length > 0 ? BushingArgumentText(profile.Name) : profile.Key,
                    grade.No,
                    BushingJ01GradeText(grade))
                                     + (profile.Fixture ? BushingArgumentText(BushingParameterResolver.Phrase("j01.fixture", [])) : "");
                // The option key is the reference text, the same form as fit.j01ProfileRef, which
                // RefreshBushingJ01Block compares option keys against.
                yield return new DeskPlateSelectorOption(
                    new HoleShaftFitReference(profile.Id, profile.Version, grade.No).Text,
                    description);
            }
        }
    }

    /// <summary>
    /// Grades with "rad" semantics show their value plus the diameter compensation; others show
    /// only the compensation. Both round it to 3 places.
    /// </summary>
    private static string BushingJ01GradeText(HoleShaftFitGrade grade)
        => grade.Semantics == "rad"
            ? BshF("Design.Bushing.J01.GradeRad", BushingParameterResolver.JsNumber(grade.Value), BushingParameterResolver.R(grade.DiameterCompensation, 3))
            : BshF("Design.Bushing.J01.GradeDia", BushingParameterResolver.R(grade.DiameterCompensation, 3));

    /// <summary>
    /// j01-readout ブロック。組手の選択陣、読取りの状態と差分、注記、採用と試し刷りの操作を組む。
    /// </summary>
    private void RefreshBushingJ01Block(TemplateSettingsViewModel vm,
                                        IReadOnlyDictionary<string, TemplateParameterValue> values,
                                        BushingEvaluation? source,
                                        BushingEvaluation? current,
                                        bool pending)
    {
        const string NS = "Design.Bushing.J01.";
        var status = _bshFitSource.Status;
        // The stored reference is trimmed, so surrounding whitespace does not count as a
        // selection.
        string reference = BushingParameterResolver.T(values, "fit.j01ProfileRef").Trim();

        // The first option, with key "", stands for having no reference.
        var options = new List<DeskPlateSelectorOption> { new("", BshT(NS + "PickNone")) };
        // When the fit source cannot be read, no profile options are offered, even if profiles
        // were loaded earlier.
        options.AddRange(BushingJ01Options(status.CanRead ? (_bshProfiles ?? []) : []));
        // A stored reference that matches no option is appended as a stale entry, so the selector
        // can still show the current value.
        if (reference.Length > 0 && options.All(o => o.Key != reference))
        {
            options.Add(new DeskPlateSelectorOption(reference,
                BshF(NS + "PickStale", reference), IsStale: true));
        }
        static string Diff(BushingJ01Diff r) => BshF(NS + "DiffItem",
                    BushingArgumentText(r.Name),
                    HoleShaftFitProfile.ValueText(r.Record),
                    HoleShaftFitProfile.ValueText(r.Current));

        var selector = BushingJ01Selector();
        selector.Show(options, reference, BshT(status.CanRead ? NS + "PickName" : NS + "PickNameOff"));
        // The selector stays visible but disabled without a readable source or an edit session.
        selector.IsEnabled = status.CanRead && _bshEdit is not null;

        var lines = new List<DeskPlateLine>
        {
            new(BshT(NS + "Reference"),
                reference.Length > 0 ? reference : BshT(NS + "None"),
                NS + "Reference") { WrapLabel = true }
        };

        var j01 = BushingJ01Now(source);
        if (j01 is not null)
        {
            // The readout lines below appear only when BushingJ01Now returned a result.
            lines.Add(new(BshT(NS + "State"), BushingArgumentText(j01.Label), NS + "State") { WrapLabel = true });
            if (j01.Why.Length > 0)
            {
                lines.Add(new(BshT(NS + "Why"), BushingArgumentText(j01.Why), NS + "Why") { WrapLabel = true });
            }
            lines.Add(new(BshT(NS + "Project"),
                          BushingArgumentText(BushingStatusBuilder.PropertyJ01(j01)),
                          NS + "Project") { WrapLabel = true });
            if (j01.Profile is { } p)
            {
                // Without a resolved grade, the profile line shows GradeNone, and a missing trial
                // name is shown as "—".
                string gradeText = j01.Grade is { } g
                    ? BshF(NS + "GradeValue", g.No, BushingJ01GradeText(g))
                    : BshT(NS + "GradeNone");
                lines.Add(new(BshT(NS + "Profile"),
                              BshF(NS + "ProfileValue",
                                    p.Name.Length > 0 ? BushingArgumentText(p.Name) : p.Key, gradeText,
                                    p.Trial.Length > 0 ? BushingArgumentText(p.Trial) : "—"),
                    NS + "Profile") { WrapLabel = true });
                lines.Add(new(BshT(NS + "Snapshot"), BushingJ01SnapshotText(p), NS + "Snapshot") { WrapLabel = true });
            }
            string sep = BshT("Design.Bushing.Arg.ClauseSeparator");
            // Dimension diffs and process diffs are listed separately, each as record value versus
            // current value.
            if (j01.Diffs.Count > 0)
            {
                lines.Add(new(BshT(NS + "Diffs"), string.Join(sep, j01.Diffs.Select(Diff)), NS + "Diffs") { WrapLabel = true });
            }
            if (j01.ProcessDiffs.Count > 0)
            {
                lines.Add(new(BshT(NS + "ProcDiffs"), string.Join(sep, j01.ProcessDiffs.Select(Diff)), NS + "ProcDiffs") { WrapLabel = true });
            }
            if (j01.Unchecked.Count > 0)
            {
                lines.Add(new(BshT(NS + "Unchecked"),
                              string.Join(sep, j01.Unchecked.Select(u => BshF(NS + "UncheckedItem",
                                  BushingArgumentText(TorviNia.Core.Templates.Engineering.HoleShaftFitFormats.KeyName(u.Key)), BushingArgumentText(u.Why)))),
                              NS + "Unchecked") { WrapLabel = true });
            }
            lines.Add(new(BshT(NS + "Scope"),
                          BushingArgumentText(BushingParameterResolver.ComparedScope(j01)),
                          NS + "Scope") { WrapLabel = true });
        }

        // The not-covered list is shown whether or not a readout exists.
        lines.Add(new(BshT(NS + "NotCovered"),
                      string.Join(BshT("Design.Bushing.Arg.ListSeparator"), BushingJ01Result.NotCovered.Select(BushingArgumentText)),
                      NS + "NotCovered") { WrapLabel = true });

        string? fingerprint = source?.FitFingerprint;
        if (fingerprint is not null && fingerprint.Length > 0)
        {
            // The fingerprint is cut to its first 12 characters.
            lines.Add(new(BshT(NS + "Fingerprint"),
                          BshF(NS + "FingerprintValue", fingerprint.Length > 12 ? fingerprint[..12] : fingerprint),
                          NS + "Fingerprint") { WrapLabel = true });
        }

        var notices = new List<DeskPlateNotice>();
        if (BushingSourceNotice(current, pending, source, _bshResult ?? _bshEdit?.Committed, "j01") is { } srcNotice)
        {
            notices.Add(srcNotice);
        }
        // An unreadable source and a fixture-only source give different warnings; the fixture
        // warning appears only when the source is readable.
        if (!status.CanRead)
        {
            notices.Add(new(PpNoticeKind.Warning, BshF(NS + "NotConnected", BushingArgumentText(status.Why)), NS + "NotConnected"));
        }
        else if (status.FixtureOnly)
        {
            notices.Add(new(PpNoticeKind.Warning, BshF(NS + "FixtureSource", BushingArgumentText(status.Name), BushingArgumentText(status.Why)),
                NS + "FixtureSource"));
        }
        notices.Add(new(PpNoticeKind.Info, BshT(NS + "Rule"), NS + "Rule"));

        var actions = new List<DeskPlateAction>();
        var adoptProfile = j01?.Profile;
        var adoptGrade = j01?.Grade;
        // Adopt is offered only when the readout is for the reference currently stored, both
        // profile and grade are resolved, and AdoptCompensationPlan returns a plan.
        if (status.CanRead && adoptProfile is not null && adoptGrade is not null && reference == j01!.Reference
            && BushingParameterResolver.AdoptCompensationPlan(values, adoptProfile, adoptGrade) is not null)
        {
            // The label shows the grade's compensation rounded to 3 places. The command is null
            // while input is pending or no session exists, and the AdoptPending reason is always
            // attached.
            actions.Add(new(BshF(NS + "Adopt", BushingParameterResolver.R(adoptGrade.DiameterCompensation, 3)),
                            _bshEdit is not null && BushingPendingInput(_bshEdit) is null
                                ? new AsyncRelayCommand(() => AdoptBushingCompensationAsync(adoptProfile, adoptGrade))
                                : null,
                            NS + "Adopt", tone: "soft", reason: BshT(NS + "AdoptPending")));
        }
        // The trial action is always present and enabled.
        actions.Add(new(BshT(NS + "TrialAction"),
                        new AsyncRelayCommand(ShowBushingJ01TrialAsync),
                        NS + "Trial.Open", tone: "ghost"));

        var block = BshBlock("j01-readout");
        BushingFillBlock(block, lines, notices, actions);
        block.Selector = selector;
        vm.SetBlock("j01-readout", block);
        // With no readout, the block status is empty.
        vm.SetBlockStatus("j01-readout", j01 is null ? "" : BushingArgumentText(j01.StateName));
    }

    private static string BushingJ01SnapshotText(HoleShaftFitProfile profile)
    {
        // Three cases: nothing recorded, a recorded but unknown format (showing the quoted text or
        // FormatUnrecorded), or a known format with its description and condition count.
        if (profile.ConditionFormatToken is null && profile.Condition is null)
        {
            return BshT("Design.Bushing.J01.SnapshotNone");
        }
        if (!profile.ConditionFormatKnown)
        {
            return BshF("Design.Bushing.J01.SnapshotUnknown",
                profile.ConditionFormatText is null
                    ? BshT("Design.Bushing.J01.FormatUnrecorded")
                    : BshF("Design.Bushing.J01.FormatQuoted", profile.ConditionFormatText));
        }
        int format = profile.ConditionFormatNumber!.Value;
        return BshF("Design.Bushing.J01.SnapshotKnown",
            BushingArgumentText(TorviNia.Core.Templates.Engineering.HoleShaftFitFormats.Description(format)),
            profile.Condition!.Count);
    }

    #endregion
}
