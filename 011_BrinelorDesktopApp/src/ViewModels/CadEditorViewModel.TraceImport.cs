/*
 * Both methods follow one shape but keep separate state for each tool: an import serial, a draft
 * generation and the open edit decide whether an awaited step still belongs to the current import.
 * The emboss tool holds its serial, generation and owner in locals captured by small local
 * functions over the class's import helpers. The hand stamp keeps them on a HandStampSvgImportRun
 * object that also carries the project id. Both check the declared length before reading and the
 * real length after, publish the stages read, decode and commit, and finish through TraceChanges,
 * which builds the three trace fields written in one content change.
 */
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad.PhotoPlaque;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // The trace reference image imports of the emboss tool and the hand stamp (the Stencil
    // RunStencilTraceImportAsync form of CadEditorViewModel.StencilViewControls.cs; the left-out CadEditorViewModel.EmbossToolImportScopes.cs keeps the emboss tool's closures): pick a bitmap, check its size, refuse SVG,
    // decode it off the UI thread, then write "tr" (name, content id; opacity and offset carried
    // over, scale and keep only for the same image) and hold the bytes under the content id.
    // Every await is followed by a currency check, so a superseded import stops quietly.

    internal void ImportEmbossToolTrace() => _ = ImportEmbossToolTraceAsync();

    private async Task ImportEmbossToolTraceAsync()
    {
        // Without an open emboss tool edit and its panel there is nothing to write a trace into,
        // so the call does nothing.
        if (_emtEdit is not { } edit || _emtPanel is not { } vm)
            return;
        // An input the edit is still waiting for is located and shown instead of starting an
        // import.
        if (EmbossToolPendingInput(edit) is { } pending)
        {
            EmbossToolLocate(pending);
            return;
        }
        // Without a file picker the user gets a warning note rather than an exception.
        if (PickTemplateImageFileAsync is null)
        {
            _emtImportNote = (PpNoticeKind.Warning, () => EmtT("Design.EmbossTool.Import.NoPicker"), "trace");
            RefreshEmbossToolPanel();
            return;
        }
        (long Length, string Name, Func<Task<byte[]?>> Read)? picked;
        // Picker failures of these four kinds become the panel's failure status and end the
        // import.
        try { picked = await PickTemplateImageFileAsync()!; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        {
            vm.SetFailureStatus(e, false);
            return;
        }
        // A cancelled pick gives null; an edit or panel replaced while the picker was open also
        // ends the import without a note.
        if (picked is not { } file || edit != _emtEdit || vm != _emtPanel)
            return;
        // The declared file length is checked before any bytes are read, so an oversized file is
        // refused without being loaded.
        if (EmbossToolEarlyReject(file.Length, EmbossToolTraceBudget, "traceBudget") is { } early)
        {
            _emtImportNote = (PpNoticeKind.Danger, () => EmtF("Design.EmbossTool.Import.Rejected", file.Name, early()), "trace");
            RefreshEmbossToolPanel();
            return;
        }

        // The new serial, the draft generation and the project owner are captured here for the
        // currency check after each await.
        long serial = ++_emtImportSerial;
        var generation = _emtDraftGeneration;
        var owner = CadProjectOwner;
        var name = file.Name;
        // The import state now shows this file at stage "read", and any earlier adopt offer and
        // notes are cleared.
        _emtImport = (serial, name, "trace", "read");
        _emtAdopt = null;
        _emtImportNote = null;
        _emtWaitNote = null;
        RefreshEmbossToolImportState();

        // The SVG import's helpers (ImportEmbossToolSvgAsync, 555), with the "trace" group.
        bool Current() => IsEmbossToolImportCurrent(edit, vm, owner, serial, generation);
        void Stale() => MarkEmbossToolImportStale(edit, serial, name, "trace");
        void Stage(string stage) => SetEmbossToolImportStage(serial, name, "trace", stage);
        void Reject(Func<string> note) => RejectEmbossToolImport(serial, note);
        Task Step(string stage) => EmbossToolImportStepAsync(serial, stage);

        try
        {
            await Step("read");
            // A null read is treated as empty bytes, and the byte budget is checked again on the
            // bytes actually read.
            var bytes = await file.Read() ?? [];
            if (!Current())
            {
                Stale();
                return;
            }
            if (EmbossToolEarlyReject(bytes.Length, EmbossToolTraceBudget, "traceBudget") is { } reject)
            {
                Reject(reject);
                return;
            }
            // SVG is recognised from the bytes themselves, not from the file name.
            if (StencilLooksLikeSvg(bytes))
            {
                Reject(() => EmtT("Design.EmbossTool.Import.Reject.svgAsTrace"));
                return;
            }

            Stage("decode");
            await Step("decode");
            // Decoding runs on the thread pool; editor state is touched only after the await and
            // the currency check that follows it.
            var decoded = await Task.Run(() => PhotoPlaqueImageDecoder.Decode(bytes, name));
            if (!Current())
            {
                Stale();
                return;
            }
            if (decoded.Image is not { } picture)
            {
                // The reason shown is the decoder's message, else its reject code, else empty
                // text.
                var why = decoded.Message ?? decoded.Reject ?? "";
                Reject(() => EmtF("Design.EmbossTool.Import.Reject.decode", why));
                return;
            }

            Stage("commit");
            await Step("commit");
            if (!Current())
            {
                Stale();
                return;
            }
            // The content id is derived from the bytes, so importing the same image again gives
            // the same id and counts as the same image.
            var id = CookieCutterTraceReference.ContentId(bytes);
            var values = EmbossToolValues();
            var previous = EmbossToolParameterResolver.Trace(values);
            var same = previous?.Resource == id;
            // The image is held before the content write, so the new "tr" never names a missing image.
            AddEmbossToolTraceImage(id, bytes);
            // The cached 2D trace is dropped and the committed serial recorded before the content
            // write.
            _emt2dTrace = null;
            _emtImportCommittedSerial = serial;
            _emtImport = null;
            var (width, height) = (picture.OrientedWidth, picture.OrientedHeight);
            _emtImportNote = (PpNoticeKind.Info, () => EmtF("Design.EmbossTool.Import.TraceDone", name, width, height), "trace");
            // tr.keep stays true only when the image is the same and keep was already set; a
            // different image always resets it to false.
            WriteEmbossToolContent(TraceChanges(id, name, previous,
                same && EmbossToolParameterResolver.Flag(values, "tr.keep", false)), "import");
            RefreshEmbossToolImportState();
        }
        catch (Exception x) when (x is InvalidOperationException or InvalidDataException or ArgumentException or IOException)
        {
            // Only the latest import on the same edit clears the import state and reports the
            // failure; an exception from a superseded import is swallowed.
            if (serial == _emtImportSerial && ReferenceEquals(edit, _emtEdit))
            {
                _emtImport = null;
                _emtAdopt = null;
                vm.SetFailureStatus(x, false);
                RefreshEmbossToolImportState();
            }
        }
    }

    internal void ImportHandStampTrace() => _ = ImportHandStampTraceAsync();

    private async Task ImportHandStampTraceAsync()
    {
        // The same guards as in the emboss tool form, checked against the hand stamp edit and
        // panel.
        if (_hstEdit is not { } edit || _hstPanel is not { } vm)
            return;
        if (HandStampPendingInput(edit) is { } pending)
        {
            HandStampLocate(pending);
            return;
        }
        if (PickTemplateImageFileAsync is null)
        {
            _hstImportNote = (PpNoticeKind.Warning, () => CadTexts["Design.HandStamp.Import.NoPicker"], "trace");
            RefreshHandStampPanel();
            return;
        }
        (long Length, string Name, Func<Task<byte[]?>> Read)? picked;
        try { picked = await PickTemplateImageFileAsync()!; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        {
            vm.SetFailureStatus(e, false);
            return;
        }
        if (picked is not { } file || edit != _hstEdit || vm != _hstPanel)
            return;
        if (HandStampEarlyReject(file.Length, HandStampTraceBudget, "traceBudget") is { } early)
        {
            _hstImportNote = (PpNoticeKind.Danger, () => CadTexts.Format("Design.HandStamp.Import.Rejected", file.Name, early()), "trace");
            RefreshHandStampPanel();
            return;
        }

        // The run carries the edit, owner, panel, file name and role; the serial, draft generation
        // and project id set next are stored on it for the later checks.
        var run = new HandStampSvgImportRun { Edit = edit, Owner = this, Vm = vm, Name = file.Name, Role = "trace" };
        run.Serial = ++_hstImportSerial;
        run.Generation = _hstDraftGeneration;
        run.Project = _session.Document.ProjectId;
        // As in the emboss tool form, the state shows stage "read", and earlier adopt offers and
        // notes are cleared.
        _hstImport = (run.Serial, run.Name, run.Role, "read");
        _hstAdopt = null;
        _hstImportNote = null;
        _hstWaitNote = null;
        RefreshHandStampImportState();
        try
        {
            await run.PauseAsync("read");
            var bytes = await file.Read() ?? [];
            if (!run.IsCurrent())
            {
                run.Abandon();
                return;
            }
            if (HandStampEarlyReject(bytes.Length, HandStampTraceBudget, "traceBudget") is { } reject)
            {
                run.Reject(reject);
                return;
            }
            if (StencilLooksLikeSvg(bytes))
            {
                run.Reject(() => CadTexts["Design.HandStamp.Import.Reject.svgAsTrace"]);
                return;
            }

            run.SetStage("decode");
            await run.PauseAsync("decode");
            // The decode lambda reads the name from the run, and the decoding itself runs on the
            // thread pool.
            var decoded = await Task.Run(() => PhotoPlaqueImageDecoder.Decode(bytes, run.Name));
            if (!run.IsCurrent())
            {
                run.Abandon();
                return;
            }
            if (decoded.Image is not { } picture)
            {
                var why = decoded.Message ?? decoded.Reject ?? "";
                run.Reject(() => CadTexts.Format("Design.HandStamp.Import.Reject.decode", why));
                return;
            }

            run.SetStage("commit");
            await run.PauseAsync("commit");
            if (!run.IsCurrent())
            {
                run.Abandon();
                return;
            }
            var id = CookieCutterTraceReference.ContentId(bytes);
            var values = HandStampValues();
            var previous = HandStampParameterResolver.Trace(values);
            var same = previous?.Resource == id;
            // The bytes are held under the content id before the content write, so the written
            // "tr" names an image that is already stored.
            AddHandStampTraceImage(id, bytes);
            _hs2dTrace = null;
            _hstImportCommittedSerial = run.Serial;
            _hstImport = null;
            // The name and size are copied into locals, so the note's deferred text captures them
            // rather than the run.
            var (name, width, height) = (run.Name, picture.OrientedWidth, picture.OrientedHeight);
            _hstImportNote = (PpNoticeKind.Info, () => CadTexts.Format("Design.HandStamp.Import.TraceDone", name, width, height), "trace");
            // As in the emboss tool form, keep survives only for the same image that already had
            // tr.keep set.
            WriteHandStampContent(TraceChanges(id, name, previous,
                same && HandStampParameterResolver.Flag(values, "tr.keep", false)), "import");
            RefreshHandStampImportState();
        }
        catch (Exception x) when (x is InvalidOperationException or InvalidDataException or ArgumentException or IOException)
        {
            // The failure is reported only while this run's serial is still _hstImportSerial and
            // the same edit is open.
            if (run.Serial == _hstImportSerial && ReferenceEquals(edit, _hstEdit))
            {
                _hstImport = null;
                _hstAdopt = null;
                vm.SetFailureStatus(x, false);
                RefreshHandStampImportState();
            }
        }
    }

    /// <summary>Trace images are held up to 8,000,000 bytes (AddHandStampTraceImage's limit).</summary>
    private const long HandStampTraceBudget = 8_000_000;

    /// <summary>
    /// The trace fields an import writes: the new reference keeps the old opacity and offset
    /// (defaults 0.35 and 0,0) and its scale only for the same image; the trace is switched on.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> TraceChanges(string id, string name,
        CookieCutterTraceReference? previous, bool keep)
        => new(StringComparer.Ordinal)
        {
            ["tr"] = new TemplateTextValue(CookieCutterTraceReference.Create(id, name,
                previous?.Opacity ?? 0.35, previous?.X ?? 0, previous?.Y ?? 0,
                previous?.Resource == id ? previous.Scale : null).Json),
            ["tr.use"] = new TemplateBooleanValue(true),
            ["tr.keep"] = new TemplateBooleanValue(keep),
        };
}
