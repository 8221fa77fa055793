// Left out of the build (011_remove.txt): RecordSplitCollarOutputs and SplitCollarOutputConditionNote, moved unchanged
// from CadEditorViewModel.SplitCollarOutputRecords.cs. Unreached: RecordSplitCollarOutputs is called only by CadEditorViewModel.CadOutputConfirm.cs ConfirmCadOutputAsync (called
// nowhere; the live output confirm is CadOutput.cs ConfirmCadOutputPreviewCoreAsync), SplitCollarOutputConditionNote only by the
// uncalled 366 SplitCollarOutputConditionDetail. Both need a split-collar output-context model (SplitCollarOutputContext.Members/
// Device/AssemblyFingerprint/ConditionNote) that 016 lacks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SplitCollar;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Gathers one entry per exported suite member and per exported frozen item. It then prunes
    /// stale owners, merges the entries and writes the history together with the manifest. Any
    /// failure while gathering returns before anything is written.
    /// </summary>
    internal void RecordSplitCollarOutputs(CadDocument document, IReadOnlyList<Guid> ids,
        CadOutputIntent intent, IReadOnlyCollection<Guid> recommendedItems,
        SplitCollarDevice? device, string? exportPath = null)
    {
        // A read-only session records no output.
        if (_session.IsReadOnly) return;
        var additions = new List<(Guid Owner, SplitCollarOutputEntry Entry)>();
        // One timestamp is taken up front, so every entry and the manifest share it.
        var recordedAt = DateTimeOffset.UtcNow;
        // Seconds-precision UTC text in invariant culture keeps the stored value independent of
        // the user's locale.
        string recordedAtText = recordedAt.ToUniversalTime()
            .ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        // Every intent other than SendToSlice is recorded as "export".
        string action = intent == CadOutputIntent.SendToSlice ? "slice" : "export";
        var instances = CadDesignSession.LocatePartSets(document)
            .Where(x => x.Instance.TemplateId == "engineering-parts.split-collar")
            .Select(x => x.Instance);
        // Each part set's exported outputs are split by whether the item uses the recommended
        // pose, so each group's context is built in one mode. For example, item A (recommended)
        // and item B (edit) give two groups and two contexts.
        foreach (var instance in instances)
        foreach (var confirmed in instance.Outputs.Where(o => ids.Contains(o.ItemId))
                     .GroupBy(o => recommendedItems.Contains(o.ItemId)))
        {
            var output = SplitCollarOutputContextFor(instance, [.. confirmed.Select(o => o.ItemId)],
                confirmed.Key, device, document);
            // A group that cannot be placed ends the call, and the additions gathered so far are
            // discarded.
            if (output is null) return;
            foreach (var member in output.Members)
            {
                // A member that fails the product check or has no envelope also ends the call
                // without writing.
                if (!member.Product.Ok || member.Envelope is null) return;
                additions.Add((instance.InstanceId, new SplitCollarOutputEntry
                {
                    Member = member.Role,
                    Item = member.ItemId?.ToString("N"),
                    InstanceVersion = instance.ResultVersion,
                    MemberVersion = member.MemberVersion,
                    Signature = member.Signature,
                    Rule = instance.GeneratorVersion,
                    Pose = member.Transform.PoseId,
                    Rotation = member.Transform.EditAngle,
                    Size = SplitCollarRecordSize(member.Envelope),
                    ProductOk = member.Product.Ok,
                    Device = output.Device?.Id,
                    Fits = member.Eligibility.Fits,
                    OutputPoseFingerprint = member.OutputPoseFingerprint,
                    Direction = member.Direction,
                    ProcessDevice = member.Condition.Device,
                    Material = member.Condition.Material,
                    LayerHeight = member.Condition.LayerHeightR6,
                    AssemblyFingerprint = output.AssemblyFingerprint,
                    SourceDigest = null,
                    Frozen = false,
                    Action = action,
                    At = recordedAtText,
                    SizePolicy = SplitCollarSizePolicyToken
                }));
            }
        }
        // This second pass covers frozen items. Ids that belong to a live suite were handled above
        // and are skipped.
        foreach (var id in ids)
        {
            if (SplitCollarSuiteOf(document, id) is not null) continue;
            var item = SplitCollarFrozenItemOf(document, id);
            if (item is null) continue;
            var entry = SplitCollarFrozenOutputEntry(document, item,
                recommendedItems.Contains(id), device, action, recordedAtText);
            // A frozen item whose entry cannot be built ends the call as well.
            if (entry is null) return;
            additions.Add((item.Id, entry));
        }
        // With nothing to add, the stored history and manifest stay untouched.
        if (additions.Count == 0) return;
        var outputs = ReadSplitCollarOutputs();
        // Live owners come from the session document, which need not be the document argument.
        var live = CadDesignSession.LocatePartSets(_session.Document)
            .Select(x => x.Instance.InstanceId).ToHashSet();
        // Frozen split-collar items count as live owners, so their stored history survives the
        // pruning.
        foreach (var frozen in _session.Document.Items ?? [])
            if (frozen.FrozenTemplate?.TemplateId == "engineering-parts.split-collar")
                live.Add(frozen.Id);
        // ToArray takes a snapshot of the stale keys, since the dictionary cannot be changed while
        // it is being enumerated.
        foreach (var key in outputs.Keys.Where(k => !live.Contains(k)).ToArray())
            outputs.Remove(key);
        foreach (var (owner, entry) in additions)
        {
            if (!outputs.TryGetValue(owner, out var records)) outputs[owner] = records = [];
            records.Add(entry);
            // Keep the newest six per item.
            var same = records.Where(r => r.Item == entry.Item).ToArray();
            // Entries are appended in order, so the oldest come first. With seven entries for one
            // item, Take(1) removes the oldest. Math.Max keeps the count at zero when there are
            // six or fewer, and entries for other items are untouched.
            foreach (var drop in same.Take(Math.Max(0, same.Length - 6))) records.Remove(drop);
        }
        // The history and the manifest are stored together under one project extension key.
        _session.SetProjectExtension(SplitCollarOutputsKey,
            SplitCollarOutputsPayload(outputs, SplitCollarManifestFor(document, ids, intent,
                recommendedItems, device, exportPath, recordedAt)));
    }

    /// <summary>
    /// Builds a readable note for one item: the target text, a line for this condition, the
    /// context's condition note when needed, then the BOM lines.
    /// </summary>
    internal string? SplitCollarOutputConditionNote(CadDocument document,
        CadPartSetTemplateInstance instance, Guid itemId)
    {
        // Returns null when the item is not an output of this instance or when there is no
        // drawable saved model; no fresh evaluation is tried here.
        if (instance.Outputs.FirstOrDefault(o => o.ItemId == itemId) is null
            || SplitCollarSavedModel(instance) is not { Drawable: true } model) return null;
        // The recommended pose applies only when it is switched on and the item is used for
        // manufacturing.
        bool recommended = UseRecommendedPrintPose && ItemOutputUse == DesktopItemOutputUse.Manufacturing;
        // The device prepared for output takes precedence over the current output device.
        var device = _cadOutputPreparedSplitCollarDevice ?? SplitCollarOutputDevice();
        // The pattern needs exactly one member; zero or several members give null.
        if (SplitCollarOutputContextFor(instance, [itemId], recommended, device, document) is not { Members: [var member] } context)
            return null;
        string reading = SclT("Design.SplitCollar.Arg.ReadingSeparator");
        var lines = new List<string>
        {
            SplitCollarTargetText(document, itemId, device, member.Transform),
            SclF("Design.SplitCollar.Output.ThisCondition", device.Name,
                member.Condition.Device ?? SclT("Design.SplitCollar.Output.ProcessUnconfirmed"),
                SplitCollarArgumentText(SplitCollarTemplateDefinition.DirectionName(member.Direction)))
        };
        // The context note is added when the process device is unconfirmed or differs from the
        // project's device.
        if (member.Condition.Device is null
            || member.Condition.Device != member.Condition.ProjectDevice)
            lines.Add(SplitCollarArgumentText(context.ConditionNote));
        lines.AddRange(SplitCollarBomLines(instance, model));
        // The lines are joined with the localized reading separator, not with line breaks.
        return string.Join(reading, lines);
    }
}
