/*
 * Imports one trace image for the open cookie cutter edit. It picks a file and checks both the
 * declared size and the size actually read against CookieCutterTraceBudget. It then refuses SVG
 * content, decodes on the thread pool, stores the bytes and writes the trace content. The captured
 * serial, draft generation and project id are compared by Current after each await, so an import
 * that was overtaken, or whose edit or project changed, gives up. Stage, Stop and Reject keep
 * _ccsImport and the notes in step with the panel through RefreshCookieCutterImportState.
 */
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad.PhotoPlaque;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // The cookie cutter's trace reference image import (the emboss tool / hand stamp form of
    // TraceImport.cs over the cookie cutter's own import state of CookieCutterResources/CookieCutterSvgImport.cs): pick a bitmap, check
    // its size, refuse SVG, decode it off the UI thread, then write "tr" and hold the bytes under
    // the content id. Every await is followed by the CadEditorViewModel.CookieCutterSvgImport.cs currency check.

    /// <summary>Trace images are held up to 8,000,000 bytes (AddCookieCutterTraceImage's limit).</summary>
    private const long CookieCutterTraceBudget = 8_000_000;

    private async Task ImportCookieCutterTraceAsync()
    {
        if (_ccsEdit is not { } edit || _ccsPanel is not { } vm)
            return;
        // An input still pending in the edit is located with CookieCutterLocate instead, and no
        // file is picked.
        if (CookieCutterPendingInput(edit) is { } pending)
        {
            CookieCutterLocate(pending);
            return;
        }
        if (PickTemplateImageFileAsync is null)
        {
            _ccsImportNote = (PpNoticeKind.Warning, () => CadTexts["Design.CookieCutter.Import.NoPicker"], "trace");
            RefreshCookieCutterPanel();
            return;
        }
        (long Length, string Name, Func<Task<byte[]?>> Read)? picked;
        // Only the four listed exception kinds become a failure status; any other exception
        // propagates out of the method.
        try { picked = await PickTemplateImageFileAsync()!; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        {
            vm.SetFailureStatus(e, false);
            return;
        }
        // A null pick ends the import, and so does a session or panel that changed while the
        // picker was open; neither leaves a note.
        if (picked is not { } file || edit != _ccsEdit || !ReferenceEquals(vm, _ccsPanel))
            return;
        // The declared length is tested first, so an oversized file is refused before any bytes
        // are read.
        if (CookieCutterEarlyReject(file.Length, CookieCutterTraceBudget, "traceBudget") is { } early)
        {
            _ccsImportNote = (PpNoticeKind.Danger, () => CadTexts.Format("Design.CookieCutter.Import.Rejected", file.Name, early()), "trace");
            RefreshCookieCutterPanel();
            return;
        }

        if (IsCookieCutterImportPending)
            DropCookieCutterImportRequest();
        // Incrementing the serial makes any older import still in flight fail Current and leave
        // the shared state alone.
        long serial = ++_ccsImportSerial;
        long generation = _ccsDraftGeneration;
        var project = _session.Document.ProjectId;
        var name = file.Name;
        _ccsImport = (serial, name, "trace", "read");
        _ccsAdopt = null;
        _ccsImportNote = null;
        _ccsWaitNote = null;
        RefreshCookieCutterImportState();
        try
        {
            await Phase("read");
            // A null read becomes an empty array, and the size is checked again on the bytes
            // actually read.
            var bytes = await file.Read() ?? [];
            if (!Current())
            {
                Stop();
                return;
            }
            if (CookieCutterEarlyReject(bytes.Length, CookieCutterTraceBudget, "traceBudget") is { } reject)
            {
                Reject(reject);
                return;
            }
            if (StencilLooksLikeSvg(bytes))
            {
                Reject(() => CadTexts["Design.CookieCutter.Import.Reject.svgAsTrace"]);
                return;
            }

            Stage("decode");
            await Phase("decode");
            var decoded = await Task.Run(() => PhotoPlaqueImageDecoder.Decode(bytes, name));
            if (!Current())
            {
                Stop();
                return;
            }
            if (decoded.Image is not { } picture)
            {
                // The reason is the decoder's message, else its reject text, else an empty string.
                var why = decoded.Message ?? decoded.Reject ?? "";
                Reject(() => CadTexts.Format("Design.CookieCutter.Import.Reject.decode", why));
                return;
            }

            Stage("commit");
            await Phase("commit");
            if (!Current())
            {
                Stop();
                return;
            }
            var id = CookieCutterTraceReference.ContentId(bytes);
            var values = CookieCutterValues();
            var previous = CookieCutterParameterResolver.Trace(values);
            // This is false when no trace was set before, because a null Resource never equals the
            // id.
            var same = previous?.Resource == id;
            // The image is held before the content write, so the new "tr" never names a missing image.
            AddCookieCutterTraceImage(id, bytes);
            _cc2dTrace = null;
            _ccsImportCommittedSerial = serial;
            _ccsImport = null;
            var (width, height) = (picture.OrientedWidth, picture.OrientedHeight);
            _ccsImportNote = (PpNoticeKind.Info, () => CadTexts.Format("Design.CookieCutter.Import.TraceDone", name, width, height), "trace");
            // The keep flag is passed only when the same image is imported again and tr.keep is
            // set; tr.keep defaults to false.
            WriteCookieCutterContent(TraceChanges(id, name, previous,
                same && CookieCutterParameterResolver.Flag(values, "tr.keep", false)), "import");
            RefreshCookieCutterImportState();
        }
        catch (Exception x) when (x is InvalidOperationException or InvalidDataException or ArgumentException or IOException)
        {
            // Only an import that is still current clears the state and shows the failure; an
            // overtaken one fails quietly.
            if (serial == _ccsImportSerial && edit == _ccsEdit)
            {
                _ccsImport = null;
                _ccsAdopt = null;
                vm.SetFailureStatus(x, false);
                RefreshCookieCutterImportState();
            }
        }

        bool Current() => serial == _ccsImportSerial && ReferenceEquals(edit, _ccsEdit)
            && generation == _ccsDraftGeneration && project == _session.Document.ProjectId;

        // Clears the state only if no newer import has started; unlike Current, it does not look
        // at the edit, generation or project.
        void Stop()
        {
            if (serial != _ccsImportSerial) return;
            _ccsImport = null;
            _ccsAdopt = null;
            RefreshCookieCutterImportState();
        }

        void Stage(string phase)
        {
            // Advances the phase only while _ccsImport still holds this import, so a newer
            // import's phase is never overwritten.
            if (_ccsImport is not { } current || current.Serial != serial) return;
            _ccsImport = (serial, name, "trace", phase);
            RefreshCookieCutterImportState();
        }

        // When CookieCutterImportGateForTests is set, each phase waits on the task it returns for
        // that phase name; otherwise it goes on at once, back on the captured context.
        async Task Phase(string phase)
            => await (CookieCutterImportGateForTests?.Invoke(phase) ?? Task.CompletedTask).ConfigureAwait(true);

        // Reached only right after Current passed, so it clears the state without its own serial
        // test.
        void Reject(Func<string> reason)
        {
            _ccsImport = null;
            _ccsAdopt = null;
            _ccsImportNote = (PpNoticeKind.Danger, () => CadTexts.Format("Design.CookieCutter.Import.Rejected", name, reason()), "trace");
            RefreshCookieCutterImportState();
        }
    }
}
