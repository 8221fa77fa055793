using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorviNia.Core.Templates;

/// <summary>
/// One sub-path of an imported door sign pattern: its id and name, whether it is closed, its role
/// ("solid", "hole", "stroke" or "off"), the stroke width, the points as a flat X,Y array, and an
/// optional group.
/// </summary>
public sealed record DoorSignSourcePath(
    string Id,
    string Name,
    bool Closed,
    string Role,
    double StrokeWidth,
    double[] Points,
    int? Group = null);

/// <summary>
/// An imported door sign pattern as stored in its "import*" parameter: name, revision and paths.
/// </summary>
public sealed record DoorSignPatternSource(string Name, int Revision, IReadOnlyList<DoorSignSourcePath> Paths)
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Null for blank text; malformed text throws <see cref="InvalidDataException"/>.</summary>
    public static DoorSignPatternSource? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var source = JsonSerializer.Deserialize<DoorSignPatternSource>(json, Options)
                ?? throw new InvalidDataException("导入图案数据为空。");
            source.Validate();
            return source;
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("导入图案数据无法读取。", ex);
        }
    }

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>
    /// Every path needs an id, a known role, a finite non-negative stroke width and an even number
    /// of finite coordinates.
    /// </summary>
    public void Validate()
    {
        if (Paths is null) throw new InvalidDataException("导入图案缺少路径。");
        foreach (var path in Paths)
        {
            if (path is null || string.IsNullOrEmpty(path.Id) || path.Points is null ||
                path.Role is not ("solid" or "hole" or "stroke" or "off") ||
                !double.IsFinite(path.StrokeWidth) || path.StrokeWidth < 0 ||
                path.Points.Length % 2 != 0 || path.Points.Any(v => !double.IsFinite(v)))
            {
                throw new InvalidDataException("导入图案的路径无效。");
            }
        }
    }
}
