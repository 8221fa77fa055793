/*
 * Builds the pose and specification readouts of the bearing housing editor panel and routes the
 * user's picks back into the edit session. RefreshBearingHousingPoseBlocks produces one block per
 * role from the parameter values, adding pose advice and envelopes that BearingHousingPoseReading
 * caches per evaluation and role. Selectors are cached and rebuilt when _brhEdit points to another
 * session. Their callbacks capture the session they were made for, so a pick is ignored unless
 * that session is still current. Pose picks write an out.<role> value through
 * ApplyBearingHousingSet, spec picks go through ChangeBearingHousingDimensionAsync on spec.ref,
 * and static helpers turn contacts, part keys and purposes into localized text.
 */
using System.Runtime.CompilerServices;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.BearingHousing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Status text set by a pose pick; held as a function rather than a string, so the message is
    /// formatted only when it is invoked.
    /// </summary>
    private Func<string>? _brhNote;
    /// <summary>
    /// Edit session the cached pose selectors were built for; compared by reference to decide when
    /// the cache must be dropped.
    /// </summary>
    private object? _brhPoseSelectorEdit;
    /// <summary>
    /// Single specification selector, reused across refreshes while the edit session stays the
    /// same.
    /// </summary>
    private DeskPlateSelector? _brhSpecSelector;
    /// <summary>
    /// Edit session _brhSpecSelector was created for; a different session forces a new selector
    /// with a fresh callback.
    /// </summary>
    private object? _brhSpecSelectorEdit;

    private void RefreshBearingHousingPoseBlocks(TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values, BearingHousingEvaluation? source)
    {
        var structure = BearingHousingParameterResolver.Structure(values);
        var members = BearingHousingParameterResolver.Members(values);
        // Pose selectors are enabled only when an edit session exists and its draft has no errors;
        // a null _brhEdit fails the pattern and gives false.
        var saved = _brhEdit is { DraftErrors.Count: 0 };
        foreach (var role in new[] { "body", "ret", "cap" })
        {
            // The body block keeps the automation id pose-readout, while ret and cap get pose-ret
            // and pose-cap.
            var automation = role == "body" ? "pose-readout" : "pose-" + role;
            if (!members.Contains(role))
            {
                // A role missing from the structure's members has its block removed rather than
                // left showing stale data.
                vm.SetBlock(automation, null);
                continue;
            }
            var current = BearingHousingParameterResolver.Pose(values, role);
            var roleName = BearingHousingRoleName(role, structure);
            var lines = new List<DeskPlateLine>
            {
                new(roleName, BearingHousingPoseName(role, current, structure),
                    "Design.BearingHousing.Pose." + role) { WrapLabel = true }
            };
            // Advice and envelope lines are added only when the evaluation is drawable, was built
            // for the same structure as the current values, and the role's mesh has at least one
            // vertex; otherwise the block shows just the current pose.
            if (source is { Drawable: true }
                && source.Spec.Structure == structure
                && source.Mesh(role) is { Vertices.Length: > 0 } mesh)
            {
                // Each advice entry becomes a line with overhang and bed rounded to one decimal;
                // recommended entries get the star prefix and the recommended suffix.
                var (advice, envelopes) = BearingHousingPoseReading(source, role, mesh);
                foreach (var item in advice)
                    lines.Add(new DeskPlateLine(
                        (item.Recommended ? BrhT("Design.BearingHousing.Pose.Star") : "")
                        + BearingHousingPoseName(role, item.Pose, structure),
                        BrhF("Design.BearingHousing.Pose.AdviceValue",
                            BearingHousingParameterResolver.R(item.Overhang, 1), BearingHousingParameterResolver.R(item.Bed, 1))
                        + (item.Recommended ? BrhT("Design.BearingHousing.Pose.AdviceRecommended") : ""),
                        "Design.BearingHousing.Pose.Advice." + role + "." + item.Pose) { WrapLabel = true });
                // product.* = размах корпусов обеих деталей = коробка печати: лимит площадки/чаши.
                if (envelopes.TryGetValue(current, out var envelope))
                {
                    // Only the envelope of the currently chosen pose is reported; a pose with no
                    // envelope entry adds no line.
                    var device = BearingHousingOutputDevice();
                    // The product verdict is over when any extent exceeds this fixed limit; the
                    // device verdict comes separately from the device's own Fits test, so the two
                    // can differ on the same line.
                    var overflow = envelope.Any(v => v > 100.000000001);
                    lines.Add(new DeskPlateLine(
                        BrhT("Design.BearingHousing.Pose.Envelope"),
                        BrhF("Design.BearingHousing.Pose.EnvelopeValue",
                            string.Join(" × ", envelope.Select(BrhMm3)),
                            BrhT(overflow ? "Design.BearingHousing.Pose.ProductOver" : "Design.BearingHousing.Pose.ProductOk"),
                            BrhF(device.Fits(envelope) ? "Design.BearingHousing.Pose.DeviceFits" : "Design.BearingHousing.Pose.DeviceNotFits", device.Name)),
                        "Design.BearingHousing.Pose.Envelope." + role) { WrapLabel = true });
                }
            }
            // Every pose block carries the same informational rule notice.
            var block = BrhReadout(automation, lines, [new DeskPlateNotice(PpNoticeKind.Info,
                BrhT("Design.BearingHousing.Pose.Rule"), "Design.BearingHousing.Pose.Rule")]);
            var caption = BrhF("Design.BearingHousing.Pose.PickName", roleName);
            block.Caption = caption;
            // The same cached selector instance is re-shown on each refresh with fresh options,
            // current value and caption.
            var selector = BearingHousingPoseSelector(role);
            selector.Show(new List<DeskPlateSelectorOption>(
                    BearingHousingTemplateDefinition.PosesOf(role, structure)
                          .Select(p => new DeskPlateSelectorOption(p.Id, BearingHousingPoseName(role, p.Id, structure))))
                , current, caption);
            selector.IsEnabled = saved;
            block.Selector = selector;
            vm.SetBlock(automation, block);
        }
    }

    /// <summary>
    /// Returns the cached selector for a role, creating it on first use; the whole cache is cleared
    /// first when _brhEdit refers to a different session than the one it was filled for.
    /// </summary>
    private DeskPlateSelector BearingHousingPoseSelector(string role)
    {
        if (!ReferenceEquals(_brhPoseSelectorEdit, _brhEdit))
        {
            _brhPoseSelectors.Clear();
            _brhPoseSelectorEdit = _brhEdit;
        }
        if (_brhPoseSelectors.TryGetValue(role, out var cached))
            return cached;
        // The callback captures the session current at creation, so BearingHousingPosePicked can
        // reject picks coming from a selector of an older session.
        var edit = _brhEdit!;
        var selector = new DeskPlateSelector("Design.BearingHousing.Pose.Pick." + role,
            BrhT("Design.BearingHousing.Pose.Pick"),
            key => BearingHousingPosePicked(edit, role, key));
        _brhPoseSelectors[role] = selector;
        return selector;
    }

    /// <summary>
    /// Ignores the pick for a stale or null session, a missing panel, a draft with errors, a key
    /// equal to the current pose, or a key not among the role's pose keys for the current
    /// structure.
    /// </summary>
    private void BearingHousingPosePicked(TemplateEditSession<CadPartSetTemplateInstance> edit, string role, string key)
    {
        if (edit is null || !ReferenceEquals(edit, _brhEdit) || _brhPanel is null || edit.DraftErrors.Count > 0) return;
        var values = BearingHousingValues();
        var structure = BearingHousingParameterResolver.Structure(values);
        if (key == BearingHousingParameterResolver.Pose(values, role)
            || !BearingHousingTemplateDefinition.PoseKeysOf(role, structure).Contains(key)) return;
        var poseName = BearingHousingPoseName(role, key, structure);
        var roleName = BearingHousingRoleName(role, structure);
        // The names are resolved now, but the message is formatted only when the note is invoked.
        _brhNote = () => BrhF("Design.BearingHousing.Host.PosePicked", roleName, poseName);
        // Only out.<role> is written, and that key is also passed as the changed parameter; for
        // example picking pose p for cap writes out.cap = p.
        ApplyBearingHousingSet(new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["out." + role] = new TemplateEnumValue(key)
        }, "out." + role);
    }

    /// <summary>Советы по позам и размах заготовки для каждой позы роли; кэшируется на evaluation.</summary>
    private (IReadOnlyList<BearingHousingPoseAdvice> Advice, IReadOnlyDictionary<string, IReadOnlyList<double>> Envelopes)
        BearingHousingPoseReading(BearingHousingEvaluation source, string role, CadMeshData mesh)
    {
        // Readings are stored per evaluation object in a dictionary with one entry per role; the
        // mesh argument is used only on a miss, so later calls for the same evaluation and role
        // return the first result.
        var readings = _brhPoseReadings.GetValue(source, _ =>
            new Dictionary<string, (IReadOnlyList<BearingHousingPoseAdvice>, IReadOnlyDictionary<string, IReadOnlyList<double>>)>(StringComparer.Ordinal));
        if (readings.TryGetValue(role, out var cached))
            return cached;
        var advice = BearingHousingOutput.Advice(mesh, role, source.Spec.Structure);
        // One envelope per pose of the role: the mesh is placed with that pose's transform and the
        // resulting envelope extents are kept under the pose id.
        var envelopes = BearingHousingTemplateDefinition.PosesOf(role, source.Spec.Structure)
            .ToDictionary(p => p.Id,
                p => (IReadOnlyList<double>)BearingHousingOutput.Place(mesh, BearingHousingOutput.Transform(source.Spec, role, p.Id)).Envelope,
                StringComparer.Ordinal);
        (IReadOnlyList<BearingHousingPoseAdvice>, IReadOnlyDictionary<string, IReadOnlyList<double>>) reading = (advice, envelopes);
        readings[role] = reading;
        return reading;
    }

    /// <summary>
    /// Takes the first rear-face contact as the spigot and the first front-face contact as the
    /// step; either is null when absent, and both are null without an evaluation.
    /// </summary>
    private static (BearingHousingContactResult? Spigot, BearingHousingContactResult? Step) BearingHousingContacts(
        BearingHousingEvaluation? source)
        => source is null
            ? (null, null)
            : (source.Contact.FirstOrDefault(c => c.Spec.Face == BearingHousingStopFace.Rear),
                source.Contact.FirstOrDefault(c => c.Spec.Face == BearingHousingStopFace.Front));

    /// <summary>
    /// A contact whose outside amount exceeds SplitCollarAxisRotationTolerance shows area, allowed
    /// and outside plus whether its band forbids that; otherwise only area and allowed are shown.
    /// </summary>
    private static string BearingHousingContactValue(BearingHousingContactResult contact)
        => contact.Outside > SplitCollarAxisRotationTolerance
            ? BrhF("Design.BearingHousing.Fit.TrueOutValue",
                BrhMm3(contact.Area), BrhMm3(contact.Allowed), BrhMm3(contact.Outside),
                BrhT(contact.Spec.Band.Outside == BearingHousingOutsideBand.Forbid
                    ? "Design.BearingHousing.Fit.OutForbid"
                    : "Design.BearingHousing.Fit.OutUnknown"))
            : BrhF("Design.BearingHousing.Fit.TrueValue", BrhMm3(contact.Area), BrhMm3(contact.Allowed));

    private static DeskPlateNotice? BearingHousingContactNotice(BearingHousingContactResult contact, string automationId)
    {
        // Within the tolerance there is no notice; above it, a forbidding band gives a danger
        // notice and any other band a warning.
        if (contact.Outside <= SplitCollarAxisRotationTolerance)
            return null;
        var forbid = contact.Spec.Band.Outside == BearingHousingOutsideBand.Forbid;
        return new DeskPlateNotice(forbid ? PpNoticeKind.Danger : PpNoticeKind.Warning,
            BrhF(forbid ? "Design.BearingHousing.Fit.OutsideForbid" : "Design.BearingHousing.Fit.OutsideUnknown",
                BearingHousingArgumentText(contact.Spec.Name), BrhMm3(contact.Outside)),
            automationId);
    }

    private static string BearingHousingPartName(BearingHousingEvaluation source, string key)
    {
        // Tries product parts first, then the structure's member roles, then hardware, and falls
        // back to the raw key; a null Product skips the first step.
        var part = source.Product?.Parts.FirstOrDefault(p => p.Key == key);
        if (part is not null)
            return BearingHousingArgumentText(part.Name);
        if (source.Spec.Members.Contains(key))
            return BearingHousingRoleName(key, source.Spec.Structure);
        var hardware = source.Hardware.FirstOrDefault(h => h.Key == key);
        return hardware is null ? key : BearingHousingArgumentText(hardware.Name);
    }

    /// <summary>
    /// Purchased and Reference have their own labels; every other purpose is shown as a print part.
    /// </summary>
    private static string BearingHousingPurposeName(CadPartPurpose purpose) => BrhT(purpose switch
    {
        CadPartPurpose.Purchased => "Design.BearingHousing.Env.Purchased",
        CadPartPurpose.Reference => "Design.BearingHousing.Env.Reference",
        _ => "Design.BearingHousing.Env.Print"
    });

    /// <summary>Выбор спецификации из снимков проекта. Пустой пункт — снять связку.</summary>
    private DeskPlateSelector BearingHousingSpecSelector(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var snapshots = BearingHousingProjectSnapshots(values);
        // The current link is the trimmed spec.ref text; an empty result means no specification is
        // linked.
        var reference = BearingHousingParameterResolver.T(values, "spec.ref").Trim();
        // The first option has an empty key and means unlink; picking it clears the link in the pick
        // handler.
        var options = new List<DeskPlateSelectorOption> { new("", BrhT("Design.BearingHousing.Spec.PickNone")) };
        // Each snapshot is listed under its key and labelled with its name, or with the key when
        // the name is empty.
        options.AddRange(snapshots.Select(s => new DeskPlateSelectorOption(s.Key,
            BrhF("Design.BearingHousing.Spec.PickItem", s.Name.Length > 0 ? s.Name : s.Key, s.Key))));
        // A non-empty reference that matches no option is still added with the stale label and the
        // extra true flag, so the selector can show the current value.
        if (reference.Length > 0 && options.All(o => o.Key != reference))
            options.Add(new DeskPlateSelectorOption(reference,
                BrhF("Design.BearingHousing.Spec.PickStale", reference), true));
        // Rebuilt only when no selector exists or the session changed; the callback captures that
        // session and starts the async handler without awaiting it.
        if (_brhSpecSelector is null || !ReferenceEquals(_brhSpecSelectorEdit, _brhEdit))
        {
            var edit = _brhEdit;
            _brhSpecSelectorEdit = edit;
            _brhSpecSelector = new DeskPlateSelector("Design.BearingHousing.Spec.Pick",
                BrhT("Design.BearingHousing.Spec.PickName"),
                key => _ = BearingHousingSpecPickedAsync(edit!, key));
        }
        _brhSpecSelector.Show(options, reference, BrhT("Design.BearingHousing.Spec.PickName"));
        _brhSpecSelector.IsEnabled = _brhEdit is { DraftErrors.Count: 0 };
        return _brhSpecSelector;
    }

    /// <summary>Снимки спецификаций всех корпусов открытого проекта, без повторов по ключу.
    /// Свой снимок уходит последним.</summary>
    internal IReadOnlyList<BearingHousingSpecSnapshot> BearingHousingProjectSnapshots(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var snapshots = new List<BearingHousingSpecSnapshot>();
        // Only part sets using the bearing housing template contribute, and instances with no
        // readable snapshot are skipped.
        foreach (var instance in _session.PartSets.Select(p => p.Instance)
                     .Where(i => i.TemplateId == "engineering-parts.bearing-housing"))
        {
            var saved = BearingHousingTemplateDefinition.ReadSnapshot(instance.Parameters);
            // Deduplication keeps the first snapshot per key, so if another housing already holds
            // the key of the current values, the own snapshot is not added at all.
            if (saved is not null && snapshots.All(x => x.Key != saved.Key))
                snapshots.Add(saved);
        }
        var own = BearingHousingTemplateDefinition.ReadSnapshot(values);
        if (own is not null && snapshots.All(x => x.Key != own.Key))
            snapshots.Add(own);
        return snapshots;
    }

    private async Task BearingHousingSpecPickedAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit, string key)
    {
        if (edit is null || !ReferenceEquals(edit, _brhEdit) || _brhPanel is null) return;
        var values = BearingHousingValues();
        // Re-picking the linked key is a no-op only when a snapshot can also be read from the
        // values; otherwise the link is reapplied.
        if (key == BearingHousingParameterResolver.T(values, "spec.ref").Trim()
            && BearingHousingTemplateDefinition.ReadSnapshot(values) is not null) return;
        // Null when no project snapshot has the key, which covers the empty unlink option and
        // stale references.
        var snapshot = BearingHousingProjectSnapshots(values).FirstOrDefault(s => s.Key == key);
        try
        {
            await ChangeBearingHousingDimensionAsync("spec.ref", key, snapshot);
        }
        finally
        {
            // The refresh runs even if the change throws, but only while the same session is still
            // current.
            if (ReferenceEquals(edit, _brhEdit))
                RefreshBearingHousingPanel();
        }
    }

    /// <summary>Подпись позы роли: имя из каталога параметров, для позы правки — своё имя.</summary>
    internal static string BearingHousingPoseName(string role, string poseId, BearingHousingStructure structure)
        => poseId == "edit"
            ? BearingHousingArgumentText(BearingHousingOutput.EditPoseName)
            : BearingHousingCatalogText("pose." + role + "." + poseId,
                BearingHousingTemplateDefinition.PoseDef(role, poseId, structure).Name);
}
