/*
 * Links, relinks and unlinks the plant clip's evidence records. Each action first needs an open
 * edit session and panel and a known evidence kind. It then takes a snapshot of the current
 * values, writes the values the resolver returns, refreshes the panel, sets a note, and reports an
 * "evidence" step with the snapshot from before. Linking and relinking also need a draft without
 * errors and a cached model. A null result turns into a status message and nothing is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PlantClip;

namespace Brinelor.Desktop.App.ViewModels;

// The plant clip's evidence-record actions (link, relink, unlink) and their inputs, in the flower
// frog's form (CadEditorViewModel.FlowerFrogBuild.cs) over PlantClipParameterResolver.RecordLink/Relink/Unlink.
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// A null model makes linking and relinking show their status message without calling the
    /// resolver.
    /// </summary>
    private PlantClipModel? PlantClipCurrentModel(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => PlantClipEvaluator.TryCached(values, PlantClipCurrentDevice());

    // Fingerprints are passed as external geometry only when the committed identity needs migration.
    private IReadOnlyDictionary<string, string>? PlantClipOfficialGeometry()
    {
        var committed = _pclEdit?.Committed;
        // Roles without a fingerprint are left out. With no committed result, or when no migration
        // is needed, the result is null.
        return committed is not null && PlantClipNeedsMigration(PlantClipIdentityOf(committed))
            ? committed.Outputs
                .Where(o => o.GeometryFingerprint is not null)
                .ToDictionary(o => o.Role, o => o.GeometryFingerprint!, StringComparer.Ordinal)
            : null;
    }

    // The first 8 hex digits of the instance and body item ids, the first 16 characters of the body
    // fingerprint (empty when shorter), and a UTC timestamp.
    private string PlantClipLinkInfo()
    {
        string Short(string role)
        {
            var fp = _pclEdit?.Committed?.Output(role)?.GeometryFingerprint;
            return fp is { Length: >= 16 } ? fp[..16] : "";
        }

        // The result looks like "inst=<8 hex>;body=<8 hex>;bodyfp=<16 chars>;at=<UTC time>". The
        // two body parts are left out when no body item id is recorded, and inst is empty when no
        // edit session is open.
        return $"inst={_pclEdit?.InstanceId.ToString("N")[..8]}"
            + (_pclItemIds.TryGetValue("body", out var body)
                ? $";body={body.ToString("N")[..8]};bodyfp={Short("body")}"
                : "")
            + $";at={DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)}";
    }

    public void LinkPlantClipRecord(string kind)
    {
        if (_pclEdit is not { } edit || _pclPanel is not { } vm
            || !PlantClipTemplateDefinition.EvidenceKinds.Contains(kind)) return;
        // Records are not linked while the draft has errors; the panel shows why instead.
        if (edit.DraftErrors.Count > 0)
        {
            vm.SetLocalizedStatus(() => CadTexts["PlantClip.Host.EvidenceDraft"]);
            return;
        }
        var before = PlantClipValues();
        var model = PlantClipCurrentModel(before);
        // The resolver gets the snapshot, the model's facts and check summary, the link info, the
        // raw inputs and any official geometry. A null return means there is nothing to link.
        var after = model is null ? null : PlantClipParameterResolver.RecordLink(before,
            model.Facts, kind, PlantClipLinkInfo(), PlantClipRawInputs(), PlantClipOfficialGeometry(),
            model.CheckSummary);
        if (after is null)
        {
            vm.SetLocalizedStatus(() => CadTexts["PlantClip.Host.EvidenceNoGeometry"]);
            return;
        }
        SetPlantClipValues(after);
        vm.RefreshResolution();
        _pclNote = () => CadTexts["PlantClip.Host.Linked." + kind];
        // The step is reported with the snapshot from before, taken ahead of the write.
        PlantClipStepChanged("evidence", before);
    }

    public void RelinkPlantClipRecord(string kind)
    {
        if (_pclEdit is not { } edit || _pclPanel is not { } vm
            || !PlantClipTemplateDefinition.EvidenceKinds.Contains(kind)) return;
        if (edit.DraftErrors.Count > 0)
        {
            vm.SetLocalizedStatus(() => CadTexts["PlantClip.Host.EvidenceDraft"]);
            return;
        }
        var before = PlantClipValues();
        var model = PlantClipCurrentModel(before);
        // Relinking uses the same inputs as linking. A null result shows its own "none" status,
        // not the one for missing geometry.
        var after = model is null ? null : PlantClipParameterResolver.RecordRelink(before,
            model.Facts, kind, PlantClipLinkInfo(), PlantClipRawInputs(), PlantClipOfficialGeometry(),
            model.CheckSummary);
        if (after is null)
        {
            vm.SetLocalizedStatus(() => CadTexts["PlantClip.Host.EvidenceRelinkNone"]);
            return;
        }
        SetPlantClipValues(after);
        vm.RefreshResolution();
        _pclNote = () => CadTexts["PlantClip.Host.EvidenceRelinked"];
        PlantClipStepChanged("evidence", before);
    }

    public void UnlinkPlantClipRecord(string kind)
    {
        // Unlinking needs neither a draft free of errors nor a model.
        if (_pclEdit is null || _pclPanel is not { } vm
            || !PlantClipTemplateDefinition.EvidenceKinds.Contains(kind)) return;
        var before = PlantClipValues();
        // Unlinking a record whose state is already "none" changes nothing, so no step is recorded.
        if (PlantClipParameterResolver.E(before, kind + ".st") == "none") return;
        // RecordUnlink gets only the kind, so the written values do not depend on the current
        // ones.
        SetPlantClipValues(PlantClipParameterResolver.RecordUnlink(kind));
        vm.RefreshResolution();
        _pclNote = () => CadTexts["PlantClip.Host.EvidenceUnlinked"];
        PlantClipStepChanged("evidence", before);
    }
}
