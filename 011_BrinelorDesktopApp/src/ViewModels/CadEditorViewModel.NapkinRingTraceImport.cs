/*
 * Imports a bitmap as the napkin ring's trace reference. While it runs, _nkrImport holds the
 * serial, file name, kind "trace" and the current step. The import is cleared on commit or on a
 * handled failure. _nkrImportNote carries the message for the panel, tagged "trace".
 * _nkrImportSerial ties the pieces together: a new import increments it, so any older run fails
 * its next currency check and is abandoned.
 */
using System.IO;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad.PhotoPlaque;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // The napkin ring's trace reference image import (the hand-stamp trace import form of
    // TraceImport.cs over the napkin ring's own import run of CadEditorViewModel.NapkinRingSvgImport.cs): pick a bitmap, check its
    // size, refuse SVG, decode it off the UI thread, then write "tr" and hold the bytes under the
    // content id. Every await is followed by the CadEditorViewModel.NapkinRingSvgImport.cs currency check.

    /// <summary>Trace images are held up to 8,000,000 bytes (AddNapkinRingTraceImage's limit).</summary>
    private const long NapkinRingTraceBudget = 8_000_000;

    /// <summary>
    /// Does nothing when no napkin ring edit or panel is open. When an input is still pending, the
    /// panel is moved to it instead of importing.
    /// </summary>
    private async Task ImportNapkinRingTraceAsync()
    {
        if (_nkrEdit is not { } edit || _nkrPanel is not { } vm)
            return;
        if (NapkinRingPendingInput(edit) is { } pending)
        {
            NapkinRingLocate(pending);
            return;
        }
        // Without a picker the user gets a warning note instead of an error status.
        if (PickTemplateImageFileAsync is null)
        {
            _nkrImportNote = (PpNoticeKind.Warning, () => NkrT("Design.NapkinRing.Import.NoPicker"), "trace");
            RefreshNapkinRingPanel();
            return;
        }
        (long Length, string Name, Func<Task<byte[]?>> Read)? picked;
        // Only these four exception kinds from the picker become a failure status. A null result
        // ends the import without any message.
        try { picked = await PickTemplateImageFileAsync()!; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        {
            vm.SetFailureStatus(e, false);
            return;
        }
        // The edit or the panel may have changed while the picker was open. In that case the
        // picked file is ignored.
        if (picked is not { } file || !ReferenceEquals(edit, _nkrEdit) || !ReferenceEquals(vm, _nkrPanel))
            return;
        // This first budget check uses the length the picker reports, before any bytes are read,
        // against the 8,000,000-byte limit.
        if (NapkinRingEarlyReject(file.Length, NapkinRingTraceBudget, "traceBudget") is { } early)
        {
            _nkrImportNote = (PpNoticeKind.Danger, () => NkrF("Design.NapkinRing.Import.Rejected", file.Name, early()), "trace");
            RefreshNapkinRingPanel();
            return;
        }

        // A pending import is dropped first, then the serial increments, so the old run fails its
        // next currency check.
        if (IsNapkinRingImportPending)
            DropNapkinRingImportRequest();
        long serial = ++_nkrImportSerial;
        var owner = NapkinRingOwnerNow();
        var name = file.Name;
        _nkrImport = (serial, name, "trace", "read");
        _nkrAdopt = null;
        _nkrImportNote = null;
        _nkrWaitNote = null;
        RefreshNapkinRingImportState();
        try
        {
            await YieldNapkinRingImportAsync("read");
            // A null read is treated as empty bytes. The budget check below uses the real byte
            // count, since it may differ from the reported length.
            var bytes = await file.Read() ?? [];
            if (!NapkinRingImportIsCurrent(serial, edit, owner))
            {
                AbandonNapkinRingImport(serial);
                return;
            }
            if (NapkinRingEarlyReject(bytes.Length, NapkinRingTraceBudget, "traceBudget") is { } reject)
            {
                RejectNapkinRingImport(serial, reject);
                return;
            }
            if (StencilLooksLikeSvg(bytes))
            {
                RejectNapkinRingImport(serial, () => NkrT("Design.NapkinRing.Import.Reject.svgAsTrace"));
                return;
            }

            SetNapkinRingImportStep(serial, name, "decode");
            await YieldNapkinRingImportAsync("decode");
            // Decoding runs on the thread pool. When no image results, the reason is Message, else
            // Reject, else an empty string.
            var decoded = await Task.Run(() => PhotoPlaqueImageDecoder.Decode(bytes, name));
            if (!NapkinRingImportIsCurrent(serial, edit, owner))
            {
                AbandonNapkinRingImport(serial);
                return;
            }
            if (decoded.Image is not { } picture)
            {
                var why = decoded.Message ?? decoded.Reject ?? "";
                RejectNapkinRingImport(serial, () => NkrF("Design.NapkinRing.Import.Reject.decode", why));
                return;
            }

            SetNapkinRingImportStep(serial, name, "commit");
            await YieldNapkinRingImportAsync("commit");
            if (!NapkinRingImportIsCurrent(serial, edit, owner))
            {
                AbandonNapkinRingImport(serial);
                return;
            }
            var id = CookieCutterTraceReference.ContentId(bytes);
            var values = NapkinRingValues();
            var previous = NapkinRingParameterResolver.Trace(values);
            // same is true only when the current trace already names this id. Only then is the
            // stored tr.keep flag (default false) carried into TraceChanges.
            var same = previous?.Resource == id;
            // The image is held before the content write, so the new "tr" never names a missing image.
            AddNapkinRingTraceImage(id, bytes);
            // The cached 2D trace is cleared and the committed serial is recorded before the
            // content write.
            _nkr2dTrace = null;
            _nkrImportCommittedSerial = serial;
            _nkrImport = null;
            var (width, height) = (picture.OrientedWidth, picture.OrientedHeight);
            _nkrImportNote = (PpNoticeKind.Info, () => NkrF("Design.NapkinRing.Import.TraceDone", name, width, height), "trace");
            WriteNapkinRingContent(TraceChanges(id, name, previous,
                same && NapkinRingParameterResolver.Flag(values, "tr.keep", false)), "import");
            RefreshNapkinRingImportState();
        }
        catch (Exception x) when (x is InvalidOperationException or InvalidDataException or ArgumentException or IOException)
        {
            // A failure changes state only if it belongs to the newest import on the same edit. A
            // failure from an older run is ignored.
            if (serial == _nkrImportSerial && ReferenceEquals(edit, _nkrEdit))
            {
                _nkrImport = null;
                _nkrAdopt = null;
                vm.SetFailureStatus(x, false);
                RefreshNapkinRingImportState();
            }
        }
    }
}
