/*
 * Decides whether a photo plaque's identity and stored geometry are usable, and builds the editor
 * texts, banners, cards and actions that report it. Freezing, the identity block in the settings
 * panel and the confirm command all use the same identity state from PhotoPlaqueIdentityOf.
 * PhotoPlaqueHistoricGeometryInvalid re-checks a frozen panel's stored meshes against the current
 * gate and drives the frozen card, the single-selection banner and the output blocks.
 * _plqImportWait is set when the operator chooses to wait for a running photo import and is
 * cleared once no import is pending.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.PhotoPlaque;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Serial and target of the import the operator chose to wait for; comparing the serial with
    /// _plqImportCommittedSerial later tells whether that import finished or was cancelled.
    /// </summary>
    private (long Serial, string Target)? _plqImportWait;

    /// <summary>
    /// Returns null when freezing may go ahead; otherwise returns the reason. A save problem is
    /// reported before an identity that is not ready.
    /// </summary>
    private string? PhotoPlaqueFreezeBlock(CadPartSetTemplateInstance instance)
    {
        // Other templates are never blocked here.
        if (instance.TemplateId != "decor.photo-plaque") return null;
        var problem = PhotoPlaqueSaveProblemText(instance);
        if (problem is not null) return problem;
        var identity = PhotoPlaqueIdentityOf(instance);
        if (!identity.Ready) return UiTexts.Format("PhotoPlaque.Identity.FreezeBlocked", instance.SuiteName, PhotoPlaqueIdentityText(identity));
        return null;
    }

    /// <summary>
    /// Runs only for an applied edit that has a committed instance, an open panel and an identity
    /// needing migration. Draft errors stop it and jump to the first error.
    /// </summary>
    public async Task ConfirmPhotoPlaqueIdentityAsync()
    {
        if (_plqEdit is not { IsApplied: true } edit ||
            edit.Committed is not { } committed || _plqPanel is null) return;
        if (!PhotoPlaqueNeedsMigration(PhotoPlaqueIdentityOf(committed))) return;
        if (edit.DraftErrors.Count > 0)
        {
            PhotoPlaqueLocate(edit.DraftErrors.Keys.First());
            return;
        }
        // Unchanged inputs confirm the committed result as it is, without rebuilding.
        if (PhotoPlaqueSameInput(PhotoPlaqueValues(), committed))
        {
            await ConfirmPhotoPlaqueMigrationAsync("confirm", null);
            return;
        }
        // The rebuild awaits, so the edit and the awaited result are checked again afterwards; if
        // another edit took over or the candidate is not the awaited result, nothing is confirmed.
        if (!edit.CanUseCurrentResult) await RebuildPhotoPlaqueAsync(null, null);
        if (!ReferenceEquals(edit, _plqEdit) || _plqAwait is not { } wait ||
            !ReferenceEquals(edit.Candidate, wait.Committed)) return;
        await ConfirmPhotoPlaqueMigrationAsync("edit", wait.Values);
    }

    /// <summary>
    /// Returns the mesh's bounding-box extents only when the mesh validates and all three stored
    /// measurements are finite and each within 0.01 of them. For example, a stored x of 100.004
    /// against a measured 100.0 passes, while a missing ".z" reads as NaN and gives null.
    /// </summary>
    private static IReadOnlyList<double>? PhotoPlaqueSavedSize(CadPartSetTemplateInstance instance, string role)
    {
        var output = instance.Output(role);
        if (output is null) return null;
        try { output.Mesh.Validate(); }
        catch (InvalidDataException) { return null; }
        var (low, high) = DeskPlateGeometryKit.Bounds(output.Mesh);
        var actual = new double[] { high.X - low.X, high.Y - low.Y, high.Z - low.Z };
        var size = new double[]
        {
            instance.Measurements.GetValueOrDefault(role + ".x", double.NaN),
            instance.Measurements.GetValueOrDefault(role + ".y", double.NaN),
            instance.Measurements.GetValueOrDefault(role + ".z", double.NaN)
        };
        return size.All(double.IsFinite) && size.Zip(actual).All(p => Math.Abs(p.First - p.Second) <= 0.01) ? actual : null;
    }

    /// <summary>
    /// Yields the first 8 characters, or a dash for null or shorter input.
    /// </summary>
    private static string PhotoPlaqueShortFingerprint(string? fingerprint) =>
        fingerprint is { Length: >= 8 } ? fingerprint[..8] : "—";

    /// <summary>
    /// With equal counts and every key of a found in b with an equal value, both maps hold the same
    /// keys.
    /// </summary>
    private static bool PhotoPlaqueSameValues(IReadOnlyDictionary<string, TemplateParameterValue> a,
        IReadOnlyDictionary<string, TemplateParameterValue> b) =>
        a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out var value) && Equals(p.Value, value));

    private void RefreshPhotoPlaqueIdentityBlock(TemplateSettingsViewModel vm)
    {
        // The block is removed unless the committed identity is not ready.
        if (_plqEdit is not { IsApplied: true } edit || edit.Committed is not { } committed ||
            PhotoPlaqueIdentityOf(committed) is not { Ready: false } state)
        {
            vm.SetBlock("identity", null);
            return;
        }
        var block = PlqBlock("identity");
        PlqClear(block);
        block.Notices = [new DeskPlateNotice(
                state.State == "invalid" ? PpNoticeKind.Danger : PpNoticeKind.Warning,
                PhotoPlaqueIdentityText(state), "Design.PhotoPlaque.Identity.Banner"),
            new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["PhotoPlaque.Identity.BannerRule"], "Design.PhotoPlaque.Identity.Rule")];
        if (_plqAwait is not null)
            block.Notices = [.. block.Notices,
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PhotoPlaque.Identity.DraftAwaiting"],
                    "Design.PhotoPlaque.Identity.Draft")];
        // Confirm is offered when the state can be migrated or when a rebuilt draft is awaiting
        // confirmation.
        block.Actions = state.Migratable
                        || _plqAwait is not null ?
            [new DeskPlateAction(CadTexts["PhotoPlaque.Identity.ConfirmAction"],
                new AsyncRelayCommand(ConfirmPhotoPlaqueIdentityAsync),
                "Design.PhotoPlaque.Identity.Confirm", "soft")] : Array.Empty<DeskPlateAction>();
        vm.SetBlock("identity", block);
    }

    /// <summary>
    /// True only for a frozen photo-plaque "panel" item with a known generator version and a
    /// fingerprint of exactly SplitCollarFrozenScopeLimit lowercase hex characters, where at least
    /// one of the item's meshes fails the current gate. A missing item or an item without a frozen
    /// template gives false.
    /// </summary>
    internal static bool PhotoPlaqueHistoricGeometryInvalid(CadDocument document, Guid itemId)
    {
        var item = document.Items?.FirstOrDefault(i => i.Id == itemId);
        var frozen = item?.FrozenTemplate;
        var fingerprintMatches = frozen?.GeometryFingerprint is { Length: SplitCollarFrozenScopeLimit } fingerprint &&
            fingerprint.All(c =>
                c is >= '0' and <= '9' or >= 'a' and <= 'f');
        if (frozen is not { TemplateId: "decor.photo-plaque", Role: "panel" } ||
            !PhotoPlaqueGeometryRules.IsKnown(frozen.GeneratorVersion) || !fingerprintMatches)
        {
            return false;
        }
        // Each mesh's gate result is fetched through PhotoPlaqueFrozenMeshGate.GetValue, whose
        // factory runs MeshPassesGate and boxes the result.
        return document.Objects.Where(o => o.ItemId == itemId && o.MeshData is not null)
            .Select(o => o.MeshData!).ToArray()
            .Any(mesh => !PhotoPlaqueFrozenMeshGate.GetValue(mesh,
                static value => new StrongBox<bool>(PhotoPlaqueGenerator.MeshPassesGate(value))).Value);
    }

    /// <summary>Human banner for a frozen item with invalid historic geometry.</summary>
    private string PhotoPlaqueHistoricText() =>
        CadTexts.Format("PhotoPlaque.Frozen.Banner", UiTexts["PhotoPlaque.Arg.id.histBad"]);

    /// <summary>
    /// Card for a frozen item whose stored geometry fails the <b>current</b> gate.
    /// <c>null</c> for every healthy frozen item.
    /// </summary>
    private DeskPlateItemCardViewModel? PhotoPlaqueFrozenItemCard(CadDocument document, CadDesignItem item)
    {
        if (!PhotoPlaqueHistoricGeometryInvalid(document, item.Id)) return null;
        // The check above returns false when FrozenTemplate is null, so it is not null here.
        var frozen = item.FrozenTemplate!;
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("PhotoPlaque.Card.Title", item.Name),
            Lines =
            [
                new DeskPlateLine(CadTexts["DeskPlate.Card.Source"],
                    CadTexts.Format("PhotoPlaque.Frozen.SourceValue",
                        PhotoPlaqueRuleName(frozen.GeneratorVersion), frozen.GeometryFingerprint[..8]),
                    "Design.PhotoPlaque.Frozen.Source"),
                new DeskPlateLine(CadTexts["PhotoPlaque.Frozen.State"],
                    CadTexts["PhotoPlaque.Tree.Tag.HistoricInvalid"], "Design.PhotoPlaque.Frozen.State"),
                new DeskPlateLine(CadTexts["PhotoPlaque.Frozen.Reason"],
                    UiTexts["PhotoPlaque.Arg.id.histBad"], "Design.PhotoPlaque.Frozen.Reason"),
                new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"],
                    item.Id.ToString("N")[..8], "Design.PhotoPlaque.Frozen.ItemId")
            ],
            Notices = [
                new DeskPlateNotice(PpNoticeKind.Danger,
                    PhotoPlaqueHistoricText(), "Design.PhotoPlaque.Frozen.Notice")]
        };
    }

    private string? PhotoPlaqueFrozenBanner()
    {
        // The banner is shown only when exactly one design item is selected.
        if (_selectedDesignItemIds is not { Length: 1 } ids) return null;
        var id = ids[0];
        return PhotoPlaqueHistoricGeometryInvalid(_session.Document, id) ? PhotoPlaqueHistoricText() : null;
    }

    /// <summary>
    /// Output blocks for selected frozen items whose <b>stored</b> mesh fails the current gate;
    /// each names the same cause as <see cref="PhotoPlaqueFrozenBanner"/>.
    /// </summary>
    private IReadOnlyList<TemplateOutputBlock> PhotoPlaqueFrozenOutputBlocks(
        IReadOnlySet<Guid> selected)
    {
        var document = _session.Document;
        var cause = PhotoPlaqueHistoricText();
        var blocks = new List<TemplateOutputBlock>();
        // A document with no item list yields no blocks. The same cause text fills both message
        // arguments.
        blocks.AddRange(from item in document.Items ?? []
            where selected.Contains(item.Id) && PhotoPlaqueHistoricGeometryInvalid(document, item.Id)
            select TemplateOutputBlockFor(item.Id, item.Name,
                "PhotoPlaque", null, cause, cause, false));
        return [.. blocks];
    }
}
