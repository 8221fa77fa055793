/*
 * Defines the error raised when a door sign cannot be generated, and the records that carry the
 * finished geometry. Each failure has a field, code, message and optional correction. Several
 * failures can be merged into one exception whose Issues lists them all in order. The structure
 * record groups polygon rings, holes, bounds and named measures.
 */
using System.Numerics;

namespace TorviNia.Geometry.Templates.DoorSign;

public sealed class DoorSignGenerationException : InvalidOperationException
{
    public DoorSignGenerationException(
        string field,
        string code,
        string message,
        string? correction = null)
        : base(message)
    {
        Field = field;
        Code = code;
        Correction = correction;
        Others = Array.Empty<TemplateGenerationIssue>();
    }

    public string Field { get; }

    public string Code { get; }

    public string? Correction { get; }

    public IReadOnlyList<TemplateGenerationIssue> Others { get; init; }

    /// <summary>
    /// Puts this exception's own entry first, then Others, and builds a new array on every read.
    /// </summary>
    public IReadOnlyList<TemplateGenerationIssue> Issues =>
        new[] { new TemplateGenerationIssue(Field, Code, Message, Correction) }
            .Concat(Others)
            .ToArray();

    /// <summary>
    /// An empty list throws, and a single error is returned unchanged. For errors A, B and C, the
    /// result keeps A's field, code and message. Its Others becomes A's Others, then B.Issues, then
    /// C.Issues, so nested issues stay flattened.
    /// </summary>
    public static DoorSignGenerationException Combine(
        IReadOnlyList<DoorSignGenerationException> errors)
    {
        if (errors.Count == 0) throw new ArgumentException("至少需要一条错误。", nameof(errors));
        var first = errors[0];
        if (errors.Count == 1) return first;

        var combined = new DoorSignGenerationException(
            first.Field,
            first.Code,
            first.Message,
            first.Correction)
        {
            Others = first.Others
                .Concat(errors.Skip(1).SelectMany(e => e.Issues))
                .ToArray()
        };
        return combined;
    }
}

public sealed record DoorSignHole(
    string Kind,
    int Index,
    double X,
    double Y,
    double Radius);

public sealed record DoorSignStructure
{
    public required string Shape { get; init; }

    public required Vector2[][] Plate { get; init; }

    public required Vector2[][] Solid { get; init; }

    public required Vector2[][] FrameBase { get; init; }

    public required IReadOnlyList<DoorSignHole> Holes { get; init; }

    public required Vector2[][] DecoRelief { get; init; }

    public required Vector2[][] BorderBands { get; init; }

    /// <summary>
    /// The only geometry member without required, so it may be null.
    /// </summary>
    public Vector2[]? RoundBorderLine { get; init; }

    public required Vector2[][] Safe { get; init; }

    public required NameplateRectangle PlateBounds { get; init; }

    public required NameplateRectangle Envelope { get; init; }

    public required IReadOnlyDictionary<string, double> Measures { get; init; }
}
