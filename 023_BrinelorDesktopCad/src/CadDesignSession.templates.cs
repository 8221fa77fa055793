/*
 * Supports the pattern coaster and photo plaque templates in three ways: it regenerates a copied
 * instance, it derives the print pose and template record kept when a member item is frozen into a
 * plain item, and it checks photo plaque membership before saving. Each copy regeneration maps
 * roles to the copy's existing item ids and names, calls the template's generator, then restores
 * the copied names and resets every revision to 1. Each per-template helper returns null when the
 * instance's TemplateId is a different template. EnsurePhotoPlaqueSavable runs
 * PhotoPlaqueMemberProblem over every part set against the session Document.
 */
using TorviNia.Core.Models;
using System.IO;
using System.Runtime.CompilerServices;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PatternCoaster;
using TorviNia.Geometry.Templates.PhotoPlaque;
using TorviNia.Geometry.Templates.PictureFrame;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// 模板副本重新生成、冻结为普通物品时的打印姿态与模板信息，
/// 以及成员物品完整性的保存门槛。
/// </summary>
public sealed partial class CadDesignSession
{
    /// <summary>
    /// Throws InvalidDataException when the copy has no "body" output or
    /// PatternCoasterResourceProblem reports a problem, so generation only runs on a coaster with
    /// its body and resources in place.
    /// </summary>
    private static CadPartSetTemplateInstance RegeneratePatternCoasterCopy(CadPartSetTemplateInstance copy)
    {
        var body = copy.Output("body");
        if (body == null)
        {
            throw new InvalidDataException(
                $"「{copy.SuiteName}」没有杯垫本体成员，不能复制");
        }

        var resourceProblem = PatternCoasterResourceProblem(copy);
        if (resourceProblem != null) throw new InvalidDataException(resourceProblem);

        // ToDictionary throws ArgumentException if two outputs share a role, so a copy with
        // duplicate roles fails here before generation.
        var itemIds = copy.Outputs.ToDictionary(
            o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        var names = copy.Outputs.ToDictionary(
            o => o.Role, o => o.Name, StringComparer.Ordinal);
        // The SVG source is read back from the copy's stored inputs and set on the request,
        // because the positional arguments carry only parameters, ids, names, origin and suite
        // name.
        var stored = PatternCoasterGenerator.InputsFromInstance(copy);
        var fresh = PatternCoasterGenerator.Generate(new PatternCoasterGenerationRequest(
                copy.InstanceId,
                copy.Parameters,
                itemIds,
                names,
                copy.Origin,
                copy.SuiteName,
                ResultVersion: 1)
            { SvgSource = stored.SvgSource });

        // A copied name replaces the generated one whenever the copy has a non-null name for that
        // role; otherwise the generator's name stays.
        return fresh with
        {
            Outputs = fresh.Outputs.Select(o => o with
            {
                Name = names.GetValueOrDefault(o.Role) ?? o.Name,
                Revision = 1
            }).ToArray()
        };
    }

    /// <summary>
    /// Finds the output whose ItemId is the source item. It returns null when that output is absent
    /// or has no PrintPose. Otherwise it composes the output's PrintFrame with the item's
    /// SourceFrame and zeroes Origin, so the result carries no translation.
    /// </summary>
    private static CadRigidPose? PatternCoasterFrozenPrintPose(
        CadPartSetTemplateInstance instance,
        CadDesignItem sourceItem)
    {
        if (instance.TemplateId != "decor.pattern-coaster") return null;
        var output = instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id);
        if (output?.PrintPose is null) return null;
        return output.PrintFrame.Compose(sourceItem.SourceFrame) with { Origin = CadVector3.Zero };
    }

    private static CadFrozenTemplateInfo? PatternCoasterFrozenTemplate(
        CadPartSetTemplateInstance instance,
        CadDesignItem sourceItem)
    {
        if (instance.TemplateId != "decor.pattern-coaster") return null;
        var output = instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id);
        // Without a geometry fingerprint on the matching output, no frozen template record is
        // produced.
        if (output?.GeometryFingerprint is not { } fp) return null;
        return new CadFrozenTemplateInfo(instance.TemplateId, output.Role,
            instance.GeneratorVersion, fp);
    }

    private static string? PhotoPlaqueFreezeBlockDefault(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "decor.photo-plaque") return null;
        var identity = PhotoPlaqueGenerator.Identity(instance);
        // An identity that is not ready blocks unlinking or copying, except when its reason is
        // "id.why.resource". For example, Ready false with reason "id.why.resource" returns null,
        // while any other reason returns the message.
        return identity.Ready || identity.Reason == "id.why.resource"
            ? null
            : $"「{instance.SuiteName}」生成身份不正常（{PhotoPlaqueParameterResolver.Phrase(identity.Reason, identity.Rule, PhotoPlaqueGeometryRules.Current)}）：不能解除模板关联或复制为普通物品，先按当前规则重新生成并确认迁移";
    }

    /// <summary>
    /// 照片挂牌成员缺齐检查：按挂法应有的成员物品缺失、或成员数量不符时，
    /// 返回不能保存或输出该实例的提示（不静默重建）。
    /// </summary>
    public static string? PhotoPlaqueMemberProblem(CadDocument document, CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(instance);
        if (instance.TemplateId != "decor.photo-plaque") return null;
        var expected = PhotoPlaqueTemplateDefinition.MembersOf(
            PhotoPlaqueParameterResolver.Mount(instance.Parameters));
        // A null Items list counts as no items, so every expected role is then reported missing.
        var present = (document.Items ?? System.Array.Empty<CadDesignItem>())
            .Select(i => i.Id).ToHashSet();
        // A role counts as missing when it has no output, when its ItemId is Guid.Empty, or when
        // no document item has that id.
        var missing = expected
            .Where(r => instance.Output(r) is not { ItemId: var id } || id == System.Guid.Empty || !present.Contains(id))
            .ToList();
        // A count mismatch also fails even when nothing is missing. For example, a mount expecting
        // 2 roles with 3 present outputs gives an empty missing list and 3 ≠ 2, so the message
        // then lists both expected roles.
        if (missing.Count > 0 || instance.Outputs.Count != expected.Count)
        {
            return $"「{instance.SuiteName}」缺少成员物品（{string.Join("、", (missing.Count > 0 ? (IReadOnlyList<string>)missing : expected)
                .Select(PhotoPlaqueTemplateDefinition.RoleName))}）——不能保存或输出该实例（不静默重建，先撤销或重新打开该模板）";
        }
        return null;
    }

    private void EnsurePhotoPlaqueSavable()
    {
        // Throws on the first part set with a problem, so later part sets are not checked in that
        // call.
        foreach (var location in PartSets)
        {
            var problem = PhotoPlaqueMemberProblem(Document, location.Instance);
            if (problem != null)
            {
                throw new PartSetBlockedException("B-PLQ-MEMBERS", problem);
            }
        }
    }

    private static CadPartSetTemplateInstance RegeneratePhotoPlaqueCopy(CadPartSetTemplateInstance copy)
    {
        // Only checks that each expected role has an output; unlike PhotoPlaqueMemberProblem, it
        // checks neither the output count nor document presence.
        if (PhotoPlaqueTemplateDefinition.MembersOf(PhotoPlaqueParameterResolver.Mount(copy.Parameters)).Any(r => copy.Output(r) == null))
        {
            throw new InvalidDataException(
                $"「{copy.SuiteName}」成员不完整，不能复制");
        }

        var itemIds = copy.Outputs.ToDictionary(
            o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        var names = copy.Outputs.ToDictionary(
            o => o.Role, o => o.Name, StringComparer.Ordinal);
        var fresh = PhotoPlaqueGenerator.Generate(new PhotoPlaqueGenerationRequest(
                copy.InstanceId,
                copy.Parameters,
                itemIds,
                names,
                copy.Origin,
                copy.SuiteName,
                ResultVersion: 1)
            { Source = PhotoPlaqueGenerator.SourceFromInstance(copy) });

        // ImageSources and SignalFields are taken from the copy, replacing whatever the generator
        // returned for them.
        var result = fresh with
        {
            Outputs = fresh.Outputs.Select(o => o with
            {
                Name = names.GetValueOrDefault(o.Role) ?? o.Name,
                Revision = 1
            }).ToArray(),
            ImageSources = copy.ImageSources,
            SignalFields = copy.SignalFields
        };
        return result;
    }

    private static CadRigidPose? PhotoPlaqueFrozenPrintPose(
        CadPartSetTemplateInstance instance,
        CadDesignItem sourceItem)
    {
        if (instance.TemplateId != "decor.photo-plaque") return null;
        var output = instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id);
        if (output?.PrintPose is null) return null;
        return output.PrintFrame.Compose(sourceItem.SourceFrame) with { Origin = CadVector3.Zero };
    }

    private static CadFrozenTemplateInfo? PhotoPlaqueFrozenTemplate(
        CadPartSetTemplateInstance instance,
        CadDesignItem sourceItem)
    {
        if (instance.TemplateId != "decor.photo-plaque") return null;
        var output = instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id);
        if (output?.GeometryFingerprint is not { } fp) return null;
        // Image sources go into the frozen record only when the KeepSource parameter is true and
        // the instance has at least one source; otherwise they are null.
        var imageSources = (PhotoPlaqueParameterResolver.KeepSource(instance.Parameters)
            && instance.ImageSources is { Count: > 0 }) ? instance.ImageSources : null;
        return new CadFrozenTemplateInfo(instance.TemplateId, output.Role,
            instance.GeneratorVersion, fp) { ImageSources = imageSources };
    }
}
