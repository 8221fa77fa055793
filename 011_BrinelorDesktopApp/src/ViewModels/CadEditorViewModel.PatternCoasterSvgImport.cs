using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PatternCoaster;
using System.Text;
using PpNoticeKind = Brinelor.Desktop.App.Controls.PpNoticeKind;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    // Serial and file name of the running SVG import.
    private (long Serial, string Name)? _pcoImport;

    // Set while the adoption dialog of the running import is open.
    private (long Serial, string Name)? _pcoAdopt;

    private long _pcoImportSerial;

    // Invalidation id for unapplied draft changes.
    private long _pcoDraftGeneration;

    // Notice of the last attempt, shown beside the action.
    private (PpNoticeKind Type, Func<string> Text)? _pcoImportNote;

    // Detects Han/Kana characters using pre-parsed regular expressions to avoid repeated construction.
    private static readonly Regex PatternCoasterHan = new(@"\p{IsCJKUnifiedIdeographs}", RegexOptions.Compiled);
    private static readonly Regex PatternCoasterKana = new(@"\p{IsHiragana}|\p{IsKatakana}", RegexOptions.Compiled);

    private PatternCoasterInputs PatternCoasterInputsCached(IReadOnlyDictionary<string, TemplateParameterValue> values)
    => new(values, null, PatternCoasterSvgSourceFor(values), null);

    // Asynchronously constructs SVG inputs.
    private Task<PatternCoasterInputs> PatternCoasterInputsAsync(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token)
    {
        // Cancellation is checked only once, before the inputs are built.
        token.ThrowIfCancellationRequested();
        return Task.FromResult(new PatternCoasterInputs(values, null, PatternCoasterSvgSourceFor(values), null));
    }

    // Test hook awaited before the read, parse and commit steps of an import.
    internal Func<string, Task>? PatternCoasterImportGateForTests
    {
        get; set;
    }

    // Invalidates the running import and the unapplied draft. If no attempt is running, there's nothing more to do.
    private void InvalidatePatternCoasterImport()
    {
        // The generation is bumped even when no import is running, so any generation captured
        // earlier becomes stale.
        _pcoDraftGeneration++;
        if (_pcoImport is null && _pcoAdopt is null)
        {
            return;
        }
        _pcoImport = null;
        _pcoAdopt = null;
        // A new serial turns the running attempt stale at its next check.
        _pcoImportSerial++;
        if (_pcoPanel is not null)
        {
            RefreshPatternCoasterPanel();
        }
    }

    // Cancels the running SVG import. By assigning a new serial, a stale completion
    // will not produce a message after the attempt is already closed.
    public void CancelPatternCoasterImport()
    {
        if (_pcoImport is not { } import)
        {
            return;
        }
        _pcoImport = null;
        _pcoAdopt = null;
        _pcoImportSerial++;
        // The name comes from the captured tuple, so the notice text still works after _pcoImport
        // was cleared.
        _pcoImportNote = (PpNoticeKind.Info, () => CadTexts.Format("PatternCoaster.Import.Cancelled", import.Name));
        RefreshPatternCoasterPanel();
    }

    // Builds the import actions shown beside the pattern settings.
    private IReadOnlyList<DeskPlateAction> PatternCoasterImportActions(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Commands exist only when the draft has no errors and no import is running. With no edit
        // session or null errors the comparison is false, and the actions are shown disabled.
        var busy = _pcoEdit?.DraftErrors?.Count == 0 && _pcoImport is null;
        var actions = new List<DeskPlateAction>
        {
            new(CadTexts["PatternCoaster.Import.Action"], busy ? new AsyncRelayCommand(ImportPatternCoasterSvgAsync) : null, "Design.PatternCoaster.Import", "soft", CadTexts[_pcoImport is null ? "PatternCoaster.Import.Disabled" : "PatternCoaster.Import.Busy"]),
        };
        if (_pcoImport is not null)
        {
            actions.Add(new DeskPlateAction(CadTexts["PatternCoaster.Import.Cancel"], new RelayCommand(CancelPatternCoasterImport), "Design.PatternCoaster.Import.Cancel", "ghost", ""));
        }

        // The resource already in use is not offered again. At most six resources are listed.
        var currentId = PatternCoasterParameterResolver.PatternSource(values) == "svg"
            ? PatternCoasterParameterResolver.SvgResource(values)?.Id : null;
        // Filtering comes before Take, so the current resource never uses up one of the six slots.
        foreach (var (id, rName, _) in PatternCoasterProjectResources().Where(r => r.Id != currentId).Take(6))
        {
            actions.Add(new DeskPlateAction(
                CadTexts.Format("PatternCoaster.Import.UseResource", rName.Length > 0 ? rName : id),
                busy ? new AsyncRelayCommand(() => UsePatternCoasterResourceAsync(id)) : null,
                "Design.PatternCoaster.Import.Use." + id,
                "ghost", CadTexts["PatternCoaster.Import.Disabled"]));
        }
        return actions;
    }

    // Resources already in project that can be reused: id, name and stored source of
    // current part sets.
    internal IReadOnlyList<(string Id, string Name, string Source)> PatternCoasterProjectResources()
    {
        // Ordinal keys, and the first entry wins: coaster sets first, then pendant sets, then
        // sources from this session.
        var resources = new Dictionary<string, (string Id, string Name, string Source)>(StringComparer.Ordinal);
        foreach (var location in _session.PartSets.Where(x => x.Instance.TemplateId == "decor.pattern-coaster"))
        {
            var svg = PatternCoasterParameterResolver.SvgResource(location.Instance.Parameters);
            // A resource is listed only when its source text is stored, because reuse needs the
            // source itself.
            if (svg is not null && location.Instance.PatternSources is not null && location.Instance.PatternSources.TryGetValue(svg.Id, out var source) && !resources.ContainsKey(svg.Id))
            {
                resources[svg.Id] = (svg.Id, svg.Name, source);
            }
        }
        foreach (var location in _session.PartSets.Where(x => x.Instance.TemplateId == "decor.holiday-pendant"))
        {
            var svg = HolidayPendantParameterResolver.SvgResource(location.Instance.Parameters);
            if (svg is not null && location.Instance.PatternSources is not null && location.Instance.PatternSources.TryGetValue(svg.Id, out var source) && !resources.ContainsKey(svg.Id))
            {
                resources[svg.Id] = (svg.Id, svg.Name, source);
            }
        }

        // Sources imported in this session count too. An id already found keeps its entry.
        foreach (var (id, source) in _pcoSvgSources)
        {
            if (!resources.ContainsKey(id))
            {
                resources[id] = (id, "", source);
            }
        }

        return [.. resources.Values];
    }

    // Starts an import from chosen file. Read and parse run on a background thread,
    // PickSvgFileAsync stays in the main thread. The result is only used if the same
    // draft and panel are still open after the file was chosen.
    public async Task ImportPatternCoasterSvgAsync()
    {
        if (_pcoEdit is not { } edit || _pcoPanel is not { } vm)
        {
            return;
        }
        // A pending draft input is located for the user instead of starting an import.
        var pending = PatternCoasterPendingInput(edit);
        if (pending is not null)
        {
            PatternCoasterLocate(pending);
            return;
        }
        if (PickSvgFileAsync is null)
        {
            _pcoImportNote = (PpNoticeKind.Warning, () => CadTexts["Template.Pattern.NoFilePicker"]);
            RefreshPatternCoasterPanel();
            return;
        }
        (byte[] Data, string Name)? picked;
        try
        {
            picked = await PickSvgFileAsync();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Failures of the file picker are shown on the panel.
            vm.SetFailureStatus(exception, false);
            return;
        }
        if (picked is not { } chosen)
        {
            // The user has picked no file. No remark belongs here.
            return;
        }
        // The picker awaits user input, so the draft or panel may have changed meanwhile. A result
        // for a closed draft is dropped.
        if (edit != _pcoEdit || vm != _pcoPanel)
        {
            return;
        }
        // Decoding runs on the thread pool to keep large files off the UI thread.
        await RunPatternCoasterImportAsync(edit, vm, chosen.Name, () => Task.Run(() => DecodePatternCoasterSvg(chosen.Data)));
    }

    // Entry point shared with tests: same suspension seams as in real import action.
    internal Task ImportPatternCoasterSvgForTestsAsync(byte[] data, string name)
    {
        if (_pcoEdit is not { } edit || _pcoPanel is not { } vm)
        {
            return Task.CompletedTask;
        }
        return RunPatternCoasterImportAsync(edit, vm, name, () => Task.Run(() => DecodePatternCoasterSvg(data)));
    }

    // Reuses an SVG source already held by the project.
    private Task UsePatternCoasterResourceAsync(string id)
    {
        if (_pcoEdit is not { } edit || _pcoPanel is not { } vm)
        {
            return Task.CompletedTask;
        }
        var resource = PatternCoasterProjectResources().FirstOrDefault(r => r.Id == id);
        // An unknown id yields the default tuple, whose Source is null.
        if (resource.Source is null)
        {
            return Task.CompletedTask;
        }
        // A resource without a name is shown by its id.
        return RunPatternCoasterImportAsync(edit, vm, resource.Name.Length > 0 ? resource.Name : id, () => Task.FromResult<string?>(resource.Source));
    }

    // Files larger than 8 MB are not decoded. The throwing UTF8Encoding turns a non-UTF-8 file into
    // DecoderFallbackException instead of silent U+FFFD replacements.
    private static string? DecodePatternCoasterSvg(byte[] data)
    {
        // More than 8,000,000 bytes is rejected before decoding. The null result shows up as
        // SvgReadFailed.
        if (data.Length > 8_000_000)
        {
            return null;
        }
        try
        {
            // throwOnInvalidBytes is true, so invalid bytes raise DecoderFallbackException here.
            var text = new System.Text.UTF8Encoding(false, true).GetString(data);
            // Strips the BOM.
            if (text.Length > 0 && text[0] == '\uFEFF')
            {
                text = text[1..];
            }
            // There is a second limit in UTF-16 chars after the BOM is stripped. For example, a
            // 3,000,000-byte ASCII file passes the byte check but fails here with 3,000,000 chars.
            return text.Length <= 2_000_000 ? text : null;
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }

    // An adoption already given to the same content with the same key, in the project
    // or in the open settings panel.
    private PatternCoasterSvgAdoption? PatternCoasterExistingAdoption(string id, string key)
    {
        var values = _session.PartSets.Where(x => x.Instance.TemplateId == "decor.pattern-coaster").Select(x => x.Instance.Parameters);
        if (_pcoPanel is not null)
        {
            // The unapplied draft of the open panel counts too, so an adoption accepted there is
            // not asked again.
            values = values.Append(PatternCoasterValues());
        }
        foreach (var parameters in values)
        {
            var svg = PatternCoasterParameterResolver.SvgResource(parameters);
            // Both the content id and the adoption key must match. A different key means a new
            // adoption.
            if (svg?.Adopt is { } hit && svg.Id == id && hit.Key == key)
            {
                return hit;
            }
        }
        return null;
    }

    // Asks whether to adopt an SVG whose import loses part of its content; lists what is kept
    // and what is dropped.
    private async Task<bool> AskPatternCoasterAdoptAsync(string name, HolidayPendantSvgResult parsed)
    {
        var description = PatternCoasterParameterResolver.SvgDescribe(parsed);
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["PatternCoaster.Adopt.Line"], PatternCoasterArgumentText(description.Line), "Design.PatternCoaster.Adopt.Line"),
        };
        foreach (var (item, index) in description.Keep.Select((k, i) => (k, i)))
        {
            lines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Adopt.Keep"], CadTexts.Format("PatternCoaster.Adopt.Item", item.Name, PatternCoasterArgumentText(item.Value)), "Design.PatternCoaster.Adopt.Keep." + index));
        }
        foreach (var (item, index) in description.Drop.Select((d, i) => (d, i)))
        {
            lines.Add(new DeskPlateLine(CadTexts["PatternCoaster.Adopt.Drop"], CadTexts.Format("PatternCoaster.Adopt.Item", item.Name, PatternCoasterArgumentText(item.Value)), "Design.PatternCoaster.Adopt.Drop." + index));
        }
        var choice = await AskPatternCoasterAsync(
            CadTexts.Format("PatternCoaster.Adopt.Title", name),
            CadTexts["PatternCoaster.Adopt.Body"],
            "adopt", CadTexts["PatternCoaster.Adopt.Confirm"], [], lines, true, CadTexts["PatternCoaster.Adopt.Cancel"]);
        return choice == "adopt";
    }

    // Runs read, parse, adoption and commit of an import. Draft, selected template and panel can all change
    // during the suspensions, so the attempt is checked after each step and its result discarded when stale.
    private async Task RunPatternCoasterImportAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, TemplateSettingsViewModel vm, string name, Func<Task<string?>> read)
    {
        // The serial is taken first, and the draft generation and project are captured with it. A
        // later import, InvalidatePatternCoasterImport or a project switch then makes
        // ImportStillCurrent false for this attempt.
        var serial = ++_pcoImportSerial;
        var generation = _pcoDraftGeneration;
        var project = _session.Document.ProjectId;
        _pcoImport = (serial, name);
        _pcoAdopt = null;
        _pcoImportNote = null;
        RefreshPatternCoasterPanel();

        // All five must still match. A new serial, a draft change, another project, or a replaced
        // edit session or panel each make this attempt stale.
        bool ImportStillCurrent()
            => serial == _pcoImportSerial && generation == _pcoDraftGeneration && project == _session.Document.ProjectId && edit == _pcoEdit && vm == _pcoPanel;

        void Abandon()
        {
            // Abandon only clears state while no newer import has taken the serial. Without this
            // check a stale attempt would wipe the busy and adopt state of the attempt that
            // replaced it.
            if (serial == _pcoImportSerial)
            {
                _pcoImport = null;
                _pcoAdopt = null;
                RefreshPatternCoasterPanel();
            }
        }

        try
        {
            if (PatternCoasterImportGateForTests is { } gateBeforeRead)
            {
                await gateBeforeRead("read");
            }
            string? source = await read();
            if (!ImportStillCurrent())
            {
                Abandon();
                return;
            }
            if (source is null)
            {
                // The file picked is too large or is not UTF-8.
                _pcoImport = null;
                _pcoImportNote = (PpNoticeKind.Danger, () => CadTexts["Template.Pattern.SvgReadFailed"]);
                RefreshPatternCoasterPanel();
                return;
            }
            if (PatternCoasterImportGateForTests is { } gateBeforeParse)
            {
                await gateBeforeParse("parse");
            }
            // Parsing runs off the UI thread. The source is captured, so this does not read shared
            // state.
            var parsed = await Task.Run(() => HolidayPendantSvgReader.Parse(source));
            if (!ImportStillCurrent())
            {
                Abandon();
                return;
            }
            // Only counted items make the import usable. Items that are not counted alone leave
            // the draft unchanged.
            if (!parsed.Items.Any(i => i.Counted))
            {
                // Nothing usable was parsed, so the draft stays unchanged.
                _pcoImport = null;
                // The first error diagnostic is shown. When there is none, the generic empty
                // phrase is used.
                var reason = parsed.Diagnostics.FirstOrDefault(d => d.Level == "error")?.Message ?? PatternCoasterParameterResolver.Phrase("C-CST-SVG-EMPTY");
                _pcoImportNote = (PpNoticeKind.Danger, () => CadTexts.Format("Template.Pattern.SvgParseFailed", reason));
                RefreshPatternCoasterPanel();
                return;
            }
            var id = PatternCoasterParameterResolver.SvgContentId(source);
            PatternCoasterSvgAdoption? adopt = null;
            // The dialog is only needed when the parse loses content. An adoption already stored
            // for the same content id and key is reused without asking again.
            if (PatternCoasterParameterResolver.SvgLoss(parsed).Count > 0)
            {
                var progress = PatternCoasterParameterResolver.SvgAdoptKey(id, parsed, 1);
                adopt = PatternCoasterExistingAdoption(id, progress);
                if (adopt is null)
                {
                    // This is set only while the dialog is open, so the panel can show that the
                    // import waits for the user.
                    _pcoAdopt = (serial, name);
                    RefreshPatternCoasterPanel();
                    var accepted = await AskPatternCoasterAdoptAsync(name, parsed);
                    // The dialog can stay open for a long time, so currency is checked again
                    // before its answer is used.
                    if (!ImportStillCurrent())
                    {
                        Abandon();
                        return;
                    }
                    _pcoAdopt = null;
                    if (!accepted)
                    {
                        _pcoImport = null;
                        _pcoImportNote = (PpNoticeKind.Info, () => CadTexts["PatternCoaster.Adopt.Declined"]);
                        RefreshPatternCoasterPanel();
                        return;
                    }
                    // The adoption is stamped with UTC time at the moment of acceptance.
                    adopt = PatternCoasterParameterResolver.SvgAdoption(id, parsed, DateTimeOffset.UtcNow);
                }
            }
            if (PatternCoasterImportGateForTests is { } gateBeforeCommit)
            {
                await gateBeforeCommit("commit");
            }
            // This is checked again after the gate, because the test hook can suspend here.
            if (!ImportStillCurrent())
            {
                Abandon();
                return;
            }
            // The commit gets ImportStillCurrent and Abandon so it can check again after its own
            // suspensions.
            await ImportPatternCoasterSvgAsync(name, source, edit, ImportStillCurrent, Abandon, adopt, parsed, vm);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // A failure is only shown while this is still the latest attempt on the same edit
            // session. A stale attempt fails silently.
            if (serial == _pcoImportSerial && edit == _pcoEdit)
            {
                _pcoImport = null;
                _pcoAdopt = null;
                vm.SetFailureStatus(exception, false);
                RefreshPatternCoasterPanel();
            }
        }
    }

    // Localized display name of a choice value.
    internal static string PatternCoasterChoiceName(string field, string value)
    => TemplateUiText.Resolve(TemplateUiText.ChoiceKey(PatternCoasterSettingsPresentation.Definition.AutomationPrefix, field, value), value);

    // Field label for the current draft.
    private string PatternCoasterFieldLabel(string id)
    {
        id = PatternCoasterTemplateDefinition.BaseOf(id);
        // The label of the open panel's field is preferred. Without a panel, the resource text or
        // the resolver label is used.
        return _pcoPanel?.Fields.TryGetValue(id, out var field) == true
            ? field.Label
            : TemplateUiText.Resolve(TemplateUiText.FieldKey(PatternCoasterSettingsPresentation.Definition.AutomationPrefix, id), PatternCoasterParameterResolver.Label(id));
    }

    // Display name of a part role.
    internal static string PatternCoasterRoleName(string role, string style)
    => UiTexts["PatternCoaster.Role.body"];
    internal static string PatternCoasterDimensionName(string key, string value)
    => PatternCoasterChoiceName(key, value);

    // Number formatting for millimetre values.
    private static string CstMm(double value) => PatternCoasterParameterResolver.R(value, 2);
    private static string CstMm3(double value) => PatternCoasterParameterResolver.R(value, 3);
    private static string CstMm4(double value) => PatternCoasterParameterResolver.G(value);
    /// <summary>
    /// Fewer than three sizes give a dash. Extra sizes beyond the third are ignored.
    /// </summary>
    private static string CstT3(IReadOnlyList<double> size)
    => size.Count >= 3 ? $"{CstMm(size[0])} × {CstMm(size[1])} × {CstMm(size[2])} mm" : "—";

    // Translated text of a raw argument piece, or null.
    internal static string? PatternCoasterArgument(string piece)
    => PatternCoasterArgumentResult(piece).Text;

    // Returns the translated text and whether the piece was resolved; results are cached per language.
    private static (string? Text, bool Resolved) PatternCoasterArgumentResult(string piece)
    {
        // An empty or null piece counts as resolved with no text and is never cached.
        if (string.IsNullOrEmpty(piece))
        {
            return (null, true);
        }
        // The language is part of the key, so switching language never returns text cached for
        // another language.
        var key = (UiTexts.LanguageCode, piece);
        if (PatternCoasterArgumentCache.TryGetValue(key, out var hit))
        {
            return hit;
        }
        var value = PatternCoasterArgumentCore(piece);
        // Above 8192 entries the whole cache is dropped instead of single entries being evicted.
        // Concurrent writers may push it slightly past the limit.
        if (PatternCoasterArgumentCache.Count > 8192)
        {
            PatternCoasterArgumentCache.Clear();
        }
        PatternCoasterArgumentCache[key] = value;
        return value;
    }

    // Resolves a raw piece into display text; the raw text is used when no translation exists.
    // Han text without Kana counts as linked and resolved only when a translation was found.
    private static (string Text, bool Linked, bool Resolved) PatternCoasterPart(string raw)
    {
        var (text, resolved) = PatternCoasterArgumentResult(raw);
        // Linked means Han characters with no Kana anywhere in the piece.
        var linked = PatternCoasterHan.IsMatch(raw) && !PatternCoasterKana.IsMatch(raw);
        // Han-only text without a translation gives (raw, false, false). Latin text without a
        // translation gives (raw, true, true). A found translation always counts as linked, and
        // resolved is passed through.
        return (text ?? raw, text is not null || !linked, text is not null ? resolved : !linked);
    }
}
