/*
 * Imports an SVG file as the outer outline or the inner reference of a cookie cutter, and switches
 * the keep flag on an imported source. ImportCookieCutterSvgAsync picks a file and checks its
 * size, then RunCookieCutterSvgImportAsync reads, decodes and parses it. It asks for a unit and
 * for adoption of lossy content only when needed, then hands the result to
 * CommitCookieCutterSvgImportAsync. Runs share _ccsImportSerial, _ccsImport, _ccsAdopt and
 * _ccsImportNote, and each run checks after every await that it still owns them.
 * CookieCutterSvgChanges turns a parse result into the parameter values for the role.
 */
using System.Globalization;
using System.Text;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Toggle the keep flag of the imported SVG source for one role.
    /// </summary>
    internal void ToggleCookieCutterSvgKeep(string role)
    {
        // Without an open edit session and panel there is nothing to toggle.
        if (_ccsEdit is null || _ccsPanel is null) return;
        var before = CookieCutterValues();
        var changes = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        // A role is toggled only when its current SVG parameter names a resource held in
        // _ccsSvgSources; any other role string, or a missing source, builds no change.
        if (role == "outer" &&
            CookieCutterParameterResolver.SvgOutline(before) is { } outline &&
            _ccsSvgSources.ContainsKey(outline.Resource))
        {
            // Writes the outline JSON back under "o.svg" with its keep flag inverted; the inner
            // branch does the same under "i.svg".
            changes["o.svg"] = new TemplateTextValue(((CookieCutterJsonObject)outline.With("keep", CookieCutterJson.Bool(!outline.Keep))).Json);
        }
        else if (role == "inner" &&
            CookieCutterParameterResolver.SvgReference(before) is { } reference &&
            _ccsSvgSources.ContainsKey(reference.Resource))
        {
            changes["i.svg"] = new TemplateTextValue(((CookieCutterJsonObject)reference.With("keep", CookieCutterJson.Bool(!reference.Keep))).Json);
        }
        // Nothing is written when no change was built, so an unknown role or an absent source
        // leaves the document as it is.
        if (changes.Count > 0) WriteCookieCutterContent(changes, "content");
    }
    private void ImportCookieCutterSvg(string role)
    {
        // The returned task is discarded, so the caller does not wait for the picker or the
        // import.
        _ = ImportCookieCutterSvgAsync(role);
    }

    /// <summary>Pick an SVG file for the outer or the inner role and import it.</summary>
    public async Task ImportCookieCutterSvgAsync(string role)
    {
        if (_ccsEdit is not { } edit || _ccsPanel is not { } vm) return;
        // Any role other than "outer" is handled as "inner".
        role = role == "outer" ? "outer" : "inner";
        var pending = CookieCutterPendingInput(edit);
        // When the edit still has pending input, that input is located and no file is picked.
        if (pending is not null)
        {
            CookieCutterLocate(pending);
            return;
        }
        // The gate is awaited, so the session is compared again afterwards and a switched session
        // ends the call.
        if (!await PassCookieCutter2DGateAsync(CadTexts["Design.CookieCutter.Target.ImportSvg"], true)
            || edit != _ccsEdit) return;
        // With no picker delegate assigned, a warning note for the role replaces the import.
        if (PickCookieCutterSvgFileAsync is null)
        {
            _ccsImportNote = (PpNoticeKind.Warning,
                () => CadTexts["Design.CookieCutter.Import.NoPicker"], role);
            RefreshCookieCutterPanel();
            return;
        }
        (long Token, string Name, Func<Task<byte[]>> Read)? file;
        // Only these exception types become a failure status; any other exception propagates to
        // the caller.
        try { file = await PickCookieCutterSvgFileAsync(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or InvalidDataException)
        {
            vm.SetFailureStatus(ex, false);
            return;
        }
        // A null file means the picker was cancelled; session and panel identity are checked again
        // after the await.
        if (file is null || edit != _ccsEdit || !ReferenceEquals(vm, _ccsPanel)) return;
        // The picked file's Token is checked as a length against a 2,000,000 budget before any
        // bytes are read: 0 gives the empty rejection, 2,500,000 gives the svgBudget rejection.
        var early = CookieCutterEarlyReject(file.Value.Token, 2_000_000L, "svgBudget");
        if (early is not null)
        {
            _ccsImportNote = (PpNoticeKind.Danger,
                () => CadTexts.Format("Design.CookieCutter.Import.Rejected", file.Value.Name, early()), role);
            RefreshCookieCutterPanel();
            return;
        }
        await RunCookieCutterSvgImportAsync(edit, vm, file.Value.Name, role, file.Value.Read);
    }

    /// <summary>Run the production import on supplied bytes, without the file picker.</summary>
    internal Task ImportCookieCutterSvgForTestsAsync(byte[] data, string name, string role)
    {
        if (_ccsEdit is not { } edit || _ccsPanel is not { } vm) return Task.CompletedTask;
        // Uses the same role normalisation as the picker path and wraps the bytes in a completed
        // task.
        return RunCookieCutterSvgImportAsync(edit, vm, name, role == "outer" ? "outer" : "inner", () => Task.FromResult(data));
    }

    /// <summary>A deferred rejection text for an empty or over-budget length, or null.</summary>
    private Func<string>? CookieCutterEarlyReject(long length, long budget, string code) =>
        length <= 0
            ? () => CadTexts["Design.CookieCutter.Import.Reject.empty"]
            : length > budget
                ? () => CadTexts.Format("Design.CookieCutter.Import.Reject." + code,
                    length.ToString("N0", CultureInfo.InvariantCulture), budget.ToString("N0", CultureInfo.InvariantCulture))
                : null;

    /// <summary>Decode standard UTF-8 and remove one BOM. Invalid UTF-8 gives null.</summary>
    private static string? DecodeCookieCutterSvg(byte[] data)
    {
        try
        {
            // throwOnInvalidBytes makes a malformed byte sequence throw DecoderFallbackException
            // instead of decoding to replacement characters; the catch turns that into null.
            var text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(data);
            // Only one leading U+FEFF is removed, so text starting with two keeps the second;
            // empty input stays empty.
            return text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
        }
        catch (DecoderFallbackException) { return null; }
    }

    /// <summary>The total number of line and curve anchors in the current candidate shape.</summary>
    private static int CookieCutterSvgEdges(CookieCutterSvgRoleResult result)
    {
        // For the inner role this counts each line's points, plus one more for a closed line, plus
        // every fill ring point; a closed 4-point line and a 5-point ring give 4 + 1 + 5 = 10.
        if (result.Role != "outer")
            return result.Lines.Sum(l => l.Points.Count + (l.Closed ? 1 : 0))
                + result.Fills.Sum(f => f.Rings.Sum(r => r.Count));
        // For the outer role only the outer ring points count.
        return result.OuterRings.Sum(r => r.Count);
    }

    /// <summary>
    /// Read, decode and parse on a worker, ask for a unit only when needed,
    /// ask for adoption of lossy content, then commit.
    /// </summary>
    private async Task RunCookieCutterSvgImportAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        TemplateSettingsViewModel vm,
        string name,
        string role,
        Func<Task<byte[]>> read)
    {
        // Incrementing the serial claims the import, so an older run that is still awaiting sees a
        // different serial and backs off.
        long serial = ++_ccsImportSerial;
        // The draft generation and the project are captured so that a later draft edit or a
        // project switch also invalidates this run.
        long generation = _ccsDraftGeneration;
        var project = _session.Document.ProjectId;
        _ccsImport = (serial, name, role, "read");
        // Clears the previous run's dialog claim and notes before the first phase is shown.
        _ccsAdopt = null;
        _ccsImportNote = null;
        _ccsWaitNote = null;
        RefreshCookieCutterImportState();
        try
        {
            // Each phase first awaits the optional test gate; without one it continues at once.
            await CookieCutterImportPhaseAsync("read");
            var bytes = await read();
            // Every await is followed by this ownership check; a run that lost ownership releases
            // state only if it is still the newest serial.
            if (!Stale())
            {
                StopCookieCutterImport();
                return;
            }
            // The real byte count is checked against the same 2,000,000 budget, because the
            // earlier check used the picker's Token.
            if (CookieCutterEarlyReject(bytes.Length, 2_000_000L, "svgBudget") is { } length)
            {
                RejectCookieCutterSvgImport(length);
                return;
            }
            BeginCookieCutterImportPhase("digest");
            await CookieCutterImportPhaseAsync("digest");
            // Decoding runs on the thread pool; a null result means the bytes were not valid
            // UTF-8.
            var source = await Task.Run(() => DecodeCookieCutterSvg(bytes));
            if (!Stale())
            {
                StopCookieCutterImport();
                return;
            }
            if (source is null)
            {
                RejectCookieCutterSvgImport(() => CadTexts["Design.CookieCutter.Import.Encoding"]);
                return;
            }
            // The content id comes from the decoded text and is used as the resource id and in the
            // adoption key.
            var id = CookieCutterParameterResolver.SvgContentId(source);
            BeginCookieCutterImportPhase("parse");
            await CookieCutterImportPhaseAsync("parse");
            var unit = CookieCutterParameterResolver.N(CookieCutterValues(), "o.L");
            // The "o.L" value is the starting unit; if it is not finite or not positive, 60 is
            // used instead, so an o.L of 0 parses with 60.
            var options = new CookieCutterSvgRoleOptions(double.IsFinite(unit) && unit > 0d ? unit : 60, null, null);
            var result = await Task.Run(() => CookieCutterParameterResolver.SvgForRole(source, role, options));
            if (!Stale())
            {
                StopCookieCutterImport();
                return;
            }
            // A unit is asked for only when the first parse reports that it needs one.
            if (result.NeedsUnit)
            {
                BeginCookieCutterImportPhase("unit");
                await CookieCutterImportPhaseAsync("unit");
                if (!Stale())
                {
                    StopCookieCutterImport();
                    return;
                }
                // _ccsAdopt marks an open dialog for this run with the next confirm serial, and is
                // cleared again once the answer returns.
                _ccsAdopt = (serial, name, _ccsConfirmSerial + 1);
                RefreshCookieCutterImportState();
                var millimeters = await AskCookieCutterSvgUnitAsync(name);
                if (!Stale())
                {
                    StopCookieCutterImport();
                    return;
                }
                _ccsAdopt = null;
                // A chosen unit reparses with it set as MillimetersPerUnit; a cancelled question
                // ends the import with an info note.
                if (millimeters is { } chosen) result = await Task.Run(() => CookieCutterParameterResolver.SvgForRole(source, role, options with { MillimetersPerUnit = chosen }));
                else
                {
                    CookieCutterImportStopFor("unit");
                    return;
                }
                if (!Stale())
                {
                    StopCookieCutterImport();
                    return;
                }
            }
            // A failed parse is rejected with the dropped entries first and then the fatal
            // messages, all joined by the clause separator; when nothing was dropped, only the
            // fatal text is shown.
            if (!result.Ok)
            {
                var (_, dropped) = CookieCutterParameterResolver.SvgDescribe(result.Read);
                var droppedText = string.Join(CadTexts["Design.CookieCutter.Arg.ClauseSeparator"],
                    dropped.Select(entry => $"{entry.Element} {CadTexts["Design.CookieCutter.Import.Adopt.Dropped"]} {entry.Why}"));
                var fatal = string.Join(CadTexts["Design.CookieCutter.Arg.ClauseSeparator"],
                    result.Read.Fatal.Select(f => CookieCutterArgumentText(f.Message)));
                RejectCookieCutterSvgImport(() => string.IsNullOrWhiteSpace(droppedText)
                    ? fatal
                    : droppedText + (string.IsNullOrWhiteSpace(fatal) ? "" : CadTexts["Design.CookieCutter.Arg.ClauseSeparator"] + fatal));
                return;
            }
            var edges = CookieCutterSvgEdges(result);
            // More than 60,000 anchors is rejected, so 60,001 fails and exactly 60,000 passes.
            if (edges > 60000)
            {
                RejectCookieCutterSvgImport(() => CadTexts.Format("Design.CookieCutter.Import.Reject.svgEdges",
                    edges.ToString("N0", CultureInfo.InvariantCulture),
                    60000.ToString("N0", CultureInfo.InvariantCulture)));
                return;
            }
            CookieCutterSvgAdoption? adopt = null;
            // Adoption is asked only when the read reports loss; otherwise adopt stays null and
            // the commit goes ahead without it.
            if (result.Read.Loss.Count > 0)
            {
                BeginCookieCutterImportPhase("adopt");
                await CookieCutterImportPhaseAsync("adopt");
                if (!Stale())
                {
                    StopCookieCutterImport();
                    return;
                }
                _ccsAdopt = (serial, name, _ccsConfirmSerial + 1);
                RefreshCookieCutterImportState();
                // The key is taken before the dialog, and the adoption built after the answer must
                // match it and the role; a mismatch ends the import as cancelled.
                var key = CookieCutterParameterResolver.SvgAdoptKey(id, result.Read, role, 1);
                var adopted = await AskCookieCutterSvgAdoptAsync(name, role, result);
                if (!Stale())
                {
                    StopCookieCutterImport();
                    return;
                }
                _ccsAdopt = null;
                if (!adopted)
                {
                    CookieCutterImportStopFor("adopt");
                    return;
                }
                adopt = CookieCutterParameterResolver.SvgAdoption(id, result.Read, role, DateTimeOffset.UtcNow);
                if (adopt.Key != key || adopt.Role != role)
                {
                    CookieCutterImportStopFor("adopt");
                    return;
                }
            }
            BeginCookieCutterImportPhase("commit");
            await CookieCutterImportPhaseAsync("commit");
            if (!Stale())
            {
                StopCookieCutterImport();
                return;
            }
            // The ownership check and the release are passed on, so the commit step can use them
            // after its own awaits.
            await CommitCookieCutterSvgImportAsync(name, role, source, id, result, adopt, Stale, StopCookieCutterImport);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or IOException)
        {
            // Only the newest run on the same session reports the failure, so a superseded run
            // cannot clear a newer import's state.
            if (serial == _ccsImportSerial && edit == _ccsEdit)
            {
                _ccsImport = null;
                _ccsAdopt = null;
                vm.SetFailureStatus(ex, false);
                RefreshCookieCutterImportState();
            }
        }

        // True while this run still owns the import: no newer import, same edit session, no draft
        // edit since it began and the same project.
        bool Stale() => serial == _ccsImportSerial && ReferenceEquals(edit, _ccsEdit)
            && generation == _ccsDraftGeneration && project == _session.Document.ProjectId;

        // A superseded run releases its claim; a newer import keeps its own state.
        void StopCookieCutterImport()
        {
            // Only the newest run may clear the shared state.
            if (serial != _ccsImportSerial) return;
            _ccsImport = null;
            _ccsAdopt = null;
            RefreshCookieCutterImportState();
        }

        void BeginCookieCutterImportPhase(string phase)
        {
            // A phase change is ignored once _ccsImport belongs to another run or has been
            // cleared.
            if (_ccsImport is not { } current || current.Serial != serial) return;
            _ccsImport = (serial, name, role, phase);
            RefreshCookieCutterImportState();
        }

        // ConfigureAwait(true) resumes on the captured context, so the state updates after each
        // phase run there.
        async Task CookieCutterImportPhaseAsync(string phase)
            => await (CookieCutterImportGateForTests?.Invoke(phase) ?? Task.CompletedTask).ConfigureAwait(true);

        void RejectCookieCutterSvgImport(Func<string> reason)
        {
            // A rejection ends the import and leaves a danger note for the role naming the file
            // and the reason.
            _ccsImport = null;
            _ccsAdopt = null;
            _ccsImportNote = (PpNoticeKind.Danger, () => CadTexts.Format("Design.CookieCutter.Import.Rejected", name, reason()), role);
            RefreshCookieCutterImportState();
        }

        // The user declined the unit or adoption question: the import ends with an info note.
        void CookieCutterImportStopFor(string phase)
        {
            _ccsImport = null;
            _ccsAdopt = null;
            _ccsImportNote = (PpNoticeKind.Info, () => CadTexts.Format("Design.CookieCutter.Import.Cancelled", name), role);
            RefreshCookieCutterImportState();
        }
    }

    /// <summary>Ask for the length of one SVG user unit; null when cancelled.</summary>
    private async Task<double?> AskCookieCutterSvgUnitAsync(string name)
    {
        // Choice ids carry a "unit:" prefix so that they can be told apart from other answers.
        var choices = CookieCutterParameterResolver.SvgUnitChoices
            .Select(unit => ($"unit:{unit.Name}", CadTexts["Design.CookieCutter.Import.Unit." + unit.Name], "soft"))
            .ToArray();
        var picked = await AskCookieCutterAsync(
            CadTexts.Format("Design.CookieCutter.Import.UnitTitle", name),
            CadTexts["Design.CookieCutter.Import.UnitBody"], "", "", choices, null, true,
            CadTexts["Design.CookieCutter.Import.Adopt.Cancel"]);
        // A cancelled dialog, or any answer without the prefix, gives null.
        if (picked is null || !picked.StartsWith("unit:", StringComparison.Ordinal)) return null;
        // Removes the five-character "unit:" prefix to get the unit name.
        var unit = picked[5..];
        var matched = CookieCutterParameterResolver.SvgUnitChoices.FirstOrDefault(u => u.Name == unit);
        // A picked name that matches no choice gives null through the empty-Name check.
        return string.IsNullOrEmpty(matched.Name) ? null : matched.PerMm;
    }

    /// <summary>Visible, localized adoption accounting plus the explicit user continuation.</summary>
    private async Task<bool> AskCookieCutterSvgAdoptAsync(string name, string role, CookieCutterSvgRoleResult result)
    {
        var (kept, dropped) = CookieCutterParameterResolver.SvgDescribe(result.Read);
        var plate = new List<DeskPlateLine>
        {
            new(CadTexts["Design.CookieCutter.Import.Adopt.Role"], CadTexts["Design.CookieCutter.Import.Role." + role], "Design.CookieCutter.Import.Adopt.Role"),
        };
        // Shows MillimetersPerUnit when it is set; otherwise an inner import falls back to
        // result.Scale, and an outer one shows no unit row.
        var scale = result.MillimetersPerUnit ?? (role == "inner" ? (double?)result.Scale : null);
        if (scale is { } value && double.IsFinite(value))
            plate.Add(new(CadTexts["Design.CookieCutter.Import.Adopt.Unit"],
                CadTexts.Format("Design.CookieCutter.Import.Adopt.UnitValue", CookieCutterParameterResolver.R(value, 4)),
                "Design.CookieCutter.Import.Adopt.Unit"));
        if (CookieCutterSvgWidthText(result) is { } widths)
            plate.Add(new(CadTexts["Design.CookieCutter.Import.Adopt.Width"], widths,
                "Design.CookieCutter.Import.Adopt.Width"));
        // Each kept and each dropped row gets an index suffix on its key, so the keys stay
        // distinct.
        foreach (var (entry, index) in kept.Select((k, i) => (k, i)))
            plate.Add(new(CadTexts["Design.CookieCutter.Import.Adopt.Keep"],
                CadTexts.Format("Design.CookieCutter.Import.Adopt.Item",
                    entry.Code, CookieCutterArgumentText(entry.Element)),
                "Design.CookieCutter.Import.Adopt.Keep." + index));
        foreach (var (entry, index) in dropped.Select((d, i) => (d, i)))
            plate.Add(new(CadTexts["Design.CookieCutter.Import.Adopt.Drop"],
                CadTexts.Format("Design.CookieCutter.Import.Adopt.Item",
                    entry.Element, CookieCutterArgumentText(entry.Why)),
                "Design.CookieCutter.Import.Adopt.Drop." + index));
        // The body names the role and the number of loss entries.
        var body = CadTexts.Format("Design.CookieCutter.Import.Adopt.Body",
            CadTexts["Design.CookieCutter.Import.Role." + role], result.Read.Loss.Count);
        var picked = await AskCookieCutterAsync(
            CadTexts.Format("Design.CookieCutter.Import.Adopt.Title", name),
            body, "adopt",
            CadTexts["Design.CookieCutter.Import.Adopt.Confirm"], Array.Empty<(string, string, string)>(), plate,
            true, CadTexts["Design.CookieCutter.Import.Adopt.Cancel"]);
        // Only the "adopt" answer confirms; a cancelled dialog or any other answer returns false.
        return picked == "adopt";
    }

    private string? CookieCutterSvgWidthText(CookieCutterSvgRoleResult result)
    {
        // Only positive, finite line widths count, and only the inner role gets a width row.
        var inside = result.Lines.Select(l => l.ScaledWidth)
            .Where(w => w > 0 && double.IsFinite(w)).ToList();
        if (result.Role != "inner" || inside.Count == 0) return null;
        var minimum = inside.Min();
        // The 1e-7 tolerance keeps a minimum of exactly 0.8 on the normal text, while 0.79 gives
        // the thin-width text with both values.
        return minimum < 0.8 - 1e-7
            ? CadTexts.Format("Design.CookieCutter.Import.WidthsThin",
                CookieCutterParameterResolver.R(minimum, 3),
                CookieCutterParameterResolver.R(0.8, 1))
            : CadTexts.Format("Design.CookieCutter.Import.Widths",
                CookieCutterParameterResolver.R(minimum, 3));
    }

    /// <summary>
    /// Builds the parameter changes for one role. The keep flag carries over only when the previous
    /// source had the same content id and was kept, so new content always starts unkept.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> CookieCutterSvgChanges(
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        string role,
        string id,
        string name,
        CookieCutterSvgRoleResult result,
        CookieCutterSvgAdoption? adopt)
    {
        var changes = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        if (role == "outer")
        {
            var previous = CookieCutterParameterResolver.SvgOutline(before);
            var keep = previous is not null && previous.Resource == id && previous.Keep;
            // The outer role switches its source to SVG and writes the rings, keep flag, adoption
            // and unit into "o.svg".
            changes["o.src"] = new TemplateEnumValue("svg");
            changes["o.svg"] = new TemplateTextValue(((CookieCutterJsonObject)CookieCutterSvgOutline.Create(id, name, result.OuterRings, keep, adopt,
                result.MillimetersPerUnit)).Json);
            return changes;
        }
        var previousReference = CookieCutterParameterResolver.SvgReference(before);
        var keepReference = previousReference is not null && previousReference.Resource == id && previousReference.Keep;
        // Missing items count as empty, items whose namespace starts with "svg:" are replaced by
        // the new SVG items, and all other items are kept.
        var items = (CookieCutterParameterResolver.Items(before) ?? Array.Empty<CookieCutterItem>())
            .Where(i => !i.Namespace.StartsWith("svg:", StringComparison.Ordinal))
            .Concat(CookieCutterParameterResolver.SvgItems(result, id));
        changes["i.src"] = new TemplateEnumValue("svg");
        changes["i.items"] = new TemplateTextValue(CookieCutterParameterResolver.FormatItems(items));
        // The inner reference stores the unit and the scale next to the keep flag and the
        // adoption.
        changes["i.svg"] = new TemplateTextValue(((CookieCutterJsonObject)CookieCutterSvgReference.Create(id, name, keepReference, adopt, result.MillimetersPerUnit, result.Scale)).Json);
        return changes;
    }
}
