using System.Globalization;
using System.IO;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Resources;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.NapkinRing;
using TorviNia.HostContracts;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>Applies a committed Napkin Ring step; false when nothing changes.</summary>
    internal bool WriteNapkinRingContent(
        IReadOnlyDictionary<string, TemplateParameterValue> changes,
        string kind = "content")
    {
        // Only the "content" and "import" kinds are accepted. Any other kind, or a call outside an
        // open edit, changes nothing and returns false.
        if (_nkrEdit is null || _nkrPanel is not { } vm || kind is not ("content" or "import"))
        {
            return false;
        }

        var before = NapkinRingValues();
        var after = NapkinRingParameterResolver.Apply(before, changes);
        // Values are compared in canonical form, so a change that resolves to the same design
        // returns false and records no undo step.
        if (NapkinRingParameterResolver.Canonical(after) == NapkinRingParameterResolver.Canonical(before))
        {
            return false;
        }

        // The order matters. The values are written first, then the panel re-resolves them, and
        // only then is the step reported with the captured `before` values, so the step spans
        // exactly this change.
        SetNapkinRingValues(changes);
        vm.RefreshResolution();
        NapkinRingStepChanged(kind, before);
        return true;
    }

    /// <summary>The edit panel's uncommitted values, or null outside a Napkin Ring edit.</summary>
    internal IReadOnlyDictionary<string, TemplateParameterValue>? NapkinRingDraftValues
        => _nkrPanel is not null ? NapkinRingValues() : null;

    /// <summary>The edit panel's uncommitted raw editor text.</summary>
    internal IReadOnlyDictionary<string, string>? NapkinRingDraftRawInputs
        => NapkinRingRawInputs();

    /// <summary>The last valid input behind the edit panel's draft values.</summary>
    internal IReadOnlyDictionary<string, TemplateParameterValue>? NapkinRingLastValidInput
        => _nkrPanel is not null ? _nkrPriorInput : null;

    /// <summary>Keeps an adopted SVG's source in this session only; values store its id.</summary>
    internal string? AddNapkinRingSvgSource(string source)
    {
        // The limit counts UTF-8 bytes, not characters, so the 2,000,000 budget matches the
        // file-size check. An empty or oversized source gets no id.
        if (string.IsNullOrEmpty(source) || global::System.Text.Encoding.UTF8.GetByteCount(source) > 2_000_000)
        {
            return null;
        }

        // The id is derived from the content, so adding the same source twice yields the same id
        // and just replaces the entry.
        var id = NapkinRingParameterResolver.SvgContentId(source);
        _nkrSvgSources[id] = source;
        return id;
    }

    /// <summary>Keeps a trace photo in this session only; values store its `img:` id.</summary>
    internal void AddNapkinRingTraceImage(string id, byte[] bytes)
    {
        // An id that is not a content id, or an image outside 1..8,000,000 bytes, is ignored
        // without any notice.
        if (!CookieCutterTraceReference.IsContentId(id)
            || bytes is not { Length: > 0 and <= 8_000_000 })
        {
            return;
        }

        _nkrTraceImages[id] = bytes;
    }

    /// <summary>Picks an SVG file: its length, its name and a reader for its bytes.</summary>
    public Func<Task<(long Length, string Name, Func<Task<byte[]>> Read)?>>?
        PickNapkinRingSvgFileAsync { get; set; }

    /// <summary>Optional gate for tests, awaited during an import.</summary>
    internal Func<string, Task>? NapkinRingImportGateForTests { get; set; }

    /// <summary>The active Napkin Ring import stage, or null while none runs.</summary>
    internal string? NapkinRingImportStage => _nkrImport?.Stage;

    /// <summary>The block's import note text, or "" when there is none.</summary>
    internal string NapkinRingImportNoteText
        => _nkrImportNote?.Message() ?? "";

    /// <summary>The block-level wait outcome text, or "" when there is none.</summary>
    internal string NapkinRingWaitNoteText
        => _nkrWaitNote?.Message() ?? "";

    /// <summary>Turns a finished wait into its outcome note and refreshes the panel.</summary>
    private void RefreshNapkinRingImportState()
    {
        if (_nkrImportWait is { } wait)
        {
            if (!IsNapkinRingImportPending)
            {
                _nkrImportWait = null;
                // A wait counts as done only when its own serial is the last committed one. Any
                // other finished wait is reported as cancelled.
                _nkrWaitNote = wait.Serial == _nkrImportCommittedSerial
                    ? (PpNoticeKind.Info,
                        () => NkrF("Design.NapkinRing.Import.WaitDone", wait.Target),
                        wait.Role)
                    : (PpNoticeKind.Warning,
                        () => NkrF("Design.NapkinRing.Import.WaitCancelled", wait.Target),
                        wait.Role);
            }
        }
        // The wait note above is still set when no panel is open. Only the panel refresh is
        // skipped.
        if (_nkrPanel is null)
        {
            return;
        }

        UpdateNapkinRingEligibility();
        RefreshNapkinRingPanel();
        RefreshNapkinRingSavedState();
    }

    /// <summary>Gives up the active import and closes any open adopt question.</summary>
    internal void CancelNapkinRingImport()
    {
        if (!IsNapkinRingImportPending)
        {
            return;
        }

        // The name comes from the running import first, then from the adopt question. The role
        // defaults to "art" for the note glyph.
        var name = _nkrImport?.Item2 ?? _nkrAdopt?.source ?? "";
        var role = _nkrImport?.Item3 ?? "art";
        DropNapkinRingImportRequest();
        _nkrImportNote = (PpNoticeKind.Info, () => NkrF("Design.NapkinRing.Import.Cancelled", name), role);
        RefreshNapkinRingImportState();
    }

    /// <summary>Releases a pending import, closing its adopt question when that is what runs.</summary>
    private void DropNapkinRingImportRequest()
    {
        // The revision is read before the fields are cleared, because clearing them loses it.
        var adopt = _nkrAdopt?.reference;
        _nkrImport = null;
        _nkrAdopt = null;
        // Bumping the serial gives any later import a different serial from the one dropped here.
        _nkrImportSerial++;
        // The dialog is cancelled only when the open question belongs to this adopt request, that
        // is, its revision equals the current confirm serial. A dialog opened for something else
        // stays open.
        if (adopt is { } serial && serial == _nkrConfirmSerial && DeskPlateDialog.IsOpen)
        {
            DeskPlateDialog.Cancel();
        }
    }

    /// <summary>Flips whether the adopted SVG keeps its original.</summary>
    internal void ToggleNapkinRingSvgKeep()
    {
        if (_nkrEdit is null || _nkrPanel is null)
        {
            return;
        }

        var reference = NapkinRingParameterResolver.SvgReference(NapkinRingValues());
        // The keep flag can only be flipped while this session still holds the source the
        // reference points to.
        if (reference is null || !_nkrSvgSources.ContainsKey(reference.Resource))
        {
            return;
        }

        // Only the SVG reference changes here, so the toggle is recorded as a single content step.
        WriteNapkinRingContent(new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["i.svg"] = new TemplateTextValue(reference.With("keep", CookieCutterJson.Bool(!reference.Keep)).Json),
        });
    }

    /// <summary>Imports line art from a picked SVG file as this block's shape.</summary>
    public async Task ImportNapkinRingSvgAsync()
    {
        if (_nkrEdit is not { } edit || _nkrPanel is not { } vm)
        {
            return;
        }

        // An unresolved input blocks the import. The user is taken to it instead of starting a new
        // import.
        var pending = NapkinRingPendingInput(edit);
        if (pending is not null)
        {
            NapkinRingLocate(pending);
            return;
        }

        // The gate awaits user interaction, so the edit session may have been replaced in the
        // meantime. The reference check stops the import from writing into a different session.
        if (!await PassNapkinRing2DGateAsync(NkrT("Design.NapkinRing.Target.ImportSvg"), true)
            || !ReferenceEquals(edit, _nkrEdit))
        {
            return;
        }

        if (PickNapkinRingSvgFileAsync is null)
        {
            _nkrImportNote = (PpNoticeKind.Warning,
                () => NkrT("Design.NapkinRing.Import.NoPicker"),
                "art");
            RefreshNapkinRingPanel();
            return;
        }

        (long Length, string Name, Func<Task<byte[]>> Read)? file;
        try
        {
            file = await PickNapkinRingSvgFileAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or InvalidOperationException or InvalidDataException)
        {
            vm.SetFailureStatus(ex, false);
            return;
        }

        // The picker can stay open for a long time, so the session and panel are checked again
        // after it returns.
        if (file is not { } chosen || !ReferenceEquals(edit, _nkrEdit) || !ReferenceEquals(vm, _nkrPanel))
        {
            return; // the dialog was cancelled or the user left the editor while it was open
        }

        // The reported length is checked before any byte is read. For example, a length of
        // 2,500,000 is rejected with "2,500,000" and "2,000,000" in the note, and nothing is
        // loaded.
        Func<string>? early = NapkinRingEarlyReject(chosen.Length, 2_000_000, "svgBudget");
        if (early is not null)
        {
            _nkrImportNote = (PpNoticeKind.Danger,
                () => NkrF("Design.NapkinRing.Import.Rejected", chosen.Name, early()),
                "art");
            RefreshNapkinRingPanel();
            return;
        }

        await ImportNapkinRingSvgAsync(vm, edit, chosen.Name, chosen.Read);
    }

    /// <summary>Test entry point for an SVG import from bytes.</summary>
    internal Task ImportNapkinRingSvgForTestsAsync(byte[] data, string name)
        => _nkrEdit is not { } edit || _nkrPanel is not { } vm
            ? Task.CompletedTask
            : ImportNapkinRingSvgAsync(vm, edit, name, () => Task.FromResult(data));

    /// <summary>File variant of the import entry point for tests.</summary>
    internal Task ImportNapkinRingSvgFileForTestsAsync(string path)
        => _nkrEdit is not { } edit || _nkrPanel is not { } vm
            ? Task.CompletedTask
            : ImportNapkinRingSvgAsync(vm, edit, Path.GetFileName(path), () => File.ReadAllBytesAsync(path));

    /// <summary>Size rejection for a file's reported length before any byte is read.</summary>
    private static Func<string>? NapkinRingEarlyReject(long length, long budget, string code)
        => length <= 0 ? () => NkrT("Design.NapkinRing.Import.Reject.empty")
            : length > budget
                ? () => NkrF("Design.NapkinRing.Import.Reject." + code,
                    length.ToString("N0", CultureInfo.InvariantCulture),
                    budget.ToString("N0", CultureInfo.InvariantCulture))
                : null;

    /// <summary>Strict UTF-8 text without a leading BOM; null when the bytes are not valid UTF-8.</summary>
    private static string? DecodeNapkinRingSvg(byte[] data)
    {
        try
        {
            // With throwOnInvalid set, malformed bytes throw instead of becoming U+FFFD. GetString
            // keeps a leading BOM as U+FEFF, so it is stripped on the next line.
            var text = new global::System.Text.UTF8Encoding(false, true).GetString(data);
            return text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
        }
        catch (global::System.Text.DecoderFallbackException)
        {
            return null;
        }
    }

    /// <summary>Point count over all lines and fill rings; a closed line counts one more.</summary>
    private static int NapkinRingSvgEdges(CookieCutterSvgRoleResult result)
        => result.Lines.Sum(l => l.Points.Count + (l.Closed ? 1 : 0))
           + result.Fills.Sum(f => f.Rings.Sum(r => r.Count));

    /// <summary>Shorter side of the face domain's bounds, falling back to 30 mm.</summary>
    private static double NapkinRingFitSide(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        try
        {
            // A resolve failure, a missing face domain or a zero-sized bound all fall back to 30
            // mm, so the fit choice always has a positive side.
            var domain = NapkinRingContent.FaceDomains(NapkinRingParameterResolver.Resolve(values));
            var bounds = domain.Item1 ? CookieCutterPlanar.Bounds(domain.Item3) : null;
            var side = bounds is { } b ? Math.Min(b.Width, b.Height) : 0;
            return side > 0 ? side : 30;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException
                                       or InvalidDataException)
        {
            return 30;
        }
    }

    /// <summary>Asks for the SVG's unit; null when cancelled or not a known choice.</summary>
    private async Task<string?> AskNapkinRingSvgUnitAsync(string name)
    {
        var options = NapkinRingParameterResolver.SvgUnitChoices
            .Select(u => ("unit:" + u.Unit, NkrT("Design.NapkinRing.Import.Unit." + u.Unit), "soft"))
            .Append(("unit:fit", NkrT("Design.NapkinRing.Import.Unit.fit"), "soft"))
            .ToArray();
        var answer = await AskNapkinRingAsync(NkrF("Design.NapkinRing.Import.UnitTitle", name),
            NkrT("Design.NapkinRing.Import.UnitBody"), "", "", options,
            null, true, NkrT("Design.NapkinRing.Import.Adopt.Cancel"));
        // Only answers of the form "unit:<key>" count. Cancelling or any other answer gives null.
        if (answer is null || !answer.StartsWith("unit:", StringComparison.Ordinal))
        {
            return null;
        }

        var unit = answer["unit:".Length..];
        // The answer is checked again against the known choices. "fit" is the one extra value that
        // is accepted.
        return unit is "fit" || NapkinRingParameterResolver.SvgUnitChoices.Any(u => u.Unit == unit) ? unit : null;
    }

    /// <summary>Asks to adopt the SVG, listing its unit, width and the items it keeps and drops.</summary>
    private async Task<bool> AskNapkinRingSvgAdoptAsync(
        string name, CookieCutterSvgRoleResult result)
    {
        var (keeps, drops) = NapkinRingParameterResolver.SvgDescribe(result.Read);
        var lines = new List<DeskPlateLine>
        {
            new(NkrT("Design.NapkinRing.Import.Adopt.Role"),
                NkrT("Design.NapkinRing.Import.Role.art"), "Design.NapkinRing.Import.Adopt.Role"),
        };
        // MillimetersPerUnit is preferred and Scale is the fallback. The `is var` pattern always
        // matches, so the finite check alone decides whether the row is shown.
        if ((result.MillimetersPerUnit ?? result.Scale) is var perUnit && double.IsFinite(perUnit))
        {
            lines.Add(new(NkrT("Design.NapkinRing.Import.Adopt.Unit"),
                NkrF("Design.NapkinRing.Import.Adopt.UnitValue", NapkinRingParameterResolver.R(perUnit, 4)),
                "Design.NapkinRing.Import.Adopt.Unit"));
        }
        if (NapkinRingSvgWidthText(result) is { } width)
        {
            lines.Add(new(NkrT("Design.NapkinRing.Import.Adopt.Width"), width, "Design.NapkinRing.Import.Adopt.Width"));
        }
        // Each row key carries its index, so two items with the same text still get distinct keys.
        foreach (var (k, i) in keeps.Select((k, i) => (k, i)))
        {
            lines.Add(new(NkrT("Design.NapkinRing.Import.Adopt.Keep"),
                NkrF("Design.NapkinRing.Import.Adopt.Item", k.Item1, NapkinRingArgumentText(k.Item2)),
                "Design.NapkinRing.Import.Adopt.Keep." + i));
        }
        foreach (var (d, i) in drops.Select((d, i) => (d, i)))
        {
            lines.Add(new(NkrT("Design.NapkinRing.Import.Adopt.Drop"),
                NkrF("Design.NapkinRing.Import.Adopt.Item", d.Item1, NapkinRingArgumentText(d.Item2)),
                "Design.NapkinRing.Import.Adopt.Drop." + i));
        }

        return await AskNapkinRingAsync(NkrF("Design.NapkinRing.Import.Adopt.Title", name),
            NkrF("Design.NapkinRing.Import.Adopt.Body", NkrT("Design.NapkinRing.Import.Role.art"), drops.Count),
            "adopt", NkrT("Design.NapkinRing.Import.Adopt.Confirm"),
            Array.Empty<(string, string, string)>(), lines,
            true, NkrT("Design.NapkinRing.Import.Adopt.Cancel")) == "adopt";
    }

    /// <summary>Minimum drawn width, flagging a thin stroke.</summary>
    private static string? NapkinRingSvgWidthText(CookieCutterSvgRoleResult result)
    {
        // Zero, negative and non-finite widths are left out. When no line has a usable width, no
        // width row is shown.
        var widths = result.Lines.Select(l => l.Width)
            .Where(w => w > 0 && double.IsFinite(w))
            .ToList();
        if (widths.Count == 0)
        {
            return null;
        }

        var min = widths.Min();
        // The threshold sits just below 0.6, so a width that is 0.6 apart from float noise is not
        // flagged as thin.
        return min < 0.5999999
            ? NkrF("Design.NapkinRing.Import.WidthsThin",
                NapkinRingParameterResolver.R(min, 3),
                NapkinRingParameterResolver.R(0.6, 1))
            : NkrF("Design.NapkinRing.Import.Widths", NapkinRingParameterResolver.R(min, 3));
    }

    /// <summary>Changes that adopt the SVG: its items replace earlier SVG items, other items stay.</summary>
    private static Dictionary<string, TemplateParameterValue> NapkinRingSvgChanges(
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        string id,
        string name,
        CookieCutterSvgRoleResult result,
        CookieCutterSvgAdoption adopt)
    {
        // Re-adopting the same source must not flip the choice the user already made;
        // a different file (new content id) resets it.
        var previous = NapkinRingParameterResolver.SvgReference(before);
        var keep = previous is not null && previous.Resource == id && previous.Keep;
        // Only items from earlier SVGs, those in the "svg:" namespace, are replaced. Items from
        // other sources are kept ahead of the new SVG items.
        var kept = (NapkinRingParameterResolver.Items(before) ?? Array.Empty<CookieCutterItem>())
            .Where(i => !i.Namespace.StartsWith("svg:", StringComparison.Ordinal));
        return new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["i.on"] = new TemplateBooleanValue(true),
            ["i.src"] = new TemplateEnumValue("svg"),
            ["i.items"] = new TemplateTextValue(
                NapkinRingParameterResolver.FormatItems(kept.Concat(NapkinRingParameterResolver.SvgItems(result, id)))),
            ["i.svg"] = new TemplateTextValue(CookieCutterSvgReference.Create(
                id, name, keep, adopt, result.MillimetersPerUnit, result.Scale).Json),
        };
    }
}
