/*
 * Imports a bitmap as the bookmark's trace reference image. A serial number and an owner token
 * mark each import, and each await is followed by a check that the import is still current. A
 * superseded import then abandons its work instead of overwriting state. _bmkImport carries the
 * file name and the current stage ("read", "decode", "commit"), and RefreshBookmarkImportState
 * publishes it. On success the image bytes are stored under their content id before the "tr"
 * values that refer to them are written.
 */
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad.PhotoPlaque;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // The bookmark's trace reference image import (the emboss tool / hand stamp form of
    // TraceImport.cs over the bookmark's own import state of BookmarkSvgImport/BookmarkSvgAdopt.cs): pick a bitmap, check its
    // size, refuse SVG, decode it off the UI thread, then write "tr" and hold the bytes under the
    // content id. Every await is followed by the CadEditorViewModel.BookmarkSvgAdopt.cs currency check.

    /// <summary>Trace images are held up to 8,000,000 bytes (AddBookmarkTraceImage's limit).</summary>
    private const long BookmarkTraceBudget = 8_000_000;

    private async Task ImportBookmarkTraceAsync()
    {
        if (_bmkEdit is not { } edit || _bmkPanel is not { } vm)
            return;
        // Unfinished input takes priority: the panel is moved to it and no file is picked.
        if (BookmarkPendingInput(edit) is { } pending)
        {
            BookmarkLocate(pending);
            return;
        }
        if (PickTemplateImageFileAsync is null)
        {
            _bmkImportNote = (PpNoticeKind.Warning, () => BmkT("Design.Bookmark.Import.NoPicker"), "trace");
            RefreshBookmarkPanel();
            return;
        }
        (long Length, string Name, Func<Task<byte[]?>> Read)? picked;
        try { picked = await PickTemplateImageFileAsync()!; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        {
            vm.SetFailureStatus(e, false);
            return;
        }
        // A picked file is dropped without a message when the edit session or panel changed while
        // the picker was open.
        if (picked is not { } file || edit != _bmkEdit || vm != _bmkPanel)
            return;
        // The size the picker reports is checked first, so an oversize file is refused before its
        // bytes are read.
        if (BookmarkEarlyReject(file.Length, BookmarkTraceBudget, "traceBudget") is { } early)
        {
            _bmkImportNote = (PpNoticeKind.Danger, () => BmkF("Design.Bookmark.Import.Rejected", file.Name, early()), "trace");
            RefreshBookmarkPanel();
            return;
        }

        // A still-running import is dropped, and incrementing the serial makes any of its later
        // steps fail Current().
        if (IsBookmarkImportPending)
            DropBookmarkImportRequest();
        var serial = ++_bmkImportSerial;
        var token = BookmarkOwnerNow();
        var name = file.Name;
        _bmkImport = (serial, name, "trace", "read");
        _bmkAdopt = null;
        _bmkImportNote = null;
        _bmkWaitNote = null;
        RefreshBookmarkImportState();
        try
        {
            // Yielding lets the "read" state reach the UI before the read starts.
            await Task.Yield();
            var bytes = await file.Read() ?? [];
            if (!Current())
            {
                Abandon();
                return;
            }
            // The size is checked again on the real bytes, because the reported length may differ;
            // a null read counts as zero bytes.
            if (BookmarkEarlyReject(bytes.Length, BookmarkTraceBudget, "traceBudget") is { } reject)
            {
                Lose(reject);
                return;
            }
            if (StencilLooksLikeSvg(bytes))
            {
                Lose(() => BmkT("Design.Bookmark.Import.Reject.svgAsTrace"));
                return;
            }

            Stage("decode");
            await Task.Yield();
            // Decoding runs on the thread pool; its result is only used after Current() confirms
            // the import was not superseded meanwhile.
            var decoded = await Task.Run(() => PhotoPlaqueImageDecoder.Decode(bytes, name));
            if (!Current())
            {
                Abandon();
                return;
            }
            if (decoded.Image is not { } picture)
            {
                var why = decoded.Message ?? decoded.Reject ?? "";
                Lose(() => BmkF("Design.Bookmark.Import.Reject.decode", why));
                return;
            }

            Stage("commit");
            await Task.Yield();
            if (!Current())
            {
                Abandon();
                return;
            }
            var id = CookieCutterTraceReference.ContentId(bytes);
            var values = BookmarkValues();
            var previous = BookmarkParameterResolver.Trace(values);
            // The keep flag is carried only when the new image has the same content id as the
            // existing trace; a different image never inherits it.
            var same = previous?.Resource == id;
            // The image is held before the content write, so the new "tr" never names a missing image.
            AddBookmarkTraceImage(id, bytes);
            _bmk2dTrace = null;
            _bmkImportCommittedSerial = serial;
            _bmkImport = null;
            var (width, height) = (picture.OrientedWidth, picture.OrientedHeight);
            _bmkImportNote = (PpNoticeKind.Info, () => BmkF("Design.Bookmark.Import.TraceDone", name, width, height), "trace");
            WriteBookmarkContent(TraceChanges(id, name, previous,
                same && BookmarkParameterResolver.Flag(values, "tr.keep", false)), "import");
            RefreshBookmarkImportState();
        }
        catch (Exception x) when (x is InvalidOperationException or InvalidDataException or ArgumentException or IOException)
        {
            // A failure only touches shared state when this import is still the latest serial for
            // the same edit.
            if (serial == _bmkImportSerial && edit == _bmkEdit)
            {
                _bmkImport = null;
                _bmkAdopt = null;
                vm.SetFailureStatus(x, false);
                RefreshBookmarkImportState();
            }
        }

        // Current requires all three: the latest serial, the same edit object, and an unchanged
        // owner token.
        bool Current() => serial == _bmkImportSerial && ReferenceEquals(edit, _bmkEdit) && BookmarkOwnerNow() == token;

        void Abandon()
        {
            // When a newer import has started, the shared import state belongs to it and is left
            // alone.
            if (serial != _bmkImportSerial) return;
            _bmkImport = null;
            _bmkAdopt = null;
            RefreshBookmarkImportState();
        }

        void Stage(string stage)
        {
            // Stage updates are ignored once this import's entry has been replaced or cleared.
            if (_bmkImport is not { } current || current.Serial != serial) return;
            _bmkImport = (serial, name, "trace", stage);
            RefreshBookmarkImportState();
        }

        void Lose(Func<string> reason)
        {
            // Lose checks no serial, because every call follows a passing Current() check with no
            // await in between.
            _bmkImport = null;
            _bmkAdopt = null;
            _bmkImportNote = (PpNoticeKind.Danger, () => BmkF("Design.Bookmark.Import.Rejected", name, reason()), "trace");
            RefreshBookmarkImportState();
        }
    }
}
