/*
 * Holds one resolved bearing-housing template as an immutable record: the parsed values beside
 * their raw text, the structure choice, the field and structure errors, bearing and chain data,
 * and the process, pose and fixture settings. The computed members only read this state.
 * HasUnparsedRaw and Number consult the parameter resolver. BadKeys filters keys against
 * FieldErrors. GeometryBlocked combines hard structure issues, geometry-dependent field errors and
 * the bearing status into one flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Core.Templates;

public sealed record BearingHousingSpec
{
    public required IReadOnlyDictionary<string, TemplateParameterValue> Values { get; init; }
    public required IReadOnlyDictionary<string, string> Raw { get; init; }
    public required string StructureKey { get; init; }
    public bool StructureSupported { get; init; }
    public BearingHousingStructure Structure { get; init; }
    public bool RetainerOn { get; init; }
    // 用户是否示意了挡圈；不区分结构，供 mesh 端拒绝「夹具件挡圈」（V7）。
    public bool RetainerRequested { get; init; }
    public bool LipOn { get; init; }
    public bool ShoulderOn { get; init; }
    public required IReadOnlyList<string> Members { get; init; }
    public required IReadOnlyList<string> ActiveKeys { get; init; }
    public required IReadOnlyList<string> DormantKeys { get; init; }
    public required IReadOnlyDictionary<string, string> FieldErrors { get; init; }
    public required IReadOnlyDictionary<string, string> DormantErrors { get; init; }
    public required IReadOnlyList<BearingHousingStructureIssue> StructureIssues { get; init; }
    public required string SpecMode { get; init; }
    public required string SpecReference { get; init; }
    public BearingHousingSpecSnapshot? Snapshot { get; init; }
    public required BearingHousingBearing Bearing { get; init; }
    public required BearingHousingChainInput ChainInput { get; init; }
    public required BearingHousingChain Chain { get; init; }
    public required string FitMode { get; init; }
    public required string MountPattern { get; init; }
    public required string FlangePattern { get; init; }
    public bool MountWithWorkpiece { get; init; }
    public required string MountBasis { get; init; }
    /// <summary>
    /// True only when mounting with the workpiece and the basis text is null, empty or whitespace.
    /// </summary>
    public bool MountBasisMissing => MountWithWorkpiece && string.IsNullOrWhiteSpace(MountBasis);
    public bool ShaftUse { get; init; }
    public bool ShaftProduct { get; init; }
    public bool ToolKnown { get; init; }
    public required string J03Reference { get; init; }
    public required BearingHousingProcess Process { get; init; }
    public required IReadOnlyDictionary<string, string> Poses { get; init; }
    public required IReadOnlyDictionary<string, string> Fixture { get; init; }
    /// <summary>
    /// Any fixture entry marks the spec as a fixture; an empty dictionary means it is not one.
    /// </summary>
    public bool IsFixture => Fixture.Count > 0;
    /// <summary>
    /// True if any raw text is neither blank nor a finite number, as with "abc", or if a blank raw
    /// value belongs to a known field that is not Optional. Blank text for optional or unknown keys
    /// does not count.
    /// </summary>
    public bool HasUnparsedRaw => Raw.Values.Any(t => !double.IsFinite(BearingHousingParameterResolver.ParseNumber(t)) && !BearingHousingParameterResolver.IsBlank(t)) || Raw.Any(p => BearingHousingParameterResolver.IsBlank(p.Value) && BearingHousingTemplateDefinition.Field(p.Key) is { Optional: false });

    public IReadOnlyList<string> BadKeys(IEnumerable<string> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        var list = new List<string>();
        // Keeps the caller's order and any duplicates, returning only keys that have a field
        // error.
        list.AddRange(keys.Where(FieldErrors.ContainsKey));
        return list.AsReadOnly();
    }

    public double Number(string key) => BearingHousingParameterResolver.Value(Values, key, Raw);
    /// <summary>
    /// Any one condition blocks geometry, so a single field error whose dependency is "geo" blocks
    /// it even with no structure issues and a valid bearing.
    /// </summary>
    public bool GeometryBlocked => StructureIssues.Any(i => i.Hard) || FieldErrors.Keys.Any(k => BearingHousingTemplateDefinition.FieldDependency(k) == "geo") || !Bearing.Ok;
}
