/*
 * Builds the bushing's user-facing text table and provides two small string helpers.
 * BuildResources adds each phrase through a local Add, which puts ResourcePrefix in front of every
 * key. The phrases come from Phrases, from many BushingTemplateDefinition lookups and from a few
 * inline texts. Adding the same key again with an equal phrase does nothing, but a different
 * phrase throws. After every key is in, a case-insensitive pass rejects keys that differ only in
 * letter case. Head cuts a short message at its first top-level separator, and PlaceholderCount
 * counts the distinct {n} indexes in a format string.
 */
namespace TorviNia.Core.Templates;

/// <summary>
/// E02：把轴套真源里面向用户的短文案收成资源。
/// </summary>
public static partial class BushingParameterResolver
{
    /// <summary>汇总轴套界面资源；同一键文案不同或键只差大小写时抛出。</summary>
    private static SortedDictionary<string, string> BuildResources()
    {
        // The comparer is ordinal and case-sensitive, so keys differing only in case are stored as
        // separate entries and are left for the final collision check to catch.
        SortedDictionary<string, string> values = new(StringComparer.Ordinal);
        void Add(string key, string phrase)
        {
            // TryAdd fails only on an exact key that is already present, and the throw follows
            // only when the stored phrase differs. For example, Add("x", "A") twice passes, but
            // Add("x", "B") after it throws. The message shows the key without the prefix.
            if (!values.TryAdd(ResourcePrefix + key, phrase) && values[ResourcePrefix + key] != phrase)
                throw new InvalidOperationException("E02 资源键重复：" + key);
        }
        foreach (KeyValuePair<string, string> p in Phrases)
            Add(p.Key, p.Value);
        foreach (TemplateParameterDescriptor descriptor in BushingTemplateDefinition.Definition.Parameters)
        {
            // The stored value is the descriptor's LabelKey itself, not text looked up through it.
            Add("param." + descriptor.Id, descriptor.LabelKey);
        }
        foreach (string structure in BushingTemplateDefinition.Structures)
        {
            Add("structure." + structure, BushingTemplateDefinition.StructureName(structure));
            Add("structure." + structure + ".sub", BushingTemplateDefinition.StructureSummary(structure));
            // The role phrase is looked up by the structure's kind. Structures that share a kind
            // therefore get equal phrases under different keys.
            Add("role.bushing." + structure, BushingTemplateDefinition.RoleBodyName(BushingTemplateDefinition.StructureKind(structure)));
        }
        foreach (string preset in BushingTemplateDefinition.PresetIds)
        {
            Add("preset." + preset + ".name", BushingTemplateDefinition.PresetName(preset));
            Add("preset." + preset + ".sub", BushingTemplateDefinition.PresetSummary(preset));
        }
        Add("scene.installScene.name", "安装关系演示");
        Add("scene.installScene.sub",
            "明确开启 Ds＝8 的有限参考轴；法兰套另开启孔座（Db 14.20、厚 10、支承外径 30）"
            + "——不把外部件纳入成品");
        Add("role.bushing", BushingTemplateDefinition.RoleName("bushing"));
        Add("role.bushing.sub", "唯一打印成员：直套或法兰套（法兰与套筒为一体连续实体，同一贯通孔）");
        foreach (BushingPose pose in BushingTemplateDefinition.Poses)
        {
            Add("pose." + pose.Id, pose.Name);
        }
        foreach (string source in BushingTemplateDefinition.SourceKinds)
        {
            Add("src." + source, BushingTemplateDefinition.SourceKindName(source));
            string? summary = BushingTemplateDefinition.SourceKindSummary(source);
            // A ".sub" key exists only when the summary is non-null and non-empty, so absent
            // summaries leave no key at all.
            if (summary is { Length: > 0 })
                Add("src." + source + ".sub", summary);
        }
        foreach (string shaftSource in BushingTemplateDefinition.ShaftSources)
        {
            Add("shaftSrc." + shaftSource, BushingTemplateDefinition.ShaftSourceName(shaftSource));
            Add("shaftSrc." + shaftSource + ".sub", BushingTemplateDefinition.ShaftSourceSummary(shaftSource));
        }
        foreach (string mount in BushingTemplateDefinition.MountSources)
        {
            Add("mountSrc." + mount, BushingTemplateDefinition.MountSourceName(mount));
            Add("mountSrc." + mount + ".sub", BushingTemplateDefinition.MountSourceSummary(mount));
        }
        foreach (string reference in BushingTemplateDefinition.ReferenceKeys)
        {
            Add("ref." + reference, BushingTemplateDefinition.ReferenceName(reference));
        }
        // "ck" is added after the listed layers. If Layers already holds it, Add sees the key
        // twice and passes only when LayerName returns an equal phrase.
        foreach (string layer in BushingTemplateDefinition.Layers.Append("ck"))
            Add("layer." + layer, BushingTemplateDefinition.LayerName(layer));
        foreach (BushingDerivedSpec derived in BushingTemplateDefinition.Derived)
        {
            Add("derived." + derived.Key, derived.Label);
            Add("derived." + derived.Key + ".rule", derived.Formula);
        }
        foreach (string kind in BushingTemplateDefinition.RecordKinds)
        {
            Add("recname." + kind, BushingTemplateDefinition.RecordName(kind));
            foreach (string state in BushingTemplateDefinition.RecordStates)
            {
                string? phrase = BushingTemplateDefinition.RecordStateName(kind, state);
                // A state is skipped when it has no phrase or when its phrase is just the state
                // id, so those states get no "rec." key.
                if (phrase != null && phrase != state)
                    Add("rec." + kind + "." + state, phrase);
            }
        }
        foreach (BushingRecordCondition condition in BushingTemplateDefinition.RecordConditions)
            Add("cond." + condition.Key, condition.Name);
        // Issues with an empty Tag produce no "tag." key.
        foreach (BushingIssueSpec issue in BushingTemplateDefinition.Issues.Where(static i => i.Tag.Length > 0))
            Add("tag." + issue.Code, issue.Tag);
        foreach (string currentKey in BushingFitCondition.CurrentKeys)
        {
            Add("fitkey." + currentKey, BushingFitCondition.KeyName(currentKey));
        }
        Add("j01svc.name", "J01 孔轴配合试片服务（K05a）");
        Add("j01svc.why", "真实 J01 生成器、试片输出与档位读写尚未接入：当前版本只在测试中使用标明“测试夹具”的记录，"
            + "不显示“真实试片已打印”或“实物已验证”");
        foreach (string directionCode in new string[] { "V", "H" })
        {
            Add("dir." + directionCode, BushingTemplateDefinition.DirectionName(directionCode));
        }
        // The fallback direction text is taken from DirectionName(null).
        Add("dir.unknown", BushingTemplateDefinition.DirectionName(null));
        Add("sizePolicy", "E/J 产品尺寸策略 ej-product-100 v1："
            + "成品、每个打印件、规定输出姿态各轴 0＜extent≤100 mm（硬上限，数值比较容差 1e-9 mm，与制造余量分开）");
        Add("shaftAmbiguous", ShaftConditionAmbiguous);
        // These keys are positional: item 0 becomes "notIn.0", and so on. Reordering RecordNotIn
        // changes which text each key refers to. The invariant culture keeps the digits plain.
        for (int notInIndex = 0; notInIndex < BushingTemplateDefinition.RecordNotIn.Count; notInIndex++)
            Add("notIn." + notInIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
                BushingTemplateDefinition.RecordNotIn[notInIndex]);
        for (int notCoveredIndex = 0;
            notCoveredIndex < TorviNia.Core.Templates.Engineering.HoleShaftFitFormats.NotCovered.Count;
            notCoveredIndex++)
        {
            Add("j01.notCovered." + notCoveredIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
                TorviNia.Core.Templates.Engineering.HoleShaftFitFormats.NotCovered[notCoveredIndex]);
        }
        foreach (int format in new[] { 1, 2 })
        {
            Add("j01.format." + format.ToString(System.Globalization.CultureInfo.InvariantCulture),
                TorviNia.Core.Templates.Engineering.HoleShaftFitFormats.Description(format));
        }
        // Distinct keeps the first occurrence of each group in order. For example, groups A, B, A
        // give recgroup.0 = A and recgroup.1 = B.
        List<string> recordGroups = BushingTemplateDefinition.RecordConditions.Select(static c => c.Group)
            .Distinct(StringComparer.Ordinal).ToList();
        for (int groupIndex = 0; groupIndex < recordGroups.Count; groupIndex++)
        {
            Add("recgroup." + groupIndex.ToString(System.Globalization.CultureInfo.InvariantCulture), recordGroups[groupIndex]);
        }
        foreach (BushingRecordCondition condition in BushingTemplateDefinition.RecordConditions)
        {
            Add("recshort." + condition.Key, BushingTemplateDefinition.RecordShortName(condition.Key));
        }
        foreach (string sub in RecordSubKeys)
        {
            Add("recsub." + sub, BushingTemplateDefinition.RecordSubName(sub));
        }
        foreach (string field in new[] { "mat", "dev", "proc", "obs", "shaft", "how", "lim" })
        {
            Add("recfield." + field, BushingTemplateDefinition.RecordFieldName(field));
        }
        foreach (string end in new[] { "relink", "revise", "unlink" })
        {
            Add("recend." + end, BushingTemplateDefinition.RecordEndName(end));
        }
        Add("recformat", "记录格式 1（E02 原生：轴套签名、内孔配合条件、安装参考、成品范围、检查条件、J01 关联、安装方案、输出姿态；"
            + "软件检查／装配／使用记录另存有限轴参考条件：启用状态，启用时的轴段长度与起点 Z）");
        // Exact duplicates cannot reach this point because the ordinal dictionary already holds
        // only one copy of each key. Any group with more than one member is therefore a set of
        // keys that differ only in case, and all of its keys are named in the exception.
        IGrouping<string, string>? collision = values.Keys.GroupBy(static k => k, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (collision != null)
            throw new InvalidOperationException("E02 资源键只差大小写：" + string.Join("／", collision));
        // The returned dictionary enumerates in ordinal key order.
        return values;
    }

    /// <summary>取短界面文案的开头：括号与引号内的全角冒号或双破折号不计，在外层第一个全角冒号或双破折号处截断。</summary>
    public static string Head(string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // depth counts the brackets and quotes that are open. Closers are clamped at zero, so a
        // stray ')' cannot make depth negative and hide a later separator.
        int depth = 0;
        for (int index = 0; index < message.Length; index++)
        {
            char value = message[index];
            if (value is '(' or '（' or '「' or '“') depth++;
            else if (value is ')' or '）' or '」' or '”') depth = Math.Max(0, depth - 1);
            else if (depth == 0 && (value == '：' || (value == '—' && index + 1 < message.Length && message[index + 1] == '—')))
                return message[..index];
        }
        // With no top-level separator, the whole message is returned, so an empty input gives an
        // empty result.
        return message;
    }

    /// <summary>格式串中不同占位编号 {n} 的个数。</summary>
    public static int PlaceholderCount(string? pattern)
    {
        // A null pattern counts as empty and gives 0. Distinctness compares the digit text, so
        // "{0}{0}{1}" gives 2, while "{1}" and "{01}" count as two.
        return System.Text.RegularExpressions.Regex.Matches(pattern ?? "", @"\{(\d+)\}")
            .Select(static m => m.Groups[1].Value).Distinct(StringComparer.Ordinal).Count();
    }
}
