/*
 * Gates split-collar and stencil part-set template instances in a CAD design session, deciding
 * whether each may be saved, frozen (detached from its template) or copied, and builds the
 * localized message that explains a block. The static problem methods return null when an instance
 * passes and a message when it does not. The freeze and save gates chain the member check with
 * member-table, identity and ID-conflict checks, pair the first failure with a block code, and the
 * Ensure methods turn such a result into a PartSetBlockedException. The copy helpers regenerate an
 * instance from the copy's own parameters and reset member revisions to 1, and the frozen-template
 * helpers derive a member's print pose, restrictions, local frame and source conditions. Most
 * checks return null or empty for instances of another template, so callers can run them over
 * every part set.
 */
using Brinelor.Desktop.Cad;
using System.Text.Json;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using TorviNia.AiClient;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.SplitCollar;
using TorviNia.Geometry.Templates.Stencil;
using SkiaSharp;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Importing;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    /// <summary>夹紧螺母 ID 状态源：成员表无效时报告为 invalid，否则按派生的身份状态报告。</summary>
    public static SplitCollarIdentityReport SplitCollarIdentityOf(CadDocument document, CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(instance);
        // The member table is read first and kept in the report whether or not it is valid, so
        // callers can inspect the read result and its problem text.
        var read = TorviNia.Core.Templates.SplitCollarMemberTables.Read(instance.Parameters);
        // 冲突按当前文档测量（FR-016 派生层），绝不写进参数。
        IReadOnlyList<SplitCollarIdConflict> conflicts = SplitCollarIdentityConflicts(document, instance.InstanceId);
        // Conflicts go to the generator only when there is at least one; an empty list is passed
        // as null.
        SplitCollarIdentityState identity = TorviNia.Geometry.Templates.SplitCollar.SplitCollarGenerator.Identity(
            instance, conflicts: conflicts.Count > 0 ? conflicts : null);
        // A bad member table overrides whatever state the identity derivation produced: the
        // report's state becomes "invalid", but the derived identity is still attached.
        if (read.Status != SplitCollarMemberTableStatus.Ok)
        {
            return new SplitCollarIdentityReport("invalid", identity, read, conflicts,
                SplitCollarSessionText.T("ses.id.table", read.Problem!));
        }
        return new SplitCollarIdentityReport(identity.State, identity, read, conflicts,
            TorviNia.Core.Templates.SplitCollarParameterResolver.IdentityWhy(identity));
    }

    /// <summary>ID 受阻的门禁原因（成员表会话门禁的并列项）；null = 可放行。</summary>
    public static string? SplitCollarIdentityProblem(CadDocument document, CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(instance);
        // Instances of any other template pass this gate unconditionally.
        if (instance.TemplateId != "engineering-parts.split-collar")
        {
            return null;
        }
        SplitCollarIdentityReport report = SplitCollarIdentityOf(document, instance);
        // The tail text depends on the state: "invalid" gets the invalid tail, and any other
        // not-ready state gets the history tail.
        if (!report.Ready)
        {
            string tail = SplitCollarSessionText.T(report.State == "invalid" ? "ses.id.tail.invalid" : "ses.id.tail.history");
            return SplitCollarSessionText.T("ses.id.blocked", instance.SuiteName, report.StateName, report.Why, tail);
        }
        // 存量引用另按当前规则重验。
        if (TorviNia.Geometry.Templates.SplitCollar.SplitCollarGenerator.Recheck(instance) is { } refused)
        {
            // The recheck is reached only when the identity is ready, so a blocked identity
            // message always takes precedence over a recheck refusal.
            return SplitCollarSessionText.T("ses.id.recheck", instance.SuiteName, refused.Why);
        }
        return null;
    }

    /// <summary>成员表会话门禁：角色缺失 / 多余成员 / 成员数不符 / 采购件缺号。</summary>
    public static string? SplitCollarMemberProblem(CadDocument document, CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(instance);
        if (instance.TemplateId != "engineering-parts.split-collar")
        {
            return null;
        }
        TorviNia.Core.Templates.SplitCollarStructure structure =
            TorviNia.Core.Templates.SplitCollarParameterResolver.Structure(instance.Parameters);
        // The expected roles come from the structure resolved from the current parameters, so
        // changing parameters can change which members are required.
        IReadOnlyList<string> roles = TorviNia.Core.Templates.SplitCollarTemplateDefinition.PrintRoles(structure);
        // If the document has no item list, nothing counts as present, and every expected role is
        // reported missing.
        HashSet<Guid> present = document.Items?.Select(i => i.Id).ToHashSet() ?? [];
        List<string> missing = roles
            .Where(r =>
            {
                TorviNia.Core.Templates.CadPartSetTemplateOutput? output = instance.Output(r);
                // A role counts as missing when it has no output, its item id is empty, or that
                // item is no longer in the document.
                return output is null || output.ItemId == Guid.Empty || !present.Contains(output.ItemId);
            })
            .ToList();
        // 多出的未知角色不会出现在 missing 里（missing 按当前角色枚举）。
        List<string> extra = instance.Outputs
            .Where(o => !roles.Contains(o.Role, StringComparer.Ordinal))
            .Select(o => o.Role)
            .ToList();
        // The checks run in a fixed order (missing, extra, count mismatch, missing purchased ids),
        // and only the first failure is reported.
        if (missing.Count > 0)
        {
            return SplitCollarSessionText.T("ses.member.missing", instance.SuiteName,
                string.Join("、", missing.Select(TorviNia.Core.Templates.SplitCollarTemplateDefinition.RoleName)));
        }
        if (extra.Count > 0)
        {
            return SplitCollarSessionText.T("ses.member.extra", instance.SuiteName,
                string.Join("、", extra.Select(TorviNia.Core.Templates.SplitCollarTemplateDefinition.RoleName)));
        }
        // This catches duplicates that the two role checks cannot see: for example, 3 expected
        // roles with 4 outputs, two of which share a role, leave missing and extra empty but fail
        // this count.
        if (instance.Outputs.Count != roles.Count)
        {
            return SplitCollarSessionText.T("ses.member.mismatch", instance.SuiteName,
                string.Join("、", roles.Select(TorviNia.Core.Templates.SplitCollarTemplateDefinition.RoleName)));
        }
        // An invalid member table is not reported here: missingPurchased stays null and this gate
        // passes, leaving the table problem to the identity and save gates.
        TorviNia.Core.Templates.SplitCollarMemberTableRead? read =
            TorviNia.Core.Templates.SplitCollarMemberTables.Read(instance.Parameters);
        IReadOnlyList<string>? missingPurchased =
            read is { Status: TorviNia.Core.Templates.SplitCollarMemberTableStatus.Ok, Table: { } table }
                ? TorviNia.Core.Templates.SplitCollarParameterResolver.MissingPurchased(structure, table)
                : null;
        return missingPurchased is { Count: > 0 }
            ? SplitCollarSessionText.T("ses.member.purchased", instance.SuiteName,
                string.Join("、", missingPurchased.Select(TorviNia.Core.Templates.SplitCollarTemplateDefinition.RoleName)))
            : null;
    }

    /// <summary>「解除关联」的门禁：成员校验 + 身份校验两条关卡的综合。</summary>
    public static (string Code, string Message)? SplitCollarFreezeProblem(CadDocument document, CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(instance);
        if (instance.TemplateId != "engineering-parts.split-collar")
        {
            return null;
        }
        // The member gate runs first, and the identity gate is consulted only when members are
        // complete, so at most one problem and its code are returned.
        if (SplitCollarMemberProblem(document, instance) is { } memberProblem)
        {
            return (SplitCollarMemberBlockCode, memberProblem);
        }
        return SplitCollarIdentityProblem(document, instance) is { } idProblem
            ? (SplitCollarIdentityBlockCode, idProblem)
            : null;
    }

    /// <summary>保存门禁：成员、成员表与 ID 冲突任一不通过即阻断。</summary>
    public static (string Code, string Message)? SplitCollarSaveProblem(CadDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Every split-collar part set in the document is checked, and the first failing instance
        // stops the scan. This gate checks members, table validity and ID conflicts, but not the
        // identity state or the recheck.
        foreach (CadPartSetLocation part in LocatePartSets(document).Where(x => x.Instance.TemplateId == "engineering-parts.split-collar"))
        {
            CadPartSetTemplateInstance template = part.Instance;
            if (SplitCollarMemberProblem(document, template) is { } memberProblem)
            {
                return (SplitCollarMemberBlockCode, memberProblem);
            }
            TorviNia.Core.Templates.SplitCollarMemberTableRead read =
                TorviNia.Core.Templates.SplitCollarMemberTables.Read(template.Parameters);
            if (read.Status != TorviNia.Core.Templates.SplitCollarMemberTableStatus.Ok)
            {
                // A table failure reuses the table state label and the same table-problem text as
                // the identity report.
                return (SplitCollarIdentityBlockCode, SplitCollarSessionText.T("ses.save.identity",
                    template.SuiteName, SplitCollarSessionText.T("ses.id.state.table"), SplitCollarSessionText.T("ses.id.table", read.Problem!)));
            }
            // ID 冲突同样阻断保存。
            if (SplitCollarIdentityConflicts(document, template.InstanceId) is { Count: > 0 } conflicts)
            {
                return (SplitCollarIdentityBlockCode, SplitCollarConflictText("ses.save.identity", template.SuiteName, conflicts));
            }
        }
        return null;
    }

    /// <summary>冲突消息拼接。</summary>
    private static string? SplitCollarConflictText(string key, string suite, IReadOnlyList<SplitCollarIdConflict> conflicts)
        => SplitCollarSessionText.T(key, suite, TorviNia.Core.Templates.SplitCollarParameterResolver.Phrase("id.state.conflict"),
            TorviNia.Core.Templates.SplitCollarParameterResolver.Phrase(
                "id.why.conflict",
                string.Join("；", conflicts.Select(c => c.Message))));

    /// <summary>保存前硬闸：有问题即抛 PartSetBlockedException。</summary>
    private void EnsureSplitCollarSavable()
    {
        (string Code, string Message)? problem = SplitCollarSaveProblem(Document);
        // A null result means every split collar passed and saving may proceed.
        if (problem is { } value)
        {
            throw new PartSetBlockedException(value.Code, value.Message);
        }
    }

    /// <summary>
    /// Regenerates a copied split collar from its own parameters, as the bearing housing copy
    /// does: the source must have all members, the copy keeps its member ids and names and starts
    /// at result version 1 with every output at revision 1.
    /// </summary>
    private CadPartSetTemplateInstance RegenerateSplitCollarCopy(CadPartSetTemplateInstance source, CadPartSetTemplateInstance copy)
    {
        // Completeness is required of the source instance, not the copy; the copy's outputs only
        // supply ids and names.
        if (SplitCollarMemberProblem(Document, source) is { } reason)
            throw new PartSetBlockedException(SplitCollarMemberBlockCode, reason);
        // Item ids and names are keyed by role with ordinal comparison, so regeneration reuses the
        // copy's existing member items rather than creating new ones.
        var itemIds = copy.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        var names = copy.Outputs.ToDictionary(o => o.Role, o => o.Name, StringComparer.Ordinal);
        var regenerated = SplitCollarGenerator.Generate(new SplitCollarGenerationRequest(
            copy.InstanceId, copy.Parameters, itemIds, names, copy.Origin, copy.SuiteName, 1));
        // After generation, the result version is forced to 1, each output takes the copy's name
        // for its role (falling back to the generated name), and every revision is reset to 1.
        return regenerated with
        {
            ResultVersion = 1,
            Outputs = [.. regenerated.Outputs.Select(output => output with
            {
                Name = names.GetValueOrDefault(output.Role) ?? output.Name,
                Revision = 1,
            })],
        };
    }

    /// <summary>复制实例的参数：成员表无效或 ID 冲突时阻断；否则沿用来源参数，
    /// 并为采购件重新分配 ID。</summary>
    private IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>
        SplitCollarCopyParameters(CadPartSetTemplateInstance source)
    {
        TorviNia.Core.Templates.SplitCollarMemberTableRead read =
            TorviNia.Core.Templates.SplitCollarMemberTables.Read(source.Parameters);
        // An invalid table blocks copying with the same blocked-identity wording used by the
        // identity gate, using the invalid tail.
        if (read.Status != TorviNia.Core.Templates.SplitCollarMemberTableStatus.Ok)
        {
            throw new PartSetBlockedException(SplitCollarIdentityBlockCode,
                SplitCollarSessionText.T("ses.id.blocked", source.SuiteName, SplitCollarSessionText.T("ses.id.state.table"),
                    SplitCollarSessionText.T("ses.id.table", read.Problem!), SplitCollarSessionText.T("ses.id.tail.invalid")));
        }
        // Conflicts block copying with the commit wording, whereas the save gate uses the save
        // wording for the same conflicts.
        if (SplitCollarIdentityConflicts(Document, source.InstanceId) is { Count: > 0 } conflicts)
        {
            throw new PartSetBlockedException(SplitCollarIdentityBlockCode, SplitCollarConflictText("ses.commit.identity", source.SuiteName, conflicts));
        }
        var original = source.Parameters;
        // The copy starts from the source parameters with the copy-specific records applied on
        // top, and the purchased roles are then derived from that modified structure.
        Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> records =
            TorviNia.Core.Templates.SplitCollarParameterResolver.Apply(
                original, TorviNia.Core.Templates.SplitCollarParameterResolver.RecordsForCopy());
        // The pool is seeded with the ids already occupied in the document, so each Reserve call
        // below gives one purchased role an id not already taken there.
        TorviNia.Core.Templates.SplitCollarIdPool pool =
            new(SplitCollarOccupiedIds(Document), null);
        // The new member table holds only freshly reserved purchased ids; the dormant print
        // members and the third map start empty.
        var members = new TorviNia.Core.Templates.SplitCollarMemberTable(
            TorviNia.Core.Templates.SplitCollarTemplateDefinition.PurchasedRoles(
                    TorviNia.Core.Templates.SplitCollarParameterResolver.Structure(records))
                .ToDictionary(r => r, _ => pool.Reserve(), StringComparer.Ordinal),
            new Dictionary<string, TorviNia.Core.Templates.SplitCollarDormantPrintMember>(StringComparer.Ordinal),
            new Dictionary<string, Guid>(StringComparer.Ordinal));
        // The rebuilt table is written back into the parameter records, and those records become
        // the copy's parameters.
        return TorviNia.Core.Templates.SplitCollarMemberTables.Write(records, members);
    }

    /// <summary>成员的冻结印刷位姿；非夹紧螺母实例或无印刷位姿时为 null。</summary>
    private static TorviNia.Core.Models.CadRigidPose? SplitCollarFrozenPrintPose(
        CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
    {
        // Null is returned when the template differs, when the item is not one of this instance's
        // outputs, or when that output has no print pose.
        if (instance.TemplateId != "engineering-parts.split-collar"
            || instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id) is not { PrintPose: not null } output)
        {
            return null;
        }
        // 冻结印刷位姿 = 印刷框架 ∘ 原件的型体框架，原点归零。
        return output.PrintFrame.Compose(sourceItem.SourceFrame) with { Origin = TorviNia.Core.Models.CadVector3.Zero };
    }

    // 生成记录的模板标识、输出角色、几何指纹、制造限制与来源条件
    internal static TorviNia.Core.Models.CadFrozenTemplateInfo? SplitCollarFrozenTemplate(
        CadPartSetTemplateInstance instance, CadDesignItem sourceItem)
    {
        // Only outputs with a geometry fingerprint produce frozen info, and the fingerprint is
        // copied into both the source identity and the result.
        if (instance.TemplateId != "engineering-parts.split-collar"
            || instance.Outputs.FirstOrDefault(o => o.ItemId == sourceItem.Id) is not { GeometryFingerprint: { } fp } output)
        {
            return null;
        }
        // An empty restriction list is stored as null on the frozen info, not as an empty list.
        IReadOnlyList<string> restrictions = SplitCollarManufacturingRestrictions(instance);
        string? localFrame = SplitCollarLocalFrame(instance);
        // The instance id is formatted with the "N" specifier and invariant culture, giving 32 hex
        // digits without hyphens.
        TorviNia.Core.Templates.SplitCollarSourceIdentity identity = new(
            TorviNia.Geometry.Templates.SplitCollar.SplitCollarSourceScope.PolicyToken, instance.InstanceId.ToString("N", System.Globalization.CultureInfo.InvariantCulture),
            instance.ResultVersion, output.Role, fp, instance.GeneratorVersion,
            instance.TemplateId, 1,
            localFrame);
        // Source conditions are projected from the current parameters together with this identity,
        // then stored as a dictionary on the frozen info.
        TorviNia.Core.Templates.SplitCollarSourceCondition condition =
            TorviNia.Core.Templates.SplitCollarSourceCondition.Project(instance.Parameters, identity);
        return new TorviNia.Core.Models.CadFrozenTemplateInfo(
            instance.TemplateId, output.Role, instance.GeneratorVersion, fp)
        {
            ManufacturingRestrictions = restrictions.Count > 0 ? restrictions : null,
            SourceConditions = condition.ToDictionary(),
        };
    }

    /// <summary>夹紧螺母实例的制造限制：输出门禁的问题代码（去重）。非该模板实例时返回空。</summary>
    public static IReadOnlyList<string> SplitCollarManufacturingRestrictions(CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        if (instance.TemplateId != "engineering-parts.split-collar")
        {
            return [];
        }
        // The evaluator runs with Store set to false, and only the issue codes from its output
        // gate are kept. Duplicate codes collapse ordinally, keeping the first occurrence of each.
        IReadOnlyList<string> restrictions = TorviNia.Geometry.Templates.SplitCollar.SplitCollarEvaluator.Evaluate(
            TorviNia.Geometry.Templates.SplitCollar.SplitCollarInputs.Of(instance.Parameters) with { Store = false })
            .OutputGate
            .Select(issue => issue.Code)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        return restrictions;
    }

    /// <summary>局部框架：实例原点加 place.x/y/z 偏移、单位姿态；缺任一键时返回 null。</summary>
    public static string? SplitCollarLocalFrame(CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        // All three placement measurements must be present; if any is missing, there is no local
        // frame at all.
        if (!instance.Measurements.TryGetValue("place.x", out double dx)
            || !instance.Measurements.TryGetValue("place.y", out double dy)
            || !instance.Measurements.TryGetValue("place.z", out double dz))
        {
            return null;
        }
        // 单位姿态。
        double[] half = [1, 0, 0, 0, 1, 0, 0, 0, 1];
        // The frame position is the instance origin plus the offsets, for example origin (10, 0,
        // 5) with place (2, 3, 0) gives (12, 3, 5), and the orientation is the 3×3 identity
        // matrix.
        return TorviNia.Core.Templates.SplitCollarSourceCondition.FormatFrame(
            (instance.Origin.X + dx, instance.Origin.Y + dy, instance.Origin.Z + dz), half);
    }

    /// <summary>两个半件的编辑位姿互换；实例不存在或半件缺失时抛出。</summary>
    public void SwapSplitCollarHalves(Guid instanceId)
    {
        // Only split-collar instances match; an unknown id or another template throws the "gone"
        // message.
        CadPartSetTemplateInstance steady = (PartSets
                .FirstOrDefault(x => x.Instance.InstanceId == instanceId
                    && x.Instance.TemplateId == "engineering-parts.split-collar")
                ?? throw new InvalidOperationException(SplitCollarSessionText.T("ses.gone"))).Instance;
        CadPartSetTemplateOutput? pos = steady.Output("halfPosY");
        CadPartSetTemplateOutput? neg = steady.Output("halfNegY");
        // If a half has no output, its id is null, and no item matches the comparison, so a
        // missing output and a deleted item both throw the same halves-missing message.
        CadDesignItem position = Items.FirstOrDefault(i => i.Id == pos?.ItemId)
            ?? throw new InvalidOperationException(SplitCollarSessionText.T("ses.halves.missing", steady.SuiteName));
        // Both poses are read before the single SetItemEditPoses call, so each half receives the
        // other's original pose rather than one already swapped.
        CadDesignItem negative = Items.FirstOrDefault(i => i.Id == neg?.ItemId)
            ?? throw new InvalidOperationException(SplitCollarSessionText.T("ses.halves.missing", steady.SuiteName));
        // 互换两半的编辑位姿。
        SetItemEditPoses(new Dictionary<Guid, CadRigidPose>
        {
            [position.Id] = negative.EditPose,
            [negative.Id] = position.EditPose,
        });
    }

    /// <summary>给定物品所属的夹紧螺母实例成员名；限制列表为空。找不到时为 null。</summary>
    private (string Name, IReadOnlyList<string> Restrictions)? SplitCollarRestrictedInstanceOwner(IReadOnlySet<Guid> itemIds)
    {
        // The first split-collar instance that owns any of the given items wins. Its name prefers
        // the item's current name over the output's name, and the restriction list is always
        // empty.
        foreach (CadPartSetLocation location in PartSets.Where(x => x.Instance.TemplateId == "engineering-parts.split-collar"))
        {
            CadPartSetTemplateOutput? output = location.Instance.Outputs.FirstOrDefault(o => itemIds.Contains(o.ItemId));
            if (output is not null)
            {
                return (Items.FirstOrDefault(i => i.Id == output.ItemId)?.Name ?? output.Name, []);
            }
        }
        return null;
    }

    /// <summary>镂空模板实例的身份门禁：身份不正常时给出原因，否则为 null。</summary>
    private static string? StencilFreezeBlockDefault(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "craft.stencil")
        {
            return null;
        }
        // Only the identity readiness is checked here; member completeness is handled separately
        // by StencilMemberProblem.
        StencilIdentityState identity = StencilGenerator.Identity(instance);
        return identity.Ready
            ? null
            : $"「{instance.SuiteName}」生成身份不正常（{StencilParameterResolver.IdentityWhy(identity)}）：不能解除模板关联或复制为普通物品，先按当前规则重新生成并确认迁移";
    }

    /// <summary>镂空模板实例的成员门禁：必须恰有一个存在于文档中的主体成员。</summary>
    public static string? StencilMemberProblem(CadDocument document, CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(instance);
        if (instance.TemplateId != "craft.stencil")
        {
            return null;
        }
        HashSet<Guid> present = document.Items?.Select(i => i.Id).ToHashSet() ?? [];
        // The instance passes only when it has exactly one output, that output is the body, its id
        // is not empty, and that item exists in the document.
        if (instance.Output("body") is { } body
            && body.ItemId != Guid.Empty
            && present.Contains(body.ItemId)
            && instance.Outputs.Count == 1)
        {
            return null;
        }
        return $"「{instance.SuiteName}」缺少成员物品（{StencilTemplateDefinition.RoleName("body")}）——不能保存或输出该实例（不静默重建，先撤销或重新打开该模板）";
    }

    /// <summary>保存前硬闸：任一镂空模板实例成员不完整即抛 PartSetBlockedException。</summary>
    private void EnsureStencilSavable()
    {
        // Every part set is passed in; non-stencil instances return null from the member check and
        // are skipped.
        foreach (CadPartSetLocation location in PartSets)
        {
            string? problem = StencilMemberProblem(Document, location.Instance);
            if (problem is not null)
            {
                // All stencil member failures share the block code "B-STC-MEMBERS".
                throw new PartSetBlockedException("B-STC-MEMBERS", problem);
            }
        }
    }

    /// <summary>复制体的重新生成：按原参数重算，成员沿用原名并将修订号重置为 1，
    /// 图案与图片来源保持不变。</summary>
    private static CadPartSetTemplateInstance RegenerateStencilCopy(CadPartSetTemplateInstance copy)
    {
        // An incomplete copy throws InvalidDataException here, not the PartSetBlockedException
        // used by the other gates.
        if (copy.Output("body") is not { } body || copy.Outputs.Count != 1)
        {
            throw new System.IO.InvalidDataException($"「{copy.SuiteName}」成员不完整，不能复制");
        }
        // The request carries the copy's text outlines, pattern sources and image sources, so the
        // regenerated geometry uses the same inputs as the copy.
        StencilGenerationRequest request = new(
            copy.InstanceId, copy.Parameters, body.ItemId, body.Name, copy.Origin,
            copy.SuiteName, 1)
        {
            TextOutlines = copy.TextOutlines,
            PatternSources = copy.PatternSources,
            ImageSources = copy.ImageSources,
        };
        CadPartSetTemplateInstance recomputed = StencilGenerator.Generate(request);
        // Every output is renamed to the body's name with revision 1, and the pattern and image
        // sources are set back from the copy after generation.
        return recomputed with
        {
            Outputs = recomputed.Outputs.Select(o => o with { Name = body.Name, Revision = 1 }).ToList(),
            PatternSources = copy.PatternSources,
            ImageSources = copy.ImageSources,
        };
    }
}
