/*
 * Reads the output records kept in the project extension under SplitCollarOutputsKey and turns
 * them into localized text, alongside helpers for output target, bill-of-materials and migration
 * messages. ReadSplitCollarOutputs parses the stored JSON into entry lists keyed by owner.
 * SplitCollarLastOutputText picks an item's last entry and renders it through
 * SplitCollarOutputSummary, which uses SplitCollarEntryText to tell an absent field from a
 * recorded null. ConfirmCadOutputMigrationAsync opens the editor on the problem instance before
 * confirming its identity.
 */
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

public sealed partial class CadEditorViewModel : ObservableObject
{
    internal Dictionary<Guid, List<SplitCollarOutputEntry>> ReadSplitCollarOutputs()
    {
        // An absent extension, a non-object root or a missing or non-object "items" member all
        // yield this empty dictionary rather than an error.
        var result = new Dictionary<Guid, List<SplitCollarOutputEntry>>();
        var ext = _session.GetProjectExtension(SplitCollarOutputsKey);
        if (ext is not { ValueKind: System.Text.Json.JsonValueKind.Object } root
            || !root.TryGetProperty("items", out var items)
            || items.ValueKind != System.Text.Json.JsonValueKind.Object)
            return result;
        foreach (var prop in items.EnumerateObject())
        {
            // Owner keys must be 32 hex digits in "N" form; malformed keys and non-array values
            // are skipped without a message.
            if (!Guid.TryParseExact(prop.Name, "N", out var owner)
                || prop.Value.ValueKind != System.Text.Json.JsonValueKind.Array) continue;
            var list = new List<SplitCollarOutputEntry>();
            foreach (var element in prop.Value.EnumerateArray())
            {
                // Each element is re-parsed from its raw text because FromJson takes a JsonNode;
                // elements it rejects as null are dropped, and array order is kept for the
                // last-match lookup below.
                var parsed = SplitCollarOutputEntry.FromJson(
                    System.Text.Json.Nodes.JsonNode.Parse(element.GetRawText()));
                if (parsed is not null) list.Add(parsed);
            }
            // If a property name repeats, the later list replaces the earlier one.
            result[owner] = list;
        }
        return result;
    }

    /// <summary>
    /// Three cases: key absent gives the Unrecorded text, key present with a null value gives the
    /// caller's empty text, otherwise the value itself.
    /// </summary>
    private static string SplitCollarEntryText(
        SplitCollarOutputEntry entry, string key, string? value, string empty)
        => entry.Has(key) ? value ?? empty : SclT("Design.SplitCollar.Output.Unrecorded");

    // An output possession row reads back the recorded fields. A missing field is itself
    // a fact (an interrupted old entry), so every absence prints explicitly.
    internal static string SplitCollarOutputSummary(
        SplitCollarOutputEntry entry, SplitCollarStructure structure)
    {
        string unrecorded = SclT("Design.SplitCollar.Output.Unrecorded");
        // Any recorded action other than "slice", including a recorded null, reads as export.
        string action = !entry.Has("act") ? unrecorded
            : entry.Action == "slice" ? SclT("Design.SplitCollar.Output.ActionSlice")
            : SclT("Design.SplitCollar.Output.ActionExport");
        // A named pose is shown by its display name and an unknown string is printed raw; an
        // "edit" pose shows its angle, or the matrix wording when "rot" is present but holds no
        // angle.
        string pose;
        if (!entry.Has("pose"))
            pose = unrecorded;
        else if (entry.Pose != "edit")
            pose = entry.Pose is { } p && SplitCollarTemplateDefinition.IsPose(p)
                ? SplitCollarArgumentText(SplitCollarTemplateDefinition.PoseName(p))
                : entry.Pose ?? unrecorded;
        else if (!entry.Has("rot"))
            pose = SclF("Design.SplitCollar.Output.RecPoseRotUnrecorded", SplitCollarArgumentText(
                SplitCollarGeometryText.T("sco.edit")));
        else
            pose = entry.Rotation is { } a
                ? SplitCollarArgumentText(SplitCollarGeometryText.T(
                    "sco.edit.angle", SplitCollarParameterResolver.JsNumber(a)))
                : SclF("Design.SplitCollar.Output.RecPoseMatrix", SplitCollarArgumentText(
                    SplitCollarGeometryText.T("sco.edit")));
        // Signatures of eight or more characters are cut to their first eight; shorter ones print
        // whole.
        string sig = SplitCollarEntryText(entry, "sig",
            entry.Signature is { Length: >= 8 } s ? s[..8] : entry.Signature, unrecorded);
        string device = SplitCollarEntryText(entry, "dev", entry.Device,
            SclT("Design.SplitCollar.Output.ProcessUnconfirmed"));
        string procDevice = SplitCollarEntryText(entry, "procDev", entry.ProcessDevice,
            SclT("Design.SplitCollar.Output.ProcessUnconfirmed"));
        // A recorded size counts only with exactly three values; any other count prints as
        // unrecorded.
        string size = entry.Has("size")
            ? entry.Size is { Count: 3 } d ? SclSize3(d) : unrecorded
            : unrecorded;
        // A present but null "fits" means the process was not confirmed, which differs from a
        // missing key.
        string fits = entry.Has("fits")
            ? entry.Fits is { } f ? SclT(f
                ? "Design.SplitCollar.Output.TargetFits"
                : "Design.SplitCollar.Output.RecNotFits")
            : SclT("Design.SplitCollar.Output.ProcessUnconfirmed")
            : unrecorded;
        // Holds the text of the "t" field (entry.At).
        string rate = SplitCollarEntryText(entry, "t", entry.At, unrecorded);
        // Argument order must match the placeholders of the RecLine format string.
        string result = SclF("Design.SplitCollar.Output.RecLine", action,
            SplitCollarEntryText(entry, "ver",
                entry.InstanceVersion?.ToString(CultureInfo.InvariantCulture), unrecorded),
            SplitCollarRoleName(entry.Member),
            SplitCollarEntryText(entry, "mv",
                entry.MemberVersion?.ToString(CultureInfo.InvariantCulture), unrecorded),
            sig, pose, size, device, fits, procDevice, rate);
        // Read the fields rather than a fixed constant: an instance-only entry records a
        // null source digest while its assembly fingerprint is still present.
        if ((entry.Frozen ?? false) || entry.SourceDigest != null)
            result += SclT("Design.SplitCollar.Arg.ClauseSeparator") + SclF(
                "Design.SplitCollar.Output.RecSource",
                SplitCollarEntryText(entry, "srcFp",
                    entry.SourceDigest is { Length: >= 12 } sd ? sd[..12] : entry.SourceDigest, unrecorded));
        else
            result += SclT("Design.SplitCollar.Arg.ClauseSeparator") + SclF(
                "Design.SplitCollar.Output.RecAssembly",
                SplitCollarEntryText(entry, "asmFp",
                    entry.AssemblyFingerprint is { Length: >= 12 } af
                        ? af[..12] : entry.AssemblyFingerprint, unrecorded));
        // The result is one line: the RecLine text plus one clause, either the source digest
        // (first 12 characters) or the assembly fingerprint.
        return result;
    }

    internal string? SplitCollarLastOutputText(
        Guid owner, Guid itemId, SplitCollarStructure structure)
    {
        // The extension is parsed afresh on every call; null means the owner has no records.
        if (!ReadSplitCollarOutputs().TryGetValue(owner, out var entries)) return null;
        // Item ids are compared in "N" form, the same form the stored Item strings are matched
        // against.
        var key = itemId.ToString("N");
        // The last matching entry in stored order wins; null when the item has none.
        var last = entries.LastOrDefault(r => r.Item == key);
        return last is null ? null : SclF("Design.SplitCollar.Output.LastOutput",
            SplitCollarOutputSummary(last, structure));
    }

    /// <summary>
    /// Each of three values is rounded to 4 decimals away from zero; adding 0.0 turns a negative
    /// zero into positive zero, so -0.00001 is stored as 0 rather than -0. Any other count gives
    /// null.
    /// </summary>
    private static IReadOnlyList<double>? SplitCollarRecordSize(IReadOnlyList<double>? size)
        => size is not { Count: 3 } ? null
        : (IReadOnlyList<double>)size.Select(v => Math.Round(v, 4, MidpointRounding.AwayFromZero) + 0.0).ToArray();

    private static string SplitCollarSizePolicyToken => SplitCollarSourceScope.PolicyToken;

    public bool HasCadOutputMigrationAction => SplitCollarMigrationProblemOf(CadOutputProblemItemId) is not null;

    /// <summary>
    /// Returns the instance holding the item only when its identity still needs migration, so a
    /// null id, an item outside any instance or an up-to-date instance all give null.
    /// </summary>
    private CadPartSetTemplateInstance? SplitCollarMigrationProblemOf(Guid? itemId)
    {
        if (itemId is not { } id) return null;
        var instance = SplitCollarSuiteOf(_session.Document, id);
        return instance is not null && SplitCollarNeedsMigration(SplitCollarIdentityOf(instance))
            ? instance : null;
    }

    [RelayCommand]
    private async Task ConfirmCadOutputMigrationAsync()
    {
        // Does nothing when the formal document cannot be modified or the problem item no longer
        // needs migration.
        if (!CanModifyFormalDocument || SplitCollarMigrationProblemOf(CadOutputProblemItemId) is not { } instance) return;
        CloseCadOutputPreview();
        // Opens the editor on the instance only if another instance, or none, is being edited.
        if (_sclEdit?.InstanceId != instance.InstanceId)
            await EditSplitCollarAsync(instance);
        // If opening did not end on this instance, stops so the identity confirmation cannot apply
        // to a different edit session.
        if (_sclEdit?.InstanceId != instance.InstanceId) return;
        await ConfirmSplitCollarIdentityAsync();
    }

    private string SplitCollarTargetText(CadDocument document, Guid itemId,
        SplitCollarDevice device, SplitCollarOutputTransform transform)
    {
        string target;
        // Checks run in order: unsupported transform, no prepared fit yet, size over limit, fits,
        // and otherwise out of device bounds.
        if (!transform.Supported)
            target = SclF("Design.SplitCollar.Output.TargetUnsupported",
                SplitCollarArgumentText(transform.Why));
        else if (SplitCollarPreparedFitOf(document, itemId) is not { } fit)
            target = SclT("Design.SplitCollar.Output.TargetPending");
        else if (!fit.SizeOk)
            target = SclF("Design.SplitCollar.Output.TargetSizeOver", SclSize3(fit.Size));
        else if (fit.Fits)
            target = SclT("Design.SplitCollar.Output.TargetFits");
        else
        {
            // The device build volume is shown in X, Y, Z order.
            string deviceSize = SclSize3([device.X, device.Y, device.Z]);
            // Only the wording changes with the intent; the device size is the same in both.
            target = CurrentCadOutputIntent == CadOutputIntent.SendToSlice
                ? SclF("Design.SplitCollar.Output.TargetOutSlice", deviceSize)
                : SclF("Design.SplitCollar.Output.TargetOutExport", deviceSize);
        }
        return SclF("Design.SplitCollar.Output.TargetMfg", target);
    }

    private IEnumerable<string> SplitCollarBomLines(CadPartSetTemplateInstance instance,
        SplitCollarEvaluation model)
    {
        // Without an envelope size no lines are produced at all.
        if (model.EnvelopeSize is null) yield break;
        var bom = SplitCollarBomOf(instance, model);
        string list = SclT("Design.SplitCollar.Arg.ListSeparator");
        // Member, product, install plan and install result lines always appear; purchased,
        // dormant, reference and limit lines only when their lists are non-empty.
        yield return SclF("Design.SplitCollar.Output.BomMembers",
            string.Join(list, bom.SuiteMembers));
        if (bom.Purchased.Count > 0)
            yield return SclF("Design.SplitCollar.Output.BomPurchased",
                string.Join(list, bom.Purchased));
        if (bom.Dormant.Count > 0)
            yield return SclF("Design.SplitCollar.Output.BomDormant",
                string.Join(list, bom.Dormant));
        if (bom.References.Count > 0)
            yield return SclF("Design.SplitCollar.Output.BomReferences",
                string.Join(list, bom.References));
        yield return SclF("Design.SplitCollar.Output.BomProduct", bom.Product);
        yield return bom.InstallPlan;
        yield return bom.InstallResult;
        if (bom.Limits.Count > 0)
            yield return SclF("Design.SplitCollar.Output.BomLimits",
                string.Join(SclT("Design.SplitCollar.Arg.ClauseSeparator"), bom.Limits));
    }

    /// <summary>
    /// First 8 hex digits of the id in "N" form.
    /// </summary>
    private static string SplitCollarShortId(Guid id) => id.ToString("N")[..8];
}
