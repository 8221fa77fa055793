/*
 * Decides whether a design item's frozen napkin-ring template has geometry that fails the current
 * mesh gate, and turns that verdict into UI: a per-item card, a single-selection banner and output
 * blocks for the selection. Each of these calls NapkinRingHistoricGeometryInvalid first and shows
 * nothing for items it rejects.
 */
using System.Runtime.CompilerServices;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.NapkinRing;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Returns true only for a well-formed frozen napkin-ring record (listed role, known generator
    /// version, fingerprint in the expected form) with at least one mesh that fails the gate; a
    /// malformed record, a missing item or an item with no meshes gives false.
    /// </summary>
    internal static bool NapkinRingHistoricGeometryInvalid(
        CadDocument document,
        Guid itemId)
    {
        var frozen = document.Items?.FirstOrDefault(i => i.Id == itemId)
            ?.FrozenTemplate;
        if (frozen is null ||
            frozen.TemplateId != "kitchen-bath.napkin-ring" ||
            !NapkinRingTemplateDefinition.AllRoles.Contains(frozen.Role) ||
            !NapkinRingGeometryRules.IsKnown(frozen.GeneratorVersion) ||
            !NapkinRingParameterResolver.IsFingerprint(
                frozen.GeometryFingerprint))
            return false;

        // The factory boxes MeshPassesGate's verdict in a StrongBox, and
        // NapkinRingFrozenMeshGate.GetValue returns it keyed by the mesh object.
        return document.Objects
            .Where(o => o.ItemId == itemId && o.MeshData is not null)
            .Select(o => o.MeshData!)
            .ToArray()
            .Any(mesh => !NapkinRingFrozenMeshGate.GetValue(
                mesh, static m => new StrongBox<bool>(
                    NapkinRingGenerator.MeshPassesGate(m))).Value);
    }

    private static string NapkinRingHistoricText() =>
        NkrT("Design.NapkinRing.Frozen.Banner");

    private DeskPlateItemCardViewModel? NapkinRingFrozenItemCard(
        CadDocument document,
        CadDesignItem item)
    {
        if (!NapkinRingHistoricGeometryInvalid(document, item.Id))
            return null;
        // The check above succeeded, so FrozenTemplate is non-null here; the "N" format gives 32
        // hex digits without hyphens, of which the card shows the first 8.
        var frozen = item.FrozenTemplate!;
        return new()
        {
            Title = NkrF("Design.NapkinRing.Card.Title", item.Name),
            Lines =
            [
                new(CadTexts["DeskPlate.Card.Source"],
                    NkrF("Design.NapkinRing.Frozen.SourceValue",
                        NapkinRingRuleName(frozen.GeneratorVersion),
                        frozen.GeometryFingerprint[..8]),
                    "Design.NapkinRing.Frozen.Source"),
                new(NkrT("Design.NapkinRing.Frozen.State"),
                    NkrT("Design.NapkinRing.Tree.Tag.HistoricInvalid"),
                    "Design.NapkinRing.Frozen.StateValue"),
                new(CadTexts["DeskPlate.Card.ItemId"],
                    item.Id.ToString("N")[..8], "Design.NapkinRing.Frozen.ItemId")
            ],
            Notices =
            [
                new(PpNoticeKind.Danger, NapkinRingHistoricText(),
                    "Design.NapkinRing.Frozen.Notice")
            ]
        };
    }

    private string? NapkinRingFrozenBanner()
    {
        // Only a selection of exactly one item gets a banner; with none or several selected the
        // result is null.
        if (_selectedDesignItemIds is not { Length: 1 } ids ||
            !NapkinRingHistoricGeometryInvalid(_session.Document, ids[0]))
            return null;
        return NapkinRingHistoricText();
    }

    private IReadOnlyList<TemplateOutputBlock> NapkinRingFrozenOutputBlocks(
        IReadOnlySet<Guid> selected)
    {
        var document = _session.Document;
        string cause = NapkinRingHistoricText();
        var blocks = new List<TemplateOutputBlock>();
        // A null Items list yields no blocks; each flagged item's block uses the banner text for
        // both text arguments.
        blocks.AddRange((document.Items ?? [])
            .Where(i => selected.Contains(i.Id) &&
                        NapkinRingHistoricGeometryInvalid(document, i.Id))
            .Select(i => TemplateOutputBlockFor(
                i.Id, i.Name, "NapkinRing", null, cause,
                cause, false)));
        return [.. blocks];
    }
}
