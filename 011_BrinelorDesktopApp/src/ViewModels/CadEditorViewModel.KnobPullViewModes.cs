/*
 * Turns knob-pull diagnostic text into UI-language strings and holds the knob-pull panel's view
 * state: mode, path progress, reference level, translucency, section, side and picked region. A
 * phrase fragment is looked up first as an exact phrase, then as an evidence condition, then as a
 * condition group. Parameterized phrases are matched against regexes built from their templates,
 * and the captured values are localized one by one. Each public setter returns early when no edit
 * is open (_kplEdit null), raises change notifications for what it touched, then refreshes the
 * observation, panel, preview and viewport dimensions as needed. ResetKnobPullView restores the
 * defaults, and NormalizeKnobPullView reconciles section, region and section cache with the shown
 * geometry.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Path progress in percent; SetKnobPullProgress clamps it to 0..100, and it goes back to 0 on
    /// entering path mode and on reset.
    /// </summary>
    private int _kplProgress;
    private bool _kplTranslucent;
    /// <summary>
    /// Section mesh paired with the fingerprint it was built for; it is cleared on reset, or when
    /// the body's mesh fingerprint no longer prefixes it.
    /// </summary>
    private (string Fingerprint, CadMeshData Mesh)? _kplSectionCache;

    /// <summary>Arg key for one K1 phrase fragment: '+' is spelled 'p' and '.-' is spelled '.m'.</summary>
    internal static string KnobPullArgKey(string fragment)
    {
        // The plus is replaced before ".-", so "a+.-b" becomes "ap.-b" and then
        // "KnobPull.Arg.ap.mb"; a minus not preceded by a dot is kept.
        return "KnobPull.Arg." + fragment.Replace("+", "p", StringComparison.Ordinal)
            .Replace(".-", ".m", StringComparison.Ordinal);
    }

    /// <summary>Whether a localization key is a K1 phrase fragment (camelCase first letter).</summary>
    private static bool IsKnobPullFragment(string key)
    {
        // An empty key is never a fragment, and keys starting with an upper-case letter, digit or
        // symbol are rejected.
        return key.Length > 0 && char.IsLower(key[0]);
    }

    /// <summary>Display name key for one evidence condition.</summary>
    internal static string KnobPullConditionKey(string key)
    {
        return "KnobPull.Evidence.Cond." + key;
    }

    /// <summary>Group name key for evidence lists and change lines.</summary>
    internal static string KnobPullConditionGroupKey(string group)
    {
        // A group missing from KnobPullConditionGroups falls back to the "use" group key, so every
        // group gets some display name.
        return "KnobPull.Evidence.Group." + (KnobPullConditionGroups.TryGetValue(group, out string? known)
            ? known : "use");
    }

    /// <summary>
    /// Localization key for one K1 phrase fragment: an exact unparameterized phrase, an evidence condition, or a condition group.
    /// Null when none of them matches.
    /// </summary>
    private static string? KnobPullFragmentKey(string piece)
    {
        // Only fragment keys whose phrase text has no '{' placeholder can match exactly; when none
        // does, FirstOrDefault yields a default pair whose Key is null. If two keys share the same
        // text, the first one in enumeration order wins.
        string? exact = KnobPullParameterResolver.Phrases
            .FirstOrDefault(p => IsKnobPullFragment(p.Key) && p.Value == piece && !p.Value.Contains('{', StringComparison.Ordinal)).Key;
        if (exact is not null)
        {
            return KnobPullArgKey(exact);
        }

        // Conditions are (key, display text) tuples matched on their text; the default tuple's
        // null Item1 signals no match.
        string? condition = KnobPullTemplateDefinition.EvidenceConditions.FirstOrDefault(c => c.Item2 == piece).Item1;
        if (condition is not null)
        {
            return KnobPullConditionKey(condition);
        }

        // Groups are matched by their key, not by their display text.
        if (KnobPullConditionGroups.ContainsKey(piece))
        {
            return KnobPullConditionGroupKey(piece);
        }

        return null;
    }

    /// <summary>
    /// Translate a parameterized phrase: the piece is matched against each phrase template and its captured values are localized.
    /// </summary>
    private static string? KnobPullSubPhrase(string piece)
    {
        // Templates are tried in order and the first one that matches wins, so a broad template
        // listed early can hide a narrower one.
        foreach ((string Key, string Phrase) in KnobPullSubPhrases.Value)
        {
            // Each template is compiled once and cached by its text. For example, "Move {0} by
            // {1}" splits into "Move ", " by " and "", which gives ^Move (.+?) by (.+?)$. Captures
            // follow their position in the text, not the placeholder index, and only single-digit
            // placeholders are recognized. The 200 ms timeout bounds matching on long input.
            Regex pattern = KnobPullPhrasePatterns.GetOrAdd(Phrase, static p =>
                new Regex("^" + string.Join("(.+?)", Regex.Split(p, @"\{\d\}").Select(Regex.Escape))
                    + "$", RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)));
            Match match;
            try
            {
                match = pattern.Match(piece);
            }
            catch (RegexMatchTimeoutException)
            {
                // A timed-out template is treated as a non-match, and the next template is tried.
                continue;
            }

            if (match.Success)
            {
                // Group 0 is the whole match and is skipped. Each captured value is localized
                // through KnobPullArgument when it can be, else passed on unchanged.
                return UiTexts.Format(KnobPullArgKey(Key), match.Groups.Cast<Group>().Skip(1)
                    .Select(g => (object?)(KnobPullArgument(g.Value) ?? g.Value)).ToArray());
            }
        }

        // Null lets the caller fall back to its own handling of the piece.
        return null;
    }

    /// <summary>One K1 issue sentence in the UI language; arguments are localized by the open panel, else by the shared argument text.</summary>
    private string KnobPullIssueText(string code, string message)
    {
        // The open panel's localizer takes precedence, so argument wording matches what the panel
        // shows.
        Func<string, string> localize = _kplPanel is null ? KnobPullArgumentText : _kplPanel.LocalizeArgument;
        return TemplateSharedText.Resolve(code, message, localize);
    }

    /// <summary>The localized sentence up to its first colon or full stop, the issue card's first line.</summary>
    private string KnobPullIssueHead(string code, string message)
    {
        string full = KnobPullIssueText(code, message);
        // The break is the first full-width colon, ASCII colon or ideographic full stop: "Gap too
        // small: 0.2" gives "Gap too small". A break at index 0, or none at all, keeps the whole
        // sentence.
        int break_ = full.IndexOfAny(['：', ':', '。']);
        return break_ > 0 ? full[..break_] : full;
    }

    /// <summary>Screen label of a path pose: the phase name, followed by its readings when it has any.</summary>
    private static string KnobPullPathLabel(KnobPullModel model, int progress)
    {
        // The reading separator also joins the phase to the first reading: with phase "Lift",
        // readings "a" and "b" and separator ", ", the label is "Lift, a, b".
        KnobPullPathPose pose = KnobPullParameterResolver.PathPose(model, progress);
        string phase = KnobPullArgumentText(pose.Phase);
        return pose.Readings.Count == 0 ? phase
            : phase + UiTexts["KnobPull.Arg.ReadingSeparator"]
                + string.Join(UiTexts["KnobPull.Arg.ReadingSeparator"], pose.Readings.Select(KnobPullArgumentText));
    }

    /// <summary>The "first seen" sentence of an issue card, or empty when the card has no finite progress or no phase.</summary>
    private static string KnobPullFirstSeen(KnobPullIssueContext context)
    {
        // NaN or infinite progress, or a missing phase, gives no sentence, so the card omits that
        // line.
        if (!double.IsFinite(context.Progress) || string.IsNullOrEmpty(context.Phase))
        {
            return "";
        }

        string first = UiTexts.Format("KnobPull.Issue.First",
            KnobPullParameterResolver.R(context.Progress, 0), KnobPullArgumentText(context.Phase));
        // When the issue may have appeared earlier (AfterMaybe), the hedging clause is appended
        // after the clause separator.
        return context.AfterMaybe ? first + UiTexts["KnobPull.Arg.ClauseSeparator"] + UiTexts["KnobPull.Issue.FirstMaybe"] : first;
    }

    /// <summary>
    /// An evidence fact for display: its state, followed by why (changes, missing conditions, breakage) when full and there is a reason.
    /// </summary>
    internal static string KnobPullEvidenceText(KnobPullEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // Any state other than the three known ones, null included, reads as unverified.
        string state = UiTexts["KnobPull.Evidence.State." + evidence.State switch
        {
            "record" => "record",
            "stale" => "stale",
            "incomplete" => "incomplete",
            _ => "unverified"
        }];
        string why = KnobPullEvidenceWhy(evidence);
        // With full off, or when there are no reasons, only the state label is returned.
        return full && why.Length > 0 ? UiTexts.Format("KnobPull.Evidence.LabelWhy", state, why) : state;
    }

    /// <summary>
    /// The reasons part of <see cref="KnobPullEvidenceText"/>: changes by group, missing conditions, and breakage.
    /// Also usable alone where the state is shown elsewhere.
    /// </summary>
    internal static string KnobPullEvidenceWhy(KnobPullEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        string separator = UiTexts["StorageLabel.Rules.NameSeparator"];
        List<string> clauses = [];
        // GroupBy keeps groups in order of first appearance, so group clauses follow the order of
        // Changes. Each change shows the condition name with its before and after values rendered
        // by KnobPullEvidenceShow.
        foreach (var group in evidence.Changes.GroupBy(c => c.Group))
        {
            clauses.Add(UiTexts.Format("KnobPull.Evidence.GroupChange", UiTexts[KnobPullConditionGroupKey(group.Key)],
                string.Join(separator, group.Select(c => UiTexts.Format("KnobPull.Evidence.Change",
                    UiTexts[KnobPullConditionKey(c.Key)], KnobPullEvidenceShow(c.Key, c.From), KnobPullEvidenceShow(c.Key, c.To))))));
        }
        // Missing conditions are listed by the display names of their keys.
        if (evidence.Missing.Count > 0)
        {
            clauses.Add(UiTexts.Format("KnobPull.Evidence.Missing",
                string.Join(separator, evidence.Missing.Select(m => UiTexts[KnobPullConditionKey(m.Item1)]))));
        }
        if (evidence.Broken.Length > 0)
        {
            // Breakage text is localized as an argument phrase, not looked up as a key.
            clauses.Add(KnobPullArgumentText(evidence.Broken));
        }
        // An empty result, when there are no clauses, is what makes KnobPullEvidenceText fall back
        // to the state alone.
        return string.Join(UiTexts["KnobPull.Arg.ClauseSeparator"], clauses);
    }

    /// <summary>
    /// One fact value for the evidence line: sentinels and booleans as words, raw and text values through their templates,
    /// geometry fingerprints shortened to 8 characters, choice keys by their display names, anything else as is.
    /// </summary>
    private static string KnobPullEvidenceShow(string key, string? token)
    {
        // A null token means the value was never saved, which is distinct from the "#na" and
        // "#unk" sentinels below.
        if (token is null)
        {
            return UiTexts["KnobPull.Arg.ev.notSaved"];
        }
        if (token == "#na")
        {
            return UiTexts["KnobPull.Arg.ev.na"];
        }
        if (token == "#unk")
        {
            // An unknown value for the "geo" key gets its own wording; every other key shares the
            // generic one.
            return UiTexts[key == "geo" ? "KnobPull.Arg.ev.noGeo" : "KnobPull.Arg.ev.unk"];
        }
        if (token.StartsWith("#raw:", StringComparison.Ordinal))
        {
            return UiTexts.Format("KnobPull.Arg.ev.raw", token["#raw:".Length..]);
        }
        if (token.StartsWith("#txt:", StringComparison.Ordinal))
        {
            // The text after the second colon is shown: "#txt:label:hello" finds the colon at
            // index 10 and shows "hello". With no second colon the text is empty.
            int colon = token.IndexOf(':', "#txt:".Length);
            return UiTexts.Format("KnobPull.Arg.ev.text", colon < 0 ? "" : token[(colon + 1)..]);
        }
        // Sentinels are checked first, so "#unk" for "geo" still reads as words; any other
        // fingerprint keeps only its first 8 characters.
        if (key == "geo")
        {
            return token.Length > 8 ? token[..8] : token;
        }
        // Booleans are checked after "geo", so a fingerprint token is never turned into yes or no.
        if (token == "true")
        {
            return UiTexts["KnobPull.Arg.ev.yes"];
        }
        if (token == "false")
        {
            return UiTexts["KnobPull.Arg.ev.no"];
        }
        // Only these choice keys go through display names; any other token is shown raw.
        string showed = (key is "h.src" or "b.src" or "style" or "k.dir" or "ev.dir" or "ev.mat") ? KnobPullChoiceName(key, token) : token;
        return showed;
    }

    /// <summary>View modes the panel can switch to.</summary>
    public static IReadOnlyList<string> KnobPullViewModes { get; } = ["use", "section", "path", "print"];

    /// <summary>
    /// Without an open edit, the view reads as "use" whatever mode is stored.
    /// </summary>
    public string KnobPullViewMode => _kplEdit is not null ? _kplViewMode : "use";

    public int KnobPullProgress => _kplProgress;

    /// <summary>
    /// With no edit the level reports 2, and IsKnobPullReferenceShown is true, whatever is stored.
    /// </summary>
    public int KnobPullReferenceLevel => _kplEdit is not null ? _kplReference : 2;

    public bool IsKnobPullReferenceShown => _kplEdit is null || _kplReference > 0;

    public bool IsKnobPullTranslucent => _kplEdit is not null && _kplTranslucent;

    public string KnobPullSection => _kplSection;

    public string KnobPullSide => _kplSide;

    /// <summary>
    /// No region is reported while no edit is open.
    /// </summary>
    public string? KnobPullRegion => _kplEdit is not null ? _kplRegion : null;

    /// <summary>
    /// The instance the current edit is observed on: located in the document by its id, else the last result.
    /// </summary>
    private CadPartSetTemplateInstance? KnobPullObservedInstance(CadDocument document)
    {
        if (_kplEdit is null)
        {
            return null;
        }
        // The instance is found by id among the preview document's part sets; when it is absent
        // there, the last result is used.
        return CadDesignSession.LocatePartSets(document).FirstOrDefault(x => x.Instance.InstanceId == _kplEdit.InstanceId)?.Instance
            ?? _kplResult;
    }

    /// <summary>The model the panel and the view currently show: the diagnostic's, else the cached model of the instance.</summary>
    private KnobPullModel? KnobPullDisplayedModel(CadPartSetTemplateInstance? instance)
    {
        // The diagnostic's model takes precedence; otherwise the cached model for the instance's
        // parameters is used, which may be null.
        return _kplDiagnostic?.Model ?? (instance is null ? null : KnobPullParameterResolver.TryCached(instance.Parameters));
    }

    /// <summary>The style the shown geometry is built on, falling back to the instance's style.</summary>
    private string? KnobPullDisplayedStyle(CadPartSetTemplateInstance? shown)
    {
        return _kplDiagnostic?.Model.Style ?? (shown is null ? null : KnobPullStyleOf(shown));
    }

    public void SetKnobPullViewMode(string mode)
    {
        if (_kplEdit is null || _kplViewMode == mode || !KnobPullViewModes.Contains(mode))
        {
            return;
        }
        if (mode == "path")
        {
            // Entering path mode always restarts at progress 0, so both properties are notified.
            _kplProgress = 0;
        }
        _kplViewMode = mode;
        OnPropertyChanged(nameof(KnobPullViewMode));
        OnPropertyChanged(nameof(KnobPullProgress));
        RefreshKnobPullObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetKnobPullProgress(int progress)
    {
        if (_kplEdit is null)
        {
            return;
        }
        // Values are clamped first, so 150 becomes 100 and -5 becomes 0. Calling from another mode
        // switches to path even when the value is unchanged.
        int clamped = Math.Clamp(progress, 0, 100);
        if (_kplViewMode == "path" && _kplProgress == clamped)
        {
            return;
        }
        _kplProgress = clamped;
        _kplViewMode = "path";
        OnPropertyChanged(nameof(KnobPullProgress));
        OnPropertyChanged(nameof(KnobPullViewMode));
        RefreshKnobPullObservation();
        RefreshKnobPullPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetKnobPullSection(string section, string? side = null)
    {
        // Only four section ids are accepted. When a model is known, the id must also be one of
        // its planes; without a model it is accepted unchecked.
        if (_kplEdit is null || section is not ("axis" or "axes" or "nut" or "grip"))
        {
            return;
        }
        KnobPullModel? model = KnobPullDisplayedModel(KnobPullObservedInstance(_session.PreviewDocument));
        if (model is not null && !KnobPullParameterResolver.SectionPlanes(model).Any(p => p.Id == section))
        {
            return;
        }
        // Change is worked out before assignment. A side counts only if it is "L" or "R" and
        // differs, so other side values are ignored.
        bool changed = _kplSection != section || _kplViewMode != "section"
            || (side is "L" or "R" && side != _kplSide);
        _kplSection = section;
        if (side is "L" or "R")
        {
            _kplSide = side;
        }
        _kplViewMode = "section";
        if (!changed)
        {
            // The fields are already written, but no notifications or refreshes run when nothing
            // changed.
            return;
        }
        OnPropertyChanged(nameof(KnobPullSection));
        OnPropertyChanged(nameof(KnobPullSide));
        OnPropertyChanged(nameof(KnobPullViewMode));
        RefreshKnobPullObservation();
        RefreshKnobPullPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetKnobPullSide(string side)
    {
        if (_kplEdit is null || side is not ("L" or "R") || _kplSide == side)
        {
            return;
        }
        _kplSide = side;
        OnPropertyChanged(nameof(KnobPullSide));
        RefreshKnobPullObservation();
        RefreshKnobPullPanel();
        // Of all views, only the nut section is rebuilt on a side change; the others only refresh
        // observation and panel.
        if (_kplViewMode == "section" && _kplSection == "nut")
        {
            SchedulePreviewRefresh(true);
        }
        RefreshViewportDimensions();
    }

    public void CycleKnobPullReference()
    {
        if (_kplEdit is null)
        {
            return;
        }
        // Levels cycle 2, 1, 0, 2; any other stored value restarts at 2.
        int next = _kplReference switch
        {
            2 => 1,
            1 => 0,
            _ => 2
        };
        _kplReference = next;
        OnPropertyChanged(nameof(KnobPullReferenceLevel));
        OnPropertyChanged(nameof(IsKnobPullReferenceShown));
        RefreshKnobPullObservation();
        RefreshViewportDimensions();
    }

    public void SetKnobPullTranslucent(bool on)
    {
        if (_kplEdit is null || _kplTranslucent == on)
        {
            return;
        }
        _kplTranslucent = on;
        OnPropertyChanged(nameof(IsKnobPullTranslucent));
        RefreshKnobPullObservation();
        SchedulePreviewRefresh(true);
    }

    /// <summary>The panel tab and group that explain each marked-body region.</summary>
    private static (string Tab, string Group)? KnobPullRegionGroup(string region) => region switch
    {
        "head" => ("shape", "head"),
        "root" => ("shape", "headMore"),
        "pocket" or "footL" or "footR" => ("mount", "pocket"),
        "bridge" => ("shape", "pull"),
        _ => null
    };

    public void SelectKnobPullRegion(string region)
    {
        // A region without a tab and group mapping is ignored, so no part of the selection
        // changes.
        if (_kplEdit is null || _kplPanel is null || KnobPullRegionGroup(region) is not { } place)
        {
            return;
        }
        _kplRegion = region;
        OnPropertyChanged(nameof(KnobPullRegion));
        if (region is "footL" or "footR")
        {
            // Picking a foot also selects the matching side, as SetKnobPullSide would.
            _kplSide = region == "footL" ? "L" : "R";
            OnPropertyChanged(nameof(KnobPullSide));
            RefreshKnobPullObservation();
            if (_kplViewMode == "section" && _kplSection == "nut")
            {
                SchedulePreviewRefresh(true);
            }
        }
        // Visible tabs are searched first; all tabs are searched only when none are visible.
        TemplateSettingsTabViewModel? tab = (_kplPanel.VisibleTabs.Count > 0 ? _kplPanel.VisibleTabs : _kplPanel.Tabs)
            .FirstOrDefault(t => t.Id == place.Tab);
        if (tab is not null && _kplPanel.SelectedTab != tab)
        {
            _kplPanel.SelectedTab = tab;
        }
        // The group is looked up in whatever tab is selected now, which is the previous one if no
        // matching tab was found.
        TemplateSettingsGroupViewModel? group = _kplPanel.SelectedTab?.Groups.FirstOrDefault(g => g.Id == place.Group);
        if (group is not null)
        {
            group.IsExpanded = true;
            if (group.BlockId is { } blockId)
            {
                _kplPanel.RevealBlock(blockId);
            }
        }
        RefreshKnobPullPanel();
        RefreshViewportDimensions();
        // The status is passed as a function, not a finished string.
        _kplPanel.SetLocalizedStatus(() => CadTexts.Format("KnobPull.Host.RegionPicked", CadTexts["KnobPull.Region." + region]));
    }

    /// <summary>Picked point to region: the hit is brought into the model's own frame and the region there is selected.</summary>
    private void LocateKnobPullRegionAt(Guid objectId, WorkspacePoint3 hit)
    {
        // Picking is not handled in path or print mode.
        if (_kplEdit is null || _kplPanel is null || _kplViewMode is not ("use" or "section" or "bare"))
        {
            return;
        }
        CadDocument document = _session.PreviewDocument;
        Guid? itemId = document.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId;
        // The hit must belong to an object of the item being edited, and that item must exist in
        // the preview document.
        if (itemId != _kplItemId || document.Items?.FirstOrDefault(i => i.Id == _kplItemId) is not { } item)
        {
            return;
        }
        CadPartSetTemplateInstance? shown = KnobPullObservedInstance(document);
        KnobPullModel? model = KnobPullDisplayedModel(shown);
        if (shown is null || model is null || !model.HasGeometry)
        {
            return;
        }
        // The item's world pose is its edit pose composed with the inverse source frame; inverting
        // it maps the world hit into the item's frame. A non-invertible pose ends the pick.
        if (!Matrix4x4.Invert(PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse())), out Matrix4x4 world))
        {
            return;
        }
        Vector3 local = Vector3.Transform(new Vector3((float)hit.X, (float)hit.Y, (float)hit.Z), world);
        // The instance origin is subtracted first, then the model placement is undone, giving a
        // point in the model's own frame for RegionAt.
        CadVector3 model_point = model.Placement.Inverse().Point(new CadVector3(
            local.X - shown.Origin.X, local.Y - shown.Origin.Y, local.Z - shown.Origin.Z));
        SelectKnobPullRegion(KnobPullParameterResolver.RegionAt(model, model_point));
    }

    /// <summary>Keep section, region and the section cache coherent with the observed geometry.</summary>
    private void NormalizeKnobPullView(CadPartSetTemplateInstance shown)
    {
        if (KnobPullDisplayedStyle(shown) is { } style)
        {
            // Style "S03" uses the "axes" section and every other style uses "axis", so the stored
            // section is swapped to the one the style has.
            bool iso = style == "S03";
            if (iso && _kplSection == "axis")
            {
                _kplSection = "axes";
                OnPropertyChanged(nameof(KnobPullSection));
            }
            else if (!iso && _kplSection == "axes")
            {
                _kplSection = "axis";
                OnPropertyChanged(nameof(KnobPullSection));
            }
            // A region the current style does not define is cleared.
            if (_kplRegion is { } region && !KnobPullParameterResolver.Regions(style).Contains(region))
            {
                _kplRegion = null;
                OnPropertyChanged(nameof(KnobPullRegion));
            }
        }
        if (_kplSectionCache is { } cached)
        {
            CadPartSetTemplateOutput? body = shown?.Output("body");
            // The cache stays when there is no body output; it is dropped only when the body's
            // fingerprint no longer prefixes the cached one.
            if (body is not null && !cached.Fingerprint.StartsWith(body.MeshFingerprint, StringComparison.Ordinal))
            {
                _kplSectionCache = null;
            }
        }
        RefreshKnobPullObservation();
        SchedulePreviewRefresh(true);
    }

    private void ResetKnobPullView()
    {
        // All fields are written before any notification, so no binding sees a half-reset state.
        _kplViewMode = "use";
        _kplProgress = 0;
        _kplReference = 2;
        _kplTranslucent = false;
        _kplSection = "axis";
        _kplSide = "L";
        _kplRegion = null;
        _kplSectionCache = null;
        OnPropertyChanged(nameof(KnobPullViewMode));
        OnPropertyChanged(nameof(KnobPullProgress));
        OnPropertyChanged(nameof(KnobPullReferenceLevel));
        OnPropertyChanged(nameof(IsKnobPullReferenceShown));
        OnPropertyChanged(nameof(IsKnobPullTranslucent));
        OnPropertyChanged(nameof(KnobPullSection));
        OnPropertyChanged(nameof(KnobPullSide));
        OnPropertyChanged(nameof(KnobPullRegion));
    }

    /// <summary>Display name of a view mode; unknown modes read as the use mode.</summary>
    private static string KnobPullViewName(string mode)
    {
        // "bare" also has a display name, although it is not offered in KnobPullViewModes.
        return UiTexts["KnobPull.View." + (mode is "section" or "path" or "bare" or "print" ? mode : "use")];
    }

    private KnobPullSectionPlane KnobPullCurrentPlane(KnobPullModel model)
    {
        IReadOnlyList<KnobPullSectionPlane> planes = KnobPullParameterResolver.SectionPlanes(model);
        // Preference order: a plane with the section id on the current side or with no side, then
        // any plane with that id, then the first plane. With section "nut" and side "R", nut/R is
        // chosen over nut/L.
        return planes.FirstOrDefault(p => p.Id == _kplSection && (p.Position is null || p.Position == _kplSide))
            ?? planes.FirstOrDefault(p => p.Id == _kplSection)
            ?? planes[0];
    }
}
