/*
 * Imports an SVG file as bookmark artwork in stages (read, digest, parse, an optional unit
 * question, an optional adoption question, commit), and separately edits the cable organizer route
 * list by add, copy, delete or move. The import shares state across calls through
 * _bmkImportSerial, _bmkImport, _bmkAdopt and the note fields, and each change is followed by
 * RefreshBookmarkImportState. After every await, a run checks that it still owns the import by
 * comparing its serial, edit session and owner token. It then ends in one of four ways: a
 * rejection note, a cancellation, a failure status on the settings panel, or the commit call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.AiClient;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Avalonia.Threading;
using TorviNia.Rendering;
using IOPath = System.IO.Path;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// The caller supplies the byte source as a delegate, so reading happens inside the try and its
    /// IO errors reach the catch below.
    /// </summary>
    private async Task AdoptBookmarkSvgAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit, TemplateSettingsViewModel vm, string name,
        Func<Task<byte[]>> read)
    {
        // Only one import may be pending, so an older request is dropped before this one claims
        // the state.
        if (IsBookmarkImportPending)
            DropBookmarkImportRequest();
        // Each call takes a new serial, and a later call overwrites it; every stale run then fails
        // Current() at its next check.
        var serial = ++_bmkImportSerial;
        var token = BookmarkOwnerNow();
        // The stage slot starts at "read", and D advances it.
        _bmkImport = (serial, name, "art", "read");
        _bmkAdopt = null;
        _bmkImportNote = null;
        _bmkWaitNote = null;
        RefreshBookmarkImportState();
        try
        {
            // Yielding first lets the UI show the read stage before the possibly slow byte read
            // starts.
            await YieldAsync("read");
            var bytes = await read();
            if (!Current()) { Abandon(); return; }
            // The budget is 2000000 bytes; a non-null result is a deferred reason text.
            var reject = BookmarkEarlyReject(bytes.Length, 2000000L, "svgBudget");
            if (reject != null)
            { Lose(reject); return; }
            D("digest");
            await YieldAsync("digest");
            // Decoding runs off the UI thread; a null result means the bytes are not usable text.
            var text = await Task.Run(() => DecodeBookmarkSvg(bytes));
            if (!Current()) { Abandon(); return; }
            if (text == null)
            { Lose(() => BmkT("Design.Bookmark.Import.Reject.notText")); return; }
            // The content id is taken from the decoded text and later keys the adoption check.
            var id = BookmarkParameterResolver.SvgContentId(text);
            D("parse");
            await YieldAsync("parse");
            if (!Current()) { Abandon(); return; }
            // The first parse has no options; its result may report that a unit choice is needed.
            var r = await Task.Run(() =>
                BookmarkParameterResolver.SvgForRole(text, options: null));
            if (!Current()) { Abandon(); return; }
            if (r.NeedsUnit)
            {
                D("unit");
                await YieldAsync("unit");
                if (!Current()) { Abandon(); return; }
                // Setting _bmkAdopt with the next confirm serial marks that this run is waiting on
                // a user question.
                _bmkAdopt = (serial, name, _bmkConfirmSerial + 1);
                RefreshBookmarkImportState();
                var chosenUnit = await AskBookmarkSvgUnitAsync(name);
                if (!Current()) { Abandon(); return; }
                _bmkAdopt = null;
                // A null choice means the user declined, so the import ends through Wait.
                if (chosenUnit == null)
                { Wait(); return; }
                // "fit" scales the art to the bookmark's short side from the current values; any
                // other choice looks up millimetres per unit, and First throws
                // InvalidOperationException for an unlisted unit, which the catch handles.
                var options = chosenUnit == "fit"
                    ? new BookmarkSvgOptions(FitShortSide: BookmarkFitSide(BookmarkValues()))
                    : new BookmarkSvgOptions(
                        MillimetersPerUnit: BookmarkParameterResolver.SvgUnitChoices
                            .First(c => c.Unit == chosenUnit).PerUnit);
                r = await Task.Run(() => BookmarkParameterResolver.SvgForRole(text, options));
                if (!Current()) { Abandon(); return; }
            }
            // The rejection joins the lost elements and the fatal messages with the clause
            // separator. With no lost elements it shows the noElements text, and the fatal clause
            // is empty when there are none.
            if (!r.Ok)
            {
                var dropped = string.Join(BmkT("Design.Bookmark.Arg.ClauseSeparator"),
                    BookmarkParameterResolver.SvgDescribe(r.Read)
                        .Lost.Select(d =>
                            BmkF("Design.Bookmark.Import.Adopt.Item",
                                d.Element, BookmarkArgumentText(d.Why))));
                var fatal = string.Join(BmkT("Design.Bookmark.Arg.ClauseSeparator"),
                    r.Read.Fatal.Select(f =>
                        BookmarkArgumentText(f.Message)));
                Lose(() => BmkF(
                    "Design.Bookmark.Import.Reject.noContent",
                    dropped.Length > 0 ? dropped : BmkT("Design.Bookmark.Import.Reject.noElements"),
                    fatal.Length > 0 ? BmkF("Design.Bookmark.Import.Reject.fatal",
                        fatal) : ""));
                return;
            }
            var edges = BookmarkSvgEdges(r);
            // The limit is 60000 edges, so for example 60001 edges are rejected with both numbers
            // shown as "60,001" and "60,000".
            if (edges > 60000)
            { Lose(() => BookmarkEdgeRejection(edges)); return; }
            CookieCutterSvgAdoption? adopt = null;
            // The adoption question is asked only when the read lost some content.
            if (r.Read.Loss.Count > 0)
            {
                D("adopt");
                await YieldAsync("adopt");
                if (!Current()) { Abandon(); return; }
                _bmkAdopt = (serial, name, _bmkConfirmSerial + 1);
                RefreshBookmarkImportState();
                // The key is computed before the prompt with role "inner" and version 1. After the
                // user accepts, the rebuilt adoption must match that key and role, or the import
                // ends through Wait.
                var priorKey = BookmarkParameterResolver.SvgAdoptKey(id, r.Read, "inner", 1);
                var keep = await AskBookmarkSvgAdoptAsync(name, r);
                if (!Current()) { Abandon(); return; }
                _bmkAdopt = null;
                if (!keep)
                { Wait(); return; }
                adopt = BookmarkParameterResolver.SvgAdoption(
                    id, r.Read, DateTimeOffset.UtcNow);
                if (adopt.Key != priorKey || adopt.Role != "inner")
                { Wait(); return; }
            }
            D("commit");
            await YieldAsync("commit");
            if (!Current()) { Abandon(); return; }
            // Commit receives Current and Abandon so it can keep checking ownership across its own
            // awaits.
            await CommitBookmarkSvgImportAsync(name, text, id, r, adopt, Current, Abandon);
        }
        catch (Exception ex) when (ex is InvalidOperationException or
            System.IO.InvalidDataException or ArgumentException or System.IO.IOException)
        { if (serial == _bmkImportSerial && edit == _bmkEdit)
          { _bmkImport = null; _bmkAdopt = null; vm.SetFailureStatus(ex, false); RefreshBookmarkImportState(); } }

        // True while this run still owns the import: no newer import, the same edit session and
        // the same owner (panel, project, draft generation).
        bool Current() => serial == _bmkImportSerial && ReferenceEquals(edit, _bmkEdit) && BookmarkOwnerNow() == token;

        // A superseded run releases its claim; a newer import keeps its own state.
        void Abandon()
        {
            // Only the newest run clears the shared state, so a superseded run cannot wipe a newer
            // import.
            if (serial != _bmkImportSerial) return;
            _bmkImport = null;
            _bmkAdopt = null;
            RefreshBookmarkImportState();
        }

        void D(string stage)
        {
            // The stage is updated only while _bmkImport still belongs to this serial.
            if (_bmkImport is not { } current || current.Serial != serial) return;
            _bmkImport = (serial, name, "art", stage);
            RefreshBookmarkImportState();
        }

        async Task YieldAsync(string stage) => await Task.Yield();

        void Lose(Func<string> reason)
        {
            _bmkImport = null;
            _bmkAdopt = null;
            // The reason delegate is called each time the note text is built, not when the note is
            // stored.
            _bmkImportNote = (PpNoticeKind.Danger, () => BmkF("Design.Bookmark.Import.Rejected", name, reason()), "art");
            RefreshBookmarkImportState();
        }

        // The user declined the unit or adoption question: the import ends with an info note.
        void Wait()
        {
            // Only the newest run may cancel, so declining a stale prompt leaves a newer import
            // alone.
            if (serial == _bmkImportSerial) CancelBookmarkImport();
        }
    }

    /// <summary>
    /// Applies op to the route list, moves the selected slot to the affected route and stores a
    /// note built from that route's id.
    /// </summary>
    private async Task StepCableOrganizerRoutesAsync(string op)
    {
        if (_clipEdit == null) return;
        var panel = _clipPanel;
        if (panel == null || CableOrganizerCountPending || _clipConfirming) return;
        try
        {
            var values = CableOrganizerValues();
            var count = CableOrganizerRoutes.Count(values);
            // The slot is clamped to 1..count, and an empty list still yields slot 1.
            var current = Math.Clamp(_clipSlot, 1, Math.Max(1, count));
            int selected;
            Dictionary<string, TemplateParameterValue>? next;
            Func<string> note;
            switch (op)
            {
                case "add":
                case "copy":
                {
                    // "add" and "copy" make the same insert after the current slot and select it;
                    // for example, from slot 2 the new route becomes slot 3.
                    next = CableOrganizerRoutes.Insert(values, current, current, 1, _session.NextCableOrganizerRouteId);
                    selected = current + 1;
                    var id = next != null ? CableOrganizerRoutes.Read(next, selected).Id : "";
                    note = () => CableOrganizerRouteNote(op, id);
                    break;
                }
                case "delete":
                {
                    if (CableOrganizerRoutes.HasOwnSettings(values, current))
                    {
                        if (!await ConfirmCableOrganizerRouteDeleteAsync(values, [current])) return;
                        // The confirmation awaits, so the panel may have changed; the values are
                        // then read again.
                        if (panel != _clipPanel) return;
                        values = CableOrganizerValues();
                    }
                    var id = CableOrganizerRoutes.Read(values, current).Id;
                    next = CableOrganizerRoutes.Remove(values, [current]);
                    // Deleting the last slot selects the one before it, so 3 of 3 gives 2; a
                    // result of 0 is raised to 1 below.
                    selected = Math.Min(current, count - 1);
                    note = () => CableOrganizerRouteNote(op, id);
                    break;
                }
                default:
                {
                    // Any op other than "up" moves the route down one slot.
                    var step = op == "up" ? -1 : 1;
                    next = CableOrganizerRoutes.Move(values, current, step);
                    selected = current + step;
                    // The id is read from the values before the move, at the route's old slot.
                    var id = CableOrganizerRoutes.Read(values, current).Id;
                    note = () => CableOrganizerRouteNote(op, id);
                    break;
                }
            }
            // A null result means the operation could not be applied, and nothing changes.
            if (next == null) return;
            SetCableOrganizerValues(next);
            _clipSlot = Math.Max(1, selected);
            OnPropertyChanged(nameof(CableOrganizerSlot));
            _clipNote = note;
            // The step notification receives the values from before the change.
            CableOrganizerStepChanged("routes", values);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        { panel.SetFailureStatus(ex, false); }
    }

    /// <summary>The edge count and the 60000 limit, both with invariant group separators (EmbossToolSvgTooComplexText form).</summary>
    private static string BookmarkEdgeRejection(int edges)
        => BmkF("Design.Bookmark.Import.Reject.edges",
            edges.ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
            60000.ToString("N0", System.Globalization.CultureInfo.InvariantCulture));
}
