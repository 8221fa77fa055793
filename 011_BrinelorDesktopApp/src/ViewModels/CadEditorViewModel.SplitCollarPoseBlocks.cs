/*
 * Builds the read-only split collar panel blocks for the design check, the bill of materials, the
 * print pose and the process device, and hands each one to the settings view model through
 * SetBlock. RefreshSplitCollarOutBlocks fills "status-readout" and "bom-readout" and then always
 * calls RefreshSplitCollarPoseBlock, which fills "pose-readout" from the per-member advice and
 * layout that SplitCollarPoseReading computes and caches per evaluation instance.
 * RefreshSplitCollarProcessBlock is separate and fills "proc-readout" with one selectable chip per
 * process profile. _sclMembers supplies the member set whenever no shown instance is passed. With
 * a null view model every block is still computed but none is set.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.SplitCollar;
using TorviNia.Geometry.Templates;
using Brinelor.Desktop.Update.Contracts;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Fallback member set for the bill of materials, used only when RefreshSplitCollarOutBlocks
    /// receives no shown instance; when both are null, no member lines are listed.
    /// </summary>
    private Brinelor.Desktop.Cad.SplitCollarMemberSet? _sclMembers;
/// <summary>
    /// The "Check" and "OUT" blocks of a split collar (§4.17.3). The engineering rule is owned by
    /// the geometry side (Validate); this block only speaks it. When there is no drawable
    /// draft, it says why, so the check is never silent while being green.
    /// </summary>
    private void RefreshSplitCollarOutBlocks(
        TemplateSettingsViewModel? vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        SplitCollarEvaluation? current,
        bool pending,
        SplitCollarEvaluation? source,
        CadPartSetTemplateInstance? shown)
    {
        // The same error notices end up on both the status block and the BOM block, so one source
        // problem is reported in both places; a null notice leaves both lists empty.
        var sourceNotice = SplitCollarSourceNotice(current, pending, source, shown, "out");
        var errorNotices = sourceNotice is null ? Array.Empty<DeskPlateNotice>() : [sourceNotice];
        var checkLines = SplitCollarStatusLines(source, "Design.SplitCollar.Check").ToList();
        // The readback line is added only when the verdict has at least one item, and it shows
        // three counts, for example 5 items, 1 unconfirmed and 0 mismatches.
        if (source?.ReadbackVerdict is { Items.Count: > 0 } verdict)
        {
            checkLines.Add(new DeskPlateLine(
                SclT("Design.SplitCollar.Check.Readback"),
                SclF("Design.SplitCollar.Check.ReadbackValue", verdict.Items.Count,
                    verdict.Unconfirmed.Count, verdict.Mismatches.Count),
                "Design.SplitCollar.Check.Readback")
            { WrapLabel = true });
        }
        // Notes are hidden while an evaluation is pending or missing. Only info notes that are not
        // output gates are shown, and two notes with the same code and message appear once; the
        // "|" separator keeps code "a" with message "bc" distinct from code "ab" with message "c".
        var warningNotices = pending || source is null
            ? Array.Empty<DeskPlateNotice>()
            : source.Notes
                .Where(n => n.IsInfo && !n.OutputGate)
                .DistinctBy(n => n.Code + "|" + n.Message)
                .Select(n => new DeskPlateNotice(PpNoticeKind.Info, SplitCollarIssueText(n), "Design.SplitCollar.Check.Note." + n.Code))
                .ToArray();
        // The rule line always comes first, followed by the check lines, and error notices are
        // listed before the informational notes.
        vm?.SetBlock("status-readout", SclReadout("status-readout", [
            new DeskPlateLine(SclT("Design.SplitCollar.Check.Rule"), SclT("Design.SplitCollar.Check.RuleValue"), "Design.SplitCollar.Check.Rule"),
            .. checkLines
        ], [.. errorNotices, .. warningNotices]));

        var names = new List<DeskPlateLine>();
        // The shown instance takes precedence over the stored member set, so the listed members
        // match what is on screen.
        var members = shown is not null
            ? SplitCollarMemberSet.Of(shown)
            : _sclMembers;
        if (members is not null)
        {
            // Only printed-purpose engineering lines are kept here. With no source the list is
            // empty, so every purchased line below takes the short form without spec source or
            // in-product text.
            var engineering = source is null
                ? new List<EngineeringBomLine>()
                : SplitCollarParameterResolver.BomLines(source.Spec!)
                    .Where(l => l.Purpose == CadPartPurpose.Printed)
                    .ToList();
            // Active print roles follow their order in AllPrintRoles. A role missing from that
            // list gets index -1 and therefore sorts ahead of all listed ones.
            foreach (var (role, itemId) in members.ActivePrint.OrderBy(p =>
                         SplitCollarTemplateDefinition.AllPrintRoles.ToList().IndexOf(p.Key)))
            {
                // Each print position's own real size (never all three being the same, still not
                // that of the whole collar). An empty draft state has no measurement of its own and
                // falls back to that position's current shape's result, so it never goes blank on a
                // filled-in position.
                double[]? dims = shown?.Output(role) is not null
                    ? [shown.Measurements.GetValueOrDefault(role + ".x"), shown.Measurements.GetValueOrDefault(role + ".y"), shown.Measurements.GetValueOrDefault(role + ".z")]
                    : source?.MemberEnvelope(role)?.Size.ToArray();
                // The full form is used only for exactly three positive sizes, so [40, 20, 0] or a
                // null array falls back to the short form. A role with no recorded version is
                // shown as version 1.
                names.Add(new DeskPlateLine(
                    SplitCollarRoleName(role),
                    dims is { Length: 3 } && dims.All(v => v > 0)
                        ? SclF("Design.SplitCollar.Bom.PrintValueFull", SplitCollarParameterResolver.ShortId(itemId), members.Versions.GetValueOrDefault(role, 1), SclT3(dims), SclT("Design.SplitCollar.Bom.InProduct"))
                        : SclF("Design.SplitCollar.Bom.PrintValue", SplitCollarParameterResolver.ShortId(itemId), members.Versions.GetValueOrDefault(role, 1)),
                    "Design.SplitCollar.Bom.Print." + role) { WrapLabel = true });
            }
            // Purchased roles follow AllPurchasedRoles order, and each is matched to the first
            // engineering line whose PositionKey equals the role.
            foreach (var (role, itemId) in members.Table.Purchased.OrderBy(p =>
                         SplitCollarTemplateDefinition.AllPurchasedRoles.ToList().IndexOf(p.Key)))
            {
                var engineeringLine = engineering.FirstOrDefault(l => l.PositionKey == role);
                names.Add(new DeskPlateLine(
                    SplitCollarRoleName(role),
                    engineeringLine is { } l
                        ? SclF("Design.SplitCollar.Bom.PurchasedValueFull", SplitCollarParameterResolver.ShortId(itemId), SplitCollarArgumentText(l.SpecSource), SclT(l.InProduct ? "Design.SplitCollar.Bom.InProduct" : "Design.SplitCollar.Bom.NotInProduct"))
                        : SclF("Design.SplitCollar.Bom.PurchasedValue", SplitCollarParameterResolver.ShortId(itemId)),
                    "Design.SplitCollar.Bom.Purchased." + role) { WrapLabel = true });
            }
            // Dormant print members carry their own stored version and are listed in the table's
            // enumeration order, without the sorting applied to active roles.
            foreach (var (role, dormant) in members.Table.DormantPrint)
            {
                names.Add(new DeskPlateLine(
                    SplitCollarRoleName(role),
                    SclF("Design.SplitCollar.Bom.DormantPrintValue", SplitCollarParameterResolver.ShortId(dormant.ItemId), dormant.Version),
                    "Design.SplitCollar.Bom.Dormant." + role) { WrapLabel = true });
            }
            foreach (var (role, itemId) in members.Table.DormantPurchased)
            {
                names.Add(new DeskPlateLine(
                    SplitCollarRoleName(role),
                    SclF("Design.SplitCollar.Bom.DormantPurchasedValue", SplitCollarParameterResolver.ShortId(itemId)),
                    "Design.SplitCollar.Bom.Dormant." + role) { WrapLabel = true });
            }
        }
        // Shaft lines depend only on the source, so they appear even when no member set is
        // available. A purchased-purpose shaft reads as included and any other purpose reads as
        // excluded.
        if (source is not null)
        {
            foreach (var shaft in SplitCollarParameterResolver.BomLines(source.Spec!)
                         .Where(l => l.PositionKey == "shaft"))
            {
                names.Add(new DeskPlateLine(
                    SplitCollarArgumentText(shaft.Name),
                    SclT(shaft.Purpose == CadPartPurpose.Purchased
                        ? "Design.SplitCollar.Bom.ShaftIn"
                        : "Design.SplitCollar.Bom.ShaftOut"),
                    "Design.SplitCollar.Bom.Shaft") { WrapLabel = true });
            }
        }
        // The BOM rule notice is always the first notice in this block.
        var bomNotices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, SclT("Design.SplitCollar.Bom.Rule"), "Design.SplitCollar.Bom.Rule"),
        };
        // When the edited values imply a different structure than the parameters of the shown
        // instance, a notice flags that the listed members belong to the shown structure, not to
        // the draft.
        if (shown is not null && SplitCollarParameterResolver.StructureKey(values) != SplitCollarParameterResolver.StructureKey(shown.Parameters))
        {
            bomNotices.Add(new DeskPlateNotice(PpNoticeKind.Info, SclT("Design.SplitCollar.Bom.DraftStructure"), "Design.SplitCollar.Bom.DraftStructure"));
        }
        // BOM notices come before the shared error notices.
        vm?.SetBlock("bom-readout", SclReadout("bom-readout", names, [.. bomNotices, .. errorNotices]));
        // The pose block is rebuilt on every refresh of the out blocks, using the same values and
        // source.
        RefreshSplitCollarPoseBlock(vm, values, source);
    }
private void RefreshSplitCollarPoseBlock(
        TemplateSettingsViewModel? vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        SplitCollarEvaluation? source)
    {
        var lines = new List<DeskPlateLine>();
        // The pose rule notice is always present, even when no pose lines can be produced.
        var notices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, SclT("Design.SplitCollar.Pose.Rule"), "Design.SplitCollar.Pose.Rule"),
        };
        // A seam output pose is warned about whenever IsS02 is false for the current values.
        if (!SplitCollarParameterResolver.IsS02(values) && SplitCollarParameterResolver.T(values, "output.pose") == "seam")
        {
            notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, SclT("Design.SplitCollar.Pose.SeamS01"), "Design.SplitCollar.Pose.SeamS01"));
        }
        // Pose lines are built only for a drawable evaluation whose structure equals the one the
        // current values resolve to. Otherwise the block keeps its notices and shows no lines, so
        // an evaluation of another structure is never presented as current.
        if (source is { Drawable: true } && source.Spec!.Structure == SplitCollarParameterResolver.Structure(values))
        {
            // One output device serves both the per-member fit check and the output condition
            // below.
            var slicer = SplitCollarOutputDevice();
            // Advice and layout come from the per-evaluation cache, so repeated refreshes of the
            // same evaluation do not recompute them.
            var reading = SplitCollarPoseReading(source);
            // Every member's own footing and axis, not the whole collar's (§2.3). A pose is exactly
            // what decides which axis becomes the printer's Z and what then stands on the bed, so
            // the engineering standard has to have a number here rather than a shape.
            foreach (var role in source.Members)
            {
                var member = SplitCollarRoleName(role);
                // Roles skipped by SplitCollarPoseReading, such as those without a mesh or whose
                // advice threw, have no advice entry, but they still get the axis and envelope
                // lines.
                if (reading.Advice.TryGetValue(role, out var advices))
                {
                    foreach (var advice in advices)
                    {
                        // A recommended pose gets the star prefix in its label and a bracketed
                        // value, while others show only the overhang and bed figures passed
                        // through R with 1.
                        lines.Add(new DeskPlateLine(
                            SclF("Design.SplitCollar.Pose.AdviceOf", member, (advice.Recommended ? SclT("Design.SplitCollar.Pose.Star") : "") + SplitCollarPoseName(advice.Pose)),
                            advice.Recommended
                                ? SplitCollarWithBracket(SclF("Design.SplitCollar.Pose.AdviceValue", SplitCollarParameterResolver.R(advice.Overhang, 1), SplitCollarParameterResolver.R(advice.Bed, 1)), "Design.SplitCollar.Pose.AdviceRecommended")
                                : SclF("Design.SplitCollar.Pose.AdviceValue", SplitCollarParameterResolver.R(advice.Overhang, 1), SplitCollarParameterResolver.R(advice.Bed, 1)),
                            "Design.SplitCollar.Pose.Advice." + role + "." + advice.Pose) { WrapLabel = true });
                    }
                }
                // The transform is computed again here rather than read from the cache. An
                // unsupported transform shows its Why text in place of a direction.
                var transform = SplitCollarOutput.Transform(source.Spec!, role, SplitCollarOutputMode.Print);
                lines.Add(new DeskPlateLine(
                    SclF("Design.SplitCollar.Pose.AxisOf", member),
                    transform.Supported
                        ? SplitCollarArgumentText(SplitCollarTemplateDefinition.DirectionName(transform.Direction))
                        : SplitCollarArgumentText(transform.Why),
                    "Design.SplitCollar.Pose.Axis." + role) { WrapLabel = true });
                if (source.PoseEnvelope(role) is { } envelope)
                {
                    var size = envelope.Size;
                    // The product limit is 100 on any side, with a 1e-9 tolerance for rounding:
                    // 100.0000000005 passes and 100.01 is over. The device fit check is
                    // independent, so a member can pass one check and fail the other.
                    var overLimit = size.Any(v => v > 100 + 1e-9);
                    lines.Add(new DeskPlateLine(
                        SclF("Design.SplitCollar.Pose.EnvelopeOf", member),
                        SclF("Design.SplitCollar.Pose.EnvelopeValue", string.Join(" × ", size.Select(SclMm3)), SclT(overLimit ? "Design.SplitCollar.Pose.ProductOver" : "Design.SplitCollar.Pose.ProductOk"), SclF(slicer.Fits(size) ? "Design.SplitCollar.Pose.DeviceFits" : "Design.SplitCollar.Pose.DeviceNotFits", slicer.Name)),
                        "Design.SplitCollar.Pose.Envelope." + role) { WrapLabel = true });
                }
            }
            // The layout line appears only when at least one member had a supported transform and
            // the layout call did not throw.
            if (reading.Layout is { } layout)
            {
                lines.Add(new DeskPlateLine(
                    SclT("Design.SplitCollar.Pose.Layout"),
                    SclF("Design.SplitCollar.Pose.LayoutValue", string.Join(" × ", layout.Total.Select(SclMm3)), layout.Items.Count),
                    "Design.SplitCollar.Pose.Layout") { WrapLabel = true });
            }
            var output = SplitCollarOutputContext.OutputCondition(source.Spec!, slicer);
            lines.Add(new DeskPlateLine(SclT("Design.SplitCollar.Pose.Condition"), SplitCollarArgumentText(output.Note), "Design.SplitCollar.Pose.Condition") { WrapLabel = true });
            // The local fit line is always added with the same fixed geometry text.
            lines.Add(new DeskPlateLine(SclT("Design.SplitCollar.Pose.LocalFit"), SplitCollarArgumentText(SplitCollarGeometryText.T("scc.compared")), "Design.SplitCollar.Pose.LocalFit") { WrapLabel = true });
            var fp = source.AssemblyFingerprint;
            if (!string.IsNullOrEmpty(fp))
            {
                // Only the first 12 characters of the fingerprint are shown, so a 40-character
                // value displays 12 and a shorter one is shown whole; a null or empty fingerprint
                // adds no line.
                lines.Add(new DeskPlateLine(SclT("Design.SplitCollar.Pose.AssemblyFp"), fp.Length > 12 ? fp[..12] : fp, "Design.SplitCollar.Pose.AssemblyFp") { WrapLabel = true });
            }
        }
        // The block is set even when it has no lines, which replaces any earlier pose readout.
        vm?.SetBlock("pose-readout", SclReadout("pose-readout", lines, notices));
    }
/// <summary>
/// Returns advice per member and an optional print layout for one evaluation, cached by that
/// evaluation instance so each evaluation is analysed once.
/// </summary>
private SplitCollarPoseReadingValue SplitCollarPoseReading(SplitCollarEvaluation source)
    {
        if (_sclPoseReadings.TryGetValue(source, out var cached))
        {
            return cached;
        }
        // Role keys are compared ordinally, matching the exact-key lookups in
        // RefreshSplitCollarPoseBlock.
        var advice = new Dictionary<string, IReadOnlyList<SplitCollarPoseAdvice>>(StringComparer.Ordinal);
        SplitCollarPrintLayout? layout = null;
        var items = new List<(string Role, CadMeshData Mesh, SplitCollarOutputTransform Transform)>();
        foreach (var role in source.Members)
        {
            var mesh = source.Mesh(role);
            // A position with no surface has no footing of its own (§2.3).
            if (mesh is null || mesh.Vertices is not { Length: > 0 })
            {
                continue;
            }
            // Only these two exception types are swallowed, and the role is then skipped. If
            // Advice succeeds and Transform throws, the advice is kept but the role stays out of
            // the layout.
            try
            {
                advice[role] = SplitCollarOutput.Advice(mesh, role, source.Spec!.Structure);
                var transform = SplitCollarOutput.Transform(source.Spec!, role, SplitCollarOutputMode.Print);
                // Only members with a supported print transform enter the layout.
                if (transform.Supported)
                {
                    items.Add((role, mesh, transform));
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
            }
        }
        // A layout failure leaves the layout null, and the pose block then omits its layout line.
        try
        {
            if (items.Count > 0)
            {
                layout = SplitCollarOutput.Layout(items, preferPrintability: false);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
        }
        var value = new SplitCollarPoseReadingValue(advice, layout);
        // The result is stored even when advice is empty or the layout is null, so a failed
        // analysis is not retried for the same evaluation.
        _sclPoseReadings.AddOrUpdate(source, value);
        return value;
    }
/// <summary>A generated pose's catalog text (§3.1.1); the displayed name for a stored one may come from translated state.</summary>
    internal static string SplitCollarPoseName(string poseId)
        => poseId == "edit"
            ? SclT("Design.SplitCollar.Pose.Edit")
            : SplitCollarCatalogText("pose." + poseId, SplitCollarTemplateDefinition.PoseName(poseId));
/// <summary>
/// Fills "proc-readout" with the chosen process device, one chip per profile and an optional clear
/// action.
/// </summary>
private void RefreshSplitCollarProcessBlock(TemplateSettingsViewModel? vm, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var device = SplitCollarParameterResolver.T(values, "process.device");
        var profiles = SplitCollarProcessProfiles();
        // Commands exist only when an edit session is present and its draft has no errors. A null
        // edit session counts as not ready, which leaves the chips and the clear action without
        // commands.
        var ready = _sclEdit?.DraftErrors is { Count: 0 };
        var chips = new List<DeskPlateChip>();
        // Each chip's id uses SourceId, or StableKey when it is null. The chip is marked selected
        // when its SourceId equals the stored device, and picking a profile without a SourceId
        // stores an empty device.
        chips.AddRange(profiles.Select(p => new DeskPlateChip(
            p.SourceDisplayName ?? p.Name,
            p.DimensionText,
            "Design.SplitCollar.Proc.Pick." + SplitCollarSafeId(p.SourceId ?? p.StableKey),
            ready ? new RelayCommand(() => SetSplitCollarProcessDevice(p.SourceId ?? "")) : null,
            p.SourceId == device)));
        // A blank or whitespace-only device reads as unset, a matching profile shows its display
        // name, and any other value is shown raw through the unlisted text.
        var selected = device.Trim().Length == 0
            ? SclT("Design.SplitCollar.Proc.Unset")
            : profiles.FirstOrDefault(p => p.SourceId == device) is { } picked
                ? (picked.SourceDisplayName ?? picked.Name)
                : SclF("Design.SplitCollar.Proc.Unlisted", device);
        var block = SclBlock("proc-readout");
        SclClear(block, false, false, false);
        block.Lines =
        [
            new DeskPlateLine(
                SclT("Design.SplitCollar.Proc.Device"),
                selected,
                "Design.SplitCollar.Proc.Device") { WrapLabel = true }
        ];
        block.Chips = chips;
        // The clear action is offered whenever the stored device has any characters, so a
        // whitespace-only device shows the unset label but still gets a clear action.
        block.Actions = device.Length == 0
            ? []
            : [new DeskPlateAction(SclT("Design.SplitCollar.Proc.Clear"), ready ? new RelayCommand(() => SetSplitCollarProcessDevice("")) : null, "Design.SplitCollar.Proc.Clear", "ghost", SclT("Design.SplitCollar.Panel.DraftFirst"))];
        // The process rule notice replaces any earlier notices on this block.
        block.Notices = [new DeskPlateNotice(PpNoticeKind.Info, SclT("Design.SplitCollar.Proc.Rule"), "Design.SplitCollar.Proc.Rule")];
        vm?.SetBlock("proc-readout", block);
    }
}
