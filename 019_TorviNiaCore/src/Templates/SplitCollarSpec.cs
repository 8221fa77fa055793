using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Core.Templates;

/// <summary>
/// The resolved dimension model of the split-collar template.
/// </summary>
public sealed record SplitCollarSpec
{
    public required IReadOnlyDictionary<string, TemplateParameterValue> Values { get; init; }
    public required IReadOnlyDictionary<string, string> Raw { get; init; }
    public required string StructureKey { get; init; }
    public bool StructureSupported { get; init; }
    public SplitCollarStructure Structure { get; init; }
    public bool IsS02 => Structure == SplitCollarStructure.S02;

    /// <summary>The parts the structure prints.</summary>
    public IReadOnlyList<string> PrintRoles => SplitCollarTemplateDefinition.PrintRoles(Structure);

    /// <summary>The roles taken from stock instead of printed.</summary>
    public IReadOnlyList<string> PurchasedRoles => SplitCollarTemplateDefinition.PurchasedRoles(Structure);
    public required IReadOnlyList<string> ActiveKeys { get; init; }
    public required IReadOnlyList<string> DormantKeys { get; init; }
    public required IReadOnlyList<SplitCollarFieldError> FieldIssues { get; init; }
    public required IReadOnlyDictionary<string, string> FieldErrors { get; init; }
    public required IReadOnlyDictionary<string, string> DormantErrors { get; init; }
    public required IReadOnlyList<SplitCollarStructureIssue> StructureIssues { get; init; }
    public required SplitCollarChainInput ChainInput { get; init; }
    public required SplitCollarChain Chain { get; init; }
    public required string DeltaView { get; init; }

    public bool ShaftEnabled => Chain.Shaft.On;
    public bool ShaftInProduct => Chain.Shaft.InProduct;

    /// <summary>
    /// True while the shaft is enabled or held in the product.
    /// </summary>
    public bool ShaftLive => Chain.Shaft.On || Chain.Shaft.InProduct;
    /// <summary>
    /// Conflict means the shaft is kept in the product while its switch is off; ShaftLive still
    /// reads true in that case.
    /// </summary>
    public bool ScopeConflict => Chain.Shaft.InProduct && !Chain.Shaft.On;
    public required string ShaftSource { get; init; }
    public required string ShaftNote { get; init; }
    public required string TargetRaw { get; init; }
    public bool InstallTarget => Chain.InstallTarget;
    public required string InstallDirection { get; init; }
    public required SplitCollarSpecState SpecState { get; init; }
    public required SplitCollarProcess Process { get; init; }
    public required string PoseRaw { get; init; }
    public required string Pose { get; init; }

    /// <summary>
    /// Empty unless this is the authored fixture.
    /// </summary>
    public required IReadOnlyDictionary<string, string> Fixture { get; init; }

    /// <summary>
    /// Any authored entry marks the spec as the fixture; an empty dictionary never does.
    /// </summary>
    public bool IsFixture => Fixture.Count > 0;
    /// <summary>
    /// True when any numeric key has raw text that is blank or does not parse to a finite number,
    /// so an empty entry counts as unparsed even if Values holds a resolved number for it.
    /// </summary>
    public bool HasUnparsedRaw => Raw.Any(p =>
        SplitCollarTemplateDefinition.IsNumber(p.Key)
        && (SplitCollarParameterResolver.IsBlank(p.Value)
            || !double.IsFinite(SplitCollarParameterResolver.ParseNumber(p.Value))));
    public IReadOnlyList<SplitCollarFieldError> GeometryFieldIssues =>
        [.. FieldIssues.Where(e => e.StopsGeometry)];

    /// <summary>The part cannot be measured until this is false.</summary>
    public bool GeometryBlocked =>
        StructureIssues.Any(i => i.Hard) || FieldIssues.Any(e => e.StopsGeometry);

    /// <summary>Both collar fasteners have usable numbers to drill from.</summary>
    public bool FastenersUsable => SplitCollarTemplateDefinition.FastKeys.All(k => !FieldErrors.ContainsKey(k.Item2));

    /// <summary>
    /// Every one of these shaft numbers is usable; the enable switch is not
    /// consulted.
    /// </summary>
    public bool ShaftUsable =>
        !FieldErrors.ContainsKey("shaft.diameter")
        && !FieldErrors.ContainsKey("shaft.length")
        && !FieldErrors.ContainsKey("shaft.startZ")
        && double.IsFinite(Chain.Shaft.Ds)
        && double.IsFinite(Chain.Shaft.Length)
        && double.IsFinite(Chain.Shaft.Z0);

    /// <summary>Parameters in `keys` that carry a field error.</summary>
    public IReadOnlyList<string> BadKeys(IEnumerable<string> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // Keeps the caller's order and duplicates; an empty input gives an empty list.
        return [.. keys.Where(FieldErrors.ContainsKey)];
    }

    /// <summary>Resolves a parameter to its number.</summary>
    public double Number(string key) => SplitCollarParameterResolver.Value(Values, key, Raw);
}
