/*
 * Works out and shows the identity state of picture-frame template instances in the CAD editor.
 * PictureFrameGenerator.Identity gives a state of normal, pending, unknown or invalid, and the
 * helpers here turn it into localized text. That state decides whether freezing is blocked, what
 * the identity panel block shows, and whether a confirm action is offered.
 * ConfirmPictureFrameIdentityAsync either confirms migration right away or rebuilds first and then
 * confirms the awaited candidate, using the shared _pfrEdit, _pfrAwait and _pfrPanel fields. A
 * separate path flags frozen items whose stored meshes fail the generator's mesh gate, for cards,
 * banners and output blocks.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.PictureFrame;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Instance id and token pair compared by PictureFrameMigrationInFlight; while null, that check
    /// returns false for every pair.
    /// </summary>
    private (Guid Instance, string Token)? _pfrMigrationInFlight;

    /// <summary>
    /// Yields a rounded-rectangle outline in corner order (x1,y0), (x1,y1), (x0,y1), (x0,y0), going
    /// counterclockwise when y points up.
    /// </summary>
    private static IEnumerable<(double X, double Y)> PictureFrameRoundRect(double x0, double x1, double y0, double y1, double r)
    {
        // Clamps the radius to between zero and half the shorter side; for x 0..10, y 0..4 and r
        // 5, r becomes 2.
        r = Math.Max(0.0, Math.Min(r, Math.Min((x1 - x0) / 2.0, (y1 - y0) / 2.0)));
        // A near-zero radius gives just the four sharp corners instead of degenerate arcs.
        if (r < 1e-6)
        {
            yield return (x0, y0);
            yield return (x1, y0);
            yield return (x1, y1);
            yield return (x0, y1);
            yield break;
        }
        (double Cx, double Cy, double A0)[] corners =
        [
            (x1 - r, y0 + r, -Math.PI / 2.0),
            (x1 - r, y1 - r, 0.0),
            (x0 + r, y1 - r, Math.PI / 2.0),
            (x0 + r, y0 + r, Math.PI)
        ];
        // Each corner sweeps a quarter turn starting at a0. One arc ends on an edge and the next
        // starts on the far end of that edge, so straight sides are implied between arcs and no
        // point repeats.
        foreach (var (cx, cy, a0) in corners)
        {
            // Inclusive bound gives 9 points per arc, 36 in total.
            for (int i = 0; i <= 8; i++)
            {
                double angle = a0 + Math.PI / 2.0 * i / 8.0;
                yield return (cx + r * Math.Cos(angle), cy + r * Math.Sin(angle));
            }
        }
    }

    private bool PictureFrameMigrationInFlight(Guid instance, string token)
        => _pfrMigrationInFlight is { } inFlight && inFlight.Instance == instance && inFlight.Token == token;

    internal PictureFrameIdentityState PictureFrameIdentityOf(CadPartSetTemplateInstance instance)
    {
        // Any non-frame template reports a fixed normal state carrying its generator version, an
        // empty reason and an empty dictionary.
        if (instance.TemplateId != "decor.picture-frame")
            return new PictureFrameIdentityState("normal", instance.GeneratorVersion, "", false, (IReadOnlyDictionary<string, string>)new Dictionary<string, string>(), (IReadOnlyDictionary<string, string>)null, (IReadOnlyDictionary<string, string>)null);
        return PictureFrameGenerator.Identity(instance);
    }

    /// <summary>
    /// Pending and unknown always need migration. Invalid needs it only when built under a rule
    /// other than the current one, and normal never does.
    /// </summary>
    internal static bool PictureFrameNeedsMigration(PictureFrameIdentityState state)
        => state.State is "pending" or "unknown"
            || state.State == "invalid" && state.Rule != PictureFrameGeometryRules.Current;

    internal static string PictureFrameIdentityStateName(PictureFrameIdentityState state)
    {
        // Unrecognized state names fall back to the normal label rather than producing a missing
        // text key.
        string key = state.State switch
        {
            "pending" => "pending",
            "unknown" => "unknown",
            "invalid" => "invalid",
            _ => "normal"
        };
        return UiTexts["PictureFrame.Identity.State." + key];
    }

    private static string PictureFrameRuleName(int rule)
    {
        // A rule of zero or below means no rule was recorded. Otherwise the text depends on
        // whether the rules table knows the number.
        if (rule <= 0)
            return UiTexts["PictureFrame.Identity.RuleMissing"];
        return PictureFrameGeometryRules.IsKnown(rule)
            ? UiTexts.Format("PictureFrame.Identity.Rule", rule)
            : UiTexts.Format("PictureFrame.Identity.RuleUnknown", rule);
    }

    internal static string PictureFrameIdentityReason(PictureFrameIdentityState state)
    {
        // Pending fills in the saved and current rule, unknownRule only the saved one, and an
        // empty reason stays empty. Any other reason is looked up under the PictureFrame.Arg.
        // prefix.
        string reason = state.Reason switch
        {
            "id.why.pending" => UiTexts.Format("PictureFrame.Arg.id.why.pending", state.Rule, PictureFrameGeometryRules.Current),
            "id.why.unknownRule" => UiTexts.Format("PictureFrame.Arg.id.why.unknownRule", state.Rule),
            "" => "",
            _ => UiTexts["PictureFrame.Arg." + state.Reason]
        };
        // Only an unknown state whose structure is also invalid gets the invalid clause appended.
        if (state.State != "unknown" || !state.StructureInvalid)
            return reason;
        return reason + UiTexts["PictureFrame.Arg.ClauseSeparator"] + UiTexts["PictureFrame.Arg.id.why.invalid"];
    }

    internal static string PictureFrameIdentityText(PictureFrameIdentityState state)
    {
        // A ready state gets the short normal text. The others use the invalid or blocked template
        // with state name, reason, saved rule and current rule.
        if (state.Ready)
            return UiTexts.Format("PictureFrame.Identity.NormalValue", PictureFrameRuleName(state.Rule));
        string text = UiTexts.Format(
            state.State == "invalid" ? "PictureFrame.Identity.InvalidValue" : "PictureFrame.Identity.BlockedValue",
            PictureFrameIdentityStateName(state),
            PictureFrameIdentityReason(state),
            PictureFrameRuleName(state.Rule),
            PictureFrameRuleName(PictureFrameGeometryRules.Current));
        // Pending states get an extra preview clause appended.
        if (state.State != "pending")
            return text;
        return text + UiTexts["PictureFrame.Arg.ClauseSeparator"] + UiTexts["PictureFrame.Arg.id.preview"];
    }

    /// <summary>
    /// Returns null when freezing may go ahead. Non-frame templates are never blocked, and frame
    /// instances are blocked until their identity is ready.
    /// </summary>
    private string PictureFrameFreezeBlock(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "decor.picture-frame")
            return null;
        var state = PictureFrameIdentityOf(instance);
        if (!state.Ready)
            return UiTexts.Format("PictureFrame.Identity.FreezeBlocked", instance.SuiteName, PictureFrameIdentityText(state));
        return null;
    }

    public async Task ConfirmPictureFrameIdentityAsync()
    {
        var edit = _pfrEdit;
        // Needs an applied edit with a committed instance and an open panel; otherwise nothing
        // happens.
        if (edit is not { IsApplied: true } || edit.Committed is not { } committed || _pfrPanel is null)
            return;
        if (!PictureFrameNeedsMigration(PictureFrameIdentityOf(committed)))
            return;
        // Draft errors stop confirmation and move focus to the first failing field instead.
        if (edit.DraftErrors.Count > 0)
        {
            PictureFrameLocate(edit.DraftErrors.Keys.First());
            return;
        }
        // If the panel values still match the committed input, migration is confirmed without
        // rebuilding.
        if (PictureFrameSameInput(PictureFrameValues(), committed))
        {
            await ConfirmPictureFrameMigrationAsync("confirm", null, false);
            return;
        }
        if (!edit.CanUseCurrentResult)
            await RebuildPictureFrameAsync(null, null);
        // The awaited rebuild can replace the edit or the pending result, so confirmation goes
        // ahead only if the same edit is current and its candidate is the awaited instance.
        if (!ReferenceEquals(edit, _pfrEdit)
            || _pfrAwait is not { } awaited
            || !ReferenceEquals(edit.Candidate, awaited.Instance))
            return;
        await ConfirmPictureFrameMigrationAsync("edit", awaited.Typed, false);
    }

    /// <summary>
    /// Returns the role's mesh bounding-box size only if the mesh validates and the saved role.x,
    /// role.y and role.z are all finite and each within 0.01 of the measured extent. For example, a
    /// size of 100 against a saved 100.005 passes, while a missing key reads as NaN and gives null.
    /// </summary>
    private static IReadOnlyList<double> PictureFrameSavedSize(CadPartSetTemplateInstance instance, string role)
    {
        var output = instance.Output(role);
        if (output is null)
            return null;
        try
        {
            output.Mesh.Validate(default);
        }
        catch (InvalidDataException)
        {
            return null;
        }
        var (min, max) = DeskPlateGeometryKit.Bounds(output.Mesh);
        double[] size = [max.X - min.X, max.Y - min.Y, max.Z - min.Z];
        double[] saved =
        [
            instance.Measurements.GetValueOrDefault(role + ".x", double.NaN),
            instance.Measurements.GetValueOrDefault(role + ".y", double.NaN),
            instance.Measurements.GetValueOrDefault(role + ".z", double.NaN)
        ];
        if (!saved.All(double.IsFinite) || !saved.Zip(size).All(p => Math.Abs(p.First - p.Second) <= 0.01))
            return null;
        return size;
    }

    private static string PictureFrameShortFingerprint(string fingerprint)
        => fingerprint is { Length: >= 8 } ? fingerprint.Substring(0, 8) : "—";

    private static bool PictureFrameSameValues(IReadOnlyDictionary<string, TemplateParameterValue> a, IReadOnlyDictionary<string, TemplateParameterValue> b)
        => a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out var other) && Equals(p.Value, other));

    private void RefreshPictureFrameIdentityBlock(TemplateSettingsViewModel vm)
    {
        // The block is removed when there is no applied edit with a committed instance, and also
        // when that instance is ready.
        if (_pfrEdit is not { IsApplied: true } edit || edit.Committed is not { } committed)
        {
            vm.SetBlock("identity", null);
            return;
        }
        var state = PictureFrameIdentityOf(committed);
        if (state.Ready)
        {
            vm.SetBlock("identity", null);
            return;
        }
        var block = PfrBlock("identity");
        PfrClear(block);
        // An invalid state is shown as danger and every other non-ready state as a warning, always
        // followed by the rule notice.
        block.Notices =
        [
            new DeskPlateNotice(state.State == "invalid" ? PpNoticeKind.Danger : PpNoticeKind.Warning, PictureFrameIdentityText(state), "Design.PictureFrame.Identity.Banner"),
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PictureFrame.Identity.BannerRule"], "Design.PictureFrame.Identity.Rule")
        ];
        if (_pfrAwait.HasValue)
        {
            block.Notices =
            [
                .. block.Notices,
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["PictureFrame.Identity.DraftAwaiting"], "Design.PictureFrame.Identity.Draft")
            ];
        }
        // The confirm action appears when the state allows migration or a rebuilt draft is
        // waiting.
        block.Actions = state.Migratable || _pfrAwait.HasValue
            ? [new DeskPlateAction(CadTexts["PictureFrame.Identity.ConfirmAction"], new AsyncRelayCommand(ConfirmPictureFrameIdentityAsync), "Design.PictureFrame.Identity.Confirm", "soft", "")]
            : [];
        vm.SetBlock("identity", block);
    }

    internal static bool PictureFrameHistoricGeometryInvalid(CadDocument document, Guid itemId)
    {
        var frozen = document.Items?.FirstOrDefault(i => i.Id == itemId)?.FrozenTemplate;
        // Flags nothing unless the frozen template is a picture frame with a known role and known
        // rule, and a lowercase-hex fingerprint of exactly SplitCollarFrozenScopeLimit characters.
        if (frozen is null
            || frozen.TemplateId != "decor.picture-frame"
            || !PictureFrameTemplateDefinition.AllRoles.Contains(frozen.Role)
            || !PictureFrameGeometryRules.IsKnown(frozen.GeneratorVersion)
            || frozen.GeometryFingerprint is not { Length: SplitCollarFrozenScopeLimit } fingerprint
            || !fingerprint.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
            return false;
        // True when any mesh of the item fails the generator gate. Each mesh's boxed result is
        // fetched or created through PictureFrameFrozenMeshGate, keyed by the mesh object.
        return document.Objects
            .Where(o => o.ItemId == itemId && o.MeshData is not null)
            .Select(o => o.MeshData)
            .ToArray()
            .Any(mesh => !PictureFrameFrozenMeshGate.GetValue(mesh, m => new StrongBox<bool>(PictureFrameGenerator.MeshPassesGate(m, default))).Value);
    }

    private string PictureFrameHistoricText()
        => CadTexts.Format("PictureFrame.Frozen.Banner", UiTexts["PictureFrame.Arg.id.histBad"]);

    private DeskPlateItemCardViewModel PictureFrameFrozenItemCard(CadDocument document, CadDesignItem item)
    {
        // Items whose frozen geometry is not flagged get no picture-frame card.
        if (!PictureFrameHistoricGeometryInvalid(document, item.Id))
            return null;
        var frozen = item.FrozenTemplate;
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("PictureFrame.Card.Title", item.Name),
            Lines =
            [
                new DeskPlateLine(CadTexts["DeskPlate.Card.Source"], CadTexts.Format("PictureFrame.Frozen.SourceValue", PictureFrameRuleName(frozen.GeneratorVersion), frozen.GeometryFingerprint.Substring(0, 8)), "Design.PictureFrame.Frozen.Source"),
                new DeskPlateLine(CadTexts["PictureFrame.Frozen.State"], CadTexts["PictureFrame.Tree.Tag.HistoricInvalid"], "Design.PictureFrame.Frozen.State"),
                new DeskPlateLine(CadTexts["PictureFrame.Frozen.Reason"], UiTexts["PictureFrame.Arg.id.histBad"], "Design.PictureFrame.Frozen.Reason"),
                new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N").Substring(0, 8), "Design.PictureFrame.Frozen.ItemId")
            ],
            Notices = [new DeskPlateNotice(PpNoticeKind.Danger, PictureFrameHistoricText(), "Design.PictureFrame.Frozen.Notice")]
        };
    }

    private string PictureFrameFrozenBanner()
    {
        // The banner shows only when exactly one item is selected and that item is flagged.
        if (_selectedDesignItemIds is [var itemId] && PictureFrameHistoricGeometryInvalid(_session.Document, itemId))
            return PictureFrameHistoricText();
        return null;
    }

    private IReadOnlyList<TemplateOutputBlock> PictureFrameFrozenOutputBlocks(IReadOnlySet<Guid> selected)
    {
        var document = _session.Document;
        string cause = PictureFrameHistoricText();
        // A null item list gives no blocks. Each selected flagged item gets one block, with the
        // same banner text passed as both cause arguments.
        return
        [
            .. (document.Items ?? Array.Empty<CadDesignItem>())
                .Where(i => selected.Contains(i.Id) && PictureFrameHistoricGeometryInvalid(document, i.Id))
                .Select(i => TemplateOutputBlockFor(i.Id, i.Name, "PictureFrame", null, cause, cause, false))
        ];
    }
}
