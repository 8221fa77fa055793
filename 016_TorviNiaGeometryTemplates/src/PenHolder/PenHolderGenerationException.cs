namespace TorviNia.Geometry.Templates.PenHolder;

// Raised by the generation pipeline when a preset cannot be produced as asked. The exception carries the limiting field and a
// correction so the caller can answer with a resolution instead of a stack.
public sealed class PenHolderGenerationException(string field, string code, string message, string? correction = null, IReadOnlyList<string>? corrections = null)
    : InvalidOperationException(message)
{
    /// <summary>
    /// The field that limited generation, kept apart from the message so a caller can point at it
    /// directly.
    /// </summary>
    public string Field { get; } = field;
    public string Code { get; } = code;
    public string? Correction { get; } = correction;
    /// <summary>
    /// When no list is given, the single correction becomes a one-item list, and no correction
    /// gives an empty list, so callers can always read this without a null check.
    /// </summary>
    public IReadOnlyList<string> Corrections { get; } = corrections ?? (correction is null ? [] : [correction]);
}
