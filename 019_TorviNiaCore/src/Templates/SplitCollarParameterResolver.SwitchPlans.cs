/*
 * Plans parameter switches for a split-collar template: a structure change, a change to one
 * dimension key, or taking a preset. Each planner builds a draft dictionary from the current
 * values, writes summary lines through Phrase, and works out member changes where the structure
 * moves. Every planner then passes through Finish, which notes raw numeric inputs that go
 * inactive, can evaluate both parameter sets, and flags a shaft scope conflict. SwitchMembers
 * turns a member-change set into concrete Guids, moving ids between the active and dormant tables
 * and reserving new ones from the pool. MemberClaims lists which key owns each of an instance's
 * ids.
 */
using System.Globalization;

namespace TorviNia.Core.Templates;

public static partial class SplitCollarParameterResolver
{
    /// <summary>
    /// Works on copies of the table's dictionaries and returns a new table in the plan, so the
    /// input table is left unchanged. Ids that move from active to dormant keep their Guid, and ids
    /// restored from dormant get it back; only added roles get new ids, and those are also listed
    /// in the fresh list.
    /// </summary>
    public static SplitCollarMemberPlan SwitchMembers(
        SplitCollarStructure from, SplitCollarStructure to,
        IReadOnlyDictionary<string, Guid> activePrint,
        IReadOnlyDictionary<string, int> versions,
        IReadOnlyDictionary<string, string> signatures,
        SplitCollarMemberTable table, SplitCollarIdPool pool)
    {
        ArgumentNullException.ThrowIfNull(activePrint);
        ArgumentNullException.ThrowIfNull(versions);
        ArgumentNullException.ThrowIfNull(signatures);
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(pool);
        // Registers every id already in use, both active print and all table ids, with the pool
        // before any Reserve call below.
        foreach (var id in activePrint.Values.Concat(table.AllIds)) pool.Claim(id);
        var changes = MemberChanges(from, to, table, activePrint);
        var fresh = new List<Guid>();
        var purchased = new Dictionary<string, Guid>(table.Purchased, StringComparer.Ordinal);
        var dormantPurchased = new Dictionary<string, Guid>(table.DormantPurchased, StringComparer.Ordinal);
        var dormantPrint = new Dictionary<string, SplitCollarDormantPrintMember>(table.DormantPrint,
            StringComparer.Ordinal);
        foreach (var key in changes.PurchasedDormant)
        {
            // A role being put to sleep that has no active purchased entry is skipped, so no
            // dormant entry appears for it.
            if (!purchased.Remove(key, out var id)) continue;
            dormantPurchased[key] = id;
        }
        foreach (var key in changes.PurchasedRestored)
        {
            // Each restored role must already have a dormant entry; otherwise the indexer throws
            // KeyNotFoundException.
            purchased[key] = dormantPurchased[key];
            dormantPurchased.Remove(key);
        }
        foreach (var key in changes.PurchasedAdded) fresh.Add(purchased[key] = pool.Reserve());
        var print = new Dictionary<string, Guid>(StringComparer.Ordinal);
        // Kept print roles must be present in activePrint; a missing one throws here.
        foreach (var key in changes.PrintKept) print[key] = activePrint[key];
        // Only print roles with a real, non-empty id are stored as dormant. The version is clamped
        // to at least 1, so a missing version or 0 becomes 1 and 3 stays 3. A missing signature is
        // stored as an empty string.
        foreach (var key in changes.PrintDormant)
            if (activePrint.TryGetValue(key, out var id) && id != Guid.Empty)
                dormantPrint[key] = new(id,
                    versions.TryGetValue(key, out var v) && v >= 1 ? v : 1,
                    signatures.TryGetValue(key, out var s) ? s : "");
        foreach (var key in changes.PrintRestored)
        {
            print[key] = dormantPrint[key].ItemId;
            dormantPrint.Remove(key);
        }
        foreach (var key in changes.PrintAdded) fresh.Add(print[key] = pool.Reserve());
        // The active print map is rebuilt in the order of the target structure's print roles, and
        // any role that has no id in print is left out.
        return new(
            SplitCollarTemplateDefinition.PrintRoles(to).Where(print.ContainsKey)
                .ToDictionary(r => r, r => print[r], StringComparer.Ordinal),
            new(purchased, dormantPrint, dormantPurchased), changes, fresh);
    }

    /// <summary>
    /// Gives a copy a fresh member assignment for the structure instead of reusing the source ids.
    /// </summary>
    public static SplitCollarMemberPlan CopyMembers(SplitCollarStructure structure, SplitCollarIdPool pool)
        => NewMembers(structure, pool);

    /// <summary>
    /// Produces one instance claim, then claims for active print, dormant print, purchased and
    /// dormant purchased ids, in that order. Active and dormant members of the same role share one
    /// key, and only the owner kind tells them apart.
    /// </summary>
    public static IReadOnlyList<SplitCollarIdClaim> MemberClaims(Guid instanceId, string suiteName,
        IReadOnlyDictionary<string, Guid> activePrint, SplitCollarMemberTable table)
    {
        ArgumentNullException.ThrowIfNull(suiteName);
        ArgumentNullException.ThrowIfNull(activePrint);
        ArgumentNullException.ThrowIfNull(table);
        List<SplitCollarIdClaim> claims =
        [
            new(instanceId, SplitCollarIdentityPool.InstanceKey(instanceId), SplitCollarIdOwnerKind.Instance,
                Phrase("claim.instance", suiteName))
        ];
        foreach (var (role, id) in activePrint)
            claims.Add(new(id, SplitCollarIdentityPool.PrintMemberKey(instanceId, role),
                SplitCollarIdOwnerKind.PrintMember, Phrase("claim.print", suiteName, SplitCollarTemplateDefinition.RoleName(role))));
        foreach (var (role, member) in table.DormantPrint)
            claims.Add(new(member.ItemId, SplitCollarIdentityPool.PrintMemberKey(instanceId, role),
                SplitCollarIdOwnerKind.DormantPrintMember,
                Phrase("claim.dormantPrint", suiteName, SplitCollarTemplateDefinition.RoleName(role))));
        foreach (var (role, id) in table.Purchased)
            claims.Add(new(id, SplitCollarIdentityPool.PurchasedKey(instanceId, role),
                SplitCollarIdOwnerKind.PurchasedPart,
                Phrase("claim.purchased", suiteName, SplitCollarTemplateDefinition.RoleName(role))));
        foreach (var (role, id) in table.DormantPurchased)
            claims.Add(new(id, SplitCollarIdentityPool.PurchasedKey(instanceId, role),
                SplitCollarIdOwnerKind.DormantPurchasedPart,
                Phrase("claim.dormantPurchased", suiteName, SplitCollarTemplateDefinition.RoleName(role))));
        return claims;
    }

    /// <summary>
    /// A purchased role of the structure counts as missing when it has no entry, when its id is
    /// Guid.Empty, or when the same role is also dormant. The result follows the order of
    /// PurchasedRoles.
    /// </summary>
    public static IReadOnlyList<string> MissingPurchased(SplitCollarStructure structure, SplitCollarMemberTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        IReadOnlyList<string> missing = [.. SplitCollarTemplateDefinition.PurchasedRoles(structure)
            .Where(r => !table.Purchased.TryGetValue(r, out var id) || id == Guid.Empty
                        || table.DormantPurchased.ContainsKey(r))];
        return missing;
    }

    /// <summary>E03 的维度切换参数：规格/爪数/指数由公式决定，不是用户入口。</summary>
    public static IReadOnlyList<string> DimensionKeys =>
        ["structure", "evaluation.target", "install.dir", "shaft.enabled", "shaft.inProduct", "shaft.source"];

    /// <summary>
    /// Finds numeric raw inputs whose field is active before the switch and inactive after it,
    /// sorted ordinally. A null or empty raw map gives an empty list.
    /// </summary>
    static List<string> DormantRawKeys(
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        IReadOnlyDictionary<string, TemplateParameterValue> after,
        IReadOnlyDictionary<string, string>? raw)
    {
        if (raw is null || raw.Count == 0) return [];
        var activeAfter = ActiveKeys(after).ToHashSet(StringComparer.Ordinal);
        var activeBefore = ActiveKeys(before).ToHashSet(StringComparer.Ordinal);
        return raw.Keys.Where(k => SplitCollarTemplateDefinition.IsNumber(k)
                                   && activeBefore.Contains(k) && !activeAfter.Contains(k))
            .Order(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Adds a dormant-raw line and, when an evaluator is given, an envelope line and an error line.
    /// Ok depends only on the draft's error count and on the scope conflict. Without an evaluator
    /// it is true unless there is a conflict.
    /// </summary>
    static SplitCollarSwitchPlan Finish(string key, string title, List<string> lines,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        Dictionary<string, TemplateParameterValue> draft, SplitCollarMemberChanges members,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, SplitCollarSwitchEvaluation>? evaluate,
        IReadOnlyDictionary<string, string>? raw)
    {
        var dormant = DormantRawKeys(values, draft, raw);
        if (dormant.Count > 0)
            lines.Add(Phrase("switch.dormantRaw", string.Join("、", dormant.Select(Label))));
        var ok = true;
        if (evaluate is not null)
        {
            var now = evaluate(values);
            var then = evaluate(draft);
            // The envelope line appears only when both evaluations return exactly three sizes.
            if (now.Envelope is { Count: 3 } oldEnv && then.Envelope is { Count: 3 } newEnv)
                lines.Add(Phrase("switch.envelope", Size(oldEnv), Size(newEnv)));
            lines.Add(then.ErrorCount > 0
                ? Phrase("switch.errors", then.ErrorCount)
                : Phrase("switch.noErrors"));
            ok = then.ErrorCount == 0;
        }
        // The conflict needs both flags set explicitly in the draft: a null from FlagOrNull counts
        // as neither true nor false.
        var conflict = FlagOrNull(draft, "shaft.inProduct") == true && FlagOrNull(draft, "shaft.enabled") == false;
        return new(key, title, lines, draft, members)
        {
            Ok = ok && !conflict,
            DormantRaw = dormant,
            ScopeConflict = conflict
        };
    }

    /// <summary>UI 显示用短 ID；稳定身份仍是完整 Guid。</summary>
    public static string ShortId(Guid id) => id.ToString("N", CultureInfo.InvariantCulture)[..8];

    /// <summary>类型切换的参数草案；省略件会话不清空，但摘要如实说明它们回库。</summary>
    public static (Dictionary<string, TemplateParameterValue> Draft, List<string> Lines) StructureDraft(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(to);
        // The draft is the current values with only the structure replaced by the target key.
        var draft = Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["structure"] = new TemplateEnumValue(to)
        });
        // Any target other than exactly "S02" uses the S01 wording.
        var toOpen = to == "S02";
        var keep = PrintMembers(values);
        var newKeep = PrintMembers(draft);
        var pur = PurchasedMembers(values);
        var newPur = PurchasedMembers(draft);
        List<string> lines =
        [
            Phrase("switch.keep"),
            Phrase("switch.print",
                    string.Join("、", keep.Select(SplitCollarTemplateDefinition.RoleName)),
                    string.Join("、", newKeep.Select(SplitCollarTemplateDefinition.RoleName)))
                + Phrase(toOpen ? "switch.print.toS02" : "switch.print.toS01"),
            Phrase("switch.pur",
                    string.Join("、", pur.Select(SplitCollarTemplateDefinition.RoleName)),
                    string.Join("、", newPur.Select(SplitCollarTemplateDefinition.RoleName)))
                + Phrase(toOpen ? "switch.pur.toS02" : "switch.pur.toS01"),
            Phrase(toOpen ? "switch.geo.S02" : "switch.geo.S01")
        ];
        return (draft, lines);
    }

    /// <summary>
    /// Member changes are worked out only when the target is a recognized structure key. An unknown
    /// key still gives a draft and summary lines, but no member changes.
    /// </summary>
    public static SplitCollarSwitchPlan StructureSwitch(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string to,
        SplitCollarMemberTable? table = null,
        IReadOnlyDictionary<string, Guid>? activePrint = null,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, SplitCollarSwitchEvaluation>? evaluate = null,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(to);
        var (draft, lines) = StructureDraft(values, to);
        var members = SplitCollarTemplateDefinition.IsStructure(to)
            ? MemberChanges(Structure(values), SplitCollarTemplateDefinition.StructureKind(to), table, activePrint)
            : NoMemberChanges;
        lines.AddRange(members.Lines);
        // The title names the current structure and the target structure.
        var key = Phrase("switch.structure.title",
            SplitCollarTemplateDefinition.StructureName(StructureKey(values)),
            SplitCollarTemplateDefinition.StructureName(to));
        return Finish("structure", key, lines, values, draft, members, evaluate, raw);
    }

    public static SplitCollarSwitchPlan DimensionSwitch(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string key, string to,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, SplitCollarSwitchEvaluation>? evaluate = null,
        IReadOnlyDictionary<string, string>? raw = null,
        SplitCollarMemberTable? table = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(to);
        if (!DimensionKeys.Contains(key))
            throw new ArgumentException("不是 E03 的维度切换参数。", nameof(key));
        // Structure switches go to StructureSwitch without an activePrint map.
        if (key == "structure")
            return StructureSwitch(values, to, table, evaluate: evaluate, raw: raw);
        // Only the exact, case-sensitive string "true" counts as true, so "True" or "1" turns a
        // flag off.
        var truth = to == "true";
        var builder = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            [key] = key is "shaft.enabled" or "shaft.inProduct" ? new TemplateBooleanValue(truth) : new TemplateEnumValue(to)
        };
        var draft = Apply(values, builder);
        var lines = new List<string>();
        var title = key switch
        {
            "evaluation.target" => Phrase(to == "install" ? "switch.target.install.title" : "switch.target.design.title"),
            "install.dir" => Phrase("switch.dir.title", to),
            "shaft.enabled" => Phrase(truth ? "switch.shaft.on.title" : "switch.shaft.off.title"),
            "shaft.inProduct" => Phrase(truth ? "switch.prod.on.title" : "switch.prod.off.title"),
            _ => Phrase("switch.shaftSrc.title", SplitCollarTemplateDefinition.ShaftSourceName(to))
        };
        switch (key)
        {
            case "evaluation.target":
                lines.Add(Phrase(to == "install" ? "switch.target.install" : "switch.target.design"));
                // Any evaluation target other than "install" also adds the not-pass note.
                if (to != "install") lines.Add(Phrase("switch.target.notPass"));
                break;
            case "install.dir":
                // Every direction other than exactly "-Z" is described as +Z.
                lines.Add(Phrase(to == "-Z" ? "switch.dir.minusZ" : "switch.dir.plusZ"));
                break;
            case "shaft.enabled":
                // When the shaft is turned off, the wording depends on whether the current values
                // have inProduct set, with false as the default.
                lines.Add(Phrase(truth ? "switch.shaft.on"
                    : Flag(values, "shaft.inProduct", false) ? "switch.shaft.off.prod" : "switch.shaft.off"));
                break;
            case "shaft.inProduct":
                lines.Add(Phrase(truth ? "switch.prod.on" : "switch.prod.off"));
                break;
            default:
                lines.Add(Phrase(to == "unrec" ? "switch.shaftSrc.unrec"
                    : to == "meas" ? "switch.shaftSrc.meas" : "switch.shaftSrc.demo"));
                break;
        }
        return Finish(key, title, lines, values, draft, NoMemberChanges, evaluate, raw);
    }
    // ---- 预设重置(BR-E03-012 第 5 项) ----------------------------------------

    /// <summary>
    /// 取用预设:结构/规格/件数/指数重置为预设默认，但评估目标、试装方向、转轴与
    /// 测量数据这几个"与方案无关的上下文"保留。
    /// </summary>
    public static SplitCollarSwitchPlan PresetSwitch(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string presetId,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, SplitCollarSwitchEvaluation>? evaluate = null,
        IReadOnlyDictionary<string, string>? raw = null,
        SplitCollarMemberTable? table = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Starts from the preset defaults, then copies back each current value whose key is kept
        // by KeptByPreset.
        var preset = SplitCollarTemplateDefinition.CreatePreset(presetId);
        foreach (var (key, value) in values)
            if (KeptByPreset(key)) preset[key] = value;
        // The before dimensions use the typed raw inputs and the after dimensions use only the
        // preset values, so the dims line compares what the user had with the preset as it stands.
        var before = SplitCollarMechanics.Derive(ChainInput(values, raw));
        var after = SplitCollarMechanics.Derive(ChainInput(preset, null));
        // An empty preset name is shown as the custom-preset phrase.
        var presetName = T(values, "preset");
        var oldSpec = SplitCollarTemplateDefinition.SpecState(values, k => Value(values, k, raw));
        var newSpec = SplitCollarTemplateDefinition.SpecState(preset, k => Value(preset, k, null));
        List<string> lines =
        [
            Phrase("preset.line",
                presetName.Length > 0 ? presetName : Phrase("preset.custom"),
                SplitCollarTemplateDefinition.PresetName(presetId)),
            Phrase("preset.structure", SplitCollarTemplateDefinition.StructureName(StructureKey(values)),
                SplitCollarTemplateDefinition.StructureName(StructureKey(preset))),
            Phrase("preset.dims", R(before.D0, 3), R(after.D0, 3), R(before.DeltaD, 3), R(after.DeltaD, 3),
                R(before.D, 3), R(after.D, 3), R(before.W, 3), R(after.W, 3), R(before.Gap, 3), R(after.Gap, 3)),
            Phrase("preset.spec", oldSpec.Name, newSpec.Name),
            Phrase("preset.keep")
        ];
        // Member changes are computed only when the structure actually changes, and no activePrint
        // map is passed.
        var members = Structure(values) != Structure(preset)
            ? MemberChanges(Structure(values), Structure(preset), table, null)
            : NoMemberChanges;
        lines.AddRange(members.Lines);
        // Lists the numeric raw inputs that the preset overrides, meaning those not kept, sorted
        // ordinally. With no raw map the list is empty.
        var replaced = raw?.Keys.Where(k => SplitCollarTemplateDefinition.IsNumber(k) && !KeptByPreset(k))
            .Order(StringComparer.Ordinal).ToList() ?? [];
        // The raw map passed to Finish drops the replaced keys, so dormant-raw detection only
        // considers inputs that survive the preset.
        var reseeded = raw is null ? null
            : raw.Where(p => !replaced.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        return Finish("preset", Phrase("preset.title", SplitCollarTemplateDefinition.PresetName(presetId)),
            lines, values, preset, members, evaluate, reseeded) with { ReplacedRaw = replaced };
    }

    /// <summary>
    /// A key survives a preset when it is one of the listed context keys, starts with "process.",
    /// or has the change dependency "rec".
    /// </summary>
    static bool KeptByPreset(string key)
        => key is "shaft.enabled" or "shaft.source" or "shaft.note"
               or "evaluation.target" or "install.dir" or "fit.deltaView" or "mem.ids"
           || key.StartsWith("process.", StringComparison.Ordinal)
           || ChangeDependency(key) == "rec";
    // ---- 短语 ------------------------------------------------------------------

    /// <summary>界面散文,键名是界面契约,语言无关。</summary>
    public static IReadOnlyDictionary<string, string> Phrases => LazyPhrases.Value;

    /// <summary>
    /// An unknown key throws from the dictionary lookup. With no arguments the format is returned
    /// as it is, so braces in it are not treated as placeholders. Double arguments are rounded
    /// through R to 4 places before formatting.
    /// </summary>
    public static string Phrase(string key, params object[] args)
    {
        ArgumentNullException.ThrowIfNull(key);
        var format = Phrases[key];
        return args is null || args.Length == 0
            ? format : string.Format(CultureInfo.InvariantCulture, format, args.Select(a => a is double d ? R(d, 4) : a).ToArray());
    }

    /// <summary>
    /// Builds the range message from the field's label and the error text.
    /// </summary>
    public static string FieldIssueMessage(string key, string error) => Phrase("range", Label(key), error);

    public static string DormantIssueMessage(string key, string error) => Phrase("dormant", Label(key), error);

    /// <summary>
    /// Joins the labels of all bad keys with the "、" separator into a single depBad message.
    /// </summary>
    public static string DependencyMessage(IEnumerable<string> badKeys)
    {
        ArgumentNullException.ThrowIfNull(badKeys);
        return Phrase("depBad", string.Join("、", badKeys.Select(Label)));
    }

    /// <summary>包内界面资源:资源前缀 + 界面散文键。</summary>
    public static IReadOnlyDictionary<string, string> ResourcePhrases => LazyResources.Value;

    /// <summary>
    /// Prefixes the phrase key with ResourcePrefix to form the packaged resource key.
    /// </summary>
    public static string ResourceKey(string key) => ResourcePrefix + key;
}
