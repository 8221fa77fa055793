/*
 * Handles the picture frame template: freeze blocking, membership checks and the save gate built
 * on them, copy regeneration, and frozen print pose. The frame style comes from the "use"
 * parameter and falls back to "desk" when the parameter is absent or is not a TemplateEnumValue.
 * That fallback is repeated in the membership check, the message builder and the copy
 * regeneration, so all three work from the same role set. PictureFrameMembers produces a
 * missing/extra/duplicate state, and PictureFrameMemberProblem turns it into the message that
 * EnsurePictureFrameMembersSavable throws.
 */
using TorviNia.Core.Models;
using System.IO;
using System.Runtime.CompilerServices;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PictureFrame;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    private static string? PictureFrameFreezeBlockDefault(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "decor.picture-frame") return null;
        var identity = PictureFrameGenerator.Identity(instance);
        // Unlike the photo plaque check, every identity that is not ready blocks; no reason is
        // exempt.
        return identity.Ready
            ? null
            : $"「{instance.SuiteName}」生成身份不正常（{PictureFrameParameterResolver.Phrase(identity.Reason, identity.Rule, PictureFrameGeometryRules.Current)}）：不能解除模板关联或复制为普通物品，先按当前规则重新生成并确认迁移";
    }

    public static PictureFrameMemberState? PictureFrameMembers(
        CadDocument document,
        CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(instance);
        // Returns null both for other templates and for a picture frame whose members are all in
        // order.
        if (instance.TemplateId != "decor.picture-frame") return null;
        var style = instance.Parameters.TryGetValue("use",
            out var value) && value is TemplateEnumValue item ? item.Value : "desk";
        var roles = PictureFrameTemplateDefinition.Members(PictureFrameTemplateDefinition.StyleOf(style));
        var present = (document.Items ?? []).Select(i => i.Id).ToHashSet();
        // A role is missing when it has no output, its ItemId is Guid.Empty, or no document item
        // has that id.
        var missing = roles.Where(r => instance.Output(r) is not { } output
            || output.ItemId == Guid.Empty || !present.Contains(output.ItemId)).ToList();
        // Extra means an output whose role is not among the style's roles.
        var extra = instance.Outputs.Where(o => !roles.Contains(o.Role)).Select(o => o.Role).ToList();
        // Compares the distinct item id count with the output count. For example, two outputs that
        // both hold Guid.Empty give 1 ≠ 2, so they are flagged as duplicate.
        var duplicate = instance.Outputs.Select(o => o.ItemId).Distinct().Count() != instance.Outputs.Count;
        return missing.Count == 0 && extra.Count == 0 && !duplicate
            ? null : new PictureFrameMemberState(missing, extra, duplicate);
    }

    public static string? PictureFrameMemberProblem(CadDocument document, CadPartSetTemplateInstance instance)
    {
        var state = PictureFrameMembers(document, instance);
        if (state is null) return null;
        var style = instance.Parameters.TryGetValue("use",
            out var value) && value is TemplateEnumValue item ? item.Value : "desk";
        string fmt(IReadOnlyList<string> roles) =>
            string.Join("、", roles.Select(r => PictureFrameTemplateDefinition.RoleName(
                PictureFrameTemplateDefinition.StyleOf(style), r)));
        // Appends the missing, extra and duplicate sections in that order, each starting with a
        // colon, so several problems appear together in one message.
        return $"「{instance.SuiteName}」成员不完整"
            + (state.Missing.Count > 0 ? $"：缺少 {fmt(state.Missing)}" : "")
            + (state.Extra.Count > 0 ? $"：多出 {fmt(state.Extra)}" : "")
            + (state.Duplicate ? "：成员编号重复" : "")
            + "——不能保存或输出该实例（不静默重建，先撤销或重新打开该模板补齐成员）";
    }

    private void EnsurePictureFrameMembersSavable()
    {
        foreach (var location in PartSets)
        {
            var problem = PictureFrameMemberProblem(Document, location.Instance);
            // Fails the save with code "B-PFR-MEMBERS" on the first broken part set.
            if (problem != null) throw new PartSetBlockedException("B-PFR-MEMBERS", problem);
        }
    }

    private static CadPartSetTemplateInstance RegeneratePictureFrameCopy(CadPartSetTemplateInstance copy)
    {
        var style = copy.Parameters.TryGetValue("use",
            out var value) && value is TemplateEnumValue item ? item.Value : "desk";
        var roles = PictureFrameTemplateDefinition.Members(PictureFrameTemplateDefinition.StyleOf(style));
        // Requires every style role to have an output and the output count to equal the role
        // count, so an extra output also stops the copy; document presence is not checked here.
        if (roles.Any(r => copy.Output(r) == null) || copy.Outputs.Count != roles.Count)
        {
            throw new InvalidDataException($"「{copy.SuiteName}」成员与使用方式不一致，不能复制");
        }
        var itemIds = copy.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        var names = copy.Outputs.ToDictionary(o => o.Role, o => o.Name, StringComparer.Ordinal);
        var fresh = PictureFrameGenerator.Generate(new PictureFrameGenerationRequest(
            copy.InstanceId, copy.Parameters, itemIds, names, copy.Origin, copy.SuiteName, 1));
        // Keeps each copied non-null name by role and resets every output's revision to 1.
        return fresh with
        {
            Outputs = fresh.Outputs.Select(o => o with
            { Name = names.GetValueOrDefault(o.Role) ?? o.Name, Revision = 1 }).ToArray()
        };
    }

    /// <summary>
    /// Returns null unless an output maps to the source item and has a PrintPose; the composed
    /// frame's Origin is zeroed.
    /// </summary>
    private static CadRigidPose? PictureFrameFrozenPrintPose(CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
    {
        if (instance.TemplateId != "decor.picture-frame") return null;
        var output = instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id);
        if (output?.PrintPose is null) return null;
        return output.PrintFrame.Compose(sourceItem.SourceFrame) with { Origin = CadVector3.Zero };
    }
}
