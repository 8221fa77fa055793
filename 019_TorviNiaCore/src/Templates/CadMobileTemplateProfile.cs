/*
 * Decides whether a CAD project can be edited on mobile, returning null when it can or a
 * user-facing Chinese message explaining why it is view-only. The checks run in a fixed order and
 * the first failure wins: the legacy coordinate frame, then required capabilities against the
 * supported set, then each procedural node's template id, template options and fonts. Font
 * availability comes in as a predicate, and the set-based overloads wrap it. The
 * CreateReadOnlyPolicy overloads capture that input in a reusable snapshot-to-reason delegate.
 */
using System.Collections.Generic;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;

namespace TorviNia.Core.Templates;

public static class CadMobileTemplateProfile
{
    public const string PolicyId = "mobile.basic.v1";
    public static IReadOnlyList<string> TemplateIds { get; } =
        [NameplateTemplateDefinition.Definition.Id, "containers.storage-box", "stands-holders.device-stand", "decor.pattern-coaster"];

    /// <summary>
    /// The nameplate id is a property rather than a constant, so it is tested before the switch.
    /// For example, "decor.pattern-coaster" yields "F27", and any unlisted id yields null.
    /// </summary>
    public static string? CatalogCode(string templateId) => templateId == NameplateTemplateDefinition.Definition.Id ? "F01" : templateId switch { "containers.storage-box" => "F05", "stands-holders.device-stand" => "F09", "decor.pattern-coaster" => "F27", _ => null };

    /// <summary>手机端本期支持集合之外的设计能力将被阻止修改/另存的能力契约。</summary>
    public static IReadOnlySet<string> SupportedCapabilities { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "desktop.document.v1", "desktop.procedural.v1",
        "desktop.template-instance.v1", "desktop.template-partset.v1",
        "desktop.items.v1",
        "design.archive.v1", "design.archive.v2"
    };

    public static Func<CadProjectSnapshot, string?> CreateReadOnlyPolicy(IReadOnlySet<string> availableFontKeys)
    {
        ArgumentNullException.ThrowIfNull(availableFontKeys);
        return snapshot => ReadOnlyReason(snapshot, availableFontKeys);
    }

    public static Func<CadProjectSnapshot, string?> CreateReadOnlyPolicy(Func<string, bool> isFontAvailable)
    {
        ArgumentNullException.ThrowIfNull(isFontAvailable);
        return snapshot => ReadOnlyReason(snapshot, isFontAvailable);
    }

    public static string? ReadOnlyReason(CadProjectSnapshot snapshot, IReadOnlySet<string> availableFontKeys)
    {
        ArgumentNullException.ThrowIfNull(availableFontKeys);
        // Passing the set's Contains method as the predicate lets both overloads share one rule
        // body.
        return ReadOnlyReason(snapshot, availableFontKeys.Contains);
    }

    public static string? ReadOnlyReason(CadProjectSnapshot snapshot, Func<string, bool> isFontAvailable)
    {
        ArgumentNullException.ThrowIfNull(snapshot); ArgumentNullException.ThrowIfNull(isFontAvailable);
        // This check runs first, so a legacy-frame project reports this reason even when it also
        // needs unsupported capabilities.
        if (snapshot.AuthoringContext.CoordinateFrame == CadCoordinateFrame.LegacyPositiveXYV1) return "工程使用旧桌面坐标约定（平台左前角原点），手机端本期不做坐标转换，仅可查看。";
        // Every missing capability is collected rather than just the first, so the message lists
        // all of them joined with "、".
        var unsupported = CadTemplateProjectArchive.RequiredCapabilities(snapshot).Where(c => !SupportedCapabilities.Contains(c)).ToArray();
        if (unsupported.Length > 0) return "工程需要手机端尚不支持的能力：" + string.Join("、", unsupported) + "，仅可查看。";
        // A project without procedural state that passed the checks above is editable.
        var state = snapshot.Document.Procedural; if (state is null) return null;
        // Nodes are scanned in program order, and the first blocking node decides the message.
        foreach (var node in state.Program.Nodes)
        {
            if (node.MultiTemplate is not null) return "工程包含手机端尚不支持的多输出模板，仅可查看。";
            if (node.Template is { } single)
            {
                if (!TemplateIds.Contains(single.TemplateId)) return "工程包含手机端尚不支持的模板：" + single.TemplateId + "，仅可查看。";
                if (!isFontAvailable(single.TextOutline.Font.Key)) return "姓名挂牌使用的字体“" + single.TextOutline.Font.Family + "”不在手机字体包内；可查看已保存的文字轮廓，重新生成需显式更换字体。";
            }
            if (node.PartSetTemplate is { } partSet)
            {
                if (!TemplateIds.Contains(partSet.TemplateId)) return "工程包含手机端尚不支持的模板：" + partSet.TemplateId + "，仅可查看。";
                // This blocks only when "usage" is present and is an enum value equal to "tablet";
                // a missing usage does not block.
                if (partSet.TemplateId == "stands-holders.device-stand" && partSet.Parameters.TryGetValue("usage", out var usage) && usage is TemplateEnumValue { Value: "tablet" }) return "手机支架实例使用平板用途，不在手机端本期能力内，仅可查看。";
                if (partSet.TemplateId == "decor.pattern-coaster")
                {
                    // The SVG source matters only when a pattern is set, so a coaster with no
                    // pattern skips this test.
                    if (PatternCoasterParameterResolver.HasPattern(partSet.Parameters) && PatternCoasterParameterResolver.PatternSource(partSet.Parameters) == "svg") return "杯垫实例使用外部 SVG 图案，不在手机端本期能力内，仅可查看。";
                    if (PatternCoasterParameterResolver.CupOn(partSet.Parameters)) return "杯垫实例启用了杯底参考适配，不在手机端本期能力内，仅可查看。";
                }
                // Every text outline on the part set must use an available font key, and the
                // message names the font family.
                foreach (var outline in partSet.TextOutlines.Values) if (!isFontAvailable(outline.Font.Key)) return "模板文字使用的字体“" + outline.Font.Family + "”不在手机字体包内，仅可查看。";
            }
        }
        return null;
    }
}
