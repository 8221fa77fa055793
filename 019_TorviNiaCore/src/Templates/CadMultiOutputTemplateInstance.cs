/*
 * Describes an internal two-block template instance with one or two sized outputs, each tied to a
 * stable item id and a geometry hash. Create derives each output's size from the shared
 * parameters, hashes each output, fingerprints the whole input and then validates the result.
 * Validate records each instance that passes in a weak table, so later calls on the same object
 * skip the checks. ValidateCore recomputes every size and hash and compares them with the stored
 * values.
 */
using System.Runtime.CompilerServices;
using TorviNia.Core.Models;
namespace TorviNia.Core.Templates;
public sealed record CadMultiTemplateOutput(string Key, Guid ItemId, CadVector3 Size, string GeometrySha256);
public sealed record CadMultiOutputTemplateInstance(Guid InstanceId, string TemplateId, IReadOnlyDictionary<string, double> Parameters, IReadOnlyList<CadMultiTemplateOutput> Outputs, string InputFingerprint)
{
    /// <summary>
    /// Parameters must contain exactly these five keys and no others.
    /// </summary>
    private static readonly string[] ParameterKeys = ["width-a", "width-b", "depth", "height", "output-count"];
    /// <summary>
    /// The table compares keys by object identity and holds them weakly, so a copy made with "with"
    /// is a new key and is validated again.
    /// </summary>
    private static readonly ConditionalWeakTable<CadMultiOutputTemplateInstance, object> ValidatedInstances = new();
    public int Version { get; init; } = 2;
    public const string InternalTwinBlockId = "internal.twin-block.v1";
    public static CadMultiOutputTemplateInstance Create(Guid instanceId, IReadOnlyDictionary<string, double> parameters, IReadOnlyDictionary<string, Guid> itemIds)
    {
        ArgumentNullException.ThrowIfNull(parameters); ArgumentNullException.ThrowIfNull(itemIds);
        // The pattern compares the double exactly, so 1.5 or 3 throws.
        if (!parameters.TryGetValue("output-count", out var outputCount) || outputCount is not (1 or 2)) throw new InvalidDataException("双块输出数量必须为1或2。");
        var count = (int)outputCount;
        // Index 0 becomes piece-a and uses width-a, and index 1 becomes piece-b and uses width-b;
        // depth and height are shared. For example, width-a 30, width-b 50, depth 20 and height 10
        // give sizes (30,20,10) and (50,20,10).
        var outputs = Enumerable.Range(0, count).Select(i => { var key = i == 0 ? "piece-a" : "piece-b"; var size = new CadVector3(parameters[i == 0 ? "width-a" : "width-b"], parameters["depth"], parameters["height"]); return itemIds.TryGetValue(key, out var id) ? new CadMultiTemplateOutput(key, id, size, CadTemplateInstance.Hash(new { key, size })) : throw new InvalidDataException("缺少 " + key + " 的稳定物品身份。"); }).ToArray();
        // Parameters are hashed in ordinal key order, so the fingerprint does not depend on the
        // dictionary's enumeration order.
        var value = new CadMultiOutputTemplateInstance(instanceId, InternalTwinBlockId, new Dictionary<string, double>(parameters), outputs, CadTemplateInstance.Hash(new { instanceId, template = InternalTwinBlockId, parameters = parameters.OrderBy(x => x.Key, StringComparer.Ordinal).ToArray(), outputs }));
        value.Validate(); return value;
    }
    public void Validate()
    {
        // Only successful validation is recorded, because the add happens after ValidateCore
        // returns; an invalid instance is rechecked and throws on every call.
        if (ValidatedInstances.TryGetValue(this, out _)) return;
        ValidateCore();
        ValidatedInstances.AddOrUpdate(this, ValidatedInstances);
    }
    private void ValidateCore()
    {
        // Each dimension must lie between 1 and 200 inclusive, and item ids must be distinct.
        if (Version != 2 || InstanceId == Guid.Empty || TemplateId != InternalTwinBlockId || Parameters is null || Outputs is null || Parameters.Count != ParameterKeys.Length || ParameterKeys.Any(key => !Parameters.ContainsKey(key)) || Parameters.Values.Any(value => !double.IsFinite(value)) || Parameters["width-a"] is < 1 or > 200 || Parameters["width-b"] is < 1 or > 200 || Parameters["depth"] is < 1 or > 200 || Parameters["height"] is < 1 or > 200 || Parameters["output-count"] is not (1 or 2) || Outputs.Count != (int)Parameters["output-count"] || Outputs.Count > 2 || Outputs.Any(x => x is null) || Outputs.Select(x => x.ItemId).Distinct().Count() != Outputs.Count) throw new InvalidDataException("内部双块模板参数、版本或输出数量无效。");
        // Sorting by key puts piece-a before piece-b, so position i maps to its expected key
        // whatever order the outputs were stored in.
        var ordered = Outputs.OrderBy(x => x.Key, StringComparer.Ordinal).ToArray();
        for (var i = 0; i < ordered.Length; i++)
        {
            var output = ordered[i]; var key = i == 0 ? "piece-a" : "piece-b"; var size = new CadVector3(Parameters[i == 0 ? "width-a" : "width-b"], Parameters["depth"], Parameters["height"]);
            if (output is null || output.Key != key || output.ItemId == Guid.Empty || output.Size != size || output.GeometrySha256 != CadTemplateInstance.Hash(new { key, size })) throw new InvalidDataException("双块模板输出键、身份或几何摘要无效。");
        }
        // The outputs are hashed in sorted order, which matches Create, where they are already
        // built in that order.
        if (InputFingerprint != CadTemplateInstance.Hash(new { instanceId = InstanceId, template = TemplateId, parameters = Parameters.OrderBy(x => x.Key, StringComparer.Ordinal).ToArray(), outputs = ordered })) throw new InvalidDataException("双块模板源摘要不匹配。");
    }
}
