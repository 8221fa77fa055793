/*
 * Drives SVG pattern import for the holiday pendant template editor, draws a sampled strip figure
 * of a pendant path plan, and turns resolver phrases into localized UI text. An import starts from
 * the file picker, a test hook or a stored project resource. It records itself in _hpdImport under
 * a fresh serial, then reads, decodes and parses the SVG off the UI thread before committing.
 * After each awaited step the run checks that its serial and name, edit session, draft generation
 * and project id are unchanged, and drops itself otherwise. Cancel and invalidation bump the
 * counters that make those checks fail.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HolidayPendant;
using TorviNia.Importing;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>CAD 編集キャンバスと backend-owned DesignSession の ViewModel。</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Non-null while an import runs. It holds the serial and display name that the run's ownership
    /// check compares against, and it gates the import and resource actions.
    /// </summary>
    private (long Serial, string Name)? _hpdImport;
    /// <summary>
    /// Bumped on each start, cancel and invalidation, so a run left behind can tell a later run
    /// apart when it clears the shared state.
    /// </summary>
    private long _hpdImportSerial;
    /// <summary>
    /// Bumped on every invalidation, even with no import running. A run captures it at start and
    /// abandons itself if it has changed.
    /// </summary>
    private long _hpdDraftGeneration;
    /// <summary>
    /// The notice shown on the panel. The text is a delegate, so the message is built from CadTexts
    /// when it is read rather than when the notice is set.
    /// </summary>
    private (PpNoticeKind Kind, Func<string> Text)? _hpdImportNote;
    /// <summary>
    /// Strips every {n} placeholder from the pair phrase, leaving only the separator text between
    /// the two slots; computed once on first use.
    /// </summary>
    private static readonly Lazy<string> HolidayPendantPairSeparator = new(
        () => Regex.Replace(TorviNia.Core.Templates.HolidayPendantParameterResolver.Phrases["pair"], @"\{\d+\}", ""));

    /// <summary>
    /// Samples the plan in 200 bins of 0.5 units across x 0 to 100 and draws each bin by its worst
    /// sampled state. It also adds markers under the track for sequence positions after the first,
    /// and a vertical bar at the current progress.
    /// </summary>
    private void HolidayPendantPathFigure(HolidayPendantPath plan, DeskPlateBlockViewModel block)
    {
        // Orders severity so a bin shows its worst sampled state; any state not listed, including
        // clear, ranks 0.
        static int Rank(string state) => state switch
        {
            "hit" => 4,
            "unk" => 3,
            "touch" => 2,
            "off" => 1,
            _ => 0,
        };

        var track = new List<Vector2[]>();
        var hits = new List<Vector2[]>();
        var unknowns = new List<Vector2[]>();
        var touches = new List<Vector2[]>();
        var offs = new List<Vector2[]>();
        var accent = new List<Vector2[]>();
        // Bin i starts at x0 = 0.5i and is drawn 0.43 wide, leaving a 0.07 gap. For i = 3, x0 =
        // 1.5 and x1 = 1.93, and the 0.5 and 0.9 offsets sample at 1.75 and 1.95, still before the
        // next bin at 2.0.
        for (var i = 0; i < 200; i++)
        {
            var x0 = i * 0.5;
            var x1 = x0 + 0.43;
            // Starts below every ranked state, so it changes only when a sample ranks above 0.
            var worst = "clear";
            foreach (var offset in new[] { Stencil2DBridgeWidthStep, 0.5, 0.9 })
            {
                var at = HolidayPendantPaths.At(plan, x0 + 0.5 * offset);
                if (Rank(at.State) > Rank(worst)) worst = at.State;
            }
            switch (worst)
            {
                case "hit":
                    hits.Add(HpRect(x0, 0, x1, 3));
                    break;
                case "unk":
                    unknowns.Add(HpRect(x0, 0, x1, 3));
                    break;
                case "touch":
                    touches.Add(HpRect(x0, 0, x1, 3));
                    break;
                case "off":
                    // Off bins are drawn as a slanted quadrilateral rather than a full rectangle,
                    // so they look different from the other states.
                    offs.Add(new[] { HpV(x0, 0), HpV(x0 + 0.15, 0), HpV(x1, 3), HpV(x1 - 0.15, 3) });
                    break;
                default:
                    // Clear bins become a thin band across the middle fifth of the 0 to 3 height,
                    // from 1.2 to 1.8.
                    track.Add(HpRect(x0, 3 * 0.4, x1, 3 * 0.6));
                    break;
            }
        }
        // The first sequence entry is skipped, so only positions after it get a marker below the
        // track.
        foreach (var (position, _, _) in HolidayPendantPaths.Sequence.Skip(1))
            track.Add(HpRect(position - Stencil2DBridgeWidthStep, -1.4,
                position + Stencil2DBridgeWidthStep, -0.5));
        accent.Add(HpRect(_hpdProgress - 0.15, -1.6, _hpdProgress + 0.15, 3.6));
        // The frame comes from a fixed rectangle spanning x −1 to 101 and every drawn height.
        // Scale and shift therefore do not depend on the plan, and all layers line up.
        var (scale, shift) = HpFrame([HpRect(-1, -1.6, 101, 3.6)]);
        block.Figure = FigureGeometry([.. track], scale, shift);
        block.FigureAccent = FigureGeometry(accent, scale, shift);
        // Empty state layers are set to null rather than to an empty geometry.
        block.FigureDanger = hits.Count > 0 ? FigureGeometry(hits, scale, shift) : null;
        block.FigureWarning = unknowns.Count > 0 ? FigureGeometry(unknowns, scale, shift) : null;
        block.FigureNotice = touches.Count > 0 ? FigureGeometry(touches, scale, shift) : null;
        block.FigureMuted = offs.Count > 0 ? FigureGeometry(offs, scale, shift) : null;
    }

    /// <summary>
    /// When set, each import run awaits it with the stage names read, parse and commit before that
    /// stage, so tests can interleave cancellation or edits.
    /// </summary>
    internal Func<string, Task>? HolidayPendantImportGateForTests { get; set; }

    /// <summary>
    /// The generation bump alone makes any in-flight run fail its ownership check; the rest only
    /// clears state and refreshes when an import was running.
    /// </summary>
    private void InvalidateHolidayPendantImport()
    {
        _hpdDraftGeneration++;
        if (_hpdImport is null) return;
        _hpdImport = null;
        _hpdImportSerial++;
        if (_hpdPanel is not null) RefreshHolidayPendantPanel();
    }

    /// <summary>
    /// No-op when nothing is importing. Otherwise it clears the import so the running task's
    /// ownership check fails, and leaves an info notice naming the cancelled file.
    /// </summary>
    public void CancelHolidayPendantImport()
    {
        if (_hpdImport is not { } import) return;
        _hpdImport = null;
        _hpdImportSerial++;
        _hpdImportNote = (PpNoticeKind.Info,
            () => CadTexts.Format("HolidayPendant.Import.Cancelled", import.Name));
        RefreshHolidayPendantPanel();
    }

    /// <summary>
    /// Import is enabled only when the draft has no errors and no import runs, with a busy or
    /// disabled hint to match. Cancel appears only while an import runs, and up to six stored
    /// resources are offered.
    /// </summary>
    private IReadOnlyList<DeskPlateAction> HolidayPendantImportActions(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var actions = new List<DeskPlateAction>();
        var canImport = _hpdEdit is { DraftErrors.Count: 0 } && _hpdImport is null;
        actions.Add(new DeskPlateAction(
            CadTexts["HolidayPendant.Import.Action"],
            canImport ? new AsyncRelayCommand(ImportHolidayPendantSvgAsync) : null,
            "Design.HolidayPendant.Import", "soft",
            CadTexts[_hpdImport is null
                ? "HolidayPendant.Import.Disabled" : "HolidayPendant.Import.Busy"]));
        if (_hpdImport is not null)
            actions.Add(new DeskPlateAction(CadTexts["HolidayPendant.Import.Cancel"],
                new RelayCommand(CancelHolidayPendantImport), "Design.HolidayPendant.Import.Cancel", "ghost", ""));
        string? currentId = null;
        // The resource already in use is excluded only when the pattern source is svg; otherwise
        // every resource can be offered.
        if (HolidayPendantParameterResolver.PatternSource(values) == "svg")
            currentId = HolidayPendantParameterResolver.SvgResource(values)?.Id;
        var resources = HolidayPendantProjectResources()
            .Where(r => r.Id != currentId).Take(6).ToArray();
        foreach (var r in resources)
        {
            var id = r.Id;
            // Entries taken from _hpdSvgSources carry an empty name, so the id is shown instead.
            var name = r.Name.Length > 0 ? r.Name : id;
            actions.Add(new DeskPlateAction(
                CadTexts.Format("HolidayPendant.Import.UseResource", name),
                canImport ? new AsyncRelayCommand(() => UseHolidayPendantResourceAsync(id)) : null,
                "Design.HolidayPendant.Import.Use." + id, "ghost",
                CadTexts["HolidayPendant.Import.Disabled"]));
        }
        return actions;
    }

    /// <summary>
    /// Collects SVG sources keyed by ordinal id, first from holiday pendant part sets whose pattern
    /// sources hold the referenced resource's text, then from _hpdSvgSources. The first entry seen
    /// for an id wins, and entries from _hpdSvgSources get an empty name.
    /// </summary>
    internal IReadOnlyList<(string Id, string Name, string Svg)> HolidayPendantProjectResources()
    {
        var found = new Dictionary<string, (string Id, string Name, string Svg)>(StringComparer.Ordinal);
        foreach (var location in _session.PartSets
            .Where(x => x.Instance.TemplateId == "decor.holiday-pendant"))
        {
            var resource = HolidayPendantParameterResolver.SvgResource(location.Instance.Parameters);
            if (resource is null) continue;
            if (location.Instance.PatternSources?.TryGetValue(resource.Id, out var svg) == true
                && !found.ContainsKey(resource.Id))
                found[resource.Id] = (resource.Id, resource.Name, svg);
        }
        foreach (var (id, svg) in _hpdSvgSources)
        {
            if (!found.ContainsKey(id)) found[id] = (id, "", svg);
        }
        return [.. found.Values];
    }

    public async Task ImportHolidayPendantSvgAsync()
    {
        if (_hpdEdit is not { } edit || _hpdPanel is not { } vm) return;
        // An unfinished input in the form takes priority: focus moves to it and nothing is
        // imported.
        var pending = HolidayPendantPendingInput(edit);
        if (pending is not null)
        {
            HolidayPendantLocate(pending);
            return;
        }
        if (PickSvgFileAsync is null)
        {
            _hpdImportNote = (PpNoticeKind.Warning,
                () => CadTexts["Template.Pattern.NoFilePicker"]);
            RefreshHolidayPendantPanel();
            return;
        }
        (byte[] Content, string Name)? picked;
        try
        {
            // Only IO, access and invalid-operation failures from the picker are shown as failure
            // status; any other exception propagates.
            picked = await PickSvgFileAsync();
        }
        catch (Exception ex) when (ex is System.IO.IOException
            or UnauthorizedAccessException or InvalidOperationException)
        {
            vm.SetFailureStatus(ex, false);
            return;
        }
        // A null result ends the import with no notice.
        if (picked is not { } file) return;
        // The picker awaits outside input, so the edit session or panel may have been replaced
        // meanwhile; in that case the picked file is dropped.
        if (edit != _hpdEdit || vm != _hpdPanel) return;
        var (content, fileName) = file;
        await RunHolidayPendantImportAsync(edit, vm, fileName,
            () => Task.Run(() => DecodeHolidayPendantSvg(content)));
    }

    /// <summary>
    /// Skips the pending-input check and the picker but runs the same decode and import path.
    /// </summary>
    internal Task ImportHolidayPendantSvgForTestsAsync(byte[] data, string name)
    {
        if (_hpdEdit is not { } edit || _hpdPanel is not { } vm) return Task.CompletedTask;
        return RunHolidayPendantImportAsync(edit, vm, name,
            () => Task.Run(() => DecodeHolidayPendantSvg(data)));
    }

    /// <summary>
    /// A missing id yields a default tuple whose Svg is null, which ends the call. Stored text is
    /// passed on as is, without decoding.
    /// </summary>
    private Task UseHolidayPendantResourceAsync(string id)
    {
        if (_hpdEdit is not { } edit || _hpdPanel is not { } vm) return Task.CompletedTask;
        var resource = HolidayPendantProjectResources().FirstOrDefault(r => r.Id == id);
        if (resource.Svg is null) return Task.CompletedTask;
        var source = resource.Svg;
        var name = resource.Name.Length > 0 ? resource.Name : id;
        return RunHolidayPendantImportAsync(edit, vm, name, () => Task.FromResult<string?>(source));
    }

    /// <summary>
    /// Returns null for input over 8,000,000 bytes, for invalid UTF-8 (the encoding throws rather
    /// than substituting), or for text over 2,000,000 chars after one leading BOM is dropped.
    /// </summary>
    private static string? DecodeHolidayPendantSvg(byte[] data)
    {
        if (data.Length > 8_000_000) return null;
        try
        {
            var text = new UTF8Encoding(false, true).GetString(data);
            if (text.Length > 0 && text[0] == '\uFEFF') text = text[1..];
            return text.Length > 2_000_000 ? null : text;
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }

    /// <summary>
    /// Stamps a new serial into _hpdImport and captures the generation and project id, then reads,
    /// parses and commits, checking ownership after each await. Unreadable text or a parse without
    /// usable shapes ends with a danger notice.
    /// </summary>
    private async Task RunHolidayPendantImportAsync(
        TorviNia.Core.Templates.TemplateEditSession<
            TorviNia.Core.Templates.CadPartSetTemplateInstance> edit,
        TemplateSettingsViewModel vm, string name, Func<Task<string?>> read)
    {
        var serial = ++_hpdImportSerial;
        var generation = _hpdDraftGeneration;
        var project = _session.Document.ProjectId;
        _hpdImport = (serial, name);
        _hpdImportNote = null;
        RefreshHolidayPendantPanel();
        try
        {
            System.Func<string, Task>? test = HolidayPendantImportGateForTests;
            if (test is not null) await test("read");
            var source = await read();
            if (!Owned())
            {
                Drop();
                return;
            }
            if (source is null)
            {
                _hpdImport = null;
                _hpdImportNote = (PpNoticeKind.Danger,
                    () => CadTexts["HolidayPendant.Import.CouldNotRead"]);
                RefreshHolidayPendantPanel();
                return;
            }
            test = HolidayPendantImportGateForTests;
            if (test is not null) await test("parse");
            // Parsing runs on the thread pool; the result is used only after the ownership check
            // below.
            var parsed = await Task.Run(() => HolidayPendantSvgReader.Parse(source));
            if (!Owned())
            {
                Drop();
                return;
            }
            // A usable import needs at least one filled item with rings whose role is not aux.
            // Otherwise the first error diagnostic is reported, or the empty-SVG phrase when there
            // is none.
            if (!parsed.Items.Any(i => i.Fill && i.Rings.Count > 0 && i.Role != "aux"))
            {
                _hpdImport = null;
                var reason = parsed.Diagnostics.FirstOrDefault(d => d.Level == "error")?.Message
                    ?? HolidayPendantParameterResolver.Phrase("C-HPD-SVG-EMPTY");
                _hpdImportNote = (PpNoticeKind.Danger,
                    () => CadTexts.Format("HolidayPendant.Import.CouldNotConvert", reason));
                RefreshHolidayPendantPanel();
                return;
            }
            test = HolidayPendantImportGateForTests;
            if (test is not null) await test("commit");
            if (!Owned())
            {
                Drop();
                return;
            }
            // Owned and Drop are passed on so the commit can check ownership around its own
            // awaits.
            await CommitHolidayPendantImportAsync(edit, vm, name, source, parsed, Owned, Drop);
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or System.IO.InvalidDataException or ArgumentException)
        {
            // Failures are shown only if this run is still the latest and the edit session is
            // unchanged; a superseded run swallows its error.
            if (serial == _hpdImportSerial && edit == _hpdEdit)
            {
                _hpdImport = null;
                vm.SetFailureStatus(ex, false);
                RefreshHolidayPendantPanel();
            }
        }

        // Tuple equality against the nullable field fails once the import is cleared or replaced,
        // so a cancel alone stops a run.
        bool Owned() => _hpdImport == (serial, name) && edit == _hpdEdit
            && generation == _hpdDraftGeneration && project == _session.Document.ProjectId;

        void Drop()
        {
            // Clears only when the current import is this run, so an abandoned run cannot wipe a
            // newer one.
            if (_hpdImport?.Serial != serial) return;
            _hpdImport = null;
            RefreshHolidayPendantPanel();
        }
    }

    /// <summary>
    /// Looks up the localized choice label and falls back to the raw value when no text exists.
    /// </summary>
    internal static string HolidayPendantChoiceName(string field, string value)
        => TemplateUiText.Resolve(
            TemplateUiText.ChoiceKey(
                HolidayPendantSettingsPresentation.Definition.AutomationPrefix, field, value),
            value);

    /// <summary>
    /// Ids are reduced to their base form first. The open panel's label wins; otherwise UI text is
    /// used, with the resolver's label as fallback.
    /// </summary>
    private string HolidayPendantFieldLabel(string id)
    {
        id = HolidayPendantTemplateDefinition.BaseOf(id);
        if (_hpdPanel?.Fields.TryGetValue(id, out var field) == true) return field.Label;
        return TemplateUiText.Resolve(
            TemplateUiText.FieldKey(
                HolidayPendantSettingsPresentation.Definition.AutomationPrefix, id),
            HolidayPendantParameterResolver.Label(id, null));
    }

    /// <summary>
    /// Both arguments are ignored; every role maps to the body label.
    /// </summary>
    internal static string HolidayPendantRoleName(string role, string style)
        => UiTexts["HolidayPendant.Role.body"];

    private static string HolidayPendantStyleOf(CadPartSetTemplateInstance instance)
        => HolidayPendantParameterResolver.Style(instance.Parameters);

    /// <summary>
    /// Any style other than O is shown as S.
    /// </summary>
    internal static string HolidayPendantStyleName(string style)
        => UiTexts["HolidayPendant.Style." + (style == "O" ? "O" : "S")];

    /// <summary>
    /// Any structure other than open is shown as solid.
    /// </summary>
    internal static string HolidayPendantStructureName(string structure)
        => HolidayPendantChoiceName("st", structure == "open" ? "open" : "solid");

    private static string HpMm(double value) => HolidayPendantParameterResolver.R(value, 2);

    private static string HpMm3(double value)
        => HolidayPendantParameterResolver.R(value, 3);

    private static string HpMm4(double value) => HolidayPendantParameterResolver.G(value);

    /// <summary>
    /// Shows the first three sizes as W × H × D in mm; fewer than three values show a dash.
    /// </summary>
    private static string HpT3(IReadOnlyList<double> size)
        => size.Count >= 3
            ? $"{HpMm(size[0])} × {HpMm(size[1])} × {HpMm(size[2])} mm"
            : "—";

    internal static string? HolidayPendantArgument(string piece) => HolidayPendantArgumentResult(piece).Text;

    /// <summary>
    /// Empty input resolves to no text. Results are cached per language and piece, and the cache is
    /// cleared whole once it holds more than 8192 entries, before the new entry is added.
    /// </summary>
    private static (string? Text, bool Resolved) HolidayPendantArgumentResult(string piece)
    {
        if (string.IsNullOrEmpty(piece)) return (null, true);
        var key = (UiTexts.LanguageCode, piece);
        if (HolidayPendantArgumentCache.TryGetValue(key, out var hit)) return hit;
        var resolved = HolidayPendantArgumentCore(piece);
        if (HolidayPendantArgumentCache.Count > 8192) HolidayPendantArgumentCache.Clear();
        HolidayPendantArgumentCache[key] = resolved;
        return resolved;
    }

    /// <summary>
    /// An untranslated fragment with Han but no Kana is marked both unresolved and unprotected;
    /// other untranslated text keeps its raw form and counts as both. A translated fragment is
    /// protected only when its own result was fully resolved.
    /// </summary>
    private static (string Text, bool Resolved, bool Protected) HolidayPendantPart(string raw)
    {
        var (text, resolved) = HolidayPendantArgumentResult(raw);
        var han = HolidayPendantHan.IsMatch(raw) && !HolidayPendantKana.IsMatch(raw);
        return (text ?? raw, text is not null || !han, text is not null ? resolved : !han);
    }

    /// <summary>
    /// Tries a whole-fragment key, then the clause, reading and name separators, a two-part pair, a
    /// resolved sub-phrase, an embedded sentence, the item separator and a suffix split; the first
    /// that composes wins. Failing all of these, a fallback gathered along the way is returned as
    /// unresolved, then an unresolved sub-phrase, then nothing.
    /// </summary>
    private static (string? Text, bool Resolved) HolidayPendantArgumentCore(string piece)
    {
        if (HolidayPendantFragmentKey(piece) is { } fragmentKey) return (UiTexts[fragmentKey], true);
        string? fallback = null;
        var clauses = ComposeHolidayPendantParts(HolidayPendantTopLevelSplit(piece, "；"), "；",
            p => string.Join(UiTexts["HolidayPendant.Arg.ClauseSeparator"], p), true, ref fallback);
        if (clauses is not null) return (clauses, true);
        var readings = ComposeHolidayPendantParts(HolidayPendantTopLevelSplit(piece, " · "), " · ",
            p => string.Join(UiTexts["HolidayPendant.Arg.ReadingSeparator"], p), true, ref fallback);
        if (readings is not null) return (readings, true);
        var names = ComposeHolidayPendantParts(HolidayPendantTopLevelSplit(piece, "、"), "、",
            p => string.Join(UiTexts["StorageLabel.Rules.NameSeparator"], p), true, ref fallback);
        if (names is not null) return (names, true);
        var pair = HolidayPendantTopLevelSplit(piece, HolidayPendantPairSeparator.Value);
        // The pair form applies only when the separator splits the piece into exactly two parts.
        var pairText = ComposeHolidayPendantParts(pair is { Length: 2 } ? pair : null, null,
            p => UiTexts.Format("HolidayPendant.Arg.pair", p[0], p[1]), false, ref fallback);
        if (pairText is not null) return (pairText, true);
        var sub = HolidayPendantSubPhrase(piece);
        if (sub is { } subPhrase && subPhrase.Item2) return subPhrase;
        var sentence = HolidayPendantEmbeddedSentence(piece);
        if (sentence is not null) return (sentence, true);
        var items = ComposeHolidayPendantParts(
            HolidayPendantTopLevelSplit(piece, HolidayPendantParameterResolver.Phrase("st.itemSep")), null,
            p => string.Join(UiTexts["HolidayPendant.Arg.st.itemSep"], p), false, ref fallback);
        if (items is not null) return (items, true);
        var suffix = HolidayPendantSuffixSplit(piece);
        if (suffix is not null) return (suffix, true);
        if (fallback is not null) return (fallback, false);
        return sub ?? (null, false);
    }

    /// <summary>
    /// Finds the split into fewest segments where each segment, rejoined with the separator,
    /// translates as protected; best[e] holds the best segment list covering parts[0..e). The cap
    /// of 8 parts bounds the quadratic number of lookups. Returns null when no such split exists,
    /// and an empty array for no parts.
    /// </summary>
    private static string[]? HolidayPendantMergedSplit(string[] parts, string separator)
    {
        var n = parts.Length;
        if (n > 8) return null;
        var best = new List<string>?[n + 1];
        best[0] = new();
        for (var e = 1; e <= n; e++)
        {
            for (var s = 0; s < e; s++)
            {
                if (best[s] is not { } prev) continue;
                // Taking all parts as one segment is skipped, so the result always splits the
                // piece and never resolves it whole again.
                if (s == 0 && e == n) continue;
                // A held list with no more segments than this candidate is kept, so ties go to the
                // earlier start. For parts A, B, C with AB protected, best[2] stays [AB] and the s
                // = 1 candidate is skipped.
                if (best[e] is { } held && held.Count <= prev.Count + 1) continue;
                var (text, _, protect) = HolidayPendantPart(
                    string.Join(separator, parts[s..e]));
                // Untranslated Han segments are rejected here, and so are translated ones that did
                // not fully resolve.
                if (!protect) continue;
                best[e] = [.. prev, text];
            }
        }
        return best[n]?.ToArray();
    }
}
