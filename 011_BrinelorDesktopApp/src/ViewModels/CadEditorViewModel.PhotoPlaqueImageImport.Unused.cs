// Moved unchanged from CadEditorViewModel.PhotoPlaqueImageImport.cs: RunPhotoPlaqueImportAsync in the form written against another image-import API (TemplateSettingsViewModel.RunAsync/CheckCanceled, PhotoPlaqueImageInspector.Probe/ConvertHint, PhotoPlaqueImageRef.Format/Transfer, Thumbs, PhotoPlaquePreEvaluationReject: no part has them); CadEditorViewModel.PhotoPlaqueImageImport.cs now runs the import over 023 PhotoPlaqueImageDecoder.Decode and the 019 inspection
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PhotoPlaque;
using TorviNia.HostContracts;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Cad;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Imports one image into the photo plaque edit session: it reads the bytes, probes the format,
    /// asks before a lossy adoption, checks for a rejection before evaluation, and otherwise
    /// commits; each branch that stops early leaves a notice in _plqImportNote.
    /// </summary>
    private async Task RunPhotoPlaqueImportAsync(TemplateEditSession<CadPartSetTemplateInstance> edit,
        TemplateSettingsViewModel vm, string name, Func<Task<byte[]>> read)
    {
        // Re-checked after each await, because the session or panel may have been replaced while
        // reading; a stale import then writes nothing.
        bool owned() => edit == _plqEdit && vm == _plqPanel;
        // Each run gets a fresh serial in its name, and every run shares the busy key "PlqImport".
        await vm.RunAsync($"PlqImport{++_plqImportSerial}", async ct =>
        {
            byte[] bytes = await read();
            // Checked right after the read, so a cancellation during the read stops before any
            // state changes.
            vm.CheckCanceled(ct);
            if (!owned())
                return;
            PhotoPlaqueImageRef probe = PhotoPlaqueImageInspector.Probe(bytes, name);
            // Only jpeg, png and webp go on; any other probed format gives a warning note with a
            // conversion hint appended.
            if (probe.Format is not ("jpeg" or "png" or "webp"))
                // 提示中附上文件前 12 字节的十六进制。
                _plqImportNote = (PpNoticeKind.Warning, () =>
                    CadTexts.Format("PhotoPlaque.Import.Unsupported", name,
                        CadTexts["PhotoPlaque.Format." + probe.Format],
                        Convert.ToHexString(bytes.AsSpan(0, Math.Min(bytes.Length, 12))))
                    + PhotoPlaqueImageInspector.ConvertHint(probe.Format, name));
            else
            {
                // The earlier adoption for this hash and lossy set is looked up before asking and
                // is handed on to the commit.
                PhotoPlaqueAdoptDecision? prior = PhotoPlaqueExistingAdoption(probe.Sha, probe.Lossy);
                // A declined adoption ends with an info note; with no lossy items, no question is
                // asked.
                if (probe.Lossy.Count > 0 && !await AskPhotoPlaqueAdoptAsync(name, probe.Lossy, Thumbs(bytes)))
                    _plqImportNote = (PpNoticeKind.Info, () =>
                        CadTexts.Format("PhotoPlaque.Import.Cancelled", name));
                else
                {
                    // The transfer field takes the probe's hash.
                    PhotoPlaqueImageRef image = probe with { Transfer = probe.Sha };
                    string? reject = PhotoPlaquePreEvaluationReject(image);
                    // A non-null reason names a reject text key and gives a danger note.
                    if (reject is not null)
                        _plqImportNote = (PpNoticeKind.Danger, () =>
                            CadTexts.Format("PhotoPlaque.Import.Rejected", name,
                                CadTexts["PhotoPlaque.Reject." + reject]));
                    else
                    {
                        // The commit path returns here and skips the refresh below.
                        await CommitPhotoPlaqueImportAsync(edit, vm, name, bytes, image, prior, owned);
                        return;
                    }
                }
            }
            // Every note branch falls through to this refresh, but only while the session still
            // owns the panel.
            if (owned())
                RefreshPhotoPlaqueImportState();
        }, busyKey: "PlqImport");
    }
}
