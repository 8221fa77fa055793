using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>
/// The aggregate status for one template.
///
/// <para>
/// Keys are the layer keys "G" "F" "P" "S" "D" "J" "R" "ck".
/// </para>
///
/// <para>
/// Four channels per key:
/// </para>
///
/// <list type="bullet">
///   <item><description><b>value</b> — the coarse state the badge routes on. Always a state word,
///     never a sentence.</description></item>
///   <item><description><b>word</b> — the drawer-tile headline</description></item>
///   <item><description><b>short</b> — the short form used by <see cref="Line"/></description></item>
///   <item><description><b>why</b> — the one-line reason, empty when there is none.</description></item>
/// </list>
/// </summary>
public sealed class SplitCollarStatus
{
    /// <summary>The eight keys, in the order the badge draws them.</summary>
    public static IReadOnlyList<string> Layers { get; } =
        ["G", "F", "P", "S", "D", "J", "R", "ck"];

    /// <summary>The four keys a template summary line is built from — geometry, the fit
    /// front-matter, execution, envelope. Deliberately not D (device), J (install) or R
    /// (record/replay), which the summary line does not carry.</summary>
    public static IReadOnlyList<string> SummaryLayers { get; } =
        ["G", "F", "P", "S"];

    /// <summary>An empty bundle; keys missing from the indexers are simply absent.</summary>
    public static SplitCollarStatus Empty { get; } = new();

    /// <summary>
    /// Ordinal comparison keeps keys case-sensitive, so "ck" and "CK" are different keys.
    /// </summary>
    private readonly Dictionary<string, string> _value = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _word = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _short = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _why = new(StringComparer.Ordinal);

    /// <summary>
    /// The coarse state of every key that has been set.
    /// </summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, string> Value => _value;

    /// <summary>The coarse badge state for <paramref name="key"/>; empty when absent.</summary>
    public string Of(string key) => _value.GetValueOrDefault(key) ?? "";

    /// <summary>Drawer-tile headline; null when absent.</summary>
    public string? WordOf(string key) => _word.GetValueOrDefault(key);

    /// <summary>Context-bar short form; null when absent.</summary>
    public string? ShortOf(string key) => _short.GetValueOrDefault(key);

    /// <summary>Why-clause; empty string when absent.</summary>
    public string WhyOf(string key) => _why.GetValueOrDefault(key) ?? "";

    /// <summary>Drawer-tile headline, falling back to the state name when no headline
    /// is set, so the tile still shows a state.</summary>
    public string StWord(string key)
    {
        var w = _word.GetValueOrDefault(key);
        return string.IsNullOrEmpty(w) ? SplitCollarStatusBuilder.StateName(Of(key)) : w;
    }

    /// <summary>
    /// The text the status badge draws: the headline plus, when there is one, the why — but only
    /// when no headline was set, since a set headline already carries its own explanation.
    /// </summary>
    public string StText(string key)
    {
        var head = StWord(key);
        var why = WhyOf(key);
        // A why is appended only when WordOf is null or empty, because a set headline already
        // explains itself. StWord then falls back to the state name, so a bare state still gets
        // its reason.
        return head + (why.Length > 0 && string.IsNullOrEmpty(WordOf(key))
            ? SplitCollarGeometryText.T("sct.panel.why", "", why)
            : "");
    }

    /// <summary>
    /// Template summary line: every key with a state other than "na" contributes its layer name
    /// and its short phrase.
    /// <para>
    /// Keys absent from the bundle add no item, so an unbuilt template line stays empty.
    /// </para>
    /// </summary>
    public string Line(
        IEnumerable<string>? keys = null,
        System.Func<string, object?[], string>? phrase = null,
        Func<string, string>? text = null)
    {
        phrase ??= (k, a) => SplitCollarGeometryText.T(k, a);
        text ??= s => s;

        // The separator is looked up once per call and shared by all items.
        var sep = phrase("sct.line.sep", Array.Empty<object?>());
        return string.Join(sep, (keys ?? SummaryLayers)
            .Where(k => _value.TryGetValue(k, out var v) && v.Length > 0 && v != "na")
            .Select(k => phrase("sct.line.item", new object?[]
            {
                SplitCollarStatusBuilder.StripLayerPrefix(text(SplitCollarStatusBuilder.LayerName(k))),
                text(ShortOf(k) ?? SplitCollarStatusBuilder.StateName(_value[k]))
            })));
    }

    internal void Set(string key, string value, string? why = null, string? word = null, string? shortText = null)
    {
        _value[key] = value;
        _why[key] = why ?? "";
        // Word and short are stored exactly as passed, null included. WordOf and ShortOf then
        // report null, and StWord and Line fall back to the state name.
        _word[key] = word!;
        _short[key] = shortText!;
    }

    internal void SetWord(string key, string word) => _word[key] = word;
}

/// <summary>
/// Builds the status bundle from an evaluation: the issues per layer, the path execution,
/// the member set and readback verdict, the envelope, the target device and the records.
/// </summary>
public static class SplitCollarStatusBuilder
{
    /// <summary>The state word a missing drawer-tile headline falls back to.</summary>
    public static string StateName(string value) =>
        SplitCollarGeometryText.Has("sct.st." + value)
            ? SplitCollarGeometryText.T("sct.st." + value)
            : value;

    /// <summary>The layer's display name from the template definition.</summary>
    public static string LayerName(string key) =>
        TorviNia.Core.Templates.SplitCollarTemplateDefinition.LayerName(key);

    /// <summary>
    /// Removes a leading run of ASCII capital letters followed by a space, if there is one;
    /// otherwise returns the name unchanged.
    /// </summary>
    public static string StripLayerPrefix(string n)
    {
        ArgumentNullException.ThrowIfNull(n);
        int i = 0;
        while (i < n.Length && n[i] >= 'A' && n[i] <= 'Z') i++;
        // The capital run must be non-empty and followed by a space. "G Geometry" becomes
        // "Geometry". "GEO" (no space), "" and "Geometry" (lower case after G) come back
        // unchanged. "AB " becomes an empty string.
        return i > 0 && i < n.Length && n[i] == ' ' ? n[(i + 1)..] : n;
    }

    /// <summary>
    /// Builds the per-layer status bundle for <paramref name="e"/>, judged against
    /// <paramref name="device"/> when one is given.
    /// </summary>
    public static SplitCollarStatus Build(SplitCollarEvaluation e, SplitCollarDevice? device = null)
    {
        ArgumentNullException.ThrowIfNull(e);
        var st = new SplitCollarStatus();
        var issues = e.Issues;
        IEnumerable<SplitCollarIssue> By(string layer) => issues.Where(i => i.Layer == layer);
        // A full-width semicolon joins the issue heads and the not-built reasons.
        string sep = "；";
        string Heads(IEnumerable<SplitCollarIssue> list, int n) =>
            string.Join(sep, list.Select(i => i.PrototypeHead()).Take(n));

        // Only G, F, P and S take issue-derived states here. D, J, R and ck are set after this
        // loop.
        foreach (var layer in SplitCollarStatus.SummaryLayers)
        {
            var issuesOnLayer = By(layer).ToList();
            var errs = issuesOnLayer.Where(i => i.IsError).ToList();
            var unks = issuesOnLayer.Where(i => i.Unknown).ToList();
            var wrns = issuesOnLayer.Where(i => i.IsWarning).ToList();
            // The Count check matters because All is true on an empty list. Without it, a layer
            // with no issues would read "off" instead of "ok".
            bool allNot = issuesOnLayer.Count > 0 && issuesOnLayer.All(i => i.NotEvaluated);

            // Precedence is bad > unknown > partial > off > ok. One error outweighs any number of
            // unknowns or warnings.
            var state = errs.Count > 0 ? "bad"
                : unks.Count > 0 ? "unknown"
                : wrns.Count > 0 ? "partial"
                : allNot ? "off"
                : "ok";
            // Default why: bad >> unknown >> partial, a few issue heads each.
            var reason = errs.Count > 0 ? Heads(errs, 3)
                : unks.Count > 0 ? Heads(unks, 2)
                : wrns.Count > 0 ? Heads(wrns, 2)
                : "";
            st.Set(layer, state, reason);
        }

        // P aspect-driven override.
        if (e.Drawable && e.Path != null)
        {
            // The path execution's verdict replaces the issue-derived P state, why, headline and
            // brief. An empty Word is passed as null so StWord falls back to the state name.
            var pErr = By("P").Where(i => i.IsError).Select(i => i.PrototypeHead()).ToList();
            // Warnings carry their tag after the head. Errors are passed as bare heads.
            var pWrn = By("P").Where(i => i.IsWarning).Select(i => i.PrototypeHead() + " " + i.Tag).ToList();
            var pV = e.PathExecution.Status(pErr, pWrn);
            st.Set("P", pV.State, pV.Why, word: pV.Word.Length > 0 ? pV.Word : null, shortText: pV.Brief);
        }
        else if (!e.Drawable)
        {
            // Keep any existing reason ahead of the not-built note.
            if (st.Of("G") != "bad") st.Set("G", "unknown", SplitCollarGeometryText.T("sct.notBuilt"));
            foreach (var k in new[] { "P", "S" })
                if (st.Of(k) != "bad")
                {
                    var manual = st.WhyOf(k);
                    // Any earlier why stays in front, joined by the same separator as the issue
                    // heads. For example, "head；not-built checks".
                    st.Set(k, "unknown", (manual.Length > 0 ? manual + sep : "") + SplitCollarGeometryText.T("sct.notBuiltChecks"));
                }
        }

        // G's headline is the member list, only when G is ok.
        if (e.Drawable && st.Of("G") == "ok")
        {
            // The G headline lists member role names joined by "、". The "same" wording is chosen
            // only when a readback verdict exists and reports AllOk.
            var names = string.Join("、", e.Members.Select(TorviNia.Core.Templates.SplitCollarTemplateDefinition.RoleName));
            var same = e.ReadbackVerdict is { AllOk: true };
            st.SetWord("G", SplitCollarGeometryText.T(same ? "sct.G.word.same" : "sct.G.word.detail", names));
        }

        // S's headline is the overall bounding box, only when S is ok.
        if (e.Drawable && st.Of("S") == "ok" && e.EnvelopeSize is IReadOnlyList<double> size)
            st.SetWord("S", SplitCollarGeometryText.T("sct.S.word", string.Join("×", size.Select(x => SplitCollarGeometryText.Fmt(x, 4)))));

        // Target and Evidence run last. Set overwrites every channel of its key, so anything they
        // set is final.
        Target(st, e, device);
        // J is always "na" here, so Line skips it even when J is passed in its keys.
        st.Set("J", "na", SplitCollarOutputContext.JWhy, SplitCollarOutputContext.JState);
        Evidence(st, e.Records);
        return st;
    }

    /// <summary>The install result text for <paramref name="e"/>.</summary>
    public static string InstallResult(SplitCollarEvaluation e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Any one of these four conditions yields the no-geometry result before install needs are
        // read.
        if (!e.IsE03 || !e.RuleKnown || e.InternalError != null || !e.Drawable)
            return SplitCollarGeometryText.T("scn.result.noGeo");
        var failed = e.InstallNeeds
            .Where(r => !r.Ok)
            .Select(r => r.Why.Length > 0 ? SplitCollarGeometryText.T("scn.item", r.Name, r.Why) : r.Name)
            .ToList();
        // An empty failed list joins to an empty string. That case takes the ok or clean wording,
        // never the fail or diag wording.
        var joined = string.Join("；", failed);
        // The same failures are worded as an install failure for an install target, and as a
        // design diagnosis otherwise.
        if (e.Chain.InstallTarget)
            return failed.Count > 0
                ? SplitCollarGeometryText.T("scn.result.fail", joined)
                : SplitCollarGeometryText.T("scn.result.ok");
        return failed.Count > 0
            ? SplitCollarGeometryText.T("scn.result.design.diag", joined)
            : SplitCollarGeometryText.T("scn.result.design.clean");
    }

    // D — the target the layers are being judged against, separate from the geometry's verdict.
    // Without a known device this says so outright instead of going quiet.
    private static void Target(SplitCollarStatus st, SplitCollarEvaluation e, SplitCollarDevice? device)
    {
        // Without a built template or an envelope, D reads not-built rather than judging the
        // device.
        if (!e.Drawable || e.Envelope == null)
        {
            st.Set("D", "unknown", SplitCollarGeometryText.T("sct.notBuilt"));
            return;
        }
        if (device == null)
        {
            st.Set("D", "unknown", SplitCollarGeometryText.T("sct.D.noDevice"));
            return;
        }
        // Every pose must fit the device. An envelope with no poses counts as fitting, so D shows
        // "ok".
        var fits = e.Envelope.Poses.All(p => device.Fits(p.Size));
        st.Set("D", fits ? "ok" : "out", SplitCollarGeometryText.T("sct.D.why"),
            SplitCollarGeometryText.T(fits ? "sct.D.fits" : "sct.D.out", device.Name));
    }

    // R — the recorded evidence kinds; ck — the check record, shown as recorded.
    private static void Evidence(SplitCollarStatus st, IReadOnlyDictionary<string, TorviNia.Core.Templates.SplitCollarEvidence> records)
    {
        // Only kinds listed in RealRecordKinds and present in records are counted, so "ck" is
        // judged separately below.
        var real = TorviNia.Core.Templates.SplitCollarTemplateDefinition.RealRecordKinds.Where(records.ContainsKey).ToList();
        var active = real.Where(k => records[k].State == "record").ToList();
        // Stale means any recorded state other than "record" or "unverified".
        var stale = real.Where(k => records[k].State is not ("record" or "unverified")).ToList();
        string Names(IEnumerable<string> ks) => string.Join("、", ks.Select(k => SplitCollarGeometryText.T("sct.R." + k)));
        // One active record wins over any number of stale ones. A kind that is merely "unverified"
        // adds nothing to either list.
        var rState = active.Count > 0 ? "record" : stale.Count > 0 ? "partial" : "unverified";
        var rWord = active.Count > 0 ? SplitCollarGeometryText.T("sct.R.record", Names(active))
            : stale.Count > 0 ? SplitCollarGeometryText.T("sct.R.stale", Names(stale))
            : SplitCollarGeometryText.T("sct.R.none");
        st.Set("R", rState, SplitCollarGeometryText.T("sct.R.why"), rWord);
        var ck = records.GetValueOrDefault("ck");
        // A missing ck entry and an "unverified" one both read "none".
        var ckState = ck == null || ck.State == "unverified" ? "none"
            : ck.State == "record" ? "record"
            : "partial";
        // When ckState is not "none", ck was found in records, so its StateName is read. A "none"
        // check shows the none headline instead.
        st.Set("ck", ckState, word: ckState != "none" ? ck!.StateName : SplitCollarGeometryText.T("sct.ck.none"));
    }
}

internal static class SplitCollarIssueHeadExtensions
{
    public static string PrototypeHead(this SplitCollarIssue issue) =>
        SplitCollarIssueCodes.PrototypeHead(issue.Message);
}
