/*
 * Describes a host printer for CAD drafting and derives a named safety rule from its size, name
 * and safety policy. Validate checks the fields and then requires an approved rule. Requirements
 * validates first, then turns the rule's per-axis limits into one hard print-region requirement,
 * centred on X and Y, with Z starting at zero.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorviNia.AiServer.Contracts;

public sealed record CadDesignPrinter(string Id, string Name, string Source, double Width, double Depth, double Height)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CadBuildSpace? BuildSpace { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SafetyPolicy { get; init; }
    /// <summary>
    /// Branches are tried in order: the policy cube comes first, then a Tina2C name (spaces
    /// removed, any case) at 100 x 100 x 100 or 100 x 110 x 100. So a policy-less 100 cube named
    /// Tina 2C gets the Tina2C rule.
    /// </summary>
    public string Rule => SafetyPolicy == "draft-first-v4.1" && Width == 100
        && Depth == 100 && Height == 100 ? "cube100-ai90-v1"
        : Width == 100 && Depth is 100 or 110 && Height == 100
            && Name.Replace(" ", "", StringComparison.Ordinal).Equals("Tina2C", StringComparison.OrdinalIgnoreCase)
            ? "tina2c-host-volume-v1"
            : Width == 100 && Depth == 100 && Height == 100 ? "cube100-ai90-v1" : "safety-rule-unconfigured";
    public bool HasApprovedSafetyRule => Rule is "cube100-ai90-v1" or "tina2c-host-volume-v1";
    /// <summary>
    /// Only a cubic Tina2C volume yields one size, so 100 x 110 x 100 gives null.
    /// </summary>
    public double? AllowedSize => Rule switch
    {
        "cube100-ai90-v1" => 90,
        "tina2c-host-volume-v1" when Width == Depth && Depth == Height => Width,
        _ => null,
    };
    /// <summary>
    /// Cube100 caps every axis at 90, while the Tina2C rule uses the printer's own axis, for
    /// example 110 for y.
    /// </summary>
    public double AllowedDimension(string axis) => HasApprovedSafetyRule
        ? axis switch { "x" or "width" => Rule == "tina2c-host-volume-v1" ? Width : 90,
            "y" or "depth" => Rule == "tina2c-host-volume-v1" ? Depth : 90,
            "z" or "height" => Rule == "tina2c-host-volume-v1" ? Height : 90, _ => throw new ArgumentOutOfRangeException(nameof(axis)) }
        : throw new InvalidDataException("DESIGN_PRINTER_SAFETY_RULE_REQUIRED");
    public void Validate()
    {
        BuildSpace?.Validate();
        // Each dimension must be finite and within (0, 10000].
        if (string.IsNullOrWhiteSpace(Id) || string.IsNullOrWhiteSpace(Name)
            || SafetyPolicy is not (null or "draft-first-v4.1")
            || Source is not ("host-current" or "host-selected" or "host-default" or "debug-override")
            || new[] { Width, Depth, Height }.Any(n => !double.IsFinite(n) || n <= 0 || n > 10000))
            throw new InvalidDataException("DESIGN_PRINTER_INVALID");
        // Field errors are reported before a missing rule.
        if (!HasApprovedSafetyRule) throw new InvalidDataException("DESIGN_PRINTER_SAFETY_RULE_REQUIRED");
    }
    public CadEnhancedRequirement[] Requirements()
    {
        Validate();
        // For cube100 this gives X and Y from -45 to 45 and Z from 0 to 90.
        return [new("system-printer-region", "当前设备允许打印区域", "hard", "print_region", 1, "bool", 0.001)
        { Parameters = new Dictionary<string, double> { ["minX"] = -AllowedDimension("x") / 2, ["maxX"] = AllowedDimension("x") / 2,
            ["minY"] = -AllowedDimension("y") / 2, ["maxY"] = AllowedDimension("y") / 2,
            ["minZ"] = 0, ["maxZ"] = AllowedDimension("z") } }];
    }
}
public sealed record CadDraftProjection(JsonElement Graph, JsonElement OriginalIntent, JsonElement IntentForValidation,
    string[] Issues);
