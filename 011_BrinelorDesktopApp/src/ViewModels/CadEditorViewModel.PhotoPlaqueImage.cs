using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PhotoPlaque;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Host hook that picks a picture file for the template image.
    /// </summary>
    public Func<Task<(long Serial, string Source, Func<Task<byte[]?>> Bytes)?>?>?
        PickTemplateImageFileAsync { get; set; }

    /// <summary>
    /// Seam tests use to walk the import pre-flight through.
    /// </summary>
    internal Func<string, Task>? PhotoPlaqueImportGateForTests { get; set; }

    /// <summary>
    /// When a wait the operator asked for has ended, notes whether that import committed or was
    /// cancelled. It then refreshes the panel and eligibility even if no wait was pending.
    /// </summary>
    private void RefreshPhotoPlaqueImportState()
    {
        if (_plqImportWait is { } wait && !PhotoPlaqueImportPending)
        {
            _plqImportWait = null;
            // The wait counts as committed only if the serial it captured is the one committed.
            // Any later import or cancel moves the serial on.
            var committed = wait.Serial == _plqImportCommittedSerial;
            _plqWaitNote = committed
                ? (PpNoticeKind.Info, () => CadTexts.Format("PhotoPlaque.Import.WaitDone", wait.Target))
                : (PpNoticeKind.Warning, () =>
                    CadTexts.Format("PhotoPlaque.Import.WaitCancelled", wait.Target));
        }
        if (_plqPanel is not null) RefreshPhotoPlaquePanel();
        UpdatePhotoPlaqueEligibility();
    }

    /// <summary>
    /// Guards every path that would rebuild or discard the open dialog's work while one of its
    /// own photo imports is still running. Returns true when no import is pending or the operator
    /// chose to cancel it; "wait" and every other answer return false.
    /// </summary>
    private async Task<bool> PassPhotoPlaqueImportGateAsync(string target)
    {
        // The crop gate comes first; refusing there stops the check before the import is looked
        // at.
        if (!await PassPhotoPlaqueCropGateAsync(target)) return false;
        if (!PhotoPlaqueImportPending) return true;
        if (_plqEdit is not { } edit || _plqPanel is not { } vm) return false;
        // A second question cannot be stacked on an open dialog, so the request is refused with a
        // status line.
        if (DeskPlateDialog.IsOpen)
        {
            vm.SetStatusResource("PhotoPlaque.Host.CloseBlockedImport");
            return false;
        }
        var serial = _plqImportSerial;
        var resolution = await DeskPlateDialog.AskAsync(
            CadTexts["PhotoPlaque.Host.ImportGateTitle"],
            CadTexts.Format("PhotoPlaque.Host.ImportGateBody", _plqName, target),
            "continue", CadTexts["PhotoPlaque.Host.ImportGateContinue"],
            [
                ("wait", CadTexts.Format("PhotoPlaque.Host.ImportGateWait", target), "soft"),
                ("cancel-import", CadTexts.Format("PhotoPlaque.Host.ImportGateCancel", target),
                    "danger")
            ]);
        // The question awaits. If the session, the import serial or the pending state changed
        // while it was open, the answer no longer applies and the path is refused.
        if (!ReferenceEquals(_plqEdit, edit) || serial != _plqImportSerial ||
            !PhotoPlaqueImportPending) return false;
        if (resolution == "wait")
        {
            _plqImportWait = (serial, target);
            _plqWaitNote = null;
            RefreshPhotoPlaqueImportState();
            return false;
        }
        // Continue, or closing the dialog without an answer, also refuses the path.
        if (resolution != "cancel-import") return false;
        CancelPhotoPlaqueImport();
        return true;
    }

    /// <summary>
    /// A draft edit drops the pending image import and the crop session; the draft generation
    /// moves on so an older session cannot come back.
    /// </summary>
    private void InvalidatePhotoPlaqueImport()
    {
        // The generation always moves on, even with no import pending, so a crop session from the
        // old draft cannot be restored.
        ++_plqDraftGeneration;
        DropPhotoPlaqueCrop();
        if (_plqImport is null && _plqAdopt is null) return;
        _plqImport = null;
        _plqAdopt = null;
        // Bumping the serial makes any result still arriving for the dropped import stale.
        ++_plqImportSerial;
        RefreshPhotoPlaqueImportState();
    }

    /// <summary>
    /// Cancels the pending image import and says so in the import notice.
    /// </summary>
    public void CancelPhotoPlaqueImport()
    {
        // Does nothing when no import is running, so no Cancelled note shows without an import.
        if (_plqImport is not { } import) return;
        // The source is copied out because the notice text is built later, after the import tuple
        // has been cleared.
        var source = import.Name;
        _plqImport = null;
        _plqAdopt = null;
        ++_plqImportSerial;
        _plqImportNote = (PpNoticeKind.Info, () =>
            CadTexts.Format("PhotoPlaque.Import.Cancelled", source));
        RefreshPhotoPlaqueImportState();
    }

    private IReadOnlyList<DeskPlateAction> PhotoPlaqueImportActions(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var actions = new List<DeskPlateAction>();
        // Import and reuse are enabled only when the draft has no errors and no import or crop is
        // in progress.
        var enabled = _plqEdit?.DraftErrors is { Count: 0 } && _plqImport is null && _plqCrop is null;
        actions.Add(new(CadTexts["PhotoPlaque.Import.Action"],
            enabled ? new AsyncRelayCommand(ImportPhotoPlaqueImageAsync) : null,
            "Design.PhotoPlaque.Import", "soft",
            _plqImport is null ? CadTexts["PhotoPlaque.Import.Disabled"] : CadTexts["PhotoPlaque.Import.Busy"]));
        // Cancel only while an import is in progress.
        if (_plqImport is not null)
            actions.Add(new DeskPlateAction(CadTexts["PhotoPlaque.Import.Cancel"],
                new RelayCommand(CancelPhotoPlaqueImport), "Design.PhotoPlaque.Import.Cancel", "ghost"));
        // Use an existing image — one compact row per distinct project image resource.
        var currentId = PhotoPlaqueParameterResolver.ImageResource(values)?.Id;
        // Lists at most six other images; the image already in use is left out.
        foreach (var (id, label) in PhotoPlaqueProjectImages().Where(i => i.Id != currentId).Take(6))
            actions.Add(new(CadTexts.Format("PhotoPlaque.Import.UseResource", label),
                enabled ? new AsyncRelayCommand(() => UsePhotoPlaqueImageAsync(id)) : null,
                "Design.PhotoPlaque.Import.Use." + id, "ghost",
                CadTexts["PhotoPlaque.Import.Disabled"]));
        return actions;
    }

    /// <summary>
    /// Every distinct project image resource: each one a photo plaque stores a source for, plus
    /// the ones held in this session. A name saved on the instance wins over the session's names.
    /// </summary>
    internal IReadOnlyList<(string Id, string Name)> PhotoPlaqueProjectImages()
    {
        // The fixed demo id always shows its localized name. Otherwise the name saved on the
        // instance wins, then the session name, and the id itself is used last.
        string NameOf(string id, string saved) => id == "img-c942a3872c95703e"
            ? CadTexts["PhotoPlaque.Image.Demo"]
            : saved.Length > 0 ? saved : _plqImageNames.TryGetValue(id, out var current) ? current : id;
        var found = new Dictionary<string, (string Id, string Name)>(StringComparer.Ordinal);
        foreach (var location in _session.PartSets.Where(x => x.Instance.TemplateId == "decor.photo-plaque"))
        {
            var value = PhotoPlaqueParameterResolver.ImageResource(location.Instance.Parameters);
            if (value is null) continue;
            // Only images whose bytes the plaque stores are listed; the first plaque to name an id
            // sets its label.
            if (location.Instance.ImageSources?.ContainsKey(value.Id) == true && !found.ContainsKey(value.Id))
                found[value.Id] = (value.Id, NameOf(value.Id, value.Name));
        }
        // Session images not stored on any plaque are added with their session name.
        foreach (var id in _plqImages.Keys) if (!found.ContainsKey(id)) found[id] = (id, NameOf(id, ""));
        return [.. found.Values];
    }

    private byte[]? PhotoPlaqueImageBytes(string id)
    {
        // Session images first, then the sources stored on the photo plaques.
        if (_plqImages.TryGetValue(id, out var known)) return known;
        foreach (var location in _session.PartSets.Where(x => x.Instance.TemplateId == "decor.photo-plaque"))
            if (location.Instance.ImageSources?.TryGetValue(id, out var bytes) == true) return bytes;
        return null;
    }
}
