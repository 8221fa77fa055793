using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Workspace;
using PriraFen.Modeling;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core.Operations;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Accounts;
using TorviNia.AiClient;
using Avalonia.Threading;
using Brinelor.Desktop.Localization;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.PhotoPlaque;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// CAD stage for the photo plaque template: its review views (in use, print path, printed,
/// cross-section), region selection in the settings panel, and the report-grade wording of
/// its issues, status readings and check evidence.
/// </summary>

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The view modes the photo plaque editor can show.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> PhotoPlaqueViewModes { get; } = new[] { "use", "path", "print", "section" };
    // A model proved from a throw-away audit; when set, the viewport shows it in place of
    // the saved instance's model.
    private (PhotoPlaqueResult Model, IReadOnlyDictionary<string, CadMeshData> Mesh, IReadOnlyDictionary<string, CadRigidPose> Poses)? _plqDiagnostic;
    private (TemplateEditSession<CadPartSetTemplateInstance> Edit, long Generation, double Cu, double Cv, double Cs)? _plqCrop;
    // Where a crop drag started. Null while not cropping.
    private (double X, double Y)? _plqCropDragStart;
    // The accent layers built for a model, cached against that model.
    private (PhotoPlaqueResult Model, IReadOnlyList<WorkspaceAccentLayer> Layers)? _plqBands;
    // The backlight picture as actually drawn, cached against the model it was read from.
    private (PhotoPlaqueResult Model, IImage? Image, bool Translucent)? _plqBacklight;
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Text.RegularExpressions.Regex> PhotoPlaquePhrasePatterns = new(StringComparer.Ordinal);
    private bool _plqTranslucent;
    private string? _plqRegion;

    // Matches a machine message against the phrases registered for its code (`code`,
    // `code.2`, `code.3`, ...). Of the phrases that match, the one with the most literal
    // text wins; its placeholders are filled from the captured arguments, each passed
    // through `argument` and, when that leaves it unchanged, through the argument
    // wording. Null when no phrase matches.
    internal static string? PhotoPlaqueIssueSentence(string code, string message, Func<string, string?> argument)
    {
        ArgumentNullException.ThrowIfNull(argument);
        (string Code, string Phrase, Match Match)? best = null;
        // Variants are probed in order code, code.2, code.3 and so on; the first missing number
        // ends the search, so a gap hides every variant after it.
        for (int variant = 1; ; variant++)
        {
            string phraseCode = variant == 1 ? code : code + "." + variant.ToString(CultureInfo.InvariantCulture);
            if (!PhotoPlaqueParameterResolver.Phrases.TryGetValue(phraseCode, out var phrase))
            {
                break;
            }
            // Each phrase becomes an anchored pattern with every {n} placeholder turned into a
            // lazy capture and the literal text escaped, so "{0} is over {1}" matches "width is
            // over 5 mm" with captures "width" and "5 mm". The compiled pattern is cached per
            // phrase text, shared by all instances.
            var pattern = PhotoPlaquePhrasePatterns.GetOrAdd(phrase, p => new Regex(
                "^" + string.Join("(.+?)", Regex.Split(p, @"\{\d+\}").Select(Regex.Escape)) + "$",
                RegexOptions.Singleline | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(200)));
            Match match;
            try
            {
                match = pattern.Match(message);
            }
            catch (RegexMatchTimeoutException)
            {
                // A phrase whose match runs past the 200 ms limit is skipped rather than failing
                // the whole lookup; the other variants still compete.
                continue;
            }
            // Literal length is the phrase with its placeholders removed. A tie keeps the earlier
            // variant, because only a strictly longer phrase replaces the current best.
            if (match.Success
                && (best is null
                    || Regex.Replace(phrase, @"\{\d+\}", "").Length > Regex.Replace(best.Value.Phrase, @"\{\d+\}", "").Length))
            {
                best = (phraseCode, phrase, match);
            }
        }
        if (best is not { } chosen)
        {
            return null;
        }

        // Slot numbers are taken in the order they appear in the phrase, so capture i fills slot
        // slots[i]. For "{1} over {0}" the first capture fills argument 1.
        int[] slots = Regex.Matches(chosen.Phrase, @"\{(\d+)\}")
            .Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture))
            .ToArray();
        // The array is sized by the highest slot number, not the count of captures, so a phrase
        // using only {2} still gets three entries.
        var args = new object?[slots.Length == 0 ? 0 : slots.Max() + 1];
        for (int i = 0; i < slots.Length && i + 1 < chosen.Match.Groups.Count; i++)
        {
            string raw = chosen.Match.Groups[i + 1].Value;
            string? mapped = argument(raw);
            // When a slot number repeats, the first capture wins. An argument the callback returns
            // unchanged is taken as not handled and goes through the generic argument wording
            // instead.
            args[slots[i]] ??= mapped == raw ? PhotoPlaqueArgumentText(raw) : mapped;
        }
        for (int i = 0; i < args.Length; i++)
        {
            // Slots the phrase never names stay empty strings, so the format call never receives a
            // null argument.
            args[i] ??= "";
        }
        // The resource key uses the matched variant's code, so each variant needs its own
        // translated text.
        return UiTexts.Format("PhotoPlaque.Issue." + chosen.Code, args);
    }

    private string PhotoPlaqueFieldIssueText(string? code, string message)
    {
        // Typed geometry issues read through the plaque's own wording; other geometry
        // issues are worded by the settings panel.
        if (code is not null && code.StartsWith("geometry:typed:", StringComparison.Ordinal))
        {
            // The prefix is stripped so the remaining code lines up with the plaque phrase codes.
            return PhotoPlaqueIssueText(code["geometry:typed:".Length..], message);
        }
        if (code is not null && code.StartsWith("geometry:", StringComparison.Ordinal))
        {
            return _plqPanel?.LocalizeIssue(code, message) ?? message;
        }
        return PhotoPlaqueIssueText(code, message);
    }

    private string PhotoPlaqueIssueHead(string? code, string message)
    {
        // The head is the issue text up to its first colon or ideographic full stop.
        string text = PhotoPlaqueIssueText(code, message);
        // Both the full-width and ASCII colon count, as well as the ideographic full stop. A
        // separator at position 0 keeps the whole text, so the head is never empty.
        int end = text.IndexOfAny(new[] { '：', ':', '。' });
        return end > 0 ? text[..end] : text;
    }

    /// <summary>The report-grade word for one status key: the typed word when the machine
    /// recorded one, else the localized word for its value ("unknown" when it has none).</summary>
    internal static string PhotoPlaqueStatusWord(PhotoPlaqueStatus status, string key)
    {
        // A typed word that is present but empty counts as missing and falls back to the value's
        // localized word.
        return !status.Word.TryGetValue(key, out var typed) || typed.Length == 0
            ? UiTexts[PhotoPlaqueArgKey("st." + status.Value.GetValueOrDefault(key, "unknown"))]
            : PhotoPlaqueArgumentText(typed);
    }

    /// <summary>One reading's report-grade clause: its word, and its limit when the
    /// machine recorded one.</summary>
    internal static string PhotoPlaqueStatusText(PhotoPlaqueStatus status, string key)
    {
        string word = PhotoPlaqueStatusWord(status, key);
        return status.Lim.TryGetValue(key, out var price) && price.Length > 0
            ? UiTexts.Format("PhotoPlaque.Arg.status.lim", word, PhotoPlaqueArgumentText(price))
            : word;
    }

    /// <summary>The report-grade form of `PhotoPlaqueStatus.Line`.</summary>
    internal static string PhotoPlaqueStatusLine(
        PhotoPlaqueStatus status,
        IReadOnlyList<string>? keys = null)
    {
        return string.Join(
            UiTexts["PhotoPlaque.Arg.ReadingSeparator"],
            (keys ?? PhotoPlaqueStatus.LineKeys)
                .Where(status.Has)
                .Select(k => UiTexts.Format(
                    "PhotoPlaque.Arg.status.item",
                    PhotoPlaqueFragmentText("lay." + k), PhotoPlaqueStatusText(status, k))));
    }

    /// <summary>One reading with its recorded reason. A reason that opens with the reading's
    /// own word and a colon drops that repeat.</summary>
    internal static string PhotoPlaqueStatusDetail(PhotoPlaqueStatus status, string key)
    {
        string raw = status.Why.TryGetValue(key, out var why) && why.Length > 0 ? PhotoPlaqueArgumentText(why) : "";
        string word = PhotoPlaqueStatusWord(status, key);
        // The full-width colon is tried first. The prefix is stripped only when the word and colon
        // match exactly, ordinal, at the very start.
        foreach (string colon in new[] { "：", ":" })
        {
            if (raw.StartsWith(word + colon, StringComparison.Ordinal))
            {
                raw = raw[(word.Length + colon.Length)..].TrimStart();
                break;
            }
        }
        // When the reason is empty after stripping, only the plain clause remains, so the word
        // never shows twice.
        return raw.Length == 0 ? PhotoPlaqueStatusText(status, key) : UiTexts.Format("PhotoPlaque.Status.Why", PhotoPlaqueStatusText(status, key), raw);
    }

    /// <summary>One check record's label, followed by its reasons unless `full` is false
    /// or there are none.</summary>
    internal static string PhotoPlaqueEvidenceText(PhotoPlaqueEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // The label key is built from kind and state, so every kind/state pair in use needs a
        // resource entry.
        string label = UiTexts["PhotoPlaque.Record." + evidence.Kind + "." + evidence.State];
        string why = PhotoPlaqueEvidenceWhy(evidence);
        return !full || why.Length == 0
            ? label
            : UiTexts.Format("PhotoPlaque.Evidence.LabelWhy", label, why);
    }

    internal static string PhotoPlaqueEvidenceWhy(PhotoPlaqueEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        if (evidence.State == "oldrule")
        {
            // Records under an old rule show only the rule note; changes, missing conditions and
            // broken text are not listed.
            return UiTexts.Format("PhotoPlaque.Evidence.OldRule", PhotoPlaqueRuleName(evidence.CheckRule ?? 0), 1);
        }
        string sep = UiTexts["StorageLabel.Rules.NameSeparator"];
        // One item per condition group.
        var items = new List<string>();
        // Groups appear in the order they first occur among the changes.
        foreach (var group in evidence.Changes.GroupBy(c => c.Group))
        {
            items.Add(UiTexts.Format(
                "PhotoPlaque.Evidence.GroupChange",
                UiTexts[PhotoPlaqueConditionGroupKey(group.Key)],
                string.Join(sep, group.Select(Item))));
        }

        var parts = new List<string>();
        if (items.Count > 0)
        {
            parts.Add(UiTexts.Format("PhotoPlaque.Evidence.Changes", string.Join(UiTexts["PhotoPlaque.Arg.ClauseSeparator"], items)));
        }
        if (evidence.Missing.Count > 0)
        {
            parts.Add(UiTexts.Format(
                "PhotoPlaque.Evidence.Missing",
                string.Join(sep, evidence.Missing.Select(m => UiTexts[PhotoPlaqueConditionKey(m.Item1)]))));
        }
        string Item(PhotoPlaqueEvidenceChange c)
        {
            var what = UiTexts[PhotoPlaqueConditionKey(c.Key)];
            if (c.Detail is { Length: > 0 } detail)
            {
                return UiTexts.Format("PhotoPlaque.Evidence.Detail", what, PhotoPlaqueArgumentText(detail));
            }
            if (c.Key == "geo.body")
            {
                // Body geometry tokens are cut to their first 8 characters for display; shorter
                // tokens show in full.
                return UiTexts.Format("PhotoPlaque.Evidence.GeoChanged", what, Short(c.From), Short(c.To));
            }
            return UiTexts.Format(
                "PhotoPlaque.Evidence.Change",
                what, PhotoPlaqueEvidenceShow(c.Key, c.From), PhotoPlaqueEvidenceShow(c.Key, c.To));
        }
        // This local function is declared here but used by Item above; local functions can be
        // called anywhere in their enclosing method.
        static string Short(string token) => token.Length <= 8 ? token : token[..8];
        // A broken record with no listed change states its own reason.
        if (evidence.Broken.Length > 0 && items.Count == 0)
        {
            parts.Add(PhotoPlaqueArgumentText(evidence.Broken));
        }
        // A stale or incomplete check made under another rule names that rule.
        if (evidence.Kind == "ck" && evidence.State is "stale" or "incomplete"
            && evidence.CheckRule != 1)
        {
            parts.Add(UiTexts.Format(
                "PhotoPlaque.Evidence.CheckRuleNote",
                PhotoPlaqueRuleName(evidence.CheckRule ?? 0)));
        }
        return string.Join(UiTexts["PhotoPlaque.Arg.ClauseSeparator"], parts);
    }

    // A record token as the reader should see it: the parameter's own wording where there is
    // one, else the token itself.
    private static string PhotoPlaqueEvidenceShow(string key, string? token)
    {
        if (token is null)
        {
            // A null token means the value was never saved, which is worded differently from the
            // "#na" and "#unk" markers.
            return UiTexts["PhotoPlaque.Arg.ev.notSaved"];
        }
        if (token == "#na")
        {
            return UiTexts["PhotoPlaque.Arg.ev.na"];
        }
        if (token == "#unk")
        {
            // An unknown geometry value ("geo." or "x." keys) is worded as no geometry, not as an
            // unknown value.
            return UiTexts[key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal) ? "PhotoPlaque.Arg.ev.noGeo" : "PhotoPlaque.Arg.ev.unk"];
        }
        // "#raw:" tokens show their text after the prefix, wrapped in the raw wording, without any
        // further lookup.
        if (token.StartsWith("#raw:", StringComparison.Ordinal))
        {
            return UiTexts.Format("PhotoPlaque.Arg.ev.raw", token["#raw:".Length..]);
        }
        // Geometry facts read through the core's record resolver.
        if (key.StartsWith("x.", StringComparison.Ordinal) || key.StartsWith("geo.", StringComparison.Ordinal))
        {
            return PhotoPlaqueArgumentText(PhotoPlaqueParameterResolver.RecordShow(key, token));
        }
        // Boolean tokens are checked only after the geometry branch, so geometry keys never reach
        // the yes/no wording.
        if (token == "true")
        {
            return UiTexts["PhotoPlaque.Arg.ev.yes"];
        }
        if (token == "false")
        {
            return UiTexts["PhotoPlaque.Arg.ev.no"];
        }
        // A numeric parameter shows with its unit.
        if (PhotoPlaqueTemplateDefinition.IsNumber(key))
        {
            return PhotoPlaqueParameterResolver.RecordShow(key, token);
        }
        // Only these choice keys map their token to a choice name; any other token shows as is.
        return key is "cu.src" or "q.src" or "out.pose" or "pr.mat" or "as.mat" or "ev.mat"
            ? PhotoPlaqueChoiceName(key, token)
            : token;
    }

    /// <summary>
    /// Outside an edit these properties report the defaults ("use" view, full reference, no
    /// region), whatever the fields hold.
    /// </summary>
    public string PhotoPlaqueViewMode => _plqEdit is not null ? _plqViewMode : "use";

    public int PhotoPlaqueProgress => _plqProgress;

    public int PhotoPlaqueReferenceLevel => _plqEdit is not null ? _plqReference : 2;

    public bool IsPhotoPlaqueReferenceShown => _plqEdit is null || _plqReference > 0;

    public bool IsPhotoPlaqueTranslucent => _plqEdit is not null && _plqTranslucent;

    public string PhotoPlaqueSection => _plqSection;

    public string? PhotoPlaqueRegion => _plqEdit is not null ? _plqRegion : null;

    // The edited instance as it stands in the document, else the last result.
    private CadPartSetTemplateInstance? PhotoPlaqueObservedInstance(CadDocument document)
    {
        var edit = _plqEdit;
        if (edit is null)
        {
            return null;
        }
        // Falls back to the last result when the instance is no longer in the document.
        return CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance ?? _plqResult;
    }

    // The audit's model while there is one, else the instance's saved model.
    private PhotoPlaqueResult? PhotoPlaqueDisplayedModel(CadPartSetTemplateInstance? instance)
    {
        return _plqDiagnostic?.Model ?? (instance is not null ? PhotoPlaqueSavedModel(instance) : null);
    }

    public void SetPhotoPlaqueViewMode(string mode)
    {
        if (_plqEdit is null || _plqViewMode == mode || !PhotoPlaqueViewModes.Contains(mode))
        {
            return;
        }
        // Entering the path view always restarts progress at 0. Progress is raised as changed even
        // when it was already 0.
        if (mode == "path")
        {
            _plqProgress = 0;
        }
        _plqViewMode = mode;
        OnPropertyChanged(nameof(PhotoPlaqueViewMode));
        OnPropertyChanged(nameof(PhotoPlaqueProgress));
        RefreshPhotoPlaqueObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetPhotoPlaqueProgress(int progress)
    {
        if (_plqEdit is null)
        {
            return;
        }
        // Progress is clamped to 0–100. Setting it also switches to the path view, so the early
        // return applies only when both are already current.
        int clamped = Math.Clamp(progress, 0, 100);
        if (_plqViewMode == "path" && _plqProgress == clamped)
        {
            return;
        }
        _plqProgress = clamped;
        _plqViewMode = "path";
        OnPropertyChanged(nameof(PhotoPlaqueProgress));
        OnPropertyChanged(nameof(PhotoPlaqueViewMode));
        RefreshPhotoPlaqueObservation();
        RefreshPhotoPlaquePanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetPhotoPlaqueSection(string section)
    {
        if (_plqEdit is null || section is not ("x" or "y"))
        {
            return;
        }
        // The section and view mode are assigned even when nothing changed; the notifications are
        // sent only when one of them changed.
        bool changed = _plqSection != section || _plqViewMode != "section";
        _plqSection = section;
        _plqViewMode = "section";
        if (!changed)
        {
            return;
        }
        OnPropertyChanged(nameof(PhotoPlaqueSection));
        OnPropertyChanged(nameof(PhotoPlaqueViewMode));
        RefreshPhotoPlaqueObservation();
        RefreshPhotoPlaquePanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    // Steps the reference through full (2), faint (1) and hidden (0), then back to full.
    public void CyclePhotoPlaqueReference()
    {
        if (_plqEdit is null)
        {
            return;
        }
        // Any value other than 1 or 2 resets the reference to full.
        _plqReference = _plqReference switch
        {
            1 => 0,
            2 => 1,
            _ => 2,
        };
        OnPropertyChanged(nameof(PhotoPlaqueReferenceLevel));
        OnPropertyChanged(nameof(IsPhotoPlaqueReferenceShown));
        RefreshPhotoPlaqueObservation();
        RefreshViewportDimensions();
    }

    public void SetPhotoPlaqueTranslucent(bool on)
    {
        if (_plqEdit is null || _plqTranslucent == on)
        {
            return;
        }
        _plqTranslucent = on;
        OnPropertyChanged(nameof(IsPhotoPlaqueTranslucent));
        RefreshPhotoPlaqueObservation();
        SchedulePreviewRefresh(true);
    }

    // The settings tab and group that hold a region's parameters.
    private static (string Tab, string Group)? PhotoPlaqueRegionGroup(string region)
    {
        return region switch
        {
            "panel" => ("img", "size"),
            "map" => ("map", "tone"),
            "mount" => ("mnt", "fit"),
            "refs" => ("mnt", "proc"),
            _ => null,
        };
    }

    public void SelectPhotoPlaqueRegion(string region)
    {
        if (_plqEdit is null || _plqPanel is not { } panel || PhotoPlaqueRegionGroup(region) is not { } place)
        {
            return;
        }
        _plqRegion = region;
        OnPropertyChanged(nameof(PhotoPlaqueRegion));
        // Tabs are looked up among the visible tabs unless none are visible, in which case the
        // full tab list is used.
        IEnumerable<TemplateSettingsTabViewModel> tabs = panel.VisibleTabs.Count > 0 ? panel.VisibleTabs : panel.Tabs;
        var tab = tabs.FirstOrDefault(t => t.Id == place.Tab);
        if (tab is not null && !ReferenceEquals(panel.SelectedTab, tab))
        {
            panel.SelectedTab = tab;
        }
        // The group is looked up in whatever tab is now selected. If the wanted tab was not found,
        // this may be a different tab than expected.
        var group = panel.SelectedTab?.Groups.FirstOrDefault(g => g.Id == place.Group);
        if (group is not null)
        {
            group.IsExpanded = true;
            if (group.BlockId is { } blockId)
            {
                panel.RevealBlock(blockId);
            }
            else
            {
                var field = group.Fields.FirstOrDefault(f => f.IsVisible);
                if (field is not null)
                {
                    // The focus is cleared first so that setting the same id again still raises a
                    // change and refocuses the field.
                    panel.FocusedFieldId = null;
                    panel.FocusedFieldId = field.Parameter.Id;
                }
            }
        }
        RefreshPhotoPlaquePanel();
        RefreshViewportDimensions();
        panel.SetLocalizedStatus(() => CadTexts.Format(
            "PhotoPlaque.Host.RegionPicked",
            CadTexts["PhotoPlaque.Region." + region]));
    }

    // A click on a plaque part selects its region, except in the path and print views.
    private void LocatePhotoPlaqueRegionAt(Guid objectId, WorkspacePoint3 hit)
    {
        // Region picking is off in the path and print views.
        if (_plqEdit is null || _plqPanel is null || _plqViewMode is "path" or "print")
        {
            return;
        }
        if (_session.PreviewDocument.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId is not Guid itemId)
        {
            return;
        }
        // Any part other than the panel selects the mount region.
        string? part = _plqItemIds.FirstOrDefault(p => p.Value == itemId).Key;
        if (part is null)
        {
            return;
        }
        SelectPhotoPlaqueRegion(part == "panel" ? "panel" : "mount");
    }

    private void NormalizePhotoPlaqueView(CadPartSetTemplateInstance? shown)
    {
        // A selected region that the current values no longer offer is dropped. The region is kept
        // as is when there is no panel.
        if (_plqRegion is { } region && _plqPanel is not null && !PhotoPlaqueRegions(PhotoPlaqueValues()).Contains(region))
        {
            _plqRegion = null;
            OnPropertyChanged(nameof(PhotoPlaqueRegion));
        }
        // Cached sections are cleared because the shown model may have changed.
        _plqSectionCache.Clear();
        RefreshPhotoPlaqueObservation();
        SchedulePreviewRefresh(true);
    }

    private void ResetPhotoPlaqueView()
    {
        _plqViewMode = "use";
        _plqProgress = 0;
        _plqReference = 2;
        _plqTranslucent = false;
        _plqSection = "x";
        _plqRegion = null;
        _plqSectionCache.Clear();
        _plqCrop = null;
        _plqCropDragStart = null;
        _plqBands = null;
        _plqBacklight = null;
        // Cached previews and the viewport are cleared as well, so nothing from the previous edit
        // is shown.
        _plqPreviews.Clear();
        PhotoPlaqueViewport.Clear();
        OnPropertyChanged(nameof(PhotoPlaqueViewMode));
        OnPropertyChanged(nameof(PhotoPlaqueProgress));
        OnPropertyChanged(nameof(PhotoPlaqueReferenceLevel));
        OnPropertyChanged(nameof(IsPhotoPlaqueReferenceShown));
        OnPropertyChanged(nameof(IsPhotoPlaqueTranslucent));
        OnPropertyChanged(nameof(PhotoPlaqueSection));
        OnPropertyChanged(nameof(PhotoPlaqueRegion));
    }

    private static string PhotoPlaqueViewName(string mode)
    {
        // An unknown mode is named as the "use" view.
        return UiTexts["PhotoPlaque.View." + (PhotoPlaqueViewModes.Contains(mode) ? mode : "use")];
    }

    // The section plane with the given id, else the model's first one.
    private static PhotoPlaqueSectionPlane PhotoPlaqueCurrentPlane(PhotoPlaqueResult model, string section)
    {
        var planes = PhotoPlaqueGenerator.SectionPlanes(model);
        // Throws when the model has no section planes, because the fallback indexes the first
        // plane.
        return planes.FirstOrDefault(p => p.Id == section) ?? planes[0];
    }
}
