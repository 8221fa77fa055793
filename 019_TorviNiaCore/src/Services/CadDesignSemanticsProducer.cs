/*
 * Merges facts already committed to a document into its design-semantics layer, and separately
 * records how much of the design history can be replayed. Capture only fills gaps. Objects and
 * procedural parameters that already have a semantic entry keep it, new ones get version 1
 * entries, and a limitation note chosen by origin is merged into the AI context. Retain works on
 * archive data alone and derives history coverage from whether history entries carry patches. Both
 * return copies built with with-expressions and stamp schema version 2.
 */
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Services;

/// <summary>把已由领域服务提交的文档事实整理为唯一语义更新层；不直接接触视图、渲染或导出。</summary>
public static class CadDesignSemanticsProducer
{
    public static CadDocument Capture(CadDocument document, string origin)
    {
        // Only the exact strings ai, template and import are accepted; anything else, including
        // other casing, throws before the document is read.
        if (origin != "ai" && origin != "template" && origin != "import") throw new ArgumentException("Unknown origin.", nameof(origin));
        var data = document.DesignData ?? new CadDesignArchiveData();
        var semantics = data.DesignSemantics;
        var entities = semantics.EntitySemantics.ToList();
        // Objects are matched to existing semantics by ObjectId, so capturing the same document
        // twice adds no duplicate entries.
        foreach (var item in document.Objects.Where(o => !entities.Any(x => x.ObjectId == o.Id)))
            entities.Add(new CadDesignEntitySemantic($"entity:{item.Id:N}", item.Name, $"来源：{origin}；用途尚未标注。", item.Id, null) { Version = 1 });
        var parameters = semantics.ParameterInterfaces.ToList();
        foreach (var parameter in document.Procedural?.Program.Parameters ?? [])
        {
            if (parameters.Any(x => x.ParameterId == parameter.Id)) continue;
            // A parameter is bound only when exactly one target is found; zero or several targets
            // leave write operation, override policy and target null.
            var target = CadDesignPatchFactory.Targets(document, parameter.Id);
            var binding = target.Count == 1 ? target[0] : null;
            // The interface ID hashes the UTF-8 bytes of the parameter ID, so it stays the same
            // across captures. Length maps to mm, Angle to deg, Count to count and any other unit
            // to ratio.
            parameters.Add(new CadDesignParameterInterface($"interface:{CadDesignArchiveContract.Hash(Encoding.UTF8.GetBytes(parameter.Id))}", parameter.Name, parameter.Id, parameter.Unit == CadParameterUnit.Length ? "mm" : parameter.Unit == CadParameterUnit.Angle ? "deg" : parameter.Unit == CadParameterUnit.Count ? "count" : "ratio", parameter.Minimum, parameter.Maximum)
            {
                Version = 1,
                Purpose = "正式参数图的源参数",
                Group = "source",
                ValueType = parameter.Unit == CadParameterUnit.Length ? "length" : parameter.Unit == CadParameterUnit.Angle ? "angle" : parameter.Unit == CadParameterUnit.Count ? "integer" : "scalar",
                WriteChannel = "source",
                WriteOperation = binding is null ? null : "set_source_parameter",
                OverridePolicy = binding is null ? null : "preserve",
                Target = binding is null ? null : new CadDesignParameterTarget(binding.FeatureId, binding.ObjectId, binding.AfterFeatureId, binding.PropertyPath, binding.PropertyPath.StartsWith("transform.size.", StringComparison.Ordinal) ? "object_local" : "design_world")
            });
        }
        var reported = origin == "import" ? "导入结果仅保留几何及来源摘要，不包含原软件建模历史。" : origin == "ai" ? "AI 构建完成不代表尺寸、用途或制造要求已通过验收。" : "模板展开记录不代表制造要求已经过验证。";
        var ai = data.AiContext ?? new CadDesignAiContext(1, 1, [.. data.SourceInputs.Select(x => x.Id)], [], "", [], []);
        // Distinct with ordinal comparison stops repeated captures from one origin from stacking
        // the same note.
        ai = ai with { KnownLimitations = [.. ai.KnownLimitations.Append(reported).Distinct(StringComparer.Ordinal)] };
        return document with { DesignData = data with { SchemaVersion = 2, AiContext = ai, DesignSemantics = semantics with { EntitySemantics = [.. entities], ParameterInterfaces = [.. parameters] } } };
    }
    public static CadDesignArchiveData Retain(CadDesignArchiveData data)
    {
        // An empty history yields summary, as does any entry without a patch. For example, three
        // entries with one lacking a patch give summary, and that entry's ID is listed in the
        // retention record.
        var mode = data.History.Length != 0 && data.History.All(x => x.Patch != null) ? "patches" : "summary";
        return data with { SchemaVersion = 2, HistoryCoverage = mode, Retention = new CadHistoryRetention(data.History.FirstOrDefault()?.Id, mode, [.. data.History.Where(x => x.Patch == null).Select(x => x.Id)], [.. data.Checkpoints.Select(x => x.Id)], [.. data.Assets.Select(x => x.Hash)]) };
    }
}
