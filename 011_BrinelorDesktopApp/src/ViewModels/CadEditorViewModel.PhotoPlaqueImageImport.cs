/*
 * Imports a photo-plaque image into the open template edit session and builds the plaque's
 * design-item card. Every import, whether from the file picker, a test or an image already in the
 * project, runs through RunPhotoPlaqueImportAsync. That method reads and decodes the bytes,
 * rejects them or asks about lossy content, and hands accepted images to
 * CommitPhotoPlaqueImportAsync. The commit re-evaluates the plaque and only then writes the
 * parameters. Each run takes a serial from _plqImportSerial and checks after every await that it
 * is still the latest run and that _plqEdit and _plqPanel are unchanged.
 */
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

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Note text that a committed import leaves for the panel. It is a delegate, so the text is
    /// formatted from CadTexts when it is read rather than when the import ends.
    /// </summary>
    private Func<string>? _plqNote;
    /// <summary>
    /// Grows by one for each import run. A run keeps its own value, and a larger value here means a
    /// newer run has taken over.
    /// </summary>
    private long _plqImportSerial;
    /// <summary>
    /// Holds the _plqImportSerial value from the most recent import whose parameters and bytes were
    /// committed.
    /// </summary>
    private long _plqImportCommittedSerial;

    /// <summary>
    /// Entry point for picking a file. It needs both an edit session and an open settings panel,
    /// and it does nothing without them.
    /// </summary>
    public async Task ImportPhotoPlaqueImageAsync()
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _plqEdit;
        if (edit is null || _plqPanel is not { } vm)
            return;
        // When the session reports pending input, the import is replaced by PhotoPlaqueLocate on
        // that locator, and no picker is shown.
        string? locator = PhotoPlaquePendingInput(edit);
        if (locator is not null)
        {
            PhotoPlaqueLocate(locator);
            return;
        }
        // With no picker delegate, the user sees a warning note instead of an error.
        if (PickTemplateImageFileAsync is null)
        {
            _plqImportNote = (PpNoticeKind.Warning, () =>
                CadTexts["PhotoPlaque.Import.NoPicker"]);
            RefreshPhotoPlaquePanel();
            return;
        }
        (long Serial, string Name, Func<Task<byte[]>> Read)? file;
        // Only these four exception types become a panel failure status. Any other exception
        // propagates to the caller.
        try { file = await PickTemplateImageFileAsync(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        {
            vm.SetFailureStatus(ex, false);
            return;
        }
        // A null result means the picker was dismissed. If the session or panel was swapped while
        // the picker was open, the picked file is dropped silently.
        if (file is not { } opened || edit != _plqEdit || vm != _plqPanel)
            return;
        // The size check runs before the read delegate is ever called. Its non-null result is a
        // reject code that is appended to "PhotoPlaque.Reject." to find the message.
        string? early = PhotoPlaqueImageInspector.CheckFileSize(opened.Serial);
        if (early is not null)
        {
            _plqImportNote = (PpNoticeKind.Danger, () =>
                CadTexts.Format("PhotoPlaque.Import.Rejected", opened.Name,
                    CadTexts["PhotoPlaque.Reject." + early]));
            RefreshPhotoPlaquePanel();
            return;
        }
        await RunPhotoPlaqueImportAsync(edit, vm, opened.Name, opened.Read);
    }

    /// <summary>
    /// Test hook that skips the picker and the early size check, but runs the same pipeline as a
    /// real import.
    /// </summary>
    internal Task ImportPhotoPlaqueImageForTestsAsync(byte[] data, string name)
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _plqEdit;
        if (edit is null || _plqPanel is not { } vm)
            return Task.CompletedTask;
        return RunPhotoPlaqueImportAsync(edit, vm, name, () => Task.FromResult(data));
    }

    /// <summary>
    /// Re-imports an image already held by the project. It does nothing when the session, the panel
    /// or the bytes for the id are missing.
    /// </summary>
    private Task UsePhotoPlaqueImageAsync(string id)
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _plqEdit;
        if (edit is null || _plqPanel is not { } vm
            || PhotoPlaqueImageBytes(id) is not { } bytes)
            return Task.CompletedTask;
        // Uses the stored display name when the id is listed, and otherwise falls back to the id
        // itself.
        string name = PhotoPlaqueProjectImages()
            .FirstOrDefault(r => r.Id == id).Name ?? id;
        return RunPhotoPlaqueImportAsync(edit, vm, name, () => Task.FromResult(bytes));
    }

    /// <summary>
    /// Looks for an earlier adoption decision that matches this hash and lossy set, so an accepted
    /// lossy image is not asked about again.
    /// </summary>
    private PhotoPlaqueAdoptDecision? PhotoPlaqueExistingAdoption(
        string sha, IReadOnlyList<string> lossy)
    {
        IEnumerable<IReadOnlyDictionary<string, TemplateParameterValue>> candidates =
            _session.PartSets.Where(x => x.Instance.TemplateId == "decor.photo-plaque")
                .Select(x => x.Instance.Parameters);
        // 设置面板打开时，面板中的当前值也参与匹配。
        if (_plqPanel is not null)
            candidates = candidates.Append(PhotoPlaqueValues());
        // Panel values are appended after the session's part sets, so a matching saved instance is
        // found before the unsaved panel state.
        foreach (IReadOnlyDictionary<string, TemplateParameterValue> candidate in candidates)
        {
            PhotoPlaqueAdoptDecision? prior =
                PhotoPlaqueParameterResolver.AdoptDecision(candidate);
            if (prior is not null && PhotoPlaqueImageInspector.AdoptMatches(prior.Key, sha, lossy, 1))
                return prior;
        }
        return null;
    }

    /// <summary>
    /// Builds the lossy-image confirmation. Each lossy code becomes a line made of its "n" and "ch"
    /// phrases, with an automation id indexed by position.
    /// </summary>
    private async Task<bool> AskPhotoPlaqueAdoptAsync(
        string name, IReadOnlyList<string> lossy, IReadOnlyList<DeskPlateImage> images)
    {
        var items = lossy.Select((code, i) => new DeskPlateLine(
            PhotoPlaqueArgumentText(PhotoPlaqueParameterResolver.Phrase($"lossy.{code}.n")),
            PhotoPlaqueArgumentText(PhotoPlaqueParameterResolver.Phrase($"lossy.{code}.ch")),
            "Design.PhotoPlaque.Adopt.Item." + i)).ToList();
        // An ICC loss adds one more line saying a colour-profile comparison is not available.
        if (lossy.Contains("icc"))
            items.Add(new DeskPlateLine(CadTexts["PhotoPlaque.Adopt.IccCompare"],
                CadTexts["PhotoPlaque.Adopt.IccUnavailable"], "Design.PhotoPlaque.Adopt.IccCompare"));
        // The result is true only when the dialog returns the "adopt" key. A cancel or any other
        // result counts as declining.
        return await AskPhotoPlaqueAsync(
            CadTexts.Format("PhotoPlaque.Adopt.Title", name),
            CadTexts["PhotoPlaque.Adopt.Body"], "adopt",
            CadTexts["PhotoPlaque.Adopt.Confirm"],
            [], details: items, images: images, cancel: CadTexts["PhotoPlaque.Adopt.Cancel"]) == "adopt";
    }

    /// <summary>
    /// Shared import pipeline. It publishes progress through _plqImport as (serial, name, stage),
    /// with the stage moving from "read" to "decode". The tuple is cleared on every exit that this
    /// run still owns.
    /// </summary>
    private async Task RunPhotoPlaqueImportAsync(TemplateEditSession<CadPartSetTemplateInstance> edit,
        TemplateSettingsViewModel vm, string name, Func<Task<byte[]>> read)
    {
        // Ownership means the same edit session and panel. current() adds the serial check on top
        // of that.
        bool owned() => edit == _plqEdit && vm == _plqPanel;
        // One import runs at a time under a serial (the napkin-ring/hand-stamp import form): a
        // cancel or a newer import moves _plqImportSerial on, and this run then stops after its
        // next await without touching state. Results for a stale session are dropped.
        var serial = ++_plqImportSerial;
        bool current() => serial == _plqImportSerial && owned();
        _plqImport = (serial, name, "read");
        // Notes left by an earlier import are cleared, so the panel only shows this run's outcome.
        _plqImportNote = null;
        _plqWaitNote = null;
        RefreshPhotoPlaqueImportState();
        try
        {
            // Awaiting the read lets a newer import or a session change happen, which is why
            // current() is checked right after.
            byte[] bytes = await read();
            if (!current())
                return;
            _plqImport = (serial, name, "decode");
            RefreshPhotoPlaqueImportState();
            // 023 PhotoPlaqueImageDecoder inspects the bytes (format by header, size and pixel
            // budgets, losses) and decodes them off the UI thread.
            var decoded = await Task.Run(() => Brinelor.Desktop.Cad.PhotoPlaque.PhotoPlaqueImageDecoder.Decode(bytes, name));
            if (!current())
                return;
            // A refusal whose reject code equals the sniffed type is the unsupported-format case.
            // Every other refusal falls into the generic rejection branch below.
            if (decoded.Inspection is { Accepted: false } refused && refused.Reject == refused.Sniff.Type)
                // An unsupported format names the real type and the file's first 12 bytes in hex.
                _plqImportNote = (PpNoticeKind.Warning, () =>
                    CadTexts.Format("PhotoPlaque.Import.Unsupported", name,
                        CadTexts["PhotoPlaque.Format." + refused.Sniff.Type],
                        Convert.ToHexString(bytes.AsSpan(0, Math.Min(bytes.Length, 12)))));
            else if (decoded.Image is not { } picture || decoded.Inspection is not { } probe || decoded.Sha256 is not { } sha)
            {
                // When the decoder gives no reject code but also no image, inspection or hash, the
                // generic decode-failure code is shown.
                var code = decoded.Reject ?? PhotoPlaqueImageCodes.DecodeFail;
                _plqImportNote = (PpNoticeKind.Danger, () =>
                    CadTexts.Format("PhotoPlaque.Import.Rejected", name, CadTexts["PhotoPlaque.Reject." + code]));
            }
            else
            {
                // An earlier adoption of the same hash and lossy set is carried into the new
                // parameters; a lossy image is asked about first, with the adopt previews.
                PhotoPlaqueAdoptDecision? prior = PhotoPlaqueExistingAdoption(sha, probe.Lossy);
                // Tells whether the panel already holds this exact content. The adopt previews use
                // it to build their comparison rasters.
                var sameContent = PhotoPlaqueParameterResolver.ImageResource(PhotoPlaqueValues())?.Sha == sha;
                // Only lossy images trigger the dialog. A lossless image goes straight to the
                // commit with no prompt.
                if (probe.Lossy.Count > 0 && !await AskPhotoPlaqueAdoptAsync(name, probe.Lossy,
                        PhotoPlaqueAdoptImages(PhotoPlaqueAdoptPreviewRasters(picture, PhotoPlaqueValues(), sameContent))))
                {
                    // The dialog can stay open a long time, so ownership is checked again before
                    // the cancel note is written.
                    if (!current())
                        return;
                    _plqImportNote = (PpNoticeKind.Info, () =>
                        CadTexts.Format("PhotoPlaque.Import.Cancelled", name));
                }
                else
                {
                    if (!current())
                        return;
                    // The resource id comes from the content hash; an id already bound to other
                    // bytes falls back to a longer prefix.
                    var image = new PhotoPlaqueImageRef(
                        PhotoPlaqueImageInspector.ResourceId(sha, id => PhotoPlaqueImageBytes(id) is { } held ? PhotoPlaqueImageInspector.Sha256Hex(held) : null),
                        sha, name, probe.Type!, picture.Width, picture.Height, picture.Orientation, probe.Lossy, 1);
                    // The commit takes over _plqImport and the notes, so this run returns without
                    // running the cleanup below.
                    await CommitPhotoPlaqueImportAsync(edit, vm, name, bytes, image, prior, current);
                    return;
                }
            }
            // Reached after an unsupported or rejected file or a declined adoption. The progress
            // tuple is cleared only if no newer run has replaced it.
            if (current())
            {
                _plqImport = null;
                RefreshPhotoPlaqueImportState();
            }
        }
        catch (Exception x) when (x is InvalidOperationException or InvalidDataException or ArgumentException or IOException)
        {
            // Failures from a superseded run are swallowed. The check here covers the serial and
            // the edit session only, not the panel.
            if (serial == _plqImportSerial && ReferenceEquals(edit, _plqEdit))
            {
                _plqImport = null;
                _plqAdopt = null;
                vm.SetFailureStatus(x, false);
                RefreshPhotoPlaqueImportState();
            }
        }
    }

    /// <summary>
    /// Applies an accepted image. The owned delegate comes from the caller, which passes current()
    /// so that a newer import also aborts this commit. drop runs whenever the commit is abandoned.
    /// </summary>
    private async Task CommitPhotoPlaqueImportAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit, TemplateSettingsViewModel vm,
        string name, byte[] bytes, PhotoPlaqueImageRef image,
        PhotoPlaqueAdoptDecision? adopt, Func<bool> owned, Action? drop = null)
    {
        Dictionary<string, TemplateParameterValue> draft;
        Dictionary<string, TemplateParameterValue> before;
        Dictionary<string, TemplateParameterValue> changes;
        PhotoPlaqueResult result;
        // 评估期间参数若被改动，则按新的参数重新评估。
        do
        {
            // Snapshot of the panel values. After evaluation it is compared with the live values
            // to detect edits made meanwhile.
            before = PhotoPlaqueValues();
            changes = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
            {
                ["im.res"] = new TemplateTextValue(PhotoPlaqueParameterResolver.ImageRefJson(image)),
                ["im.cropRes"] = new TemplateTextValue(image.Id),
                ["im.adopt"] = new TemplateTextValue(adopt is null ? "" : PhotoPlaqueParameterResolver.AdoptJson(adopt)),
                ["im.fld"] = new TemplateTextValue("")
            };
            // 换为不同图片时取景回到中心并恢复原始缩放。
            if (PhotoPlaqueParameterResolver.ImageResource(before)?.Sha != image.Sha)
            {
                changes["im.cu"] = new TemplateNumberValue(0.5);
                changes["im.cv"] = new TemplateNumberValue(0.5);
                changes["im.cs"] = new TemplateNumberValue(1.0);
            }
            // The draft is the snapshot with the changes merged in. Only the draft is evaluated;
            // the panel stays untouched until the loop settles.
            draft = PhotoPlaqueParameterResolver.Apply(before, changes);
            // The image table is copied with the new bytes added, so an abandoned commit never
            // stores anything in _plqImages.
            var images = new Dictionary<string, byte[]>(_plqImages, StringComparer.Ordinal)
            {
                [image.Id] = bytes
            };
            PhotoPlaqueSource source = PhotoPlaqueGenerator.SourceFrom(draft, images, _plqFields);
            if (!owned())
            {
                drop?.Invoke();
                return;
            }
            // Evaluation runs off the UI thread, and it is the await after which the panel values
            // may have changed.
            result = await Task.Run(() => PhotoPlaqueEvaluator.EvaluateCached(
                new PhotoPlaqueInputs(draft, null, source), PhotoPlaqueCurrentDevice()));
            if (!owned())
            {
                drop?.Invoke();
                return;
            }
        }
        while (!PhotoPlaqueSameValues(PhotoPlaqueValues(), before));
        // Bytes and name are stored only after a stable evaluation. The id then resolves through
        // PhotoPlaqueImageBytes in later imports.
        _plqImages[image.Id] = bytes;
        _plqImageNames[image.Id] = image.Name;
        _plqImportCommittedSerial = _plqImportSerial;
        _plqImport = null;
        // The note follows the evaluation result. An invalid plaque still commits, and the user
        // sees a warning instead of an info note.
        bool valid = result.IsValid;
        string noteKey = adopt is null ? "PhotoPlaque.Import.Valid" : "PhotoPlaque.Import.Adopted";
        _plqImportNote = valid
            ? (PpNoticeKind.Info, () => CadTexts.Format(noteKey, name))
            : (PpNoticeKind.Warning, () => CadTexts.Format("PhotoPlaque.Import.Invalid", name));
        // Re-importing content that leaves the canonical parameters unchanged writes no values and
        // records no step. It only schedules a rebuild.
        if (PhotoPlaqueParameterResolver.Canonical(draft) == PhotoPlaqueParameterResolver.Canonical(before))
        {
            SchedulePhotoPlaqueBuild();
            RefreshPhotoPlaqueImportState();
            return;
        }
        // Only the change set is written, not the whole draft, so the other parameters keep
        // whatever they hold in the panel.
        SetPhotoPlaqueValues(changes);
        vm.RefreshResolution();
        _plqNote = valid
            ? () => CadTexts.Format(noteKey, name)
            : () => CadTexts.Format("PhotoPlaque.Import.Invalid", name);
        // The step is recorded with the pre-import snapshot as its prior state, under the "import"
        // label.
        PhotoPlaqueStepChanged("import", before);
        RefreshPhotoPlaqueImportState();
    }

    /// <summary>
    /// Builds the selection card for one output item of a photo-plaque part set.
    /// </summary>
    private DeskPlateItemCardViewModel PhotoPlaqueItemCard(CadDesignItem item, CadPartSetTemplateInstance instance)
    {
        // A block reason from the session turns into display text. Any block also disables editing
        // and the identity confirmation below.
        string? block = _session.GetPartSetBlockReason(instance.InstanceId) is { } raw ? PartSetBlockText(raw, "B-LOCKED-MEMBER") : null;
        // Single throws unless exactly one output of the instance has this item's id.
        var output = instance.Outputs.Single(o => o.ItemId == item.Id);
        PhotoPlaqueIdentityState state = PhotoPlaqueIdentityOf(instance);
        const string style = "P";
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Card.Source"], CadTexts.Format("PhotoPlaque.Card.SourceValue",
                PhotoPlaqueDetail(instance)), "Design.PhotoPlaque.Card.Source"),
            new(CadTexts["DeskPlate.Card.Role"], CadTexts.Format("PhotoPlaque.Card.RoleValue",
                item.Id.ToString("N")[..8], PhotoPlaqueRoleName(output.Role, style), output.Revision ?? 1), "Design.PhotoPlaque.Card.Role")
        };
        if (PhotoPlaqueParameterResolver.MigrationLog(instance.Parameters).Item1 is { Count: >= 1 } log)
        {
            // Only the most recent migration is summarised on the card. Each member shows its two
            // counts in the record's order (019 log b0/b1: SigV, CompV).
            PhotoPlaqueMigration last = log[^1];
            lines.Add(new DeskPlateLine(CadTexts["PhotoPlaque.Card.Migration"],
                CadTexts.Format("PhotoPlaque.Card.MigrationValue", PhotoPlaqueRuleName(last.RuleFrom ?? 0),
                    PhotoPlaqueRuleName(last.RuleTo), last.InstanceFrom, last.InstanceTo,
                    string.Join(CadTexts["Template.Host.ListSeparator"],
                        last.Members.Select(m => CadTexts.Format("PhotoPlaque.Card.MigrationMember",
                            PhotoPlaqueRoleName(m.Key, style), m.Value.SigV, m.Value.CompV)))), "Design.PhotoPlaque.Card.Migration"));
        }
        // 形状摘要取自已缓存的模型；尚无缓存时先预热。
        PhotoPlaqueResult? doneModel = PhotoPlaqueSavedModel(instance);
        // When no model is cached, the shape line is left out and warming starts. A later card
        // build can then show it.
        if (doneModel is null)
            WarmPhotoPlaque(instance);
        else
            lines.Add(new DeskPlateLine(CadTexts["PhotoPlaque.Card.Shape"], PhotoPlaqueShapeSummary(doneModel), "Design.PhotoPlaque.Card.Shape"));
        lines.AddRange(PhotoPlaqueSummaryLines(instance));
        if (PhotoPlaqueLastOutput(instance.InstanceId, item.Id) is { } last2)
            lines.Add(new DeskPlateLine(CadTexts["PhotoPlaque.Card.LastOutput"], last2, "Design.PhotoPlaque.Card.LastOutput"));
        lines.Add(new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8], "Design.PhotoPlaque.Card.ItemId"));
        // Editing needs both no block and no open settings session. The disabled edit action shows
        // the block text, or else the finish-session hint.
        bool editable = block is null && !IsTemplateSettingsOpen;
        var notices = new List<DeskPlateNotice>();
        if (block is not null)
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, block, "Design.PhotoPlaque.Card.Blocked"));
        if (!state.Ready)
            notices.Add(new DeskPlateNotice(state.State == "invalid" ? PpNoticeKind.Danger : PpNoticeKind.Warning,
                PhotoPlaqueIdentityText(state), "Design.PhotoPlaque.Card.Identity"));
        // The edit action always exists. Only its command is null when editing is not allowed.
        DeskPlateAction edit = new(CadTexts["Template.Card.EditTemplate"], editable ? new AsyncRelayCommand(() => EditPhotoPlaqueAsync(instance, output.Role)) : null, "Design.PhotoPlaque.Card.EditTemplate", "soft", block ?? CadTexts["Template.Card.FinishSessionFirst"]);
        var primary = new List<DeskPlateAction>
        {
            edit,
            new(CadTexts["PhotoPlaque.Card.Output"], CanModifyFormalDocument ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync([item.Id])) : null,
                "Output.Pick.All", "soft", "")
        };
        // When identity migration is needed, the confirm action is put first among the primary
        // actions.
        if (PhotoPlaqueNeedsMigration(state))
            primary.Insert(0, new DeskPlateAction(CadTexts["PhotoPlaque.Identity.ConfirmAction"],
                editable && CanModifyFormalDocument ? new AsyncRelayCommand(() => ConfirmPhotoPlaqueIdentityFromCardAsync(instance)) : null,
                "Design.PhotoPlaque.Card.ConfirmIdentity", "soft", block ?? CadTexts["Template.Card.FinishSessionFirst"]));
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("PhotoPlaque.Card.Title", instance.SuiteName),
            Lines = lines,
            Members = [.. instance.Outputs.Select(o => new DeskPlateChip(PhotoPlaqueRoleName(o.Role, style),
                "v" + (o.Revision ?? 1), "Design.PhotoPlaque.Card.Member." + o.Role,
                o.ItemId == item.Id ? null : new RelayCommand(() => SelectDesignItems([o.ItemId])), o.ItemId == item.Id))],
            Notices = notices,
            PrimaryActions = primary,
            SuiteActions =
            [
                new(CadTexts["PhotoPlaque.Card.Copy"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunPhotoPlaqueActionAsync("copy", instance, item.Id)) : null, "Design.PhotoPlaque.Card.Copy", "ghost", ""),
                new(CadTexts["DeskPlate.Card.Detach"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunPhotoPlaqueActionAsync("detach", instance, item.Id)) : null, "Design.PhotoPlaque.Card.Detach", "ghost", ""),
                new(CadTexts["PhotoPlaque.Card.Delete"], CanModifyFormalDocument ? new AsyncRelayCommand(() => RunPhotoPlaqueActionAsync("delete", instance, item.Id)) : null, "Design.PhotoPlaque.Card.Delete", "danger", "")
            ]
        };
    }

    /// <summary>
    /// Joins the mode, the mount, the panel and image sizes when present, the actual size when
    /// present, and the enabled reference list into one line with the host separator.
    /// </summary>
    private string PhotoPlaqueShapeSummary(PhotoPlaqueResult model)
    {
        var shape = new List<string>();
        var values = model.Values;
        shape.Add(PhotoPlaqueChoiceName("mode", PhotoPlaqueParameterResolver.Mode(values)));
        shape.Add(PhotoPlaqueChoiceName("mt", PhotoPlaqueParameterResolver.Mount(values)));
            if (model.Dims is { } dims)
                shape.Add(CadTexts.Format("PhotoPlaque.Size.PanelValue", PlqT2(dims.Wp, dims.Hp), PlqT2(dims.Wi, dims.Hi)));
        if (model.ZActual is var (aw, ah))
            shape.Add(CadTexts.Format("PhotoPlaque.Map.ActualValue", PlqMm(aw), PlqMm(ah)));
        // Reference keys are listed in the template definition's order. When none are on, the
        // "refs off" text is shown instead.
        var on = PhotoPlaqueTemplateDefinition.ReferenceKeys
            .Where(k => PhotoPlaqueParameterResolver.RefOn(values, k))
            .Select(k => UiTexts[PhotoPlaqueArgKey("ref." + k)]).ToList();
        shape.Add(on.Count > 0 ? string.Join(CadTexts["PhotoPlaque.Arg.ListSeparator"], on)
                                : CadTexts["PhotoPlaque.Card.RefsOff"]);
        return string.Join(CadTexts["Template.Host.ListSeparator"], shape);
    }

    /// <summary>
    /// Confirmation works on the open edit session, so the editor for this instance is opened first
    /// if another one, or none, is active.
    /// </summary>
    private async Task ConfirmPhotoPlaqueIdentityFromCardAsync(CadPartSetTemplateInstance instance)
    {
        if (_plqEdit?.InstanceId != instance.InstanceId)
        {
            await EditPhotoPlaqueAsync(instance);
            // If opening the editor did not produce a session for this instance, nothing is
            // confirmed.
            if (_plqEdit?.InstanceId != instance.InstanceId)
                return;
        }
        await ConfirmPhotoPlaqueIdentityAsync();
    }
}
