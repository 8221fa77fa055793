/*
 * Imports SVG art into the bookmark template's content and reports the outcome as notices.
 * ImportBookmarkSvgAsync picks a file and rejects empty or oversized files before reading them,
 * then passes the bytes on to AdoptBookmarkSvgAsync; the test entry points call that same step
 * directly. CommitBookmarkSvgImportAsync builds the parameter changes and evaluates the result,
 * and repeats this until the bookmark values stay still across its awaits. It then writes the
 * changes and records the committed serial. The request tuples, the serial counters and the notice
 * fields are shared state, and RefreshBookmarkImportState and CancelBookmarkImport read and clear
 * them. All user text is resolved lazily through BmkT and BmkF.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.Bookmark;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    (long Serial, string Name, string Art, string Stage)? _bmkImport;
    (long Serial, string Name, long Confirm)? _bmkAdopt;
    /// <summary>
    /// Holds the value of _bmkImportSerial taken when a commit finished; RefreshBookmarkImportState
    /// compares a waiting request's serial against it.
    /// </summary>
    long _bmkImportCommittedSerial;
    (PpNoticeKind Kind, Func<string> Text, string Group)? _bmkImportNote;
    (long Serial, string Name, string Art)? _bmkImportWait;
    (PpNoticeKind Kind, Func<string> Text, string Group)? _bmkWaitNote;

    void RefreshBookmarkImportState()
    {
        // A recorded wait is resolved once no import is pending: Info when its serial equals the
        // committed serial, otherwise Warning. For example, a wait with serial 4 and committed
        // serial 4 is reported as done; with committed serial 3 it is reported as cancelled.
        if (_bmkImportWait is { } wait)
        {
            if (!IsBookmarkImportPending)
            {
                _bmkImportWait = null;
                _bmkWaitNote = wait.Serial == _bmkImportCommittedSerial
                    ? (PpNoticeKind.Info, () => BmkF("Design.Bookmark.Import.WaitDone", wait.Name), wait.Art)
                    : (PpNoticeKind.Warning, () => BmkF("Design.Bookmark.Import.WaitCancelled", wait.Name), wait.Art);
            }
        }
        // The wait notice above is still set when no panel exists; only the panel refreshes are
        // skipped.
        if (_bmkPanel is null) { return; }
        UpdateBookmarkEligibility();
        RefreshBookmarkPanel();
        RefreshBookmarkSavedState();
    }

    internal void CancelBookmarkImport()
    {
        if (!IsBookmarkImportPending) { return; }
        // The name is taken from the import request, then the adopt request, then empty; the
        // notice group defaults to "art".
        var name = _bmkImport?.Name ?? _bmkAdopt?.Name ?? "";
        var art = _bmkImport?.Art ?? "art";
        // The request is dropped before the refresh so the refresh already sees it cleared.
        DropBookmarkImportRequest();
        _bmkImportNote = (PpNoticeKind.Info, () => BmkF("Design.Bookmark.Import.Cancelled", name), art);
        RefreshBookmarkImportState();
    }

    void DropBookmarkImportRequest()
    {
        // Confirm is read before _bmkAdopt is cleared. The open dialog is cancelled only when that
        // confirm serial still equals _bmkConfirmSerial, so a dialog opened for a later
        // confirmation stays open.
        var confirm = _bmkAdopt?.Confirm;
        _bmkImport = null;
        _bmkAdopt = null;
        // Bumping the serial makes any serial captured by an earlier request stop matching.
        _bmkImportSerial++;
        if (confirm is { } c && c == _bmkConfirmSerial && DeskPlateDialog.IsOpen) { DeskPlateDialog.Cancel(); }
    }

    internal void ToggleBookmarkSvgKeep()
    {
        if (_bmkEdit is null || _bmkPanel is null) { return; }
        var reference = BookmarkParameterResolver.SvgReference(BookmarkValues());
        // Nothing is toggled unless the current SVG reference names a resource whose source is
        // stored; the write flips only its keep flag.
        if (reference is null || !_bmkSvgSources.ContainsKey(reference.Resource)) { return; }
        WriteBookmarkContent(new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["i.svg"] = new TemplateTextValue(reference.With("keep", CookieCutterJson.Bool(!reference.Keep)).Json)
        }, "content");
    }

    public async Task ImportBookmarkSvgAsync()
    {
        // Edit and panel are captured so that, after each await, a comparison with the fields can
        // abandon an import whose session was replaced.
        if (_bmkEdit is not { } edit || _bmkPanel is not { } vm) { return; }
        var pending = BookmarkPendingInput(edit);
        // Unfinished input is shown to the user instead of starting an import.
        if (pending is not null) { BookmarkLocate(pending); return; }
        if (!await PassBookmark2DGateAsync(BmkT("Design.Bookmark.Target.ImportSvg"), true) || edit != _bmkEdit) { return; }
        if (PickBookmarkSvgFileAsync is null)
        {
            _bmkImportNote = (PpNoticeKind.Warning, () => BmkT("Design.Bookmark.Import.NoPicker"), "art");
            RefreshBookmarkPanel();
            return;
        }
        (long Length, string Name, Func<Task<byte[]>> Read)? file;
        // Only IO, access, invalid-operation and invalid-data failures become a failure status;
        // other exceptions propagate.
        try { file = await PickBookmarkSvgFileAsync(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        { vm.SetFailureStatus(exception, false); return; }
        // A null pick, or a changed edit session or panel, ends the import without a notice.
        if (file is not { } result || edit != _bmkEdit || vm != _bmkPanel) { return; }
        // The budget is 2,000,000 bytes. A length of 0 gives the empty message, 2,500,000 gives
        // the svgBudget message with both sizes, and 1,200 passes.
        var early = BookmarkEarlyReject(result.Length, 2_000_000, "svgBudget");
        if (early is not null)
        {
            _bmkImportNote = (PpNoticeKind.Danger, () => BmkF("Design.Bookmark.Import.Rejected", result.Name, early()), "art");
            RefreshBookmarkPanel();
            return;
        }
        await AdoptBookmarkSvgAsync(edit, vm, result.Name, result.Read);
    }

    /// <summary>
    /// Skips the picker and the size check, so the bytes go straight to adoption.
    /// </summary>
    internal Task ImportBookmarkSvgForTestsAsync(byte[] data, string name)
        => _bmkEdit is { } edit && _bmkPanel is { } vm ? AdoptBookmarkSvgAsync(edit, vm, name, () => Task.FromResult(data)) : Task.CompletedTask;

    internal Task ImportBookmarkSvgFileForTestsAsync(string path)
        => _bmkEdit is { } edit && _bmkPanel is { } vm
            ? AdoptBookmarkSvgAsync(edit, vm, Path.GetFileName(path), () => File.ReadAllBytesAsync(path))
            : Task.CompletedTask;

    /// <summary>
    /// Returns a text factory rather than a string, so the message is resolved when it is shown; N0
    /// in the invariant culture writes 2500000 as "2,500,000".
    /// </summary>
    static Func<string>? BookmarkEarlyReject(long length, long budget, string code)
        => length <= 0 ? () => BmkT("Design.Bookmark.Import.Reject.empty")
            : length > budget ? () => BmkF("Design.Bookmark.Import.Reject." + code, length.ToString("N0", System.Globalization.CultureInfo.InvariantCulture), budget.ToString("N0", System.Globalization.CultureInfo.InvariantCulture))
            : null;

    static string? DecodeBookmarkSvg(byte[] data)
    {
        // The decoder throws on invalid bytes, which yields null; a leading U+FEFF is removed from
        // the decoded text.
        try { var text = new System.Text.UTF8Encoding(false, true).GetString(data); return text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text; }
        catch (System.Text.DecoderFallbackException) { return null; }
    }

    /// <summary>Edge count of an adopted result: each line's points (one more when closed) plus the points of every fill ring.</summary>
    static int BookmarkSvgEdges(CookieCutterSvgRoleResult result)
        => result.Lines.Sum(l => l.Points.Count + (l.Closed ? 1 : 0)) + result.Fills.Sum(f => f.Rings.Sum(r => r.Count));

    /// <summary>The smaller side of the content's face domain bounds, or 30 when none can be measured.</summary>
    static double BookmarkFitSide(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        try
        {
            // Only the third returned domain is measured; a 40 by 25 bounds gives 25, while a
            // failed resolve, an empty bounds or a zero side falls back to 30.
            var (ok, _, max, _, _) = BookmarkContent.FaceDomains(BookmarkParameterResolver.Resolve(values));
            if (ok && CookieCutterPlanar.Bounds(max) is { } b && Math.Min(b.Width, b.Height) is var side && side > 0) { return side; }
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or InvalidDataException) { }
        return 30;
    }

    async Task<string?> AskBookmarkSvgUnitAsync(string name)
    {
        // Each choice's action is "unit:" plus its id, and a final "unit:fit" choice is appended.
        var choices = BookmarkParameterResolver.SvgUnitChoices
            .Select(u => ("unit:" + u.Item1, BmkT("Design.Bookmark.Import.Unit." + u.Item1), "soft"))
            .Append(("unit:fit", BmkT("Design.Bookmark.Import.Unit.fit"), "soft"))
            .ToArray();
        var answer = await AskBookmarkAsync(BmkF("Design.Bookmark.Import.UnitTitle", name), BmkT("Design.Bookmark.Import.UnitBody"), "", "", choices, null, true, BmkT("Design.Bookmark.Import.Adopt.Cancel"));
        // Any answer not prefixed with "unit:" counts as a cancel.
        if (answer is null || !answer.StartsWith("unit:", StringComparison.Ordinal)) { return null; }
        var unit = answer[5..];
        // The remainder must be "fit" or a listed unit id; anything else returns null.
        return unit == "fit" || BookmarkParameterResolver.SvgUnitChoices.Any(u => u.Item1 == unit) ? unit : null;
    }

    async Task<bool> AskBookmarkSvgAdoptAsync(string name, CookieCutterSvgRoleResult result)
    {
        var (kept, dropped) = BookmarkParameterResolver.SvgDescribe(result.Read);
        var lines = new List<DeskPlateLine>
        {
            new(BmkT("Design.Bookmark.Import.Adopt.Role"), BmkT("Design.Bookmark.Import.Role.art"), "Design.Bookmark.Import.Adopt.Role")
        };
        // MillimetersPerUnit is preferred over Scale, and the unit line appears only when the
        // value is finite.
        var fraction = result.MillimetersPerUnit ?? result.Scale;
        if (double.IsFinite(fraction))
        {
            lines.Add(new(BmkT("Design.Bookmark.Import.Adopt.Unit"), BmkF("Design.Bookmark.Import.Adopt.UnitValue", BookmarkParameterResolver.R(fraction, 4)), "Design.Bookmark.Import.Adopt.Unit"));
        }
        if (BookmarkSvgWidthText(result) is { } widths)
        {
            lines.Add(new(BmkT("Design.Bookmark.Import.Adopt.Width"), widths, "Design.Bookmark.Import.Adopt.Width"));
        }
        // Appending the index keeps each kept and dropped line's key distinct.
        lines.AddRange(kept.Select((k, i) => new DeskPlateLine(BmkT("Design.Bookmark.Import.Adopt.Keep"), BmkF("Design.Bookmark.Import.Adopt.Item", k.Item1, BookmarkArgumentText(k.Item2)), "Design.Bookmark.Import.Adopt.Keep." + i)));
        lines.AddRange(dropped.Select((d, i) => new DeskPlateLine(BmkT("Design.Bookmark.Import.Adopt.Drop"), BmkF("Design.Bookmark.Import.Adopt.Item", d.Item1, BookmarkArgumentText(d.Item2)), "Design.Bookmark.Import.Adopt.Drop." + i)));
        // Only the "adopt" answer yields true; cancelling or any other answer yields false.
        return await AskBookmarkAsync(BmkF("Design.Bookmark.Import.Adopt.Title", name), BmkF("Design.Bookmark.Import.Adopt.Body", BmkT("Design.Bookmark.Import.Role.art"), dropped.Count), "adopt", BmkT("Design.Bookmark.Import.Adopt.Confirm"), Array.Empty<(string Action, string Label, string Role)>(), lines, true, BmkT("Design.Bookmark.Import.Adopt.Cancel")) == "adopt";
    }

    /// <summary>The thinnest measurable stroke width of the result, marked as thin when under 0.6; nothing when no line carries a width.</summary>
    static string? BookmarkSvgWidthText(CookieCutterSvgRoleResult result)
    {
        // Zero, negative, NaN and infinite widths are ignored.
        var widths = result.Lines.Select(l => l.Width).Where(w => w > 0 && double.IsFinite(w)).ToList();
        if (widths.Count == 0) { return null; }
        var thinnest = widths.Min();
        // A thinnest width of 0.45 produces the thin message citing 0.6; a width of 0.6 produces
        // the plain message.
        return thinnest < 0.5999999
            ? BmkF("Design.Bookmark.Import.WidthsThin", BookmarkParameterResolver.R(thinnest, 3), BookmarkParameterResolver.R(0.6, 1))
            : BmkF("Design.Bookmark.Import.Widths", BookmarkParameterResolver.R(thinnest, 3));
    }

    /// <summary>The parameter changes that place imported art: the insert switched on, the SVG source, the items with earlier SVG items replaced, and the SVG reference.</summary>
    static Dictionary<string, TemplateParameterValue> BookmarkSvgChanges(IReadOnlyDictionary<string, TemplateParameterValue> before, string id, string name, CookieCutterSvgRoleResult result, CookieCutterSvgAdoption? adopt)
    {
        // Earlier items in the "svg:" namespace are replaced by the new SVG items, and a missing
        // item list counts as empty. The keep flag carries over only when the existing reference
        // points at the same id.
        var changes = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["i.on"] = new TemplateBooleanValue(true),
            ["i.src"] = new TemplateEnumValue("svg"),
            ["i.items"] = new TemplateTextValue(BookmarkParameterResolver.FormatItems((BookmarkParameterResolver.Items(before) ?? Array.Empty<CookieCutterItem>()).Where(i => !i.Namespace.StartsWith("svg:", StringComparison.Ordinal)).Concat(BookmarkParameterResolver.SvgItems(result, id)))),
            ["i.svg"] = new TemplateTextValue(CookieCutterSvgReference.Create(id, name, BookmarkParameterResolver.SvgReference(before) is { } reference && reference.Resource == id && reference.Keep, adopt, result.MillimetersPerUnit, result.Scale).Json)
        };
        return changes;
    }

    async Task CommitBookmarkSvgImportAsync(string name, string source, string id, CookieCutterSvgRoleResult result, CookieCutterSvgAdoption? adopt, Func<bool> owned, Action drop)
    {
        Dictionary<string, TemplateParameterValue> before, changes;
        BookmarkEvaluation evaluation;
        // Changes are rebuilt from the current values each pass and evaluated off the UI thread.
        // The loop repeats when the values changed during the awaits, so the written changes are
        // based on the latest values.
        do
        {
            before = BookmarkValues();
            changes = BookmarkSvgChanges(before, id, name, result, adopt);
            var next = BookmarkParameterResolver.Apply(before, changes);
            var text = await BookmarkTextAsync(next, default);
            // Ownership is rechecked after every await; once it is lost the request is dropped and
            // nothing is written.
            if (!owned()) { drop(); return; }
            var inputs = BookmarkInputsFor(next, text, null);
            var device = BookmarkCurrentDevice();
            evaluation = await Task.Run(() => BookmarkEvaluator.EvaluateCached(inputs, device));
            if (!owned()) { drop(); return; }
        } while (BookmarkParameterResolver.Canonical(BookmarkValues()) != BookmarkParameterResolver.Canonical(before));
        // Recording the serial before clearing the requests lets a pending wait be reported as
        // done rather than cancelled.
        AddBookmarkSvgSource(source);
        _bmkImportCommittedSerial = _bmkImportSerial;
        _bmkImport = null;
        _bmkAdopt = null;
        var valid = evaluation.IsValid;
        const string roleArt = "Design.Bookmark.Import.Role.art";
        var roleName = BmkT(roleArt);
        var droppedCount = result.Read.Loss.Count;
        var widths = BookmarkSvgWidthText(result);
        var widthsText = widths is null ? "" : BmkT("Design.Bookmark.Arg.ClauseSeparator") + widths;
        // The message is Invalid when evaluation failed, Valid when there was no adoption, and
        // Adopted, with the dropped count, otherwise; the width clause is appended after a
        // separator.
        Func<string> success = !valid ? () => BmkF("Design.Bookmark.Import.Invalid", roleName, name) + widthsText
            : adopt is null ? () => BmkF("Design.Bookmark.Import.Valid", roleName, name) + widthsText
            : () => BmkF("Design.Bookmark.Import.Adopted", roleName, name, droppedCount) + widthsText;
        _bmkImportNote = (valid ? PpNoticeKind.Success : PpNoticeKind.Warning, success, "art");
        _bmkNote = success;
        // When the write fails, only _bmkNote is cleared; the import notice stays.
        if (!WriteBookmarkContent(changes, "import"))
        {
            _bmkNote = null;
        }
        RefreshBookmarkImportState();
    }

    internal bool BookmarkFontsUnavailable { get; set; }

    /// <summary>Resolves a bookmark string through the template UI text, falling back to the host strings, then the built-in phrase table, then the key itself.</summary>
    internal static string BmkT(string key) => TemplateUiText.Resolve(key, BookmarkHostStrings.Find(key) ?? BookmarkPhraseTable.Value.GetValueOrDefault(key) ?? key);

    /// <summary>Formats a bookmark string in the current culture, returning the unformatted text when the arguments do not fit.</summary>
    internal static string BmkF(string key, params object?[] args)
    {
        var text = BmkT(key);
        // A format string that needs more arguments than were given returns the raw text instead
        // of throwing.
        try { return string.Format(CultureInfo.CurrentCulture, text, args); }
        catch (FormatException) { return text; }
    }

    /// <summary>Resolves a key through the template UI text with the given fallback.</summary>
    static string BookmarkResolve(string key, string fallback) => TemplateUiText.Resolve(key, fallback);

    /// <summary>Formats a bookmark phrase, looked up by its resource key, with its arguments in the invariant culture; returns the unformatted text when formatting fails.</summary>
    static string BookmarkPhraseText(string key, IReadOnlyList<string> args)
    {
        // The phrase key is mapped to a resource key, and the lookup falls back to the phrase
        // table and then to the original key.
        var resourceKey = TorviNia.Core.Templates.BookmarkParameterResolver.ResourceKey(key);
        var text = BookmarkResolve(resourceKey, BookmarkPhraseTable.Value.GetValueOrDefault(resourceKey) ?? key);
        if (args.Count == 0) { return text; }
        // Each argument is rendered through BookmarkArgumentText before invariant-culture
        // formatting.
        try { return string.Format(CultureInfo.InvariantCulture, text, [.. args.Select(BookmarkArgumentText)]); }
        catch (FormatException) { return text; }
    }
}
