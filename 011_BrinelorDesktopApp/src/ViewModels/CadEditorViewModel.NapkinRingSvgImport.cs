/*
 * Imports an SVG file into the napkin-ring template in stages: read, digest, parse, an optional
 * unit prompt, an optional adoption prompt, then commit. Each run takes a new serial and captures
 * the edit session and owner token. After every await it checks that all three still match and
 * otherwise drops out quietly, so only the newest run writes the shared _nkrImport, _nkrAdopt and
 * note fields. Rejections leave a danger notice whose text is built later, while cancellations and
 * caught failures clear the state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private async Task ImportNapkinRingSvgAsync(TemplateSettingsViewModel vm, TemplateEditSession<CadPartSetTemplateInstance> edit, string name, Func<Task<byte[]>> read)
    {
        // A new import replaces any pending one rather than queueing behind it.
        if (IsNapkinRingImportPending)
        {
            DropNapkinRingImportRequest();
        }

        // Bumping the serial first makes every older run fail its currency check at its next
        // await.
        long serial = ++_nkrImportSerial;
        var owner = NapkinRingOwnerNow();
        // The tuple holds serial, file name, group and stage; the "art" group is carried by later
        // step updates and used by rejection notices.
        _nkrImport = (serial, name, "art", "read");
        _nkrAdopt = null;
        _nkrImportNote = null;
        _nkrWaitNote = null;
        RefreshNapkinRingImportState();

        try
        {
            // The test gate may hold the run here, so the currency checks after it are reachable
            // in tests.
            await YieldNapkinRingImportAsync("read");
            byte[] bytes = await read();
            // The await on read() can outlast a newer import or a change of owner; a stale run
            // only clears state if it still holds the serial.
            if (!NapkinRingImportIsCurrent(serial, edit, owner))
            {
                AbandonNapkinRingImport(serial);
                return;
            }

            // Reject over-budget files using the byte count that was actually read.
            Func<string>? early = NapkinRingEarlyReject(bytes.Length, 2000000L, "svgBudget");
            // For example, a 2,500,000-byte file exceeds the 2,000,000 budget and is rejected
            // before any decoding.
            if (early != null)
            {
                RejectNapkinRingImport(serial, early);
                return;
            }

            SetNapkinRingImportStep(serial, name, "digest");
            await YieldNapkinRingImportAsync("digest");
            // Decoding runs on the thread pool; a null result means the bytes are not readable
            // text.
            string? source = await Task.Run(() => DecodeNapkinRingSvg(bytes));
            if (!NapkinRingImportIsCurrent(serial, edit, owner))
            {
                AbandonNapkinRingImport(serial);
                return;
            }
            if (source == null)
            {
                RejectNapkinRingImport(serial, () => NkrT("Design.NapkinRing.Import.Reject.notText"));
                return;
            }

            // The content id is taken from the decoded text and is later tied to the adoption key.
            string contentId = NapkinRingParameterResolver.SvgContentId(source);
            SetNapkinRingImportStep(serial, name, "parse");
            await YieldNapkinRingImportAsync("parse");
            if (!NapkinRingImportIsCurrent(serial, edit, owner))
            {
                AbandonNapkinRingImport(serial);
                return;
            }

            CookieCutterSvgRoleResult result = await Task.Run(() => NapkinRingParameterResolver.SvgForRole(source));
            if (!NapkinRingImportIsCurrent(serial, edit, owner))
            {
                AbandonNapkinRingImport(serial);
                return;
            }

            if (result.NeedsUnit)
            {
                SetNapkinRingImportStep(serial, name, "unit");
                await YieldNapkinRingImportAsync("unit");
                if (!NapkinRingImportIsCurrent(serial, edit, owner))
                {
                    AbandonNapkinRingImport(serial);
                    return;
                }

                // Marks a pending confirmation, tagged with the confirm serial that is one above
                // the current one, while the prompt is open.
                _nkrAdopt = (serial, name, _nkrConfirmSerial + 1L);
                RefreshNapkinRingImportState();
                string? unit = await AskNapkinRingSvgUnitAsync(name);
                if (!NapkinRingImportIsCurrent(serial, edit, owner))
                {
                    AbandonNapkinRingImport(serial);
                    return;
                }

                _nkrAdopt = null;
                // A null answer means the user dismissed the unit prompt, which cancels rather
                // than rejects.
                if (unit == null)
                {
                    CancelNapkinRingImport();
                    return;
                }

                // "fit" sizes the drawing to a side taken from the current parameter values; any
                // other answer is looked up in SvgUnitChoices, and First throws
                // InvalidOperationException when nothing matches, which the catch below reports.
                NapkinRingSvgOptions chosen = unit != "fit"
                    ? new NapkinRingSvgOptions(NapkinRingParameterResolver.SvgUnitChoices.First(choice => choice.Item1 == unit).Item2, null)
                    : new NapkinRingSvgOptions(null, NapkinRingFitSide(NapkinRingValues()));
                // Parsing is redone with the chosen options, and its result replaces the first
                // one.
                result = await Task.Run(() => NapkinRingParameterResolver.SvgForRole(source, chosen));
                if (!NapkinRingImportIsCurrent(serial, edit, owner))
                {
                    AbandonNapkinRingImport(serial);
                    return;
                }
            }

            if (!result.Ok)
            {
                // The rejection lists the dropped elements, or a no-elements text when there are
                // none, plus any fatal parse messages, joined with the localized separator.
                IReadOnlyList<(string, string)> described = NapkinRingParameterResolver.SvgDescribe(result.Read).Item2;
                string dropped = string.Join(
                    NkrT("Design.NapkinRing.Arg.ClauseSeparator"),
                    described.Select(d => NkrF("Design.NapkinRing.Import.Adopt.Item", d.Item1, NapkinRingArgumentText(d.Item2))));
                string fatal = string.Join(
                    NkrT("Design.NapkinRing.Arg.ClauseSeparator"),
                    result.Read.Fatal.Select(f => NapkinRingArgumentText(f.Message)));
                RejectNapkinRingImport(serial, () => NkrF(
                    "Design.NapkinRing.Import.Reject.noContent",
                    dropped.Length > 0 ? dropped : NkrT("Design.NapkinRing.Import.Reject.noElements"),
                    fatal.Length > 0 ? NkrF("Design.NapkinRing.Import.Reject.fatal", fatal) : ""));
                return;
            }

            var edges = NapkinRingSvgEdges(result);
            // For example, 61,234 edges exceed the 60,000 limit and the file is rejected with both
            // counts in the message.
            if (edges > 60000)
            {
                RejectNapkinRingImport(serial, () => NapkinRingEdgeBudgetText(edges));
                return;
            }

            CookieCutterSvgAdoption? adoption = null;
            // Only a lossy read asks the user to accept what will be dropped; a lossless one skips
            // straight to commit.
            if (result.Read.Loss.Count > 0)
            {
                SetNapkinRingImportStep(serial, name, "adopt");
                await YieldNapkinRingImportAsync("adopt");
                if (!NapkinRingImportIsCurrent(serial, edit, owner))
                {
                    AbandonNapkinRingImport(serial);
                    return;
                }

                _nkrAdopt = (serial, name, _nkrConfirmSerial + 1L);
                RefreshNapkinRingImportState();
                // The key is computed before the prompt so the adoption built afterwards can be
                // checked against the same content and read.
                string adoptKey = NapkinRingParameterResolver.SvgAdoptKey(contentId, result.Read, "inner", 1);
                bool adopted = await AskNapkinRingSvgAdoptAsync(name, result);
                if (!NapkinRingImportIsCurrent(serial, edit, owner))
                {
                    AbandonNapkinRingImport(serial);
                    return;
                }

                _nkrAdopt = null;
                if (!adopted)
                {
                    CancelNapkinRingImport();
                    return;
                }

                adoption = NapkinRingParameterResolver.SvgAdoption(contentId, result.Read, DateTimeOffset.UtcNow);
                // An adoption whose key or role differs from the expected one is not committed.
                if (adoption.Key != adoptKey || adoption.Role != "inner")
                {
                    CancelNapkinRingImport();
                    return;
                }
            }

            SetNapkinRingImportStep(serial, name, "commit");
            await YieldNapkinRingImportAsync("commit");
            if (!NapkinRingImportIsCurrent(serial, edit, owner))
            {
                AbandonNapkinRingImport(serial);
                return;
            }

            // Commit gets the currency check and abandon step as callbacks so it can stop if the
            // run goes stale during its own awaits.
            await CommitNapkinRingSvgImportAsync(
                name,
                source,
                contentId,
                result,
                adoption,
                () => NapkinRingImportIsCurrent(serial, edit, owner),
                () => AbandonNapkinRingImport(serial));
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException or IOException)
        {
            // Only these exception types are caught, and only a run that still holds the serial
            // and edit session reports a failure; the owner token is not checked here.
            if (serial == _nkrImportSerial && ReferenceEquals(edit, _nkrEdit))
            {
                _nkrImport = null;
                _nkrAdopt = null;
                vm.SetFailureStatus(exception, false);
                RefreshNapkinRingImportState();
            }
        }
    }

    /// <summary>
    /// True while this run still owns the import: no newer import, the same edit session and the
    /// same owner (panel, project, draft generation) as when it began.
    /// </summary>
    private bool NapkinRingImportIsCurrent(long serial, TemplateEditSession<CadPartSetTemplateInstance> edit, NapkinRingOwnerToken owner)
        => serial == _nkrImportSerial && ReferenceEquals(edit, _nkrEdit) && NapkinRingOwnerNow() == owner;

    /// <summary>A superseded run releases its claim; a newer import keeps its own state.</summary>
    private void AbandonNapkinRingImport(long serial)
    {
        // A superseded run returns without touching state that now belongs to a newer import.
        if (serial != _nkrImportSerial) return;
        _nkrImport = null;
        _nkrAdopt = null;
        RefreshNapkinRingImportState();
    }

    private void SetNapkinRingImportStep(long serial, string name, string stage)
    {
        // The stage changes only while the recorded import carries this serial; the group is kept
        // from the current tuple.
        if (_nkrImport is not { } current || current.Generation != serial) return;
        _nkrImport = (serial, name, current.Group, stage);
        RefreshNapkinRingImportState();
    }

    private void RejectNapkinRingImport(long serial, Func<string> reason)
    {
        if (serial != _nkrImportSerial) return;
        // Name and group are read before the import state is cleared, because the notice needs
        // them.
        var name = _nkrImport?.File ?? "";
        var group = _nkrImport?.Group ?? "art";
        _nkrImport = null;
        _nkrAdopt = null;
        // The reason stays a delegate, so the notice text is built each time it is shown rather
        // than fixed now.
        _nkrImportNote = (Brinelor.Desktop.App.Controls.PpNoticeKind.Danger, () => NkrF("Design.NapkinRing.Import.Rejected", name, reason()), group);
        RefreshNapkinRingImportState();
    }

    /// <summary>
    /// Without a test hook this awaits a completed task; ConfigureAwait(true) keeps the
    /// continuation on the captured context.
    /// </summary>
    private async Task YieldNapkinRingImportAsync(string stage)
        => await (NapkinRingImportGateForTests?.Invoke(stage) ?? Task.CompletedTask).ConfigureAwait(true);

    /// <summary>The edge count and the 60000 limit, both with invariant group separators (EmbossToolSvgTooComplexText form).</summary>
    private static string NapkinRingEdgeBudgetText(int edges)
        => NkrF("Design.NapkinRing.Import.Reject.edges",
            edges.ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
            60000.ToString("N0", System.Globalization.CultureInfo.InvariantCulture));
}
